/*
 * Holds the secrets and safe-mode settings of one connection and writes them out as a
 * `<connection>` XML fragment. The ID is XML-escaped, while each secret is passed through
 * `SystemService.Base64Encode` before being wrapped in its element. `CopyWithID` reproduces every
 * setting under another ID. `TPPasscode` is a separate value holder that pairs a passcode with a
 * delay.
 */
using System.Security;

namespace MelsaVel.Source.Service {
  /// <summary>
  /// Both values are fixed by the constructor, because the setters are private.
  /// </summary>
  internal class TPPasscode {
    public string Passcode { get; private set; }
    public int Delay { get; private set; }

    public TPPasscode(string passcode, int delay) {
      this.Passcode = passcode;
      this.Delay = delay;
    }
  }
  internal class ConnectionCredential {

    public string ID { get; }
    public int SafeMode { get; set; }
    public int AdvancedSafeMode { get; set; }
    public bool DatabasePasswordSaved { get; set; }
    public bool ServerPasswordSaved { get; set; }
    /// <summary>
    /// Rebuilt on every read, so it always reflects the current property values, and the element
    /// order is fixed. The two saved flags are written as digits, so `DatabasePasswordSaved = true`
    /// produces `&lt;DatabasePasswordSaved&gt;1&lt;/DatabasePasswordSaved&gt;`.
    /// </summary>
    public string Credential => "<connection>" +
          "<ID>" + SecurityElement.Escape(this.ID) + "</ID>" +
          "<EncodedDatabasePassword>" +
          SystemService.Base64Encode(this.DatabasePassword) +
          "</EncodedDatabasePassword>" +
          "<EncodedServerPassword>" +
          SystemService.Base64Encode(this.ServerPassword) +
          "</EncodedServerPassword>" +
          "<EncodedPrivateKeyPass>" +
          SystemService.Base64Encode(this.PrivateKeyPass) +
          "</EncodedPrivateKeyPass>" +
          "<EncodedPrivateKeyData>" +
          SystemService.Base64Encode(this.PrivateKeyData) +
          "</EncodedPrivateKeyData>" +
          "<EncodedTlsKeyPassword>" +
          SystemService.Base64Encode(this.TlsKeyPassword) +
          "</EncodedTlsKeyPassword>" +
          "<SafeMode>" +
          this.SafeMode.ToString() +
          "</SafeMode>" +
          "<AdvancedSafeMode>" +
          this.AdvancedSafeMode.ToString() +
          "</AdvancedSafeMode>" +
          "<DatabasePasswordSaved>" +
          (this.DatabasePasswordSaved ? 1 : 0).ToString() +
          "</DatabasePasswordSaved>" +
          "<ServerPasswordSaved>" +
          (this.ServerPasswordSaved ? 1 : 0).ToString() +
          "</ServerPasswordSaved>" +
          "</connection>";
    /// <summary>
    /// The secrets start as empty strings rather than null, so `Credential` has a value to encode
    /// even when a secret was never set.
    /// </summary>
    public string DatabasePassword { get; set; } = "";
    public string ServerPassword { get; set; } = "";
    public string PrivateKeyData { get; set; } = "";
    public string PrivateKeyPass { get; set; } = "";
    public string TlsKeyPassword { get; set; } = "";
    public ConnectionCredential(string id) { this.ID = id; }
    /// <summary>
    /// Every settable property is copied; only `ID` differs from the source instance.
    /// </summary>
    public ConnectionCredential CopyWithID(string id) => new ConnectionCredential(id) {
      DatabasePassword = this.DatabasePassword,
      ServerPassword = this.ServerPassword,
      PrivateKeyData = this.PrivateKeyData,
      PrivateKeyPass = this.PrivateKeyPass,
      TlsKeyPassword = this.TlsKeyPassword,
      SafeMode = this.SafeMode,
      AdvancedSafeMode = this.AdvancedSafeMode,
      DatabasePasswordSaved = this.DatabasePasswordSaved,
      ServerPasswordSaved = this.ServerPasswordSaved,
    };
  }
}

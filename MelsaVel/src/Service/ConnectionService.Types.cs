using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service {
  internal partial class ConnectionService {
    /// <summary>
    /// Outcome of one read of the credential file; several flags may be set together, and the
    /// collected values stay in Credential whatever the flags say.
    /// </summary>
    private sealed class CredentialRead {
      public ApplicationCredential Credential = new ApplicationCredential();
      public bool Missing;
      public bool ReadFailed;
      public bool Undecryptable;
      public bool Unparsable;
      public List<string> ElementErrors = new List<string>();
      /// <summary>
      /// ReadFailed and Missing don't ask for input here: only content that was read but couldn't
      /// be decrypted or parsed, or single bad elements, does.
      /// </summary>
      public bool NeedsAsking
        => this.Undecryptable || this.Unparsable || this.ElementErrors.Count > 0;
      /// <summary>
      /// Missing isn't checked, so an absent file with no other flag set still counts as complete.
      /// </summary>
      public bool IsComplete
        => !this.ReadFailed && !this.Undecryptable && !this.Unparsable
            && this.ElementErrors.Count == 0;
    }

    // Looks for every way the text can be read as a passcode block followed by the API keys
    // element, with the values escaped back, and keeps the result only when there is exactly
    // one such way
    private sealed class CredentialValueSplit {
      /// <summary>
      /// Bounds the recursion: once exceeded, Result is null even if one split was already found,
      /// so a text with too many candidate ends is never half-searched.
      /// </summary>
      private const int MaxSteps = 2000;

      private readonly string text;
      private int steps;
      /// <summary>
      /// A set, so two paths that rebuild the same string count as one split rather than making the
      /// text ambiguous.
      /// </summary>
      private readonly HashSet<string> found = new HashSet<string>();

      public CredentialValueSplit(string text)
        => this.text = text;

      // The single split this element can be reassembled from, or null when there is not
      // exactly one
      public string Result => this.steps > CredentialValueSplit.MaxSteps || this.found.Count != 1
        ? null
        : this.found.First();

      /// <summary>
      /// Stops the search as soon as a second distinct split appears, since the result is then null
      /// anyway.
      /// </summary>
      private bool Done => this.found.Count > 1 || this.steps > CredentialValueSplit.MaxSteps;

      // `<passcode name><delay>digits</delay><passcode>value</passcode></passcode name>`
      // followed by the API keys element; every possible end of the value is tried
      public void Blocks(int pos, string done) {
        var tag = $"<{ConnectionService.MELSAVEL_API_KEYS}>";
        var open = $"<{ConnectionService.PasscodeName}><delay>";
        // Without a passcode block at pos, only the API keys opening tag may follow; anything else
        // ends this path with nothing found.
        if (!ConnectionService.TextAt(this.text, pos, open)) {
          if (ConnectionService.TextAt(this.text, pos, tag)) {
            this.Keys(pos + tag.Length, done + tag);
          }
          return;
        }

        var delayStart = pos + open.Length;
        var delayEnd = delayStart;
        while (delayEnd < this.text.Length && this.text[delayEnd] >= '0' && this.text[delayEnd] <= '9') {
          delayEnd++;
        }
        // The delay must hold at least one digit; `<delay></delay>` is rejected.
        if (delayEnd == delayStart || !ConnectionService.TextAt(this.text, delayEnd, "</delay><passcode>")) {
          return;
        }
        var valueStart = delayEnd + "</delay><passcode>".Length;

        // The close includes the API keys opening tag, so the value can only end where the keys
        // element starts right after the block.
        var close = $"</passcode></{ConnectionService.PasscodeName}>{tag}";
        var match = this.text.IndexOf(close, valueStart, StringComparison.Ordinal);
        while (match >= 0 && !this.Done) {
          this.steps++;
          this.Keys(match + close.Length,
            done + this.text.Substring(pos, valueStart - pos)
            + SecurityElement.Escape(this.text.Substring(valueStart, match - valueStart))
            + close);
          // Searching again from match + 1 tries every later occurrence as the value's end, which
          // is how a value holding the close text itself is covered.
          match = this.text.IndexOf(close, match + 1, StringComparison.Ordinal);
        }
      }

      private static readonly Regex ApiKeyOpenTag = new Regex(@"\G<([A-Za-z_][\w.-]*)>");

      // Inside the API keys element: either the element's closing tag and `</connections>`
      // end the text exactly, or another `<name>value</name>` pair follows.
      // `SecurityElement.Escape` only rewrites `& < > " '`
      private void Keys(int pos, string done) {
        if (this.Done) {
          return;
        }
        // Counted on every call, so deep chains of keys use up the budget as well as the passcode
        // value ends.
        this.steps++;

        var closeTag = $"</{ConnectionService.MELSAVEL_API_KEYS}></connections>";
        // Only counts when the closing tags reach the text's end exactly; trailing text makes this
        // path fail.
        if (pos + closeTag.Length == this.text.Length
            && ConnectionService.TextAt(this.text, pos, closeTag)) {
          this.found.Add(done + closeTag);
          return;
        }

        // Tag names are opaque unknown data, so they can't be enumerated in advance, but the
        // character class only admits names that can't be confused with the structural pieces
        // and can't contain `>`
        var open = CredentialValueSplit.ApiKeyOpenTag.Match(this.text, pos);
        if (!open.Success) {
          return;
        }
        var contentStart = pos + open.Length;
        var closeName = $"</{open.Groups[1].Value}>";
        // Each later occurrence of the closing name is tried as the end of the content, and every
        // choice recurses into the rest.
        var match = this.text.IndexOf(closeName, contentStart, StringComparison.Ordinal);
        while (match >= 0 && !this.Done) {
          this.Keys(match + closeName.Length,
            done + open.Value
            + SecurityElement.Escape(this.text.Substring(contentStart, match - contentStart))
            + closeName);
          match = this.text.IndexOf(closeName, match + 1, StringComparison.Ordinal);
        }
      }
    }

    private sealed class LocalListLoad {
      public List<object> GroupData = new List<object>();
      public List<object> ConnectionData = new List<object>();
      public List<ConnectionGroup> Groups = new List<ConnectionGroup>();
      public List<Connection> Connections = new List<Connection>();
      public List<object> Roots = new List<object>();
      public bool ConnectionsFailed;
      public bool GroupsFailed;
      public bool ConnectionFileKnown;
      public bool GroupFileKnown;
      public bool RepairedGroups;
      public bool Failed => this.ConnectionsFailed || this.GroupsFailed;
    }

    private sealed class ImportedItems {
      public readonly List<Dictionary<string, object>> GroupRecords = new List<Dictionary<string, object>>();
      public readonly List<ConnectionGroup> Groups = new List<ConnectionGroup>();
      public readonly List<Dictionary<string, object>> ConnectionRaws = new List<Dictionary<string, object>>();
      public readonly List<Connection> Connections = new List<Connection>();
      public readonly List<(string iconName, byte[] bytes)> Icons = new List<(string iconName, byte[] bytes)>();
    }
  }
}

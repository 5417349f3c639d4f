/*
 * Maps the TLS mode enum to certificate-verification checks and to the mysql client's --ssl-mode
 * option names.
 */
using MelsaVel.Source.Drivers.SQL.Core;

namespace MelsaVel.Source.Drivers.MySQL
{
    internal static class MySQLTls
    {
        internal static bool VerifiesCertificate(MySQLTlsMode mode)
        {
            return mode == MySQLTlsMode.VerifyCA || mode == MySQLTlsMode.VerifyIdentity;
        }

        /// <summary>
        /// The integer is cast to the enum. Preferred and any unmatched value both give
        /// "PREFERRED".
        /// </summary>
        internal static string CommandLineMode(int index)
        {
            switch ((MySQLTlsMode)index)
            {
                case MySQLTlsMode.Disabled:
                    return "DISABLED";
                case MySQLTlsMode.Required:
                    return "REQUIRED";
                case MySQLTlsMode.VerifyCA:
                    return "VERIFY_CA";
                case MySQLTlsMode.VerifyIdentity:
                    return "VERIFY_IDENTITY";
                default:
                    return "PREFERRED";
            }
        }
    }
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// What the screens need to know about each engine: its name, its logo and how it quotes an
    /// identifier.
    /// </summary>
    public static partial class SQLDriverUtils
    {
        /// <summary>
        /// The engine's logo: the application resource named after it ("PostgreSQLLogo", ...),
        /// else the image Connection.LogoPath names (/Resources/Images/Drivers/PostgreSQL.png);
        /// null when there is neither.
        /// </summary>
        public static ImageSource Logo(SQLDriver driver)
        {
            if (Application.Current?.TryFindResource(driver + "Logo") is ImageSource resource)
            {
                return resource;
            }
            if (driver == SQLDriver.Unknown)
            {
                return null;
            }
            try
            {
                return new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Drivers/" + driver + ".png", UriKind.Absolute));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string DisplayName(SQLDriver driver)
        {
            switch (driver)
            {
                case SQLDriver.PostgreSQL: return "PostgreSQL";
                case SQLDriver.Cockroach: return "CockroachDB";
                case SQLDriver.Redshift: return "Amazon Redshift";
                case SQLDriver.MicrosoftSQLServer: return "Microsoft SQL Server";
                case SQLDriver.LibSQL: return "libSQL";
                case SQLDriver.CloudflareD1: return "Cloudflare D1";
                case SQLDriver.ElasticSearch: return "Elasticsearch";
                case SQLDriver.Athena: return "Amazon Athena";
                case SQLDriver.DynamoDB: return "Amazon DynamoDB";
                default: return driver.ToString();
            }
        }

        /// <summary>
        /// Whether an identifier must be quoted to be read as written: it is empty, starts with a
        /// digit, has a character other than a letter, digit or underscore, or (where unquoted
        /// names fold to lower case) has an upper-case letter.
        /// </summary>
        public static bool ShouldAddQuote(SQLDriver driver, string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (char.IsDigit(name[0])) return true;
            if (!name.All(c => c == '_' || char.IsAsciiLetterOrDigit(c))) return true;
            switch (driver)
            {
                case SQLDriver.PostgreSQL:
                case SQLDriver.Greenplum:
                case SQLDriver.Cockroach:
                case SQLDriver.Redshift:
                case SQLDriver.Vertica:
                    return name.Any(char.IsAsciiLetterUpper);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The identifier in the engine's quotes, with a quote inside doubled: `name` for MySQL,
        /// MariaDB and BigQuery, [name] for SQL Server, "name" elsewhere.
        /// </summary>
        public static string AddQuote(SQLDriver driver, string name)
        {
            switch (driver)
            {
                case SQLDriver.MySQL:
                case SQLDriver.MariaDB:
                case SQLDriver.BigQuery:
                    return "`" + name.Replace("`", "``") + "`";
                case SQLDriver.MicrosoftSQLServer:
                    return "[" + name.Replace("]", "]]") + "]";
                default:
                    return "\"" + name.Replace("\"", "\"\"") + "\"";
            }
        }
    }
}

using System.IO;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.WorkspaceCache
{
    /// <summary>
    /// A query editor tab: Data is the path of the saved query it shows, or the editor's text
    /// itself for a query that has no file.
    /// </summary>
    public class EditorTabCache : WorkspaceTabCache
    {
        [JsonPropertyName("type")]
        public override string Type => "editor";

        [JsonPropertyName("data")]
        public string Data { get; set; } = "";

        /// <summary>Whether Data names a query file that is there.</summary>
        public bool IsFilePath()
        {
            if (string.IsNullOrWhiteSpace(Data) || Data.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            try
            {
                return Path.IsPathRooted(Data) && File.Exists(Data);
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}

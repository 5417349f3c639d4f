namespace MelsaVel.Source.Service.AIChat.Service;

// Where the CLI is installed, its version, and whether it is logged in.
public class ClaudeCliStatus
{
    public string Path { get; set; } = "";
    public string Version { get; set; } = "";
    public bool IsLoggedIn { get; set; }
    public string AuthText { get; set; } = "";
    /// <summary>
    /// Installed is judged only by a found path, not by Version.
    /// </summary>
    public bool IsInstalled => !string.IsNullOrEmpty(Path);
}

namespace MelsaVel.Source.Service.Github.Models
{
    /// <summary>
    /// GitHub's answer to a device-flow start: the code the user types at verification_uri, and
    /// the device_code this app polls with (every interval seconds, for expires_in seconds).
    /// </summary>
    public class GithubDeviceCodeResponse
    {
        public string device_code { get; set; } = "";
        public string user_code { get; set; } = "";
        public string verification_uri { get; set; } = "";
        public int expires_in { get; set; }
        public int interval { get; set; }
    }

    /// <summary>
    /// A poll of the device flow: "success" with a token, or "error" (still pending, expired,
    /// denied).
    /// </summary>
    public interface IGithubAccessTokenResponse
    {
        string type { get; }
    }

    public class GithubAccessTokenSuccessResponse : IGithubAccessTokenResponse
    {
        public string type => "success";
        public string access_token { get; set; } = "";
        public string token_type { get; set; } = "";
        public string scope { get; set; } = "";
    }

    public class GithubAccessTokenErrorResponse : IGithubAccessTokenResponse
    {
        public string type => "error";
        public string error { get; set; } = "";
        public string error_description { get; set; } = "";
    }

    /// <summary>
    /// A short-lived Copilot session token; expires_at is in Unix seconds.
    /// </summary>
    public class CopilotTokenResponse
    {
        public string token { get; set; } = "";
        public long expires_at { get; set; }
    }
}

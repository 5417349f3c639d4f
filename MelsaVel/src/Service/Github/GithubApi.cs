using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using MelsaVel.Source.Service.Github.Models;

namespace MelsaVel.Source.Service.Github
{
    /// <summary>
    /// GitHub sign-in for the Copilot vendor: the device flow gives a GitHub token, which is
    /// exchanged for short-lived Copilot session tokens. The addresses come from the environment
    /// (MELSAVEL_GITHUB_URL, MELSAVEL_GITHUB_API_URL; github.com and api.github.com when unset),
    /// and so does the OAuth app's client id (MELSAVEL_GITHUB_CLIENT_ID), which the device flow
    /// cannot start without.
    /// </summary>
    public static class GithubApi
    {
        private static readonly HttpClient Client = new HttpClient();

        private static string GithubUrl => Setting("MELSAVEL_GITHUB_URL", "https://github.com");
        private static string ApiUrl => Setting("MELSAVEL_GITHUB_API_URL", "https://api.github.com");

        private static string Setting(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return (string.IsNullOrWhiteSpace(value) ? fallback : value.Trim()).TrimEnd('/');
        }

        private static string ClientId()
        {
            var id = Environment.GetEnvironmentVariable("MELSAVEL_GITHUB_CLIENT_ID");
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new InvalidOperationException("No GitHub client id is set (MELSAVEL_GITHUB_CLIENT_ID).");
            }
            return id.Trim();
        }

        public static async Task<GithubDeviceCodeResponse> DeviceCodeAsync()
        {
            var body = await PostFormAsync(GithubUrl + "/login/device/code", new Dictionary<string, string>
            {
                ["client_id"] = ClientId(),
                ["scope"] = "read:user",
            });
            return JsonSerializer.Deserialize<GithubDeviceCodeResponse>(body);
        }

        /// <summary>
        /// One poll of the device flow. An answer with an "error" key (authorization_pending,
        /// slow_down, expired_token, access_denied) is an error response, not an exception.
        /// </summary>
        public static async Task<IGithubAccessTokenResponse> AccessTokenAsync(string deviceCode)
        {
            var body = await PostFormAsync(GithubUrl + "/login/oauth/access_token", new Dictionary<string, string>
            {
                ["client_id"] = ClientId(),
                ["device_code"] = deviceCode,
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            });
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("access_token", out var token) && token.ValueKind == JsonValueKind.String)
            {
                return JsonSerializer.Deserialize<GithubAccessTokenSuccessResponse>(body);
            }
            return JsonSerializer.Deserialize<GithubAccessTokenErrorResponse>(body);
        }

        /// <summary>
        /// Exchanges the GitHub token for a Copilot session token; a refusal throws.
        /// </summary>
        public static async Task<CopilotTokenResponse> CopilotTokenAsync(string githubToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl + "/copilot_internal/v2/token");
            request.Headers.TryAddWithoutValidation("Authorization", "token " + githubToken);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", "MelsaVel");
            using var response = await Client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}", new Exception(body));
            }
            return JsonSerializer.Deserialize<CopilotTokenResponse>(body);
        }

        private static async Task<string> PostFormAsync(string url, Dictionary<string, string> form)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", "MelsaVel");
            using var response = await Client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}", new Exception(body));
            }
            return body;
        }
    }
}

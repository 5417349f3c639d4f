using System;
using System.Collections.Generic;
using MelsaVel.Source.Service.AIChat.Model;

namespace MelsaVel.Source.Service.AIChat
{
    /// <summary>
    /// Builds the address and headers of a request to an OpenAI-style vendor from its settings.
    /// </summary>
    public static class AIUtil
    {
        /// <summary>
        /// Host, then SubPath, then the endpoint path. A host without a scheme gets https, except
        /// a host on this machine (localhost, 127.x, [::1]), which gets http. Example: host
        /// "localhost:3006", sub path "/v1" and "/models" give "http://localhost:3006/v1/models".
        /// </summary>
        public static string BuildUrl(AIVendorModel vendor, string path)
        {
            var host = (vendor.Host ?? "").Trim().TrimEnd('/');
            if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                host = (IsLocalHost(host) ? "http://" : "https://") + host;
            }
            var subPath = (vendor.SubPath ?? "").Trim().Trim('/');
            var url = host;
            if (subPath.Length > 0)
            {
                url += "/" + subPath;
            }
            return url + "/" + (path ?? "").TrimStart('/');
        }

        private static bool IsLocalHost(string host)
        {
            var name = host.Split('/')[0];
            if (name.StartsWith("["))
            {
                return name.StartsWith("[::1]");
            }
            name = name.Split(':')[0];
            return string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase) || name.StartsWith("127.");
        }

        /// <summary>
        /// A bearer token when there is a key. Copilot's API also wants to know which editor
        /// integration calls it.
        /// </summary>
        public static Dictionary<string, string> HeadersForVendor(AIVendorModel vendor, string apiKey)
        {
            var headers = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                headers["Authorization"] = "Bearer " + apiKey;
            }
            if (vendor.Id == AIVendorManager.CopilotVendor.Id)
            {
                headers["Copilot-Integration-Id"] = "vscode-chat";
                headers["Editor-Version"] = "MelsaVel/1.0";
            }
            return headers;
        }

        /// <summary>
        /// The vendor's own model goes into the list when the vendor did not list it, so the
        /// model chosen in the settings can always be picked.
        /// </summary>
        public static List<string> AppendMissingModels(AIVendorModel vendor, List<string> models)
        {
            var list = new List<string>(models ?? new List<string>());
            if (!string.IsNullOrWhiteSpace(vendor.InitModel) && !list.Contains(vendor.InitModel))
            {
                list.Add(vendor.InitModel);
            }
            return list;
        }
    }
}

/*
 * Describes one AI vendor endpoint for JSON: an id, display name, host, sub-path, starting model,
 * an internal token with an optional expiry, and flags for default status and whether an API key
 * is needed. The Empty factory builds a new custom entry with a random id, so no two new entries
 * share an id.
 */
using System;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Service.AIChat.Model;

public class AIVendorModel
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("subPath")]
    public string SubPath { get; set; } = "";

    [JsonPropertyName("initModel")]
    public string InitModel { get; set; } = "";

    [JsonPropertyName("internalToken")]
    public string InternalToken { get; set; } = "";

    [JsonPropertyName("isDefault")]
    public bool IsDefault { get; set; }

    [JsonPropertyName("requiresApiKey")]
    public bool RequiresApiKey { get; set; }

    [JsonPropertyName("internalTokenExpiresAt")]
    public long? InternalTokenExpiresAt { get; set; }

    /// <summary>
    /// Generates an empty AI Vendor Model.
    /// </summary>
    /// <returns>Returns a new instance of AIVendorModel with empty values.</returns>
    public static AIVendorModel Empty()
    {
        // InitModel and InternalToken keep their empty defaults and InternalTokenExpiresAt stays
        // null. The id is the fixed prefix followed by an upper-case 32-character hex Guid with no
        // hyphens.
        return new AIVendorModel
        {
            Id = "MELSAVEL" + Guid.NewGuid().ToString("N").ToUpper(),
            DisplayName = "Custom LLM",
            Host = "localhost:3006",
            SubPath = "/v1",
            IsDefault = false,
            RequiresApiKey = false
        };
    }
}

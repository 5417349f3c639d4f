/*
 * Holds the settings for one Streamable HTTP client transport: endpoint, bearer token, optional
 * TLS certificate fingerprint, and a request timeout that defaults to 60.0.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

/// <summary>Configuration for one Streamable HTTP client transport.</summary>
public sealed class MCPStreamableHttpClientConfiguration
{
    /// <summary>Creates a new configuration instance.</summary>
    public MCPStreamableHttpClientConfiguration(
        Uri endpoint,
        string bearerToken,
        string? tlsCertFingerprint = null,
        double requestTimeout = 60.0)
    {
        // There are no null or range checks: a null endpoint or a negative timeout is stored
        // exactly as passed.
        Endpoint = endpoint;
        BearerToken = bearerToken;
        TlsCertFingerprint = tlsCertFingerprint;
        RequestTimeout = requestTimeout;
    }

    public Uri Endpoint { get; }

    public string BearerToken { get; }

    public string? TlsCertFingerprint { get; }

    public double RequestTimeout { get; }
}

/*
 * Represents an HTTP method as a kind plus its exact token. Each standard method has one shared
 * instance, and any other token gets a new instance. FromRawValue maps an exact uppercase token to
 * the shared instance and anything else to an Other method. Other always builds an Other method,
 * even for a standard token. Equality compares both kind and token, and the operators route
 * through it.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// HTTP request method token exchanged with the MCP server.
    /// </summary>
    public sealed class HttpMethod : IEquatable<HttpMethod>
    {
        /// <summary>
        /// These shared instances make Get, Post and the rest reference-equal wherever they are
        /// used.
        /// </summary>
        private static readonly HttpMethod GetMethod = new HttpMethod(HttpMethodKind.Get, "GET");
        private static readonly HttpMethod PostMethod = new HttpMethod(HttpMethodKind.Post, "POST");
        private static readonly HttpMethod DeleteMethod = new HttpMethod(HttpMethodKind.Delete, "DELETE");
        private static readonly HttpMethod OptionsMethod = new HttpMethod(HttpMethodKind.Options, "OPTIONS");
        private static readonly HttpMethod PutMethod = new HttpMethod(HttpMethodKind.Put, "PUT");
        private static readonly HttpMethod PatchMethod = new HttpMethod(HttpMethodKind.Patch, "PATCH");
        private static readonly HttpMethod HeadMethod = new HttpMethod(HttpMethodKind.Head, "HEAD");

        private HttpMethod(HttpMethodKind kind, string rawValue)
        {
            Kind = kind;
            RawValue = rawValue;
        }

        public static HttpMethod Get => GetMethod;
        public static HttpMethod Post => PostMethod;
        public static HttpMethod Delete => DeleteMethod;
        public static HttpMethod Options => OptionsMethod;
        public static HttpMethod Put => PutMethod;
        public static HttpMethod Patch => PatchMethod;
        public static HttpMethod Head => HeadMethod;

        /// <summary>
        /// Creates an HTTP method with a raw token that is not one of the known standard tokens.
        /// </summary>
        public static HttpMethod Other(string rawValue)
        {
            if (rawValue == null)
            {
                throw new ArgumentNullException("rawValue");
            }
            // Standard tokens are not detected here: Other("GET") has kind Other and does not
            // equal Get.
            return new HttpMethod(HttpMethodKind.Other, rawValue);
        }

        /// <summary>
        /// Maps a normalized raw HTTP method token to a canonical method instance.
        /// </summary>
        public static HttpMethod FromRawValue(string rawValue)
        {
            if (rawValue == null)
            {
                throw new ArgumentNullException("rawValue");
            }

            // Matching is exact and case-sensitive, so "get" or " GET" becomes an Other method
            // rather than Get.
            switch (rawValue)
            {
                case "GET":
                    return GetMethod;
                case "POST":
                    return PostMethod;
                case "DELETE":
                    return DeleteMethod;
                case "OPTIONS":
                    return OptionsMethod;
                case "PUT":
                    return PutMethod;
                case "PATCH":
                    return PatchMethod;
                case "HEAD":
                    return HeadMethod;
                default:
                    // Each unknown token builds a fresh instance, yet two instances with the same
                    // token still compare equal by value.
                    return new HttpMethod(HttpMethodKind.Other, rawValue);
            }
        }

        public HttpMethodKind Kind { get; }
        public string RawValue { get; }

        public bool Equals(HttpMethod other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other is null)
            {
                return false;
            }
            // Kind takes part in equality, so Other("POST") and Post differ even though their
            // tokens match.
            return Kind == other.Kind &&
                   String.Equals(RawValue, other.RawValue, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HttpMethod);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The kind's integer value is mixed with the token hash, consistent with Equals
                // comparing both.
                return ((int)Kind * 397) ^ StringComparer.Ordinal.GetHashCode(RawValue);
            }
        }

        public static bool operator ==(HttpMethod left, HttpMethod right)
        {
            // Handles null on either side without calling Equals on a null reference; two nulls
            // compare equal.
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(HttpMethod left, HttpMethod right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return RawValue;
        }
    }
}

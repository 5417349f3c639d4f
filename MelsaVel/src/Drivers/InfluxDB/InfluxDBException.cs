/*
 * Carries an InfluxDB driver failure as an exception tagged with an error kind and, for HTTP
 * failures, a status code, so callers can branch on Kind rather than parse text. Static factories
 * build each kind together with its message.
 */
using System;

namespace MelsaVel.Source.Drivers.InfluxDB
{
    internal sealed class InfluxDBException : Exception
    {
        public InfluxDBException(InfluxDBErrorKind kind, string message, int status = 0, Exception inner = null) : base(message, inner)
        {
            Kind = kind;
            Status = status;
        }

        public InfluxDBErrorKind Kind { get; }
        /// <summary>
        /// Status stays 0 unless set, and only the Http factory passes one.
        /// </summary>
        public int Status { get; }

        public static InfluxDBException InvalidEndpoint(string endpoint) =>
            new InfluxDBException(InfluxDBErrorKind.InvalidEndpoint, "Invalid InfluxDB URL: " + endpoint);

        public static InfluxDBException InvalidCACertificate(string path) =>
            new InfluxDBException(
                InfluxDBErrorKind.InvalidCACertificate,
                string.IsNullOrEmpty(path) ? "A CA certificate is required for Custom CA mode" : "Unable to read a CA certificate from " + path);

        public static InfluxDBException TLSValidationFailed(string host) =>
            new InfluxDBException(InfluxDBErrorKind.TLSValidationFailed, "Unable to verify the TLS certificate for " + host);

        public static InfluxDBException Http(int status, string message) =>
            new InfluxDBException(InfluxDBErrorKind.Http, message.Length == 0 ? $"InfluxDB HTTP {status}" : message, status);

        public static InfluxDBException InvalidJSON() =>
            new InfluxDBException(InfluxDBErrorKind.InvalidJSON, "InfluxDB returned invalid JSON");
    }
}

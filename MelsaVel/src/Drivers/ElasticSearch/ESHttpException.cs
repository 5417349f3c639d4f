/*
 * Carries an error kind and an optional HTTP status along with the message, so callers can tell
 * failures apart without parsing text. Of the two factories, InvalidEndpoint prefixes the rejected
 * value, while InvalidDocument uses the value as the whole message.
 */
using System;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    internal sealed class ESHttpException : Exception
    {
        internal ESHttpErrorKind Kind { get; }
        internal int? StatusCode { get; }

        internal ESHttpException(
            ESHttpErrorKind kind,
            string message,
            int? statusCode = null,
            Exception inner = null)
            : base(message, inner)
        {
            Kind = kind;
            StatusCode = statusCode;
        }

        internal static ESHttpException InvalidEndpoint(string value)
        {
            return new ESHttpException(
                ESHttpErrorKind.InvalidEndpoint,
                "Invalid Elasticsearch URL: " + value);
        }

        internal static ESHttpException InvalidDocument(string value)
        {
            return new ESHttpException(
                ESHttpErrorKind.InvalidDocument,
                value);
        }
    }
}

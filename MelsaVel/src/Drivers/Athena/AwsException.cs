using System;

namespace MelsaVel.Source.Drivers.Athena
{
    /// <summary>
    /// A problem raised while talking to an AWS service, from signing or the
    /// transport through to parsing the service's own error body.
    /// </summary>
    sealed class AwsException : Exception
    {
        /// <summary>
        /// Type defaults to empty so that Describe can test its length without a null check.
        /// </summary>
        public AwsException(AwsErrorKind kind, string message, string type = "")
            : base(Describe(kind, message, type))
        {
            Kind = kind;
            Type = type;
        }

        public AwsErrorKind Kind { get; }

        /// <summary>
        /// A JSON 1.0 error type such as ExpiredTokenException. Empty unless the
        /// service reported one.
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Cancelled ignores the message and always reads "The query was stopped."
        /// </summary>
        public static AwsException Cancelled()
            => new AwsException(AwsErrorKind.Cancelled, "");

        static string Describe(AwsErrorKind kind, string message, string type)
        {
            switch (kind)
            {
                case AwsErrorKind.Signing:
                    return "Couldn't sign the AWS request: " + message;
                case AwsErrorKind.Service:
                    // With no message the type alone is shown. With neither, the exception text is
                    // empty.
                    if (message.Length == 0)
                        return type;
                    return type.Length == 0 ? message : type + ": " + message;
                case AwsErrorKind.Cancelled:
                    return "The query was stopped.";
                default:
                    return message;
            }
        }
    }
}

// Stands in for Google_GenerativeAI's API error (GenerativeAI.Exceptions), which no registry here
// serves: thrown when Gemini's API answers with an error status.
using System;

namespace GenerativeAI.Exceptions
{
    public class ApiException : Exception
    {
        public ApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}

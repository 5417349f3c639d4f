using System;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    // Raised when a cell value cannot be converted to the field's Elasticsearch
    // type.
    internal sealed class ESValueException : FormatException
    {
        /// <summary>
        /// Message names the field and the expected type, for example "Expected number".
        /// </summary>
        internal ESValueException(string column, string expected)
            : base($"Invalid value for Elasticsearch field '{column}'. Expected {expected}.")
        {
        }
    }
}

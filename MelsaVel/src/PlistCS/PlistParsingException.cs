/*
 * Exception for plist parsing that keeps the offending key and value and folds them into Message.
 */
using System;

namespace PlistCS
{
    public class PlistParsingException : Exception
    {
        public readonly string NodeKey;
        public readonly string NodeValue;
        private readonly string ErrorMessage;

        public PlistParsingException(
            string key, string value,
            string message)
        {
            NodeKey = key; 
            NodeValue = value;

            ErrorMessage = message;
        }

        public override string Message
        {
            get
            {
                // For example, "a", "1" and "bad" give "Key: a, Value: 1 - Message: bad". A null
                // key or value shows as empty text.
                return "Key: "+this.NodeKey+", Value: "+this.NodeValue+" - Message: "+this.ErrorMessage;
            }
        }

    }
}

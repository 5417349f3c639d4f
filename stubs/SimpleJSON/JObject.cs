// Stands in for SimpleJSON's JObject (a parsed JSON value), which no registry here serves. Only the
// members the app calls: HasKey, the key indexer, StringValue, IntValue, ArrayValue, ObjectValue.
using System.Collections.Generic;
using System.Globalization;

namespace SimpleJSON
{
    public class JObject
    {
        internal enum ValueKind { Null, Boolean, Number, String, Array, Object }

        internal ValueKind Kind;
        internal bool BooleanRaw;
        /// <summary>A number as it stands in the JSON text, so that it is written back unchanged.</summary>
        internal string NumberText;
        private string stringValue;
        private List<JObject> arrayValue;
        private Dictionary<string, JObject> objectValue;

        internal static JObject CreateNull() => new JObject { Kind = ValueKind.Null };
        internal static JObject CreateBoolean(bool value) => new JObject { Kind = ValueKind.Boolean, BooleanRaw = value };
        internal static JObject CreateNumber(string text) => new JObject { Kind = ValueKind.Number, NumberText = text };
        internal static JObject CreateString(string value) => new JObject { Kind = ValueKind.String, stringValue = value };
        internal static JObject CreateArray(List<JObject> items) => new JObject { Kind = ValueKind.Array, arrayValue = items };
        internal static JObject CreateObject(Dictionary<string, JObject> members) => new JObject { Kind = ValueKind.Object, objectValue = members };

        /// <summary>The string, or null when the value is not a JSON string.</summary>
        public string StringValue => Kind == ValueKind.String ? stringValue : null;

        /// <summary>The number as an int (fractions cut off), or 0 when the value is not a number.</summary>
        public int IntValue
        {
            get
            {
                if (Kind != ValueKind.Number) return 0;
                if (int.TryParse(NumberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)) return whole;
                return (int)double.Parse(NumberText, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The items, or null when the value is not an array.</summary>
        public List<JObject> ArrayValue => Kind == ValueKind.Array ? arrayValue : null;

        /// <summary>The members by name, or null when the value is not an object.</summary>
        public Dictionary<string, JObject> ObjectValue => Kind == ValueKind.Object ? objectValue : null;

        public bool HasKey(string key) => Kind == ValueKind.Object && objectValue.ContainsKey(key);

        public JObject this[string key] => objectValue[key];
    }
}

// Stands in for SimpleJSON's JSONEncoder, which no registry here serves: Encode writes a JObject, or
// plain .NET values (strings, numbers, booleans, dictionaries, arrays and lists), as JSON text.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSONEncoder
    {
        private static readonly JsonWriterOptions Options = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string Encode(object value)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, Options))
                {
                    Write(writer, value);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static void Write(Utf8JsonWriter writer, object value)
        {
            switch (value)
            {
                case null:
                    writer.WriteNullValue();
                    break;
                case JObject node:
                    WriteNode(writer, node);
                    break;
                case string text:
                    writer.WriteStringValue(text);
                    break;
                case char single:
                    writer.WriteStringValue(single.ToString());
                    break;
                case bool flag:
                    writer.WriteBooleanValue(flag);
                    break;
                case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    writer.WriteRawValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case IDictionary dictionary:
                    writer.WriteStartObject();
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        writer.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        Write(writer, entry.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case IEnumerable items:
                    writer.WriteStartArray();
                    foreach (var item in items) Write(writer, item);
                    writer.WriteEndArray();
                    break;
                default:
                    writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        private static void WriteNode(Utf8JsonWriter writer, JObject node)
        {
            switch (node.Kind)
            {
                case JObject.ValueKind.Object:
                    writer.WriteStartObject();
                    foreach (var pair in node.ObjectValue)
                    {
                        writer.WritePropertyName(pair.Key);
                        WriteNode(writer, pair.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JObject.ValueKind.Array:
                    writer.WriteStartArray();
                    foreach (var item in node.ArrayValue) WriteNode(writer, item);
                    writer.WriteEndArray();
                    break;
                case JObject.ValueKind.String:
                    writer.WriteStringValue(node.StringValue);
                    break;
                case JObject.ValueKind.Number:
                    writer.WriteRawValue(node.NumberText);
                    break;
                case JObject.ValueKind.Boolean:
                    writer.WriteBooleanValue(node.BooleanRaw);
                    break;
                default:
                    writer.WriteNullValue();
                    break;
            }
        }
    }
}

// Stands in for PlistCS's static Plist class (the single-file plist reader/writer), which no
// registry here serves. Only the members the app calls: readPlist(path), readPlistSource(text),
// writeXml(value) and writeXml(value, path). The parsing and XML writing are handed on to the
// served plist-cil package (Claunia.PropertyList); this class maps its node tree to the plain
// .NET values the app reads (Dictionary<string, object>, List<object>, string, int/long, double,
// bool, DateTime, byte[]) and back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Claunia.PropertyList;

namespace PlistCS
{
    public static class Plist
    {
        /// <summary>Reads an XML or binary plist file into plain .NET values.</summary>
        public static object readPlist(string path)
        {
            return FromNode(PropertyListParser.Parse(File.ReadAllBytes(path)));
        }

        /// <summary>Reads plist text (XML) into plain .NET values.</summary>
        public static object readPlistSource(string source)
        {
            return FromNode(PropertyListParser.Parse(Encoding.UTF8.GetBytes(source)));
        }

        /// <summary>Returns the value as XML plist text.</summary>
        public static string writeXml(object value)
        {
            return ToNode(value).ToXmlPropertyList();
        }

        /// <summary>Writes the value as an XML plist file.</summary>
        public static void writeXml(object value, string path)
        {
            File.WriteAllText(path, writeXml(value), new UTF8Encoding(false));
        }

        private static object FromNode(NSObject node)
        {
            switch (node)
            {
                case null:
                    return null;
                case NSDictionary dict:
                    var map = new Dictionary<string, object>();
                    foreach (var pair in dict) map[pair.Key] = FromNode(pair.Value);
                    return map;
                case NSArray array:
                    var list = new List<object>(array.Count);
                    foreach (var item in array) list.Add(FromNode(item));
                    return list;
                case NSString text:
                    return text.Content;
                case NSNumber number:
                    if (number.isBoolean()) return number.ToBool();
                    if (number.isInteger())
                    {
                        long whole = number.ToLong();
                        if (whole >= int.MinValue && whole <= int.MaxValue) return (int)whole;
                        return whole;
                    }
                    return number.ToDouble();
                case NSDate date:
                    return date.Date;
                case NSData data:
                    return data.Bytes;
                default:
                    throw new PlistParsingException(null, node.ToString(), "Unsupported plist node " + node.GetType().Name);
            }
        }

        private static NSObject ToNode(object value)
        {
            switch (value)
            {
                case null:
                    throw new ArgumentNullException(nameof(value), "A plist cannot hold a null value");
                case NSObject node:
                    return node;
                case string text:
                    return new NSString(text);
                case bool flag:
                    return new NSNumber(flag);
                case byte[] bytes:
                    return new NSData(bytes);
                case DateTime date:
                    return new NSDate(date);
                case float single:
                    return new NSNumber((double)single);
                case double real:
                    return new NSNumber(real);
                case decimal exact:
                    return new NSNumber((double)exact);
                case sbyte or byte or short or ushort or int or uint or long:
                    return new NSNumber(Convert.ToInt64(value));
                case ulong big:
                    return new NSNumber(unchecked((long)big));
                case IDictionary dictionary:
                    var dict = new NSDictionary();
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        if (entry.Value == null) continue;
                        dict.Add(Convert.ToString(entry.Key), ToNode(entry.Value));
                    }
                    return dict;
                case IEnumerable items:
                    var array = new NSArray(0);
                    foreach (var item in items) array.Add(ToNode(item));
                    return array;
                default:
                    throw new PlistParsingException(null, value.ToString(), "Cannot write a value of type " + value.GetType().Name + " to a plist");
            }
        }
    }
}

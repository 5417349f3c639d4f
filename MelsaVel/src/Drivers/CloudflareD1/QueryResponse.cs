/*
 * Types that Newtonsoft.Json fills from a D1 response. QueryResponseResult holds success, errors
 * and a list of QueryResponse. Each QueryResponse is read by ResponseConverter, which turns every
 * results object into a column-name-to-ICLValue dictionary. Arrays become hex blobs, JSON null
 * becomes a null value, and any other token is kept as a JToken. Writing is not supported.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Drivers.CloudflareD1;


/// <summary>
/// Duration and Changes have no JsonProperty, so they are matched by their own names, which
/// Newtonsoft compares without regard to case.
/// </summary>
public struct Meta
{
    [JsonProperty("served_by")] public string ServedBy { get; set; }
    public double Duration { get; set; }
    public int Changes { get; set; }
    [JsonProperty("last_row_id")] public int LastRowId { get; set; }
    [JsonProperty("changed_db")] public bool ChangedDb { get; set; }
    [JsonProperty("size_after")] public int SizeAfter { get; set; }
    [JsonProperty("rows_read")] public int RowsRead { get; set; }
    [JsonProperty("rows_written")] public int RowsWritten { get; set; }
}

public class ResponseConverter : JsonConverter<QueryResponse>
{
    public override QueryResponse ReadJson(JsonReader reader, Type objectType, QueryResponse existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        // Only a JSON object is accepted; any other token, a JSON null included, throws
        // JsonSerializationException.
        if (reader.TokenType == JsonToken.StartObject)
        {
            var q = new QueryResponse
            {
                Results = new List<Dictionary<string, ICLValue>>()
            };

            var jObject = JObject.Load(reader);

            foreach (var property in jObject.Properties())
            {
                // A "results" value that is not an array falls to the switch below and is ignored.
                if (property.Name == "results" && property.Value.Type == JTokenType.Array)
                {
                    foreach (var result in property.Value)
                    {
                        var xres = new Dictionary<string, ICLValue>();
                        var resultObject = result.ToObject<JObject>();

                        if (resultObject is not null)
                            foreach (var item in resultObject.Properties())
                            {
                                // bytes are sent as an array
                                if (item.Value.Type == JTokenType.Array)
                                {
                                    // get them as array of int
                                    var bytes = item.Value.ToObject<int[]>();
                                    if (bytes is not null)
                                    {
                                        var byteArray = new byte[bytes.Length];
                                        for (var i = 0; i < bytes.Length; i++)
                                        {
                                            // The byte cast keeps only the low 8 bits, so 255
                                            // gives FF and 256 gives 00.
                                            byteArray[i] = (byte)bytes[i];
                                        }

                                        // The Base64 round trip returns the same bytes, so the
                                        // text is BitConverter's uppercase hex with dashes
                                        // removed: [1, 171] becomes "01AB".
                                        var hex = BitConverter.ToString(Convert.FromBase64String(Convert.ToBase64String(byteArray))).Replace("-", "");


                                        xres.Add(item.Name, new CLValueBase64(hex));
                                        continue;
                                    }
                                }

                                // Non-array values are stored as the JToken itself; JSON null
                                // becomes a C# null.
                                xres.Add(item.Name,
                                    new CLValue(item.Value.Type == JTokenType.Null ? null : item.Value));
                            }


                        q.Results.Add(xres);
                    }
                }
                else
                {
                    // Besides results, only success and meta are read; other properties are
                    // skipped, and Meta keeps its default when absent.
                    switch (property.Name)
                    {
                        case "success":
                            q.Success = property.Value.ToObject<bool>();
                            break;
                        case "meta":
                            q.Meta = property.Value.ToObject<Meta>();
                            break;
                    }
                }
            }

            return q;
        }

        throw new JsonSerializationException("Invalid token type");
    }


    public override void WriteJson(JsonWriter writer, QueryResponse value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// The attribute routes every QueryResponse through ResponseConverter, including the items of
/// QueryResponseResult.Result.
/// </summary>
[JsonConverter(typeof(ResponseConverter))]
public struct QueryResponse
{
    public List<Dictionary<string, ICLValue>> Results { get; set; }
    public bool Success { get; set; }
    public Meta Meta { get; set; }
}

public struct QueryError
{
    public int Code { get; set; }
    public string Message { get; set; }
}

public struct QueryResponseResult
{
    [JsonProperty("result")] public List<QueryResponse> Result { get; set; }
    public bool Success { get; set; }
    public List<QueryError> Errors { get; set; }
}

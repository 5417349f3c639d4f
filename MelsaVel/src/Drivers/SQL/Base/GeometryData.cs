/*
 * Turns a geometry value stored as bytes into WKT text or into a GeoJSON-style dictionary, and
 * turns text back into ST_GeomFromText SQL expressions. In the MySQL layout, a 4-byte SRID comes
 * before the WKB. In the PostGIS layout, the WKB type word may carry dimension and SRID flags in
 * its high byte. WktString and Coordinates reset the shared cursor ptr and srid, then call the
 * recursive GetWktString or ParseCoordinates. These read headers, counts and doubles through
 * GetInt, GetDouble and the point helpers, and each read moves ptr forward. The WKT that WktString
 * produces (a ",srid" suffix for MySQL, a "SRID=n;" prefix for PostGIS) is the form
 * GetGeometryUpdate and GetPostGisUpdate accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// Each instance holds one value. buffer and bufferLength are fixed at construction, while ptr
    /// and srid are overwritten by every parse, so one instance holds only one cursor at a time.
    /// </summary>
    class GeometryData
    {
        /// <summary>
        /// Selects whether a 4-byte SRID is read before the WKB (MySQL) and whether the high byte
        /// of the type word is decoded for flags (PostGIS).
        /// </summary>
        public enum GeoDecoder
        {
            MySQL = 0, PostGIS = 1
        }

        /// <summary>
        /// Copies length bytes from unmanaged memory into a new array. A negative length becomes 0,
        /// and a zero pointer leaves the array filled with zeros.
        /// </summary>
        public GeometryData(IntPtr bytes, int length, GeoDecoder decoder)
        {
            this.decoder = decoder;
            bufferLength = Math.Max(0, length);
            buffer = new byte[bufferLength];
            if (bytes != IntPtr.Zero && bufferLength > 0)
            {
                System.Runtime.InteropServices.Marshal.Copy(bytes, buffer, 0, bufferLength);
            }
        }

        /// <summary>
        /// Keeps the caller's array itself, not a copy. A null array becomes empty, and length is
        /// clamped to the array size, so length 20 with a 16-byte array gives 16.
        /// </summary>
        public GeometryData(byte[] bytes, int length, GeoDecoder decoder)
        {
            this.decoder = decoder;
            buffer = bytes ?? Array.Empty<byte>();
            bufferLength = Math.Max(0, Math.Min(length, buffer.Length));
        }

        public string WktString()
        {
            // ptr and srid are reset so that calling this again parses from the start instead of
            // continuing where the last parse stopped.
            ptr = 0;
            srid = 0;

            if (decoder == GeoDecoder.MySQL)
            {
                // Nine bytes is the 4-byte SRID plus the 5-byte WKB header, which is the least
                // that can hold a geometry.
                if (bufferLength < 9)
                {
                    return null;
                }

                srid = GetInt(buffer, ptr);
                ptr += Int32Size;
            }

            // Passing true marks the outermost geometry, so only that level appends the MySQL SRID
            // suffix.
            return GetWktString(true);
        }

        /// <summary>
        /// This is aimed to parse the WKT string generate by melsavel, instead of actual geometry data from the DB related to the geographic, the format is
        /// POINT(x y)/LINESTRING(x1 y1,x2 x2,...)/POLYGON(...., ...., ...) etc
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetGeometryUpdate(string value, bool isOdd)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // Blank input becomes the unquoted SQL literal NULL.
                return "NULL";
            }

            var v = value.Trim();
            // Text ending with ")" has no trailing SRID, so it is wrapped whole, with each single
            // quote doubled for the SQL string literal.
            if (v.EndsWith(")"))
            {
                return $"ST_GeomFromText('{v.Replace("'", "''")}')";
            }

            // Example: "LINESTRING(1 2,3 4),4326" splits into "LINESTRING(1 2", "3 4)" and "4326".
            // The last part is an integer, so the first two parts are rejoined with "," to rebuild
            // the geometry text.
            string[] e = v.Split(',');
            if (e.Count() >= 2 && int.TryParse(e.Last().Trim(), out var _))
            {
                var srid = e.Last().Trim();
                // When isOdd is true, the two-argument form is used without the axis-order option.
                if (isOdd)
                {
                    return $"ST_GeomFromText('{string.Join(",", e.Take(e.Count() - 1)).Replace("'", "''")}',{srid})";
                }

                return $"ST_GeomFromText('{string.Join(",", e.Take(e.Count() - 1)).Replace("'", "''")}',{srid},'axis-order=long-lat')";
            }

            return $"ST_GeomFromText('{v.Replace("'", "''")}')";
        }

        /// <summary>
        /// unlike MySQL, PostGIS, ST_GeometryFromText('SRID=4326; POINT(x y)'), is much different, has a different format, and it has other varients. see https://postgis.net/docs/ST_GeomFromText.html 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetPostGisUpdate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "NULL";
            }

            var v = value.Trim();
            // Text that already starts with an ST_ call, in any letter case, is returned
            // unchanged.
            if (v.ToLower().StartsWith("st_"))
            {
                return v;
            }

            // This check is case-sensitive, so text starting with a lower-case "srid" is wrapped
            // whole.
            if (!v.StartsWith("SRID"))
            {
                return $"ST_GeomFromText('{v.Replace("'", "''")}')";
            }

            string[] e = v.Split(';');
            if (e.Count() >= 2)
            {
                // Example: "SRID=4326;POINT(1 2)" splits on ";". The first part, "SRID=4326",
                // yields "4326" after "=", and the result is ST_GeomFromText('POINT(1
                // 2)',4326,'axis-order=long-lat').
                var srid = e.First().Split('=').Last().Trim();
                // If the SRID is not an integer, the whole text is wrapped at the end.
                if (int.TryParse(srid, out var _))
                {
                    return $"ST_GeomFromText('{string.Join(";", e.Skip(1)).Replace("'", "''")}',{srid},'axis-order=long-lat')";
                }
            }

            return $"ST_GeomFromText('{v.Replace("'", "''")}')";
        }

        /// <summary>
        /// Change the byte array to bit string.
        /// </summary>
        /// <param name="padLength">Add more bit when the input array is not fully filled the padded space</param>
        /// <returns></returns>
        public string BitString(int padLength)
        {
            // Returns null for an empty buffer. Otherwise the result is always exactly padLength
            // characters long.
            if (bufferLength == 0)
            {
                return null;
            }

            // Only as many bits are read as fit in padLength. For a 2-byte buffer with padLength
            // 12, 12 of the 16 bits are read.
            int length = bufferLength << 3; // * 8
            if (length > padLength)
            {
                length = padLength;
            }

            var characters = new char[padLength];
            for (var i = 0; i < characters.Length; i++)
            {
                characters[i] = '0';
            }

            // Fills the characters from right to left, starting at bit 0 of the last byte.
            // Example: buffer [5, 3] with padLength 12 puts the 8 bits of 3 in the last eight
            // places and the low 4 bits of 5 in front, giving "010100000011".
            for (var i = 0; i < length;)
            {
                int offset = i % 8;
                long index = bufferLength - 1 - (i >> 3);

                i += 1;
                characters[padLength - i] = (buffer[index] & (1 << offset)) != 0 ? '1' : '0';
            }

            return new string(characters);
        }

        private string GetWktString(bool root)
        {
            // Needs 5 header bytes (byte order plus type word) from the cursor. A truncated header
            // gives null.
            if (ptr < 0 || ptr + HeaderSize > bufferLength)
            {
                return null;
            }

            // WKB marks little-endian data with 0x01. Any other byte-order flag returns this
            // message text instead of null.
            if (buffer[ptr] != 0x01)
            {
                return "Byte order not yet supported";
            }

            ptr += 1;
            // Only the low byte of the 4-byte type word is taken as the type. After moving ptr
            // past the word, ptr - 1 points at its high byte, which is where the PostGIS flags are
            // read.
            WkbType type = (WkbType)buffer[ptr];
            ptr += Int32Size;

            int geoDimension;
            // Worked values for the high byte: 32 gives an SRID and dimension 0 (2 coordinates);
            // 160 gives an SRID and dimension 2 (3 coordinates); 128 gives no SRID and dimension
            // 2; 64 gives no SRID and dimension 1. MySQL data always uses dimension 0.
            if (decoder == GeoDecoder.PostGIS && buffer[ptr - 1] % 64 != 0) // 64 = 2 ^ 6 and it is the flag of the space type
            {
                if (ptr + Int32Size > bufferLength)
                {
                    return null;
                }

                srid = GetInt(buffer, ptr);
                geoDimension = (buffer[ptr - 1] - 32) / 64;
                ptr += Int32Size;
            }
            else if (decoder == GeoDecoder.PostGIS)
            {
                geoDimension = buffer[ptr - 1] / 64;
            }
            else
            {
                geoDimension = 0;
            }

            string wkt;
            // srid is a field, so a value read by an outer PostGIS geometry is still set when
            // nested items are read.
            if (decoder == GeoDecoder.PostGIS && srid > 0)
            {
                wkt = $"SRID={srid};{GetGeoTypeString(type)}(";
            }
            else
            {
                wkt = $"{GetGeoTypeString(type)}(";
            }

            switch (type)
            {
                case WkbType.POINT:
                    wkt += GetPointString(geoDimension);
                    break;
                case WkbType.LINESTRING:
                case WkbType.CIRCULARSTRING:
                    // If the count cannot be read, GetInt returns 0 and the list comes out empty.
                    int count = GetInt(buffer, ptr);
                    ptr += Int32Size;
                    for (uint i = 0; i < count; i++)
                    {
                        // Running past bufferLength returns the text "Unsupported" instead of a
                        // partial WKT.
                        if (ptr >= bufferLength)
                        {
                            return "Unsupported";
                        }
                        wkt += $"{GetPointString(geoDimension)}{((i < count - 1) ? "," : "")}";
                    }
                    break;
                case WkbType.POLYGON:
                case WkbType.TRIANGLE:
                    var ringCount = GetInt(buffer, ptr);
                    ptr += Int32Size;
                    for (uint r = 0; r < ringCount; r++)
                    {
                        var pointCount = GetInt(buffer, ptr);
                        ptr += Int32Size;

                        wkt += "(";
                        for (uint p = 0; p < pointCount; p++)
                        {
                            if (ptr >= bufferLength)
                            {
                                return "Unsupported";
                            }

                            wkt += $"{GetPointString(geoDimension)}{((p < pointCount - 1) ? "," : "")}";
                        }

                        wkt += $"){((r < ringCount - 1) ? "," : "")}";
                    }
                    break;

                case WkbType.MULTIPOINT:
                    var pointCountMP = GetInt(buffer, ptr);
                    // Skips the count and then the 5-byte header of the first child point, whose
                    // flags are not read.
                    ptr += Int32Size + 5;

                    for (uint i = 0; i < pointCountMP; i++)
                    {
                        if (ptr >= bufferLength)
                        {
                            return "Unsupported";
                        }
                        wkt += $"{GetPointString(geoDimension)}{((i < pointCountMP - 1) ? "," : "")}";
                        // Moves past the header of the next child point.
                        ptr += Int32Size + 1;
                    }
                    // Undoes the header skip after the last child, so ptr ends just after the
                    // final coordinates.
                    ptr -= 5; // EOF

                    break;
                case WkbType.MULTILINESTRING:
                    var lineCountML = GetInt(buffer, ptr);
                    // Same header-skipping scheme as MULTIPOINT: each child line's 5-byte header
                    // is skipped here and again after each line, and the final skip is undone at
                    // the end.
                    ptr += Int32Size + 5;

                    for (uint l = 0; l < lineCountML; l++)
                    {
                        if (ptr >= bufferLength)
                        {
                            return "Unsupported";
                        }
                        var pointCount = GetInt(buffer, ptr);
                        ptr += Int32Size;

                        wkt += "(";
                        for (uint p = 0; p < pointCount; p++)
                        {
                            if (ptr >= bufferLength)
                            {
                                return "Unsupported";
                            }
                            wkt += $"{GetPointString(geoDimension)}{((p < pointCount - 1) ? "," : "")}";
                        }
                        ptr += Int32Size + 1;
                        wkt += $"){((l < lineCountML - 1) ? "," : "")}";
                    }
                    ptr -= 5; // EOF
                    break;

                case WkbType.MULTIPOLYGON:
                case WkbType.POLYHEDRALSURFACE:
                case WkbType.TIN:
                    var polyCountMP = GetInt(buffer, ptr);
                    // The polygon form gains one more level of nesting. The 5-byte header of each
                    // child polygon is skipped in the same way as for MULTIPOINT.
                    ptr += Int32Size + 5;

                    for (uint poly = 0; poly < polyCountMP; poly++)
                    {
                        if (ptr >= bufferLength)
                        {
                            return "Unsupported";
                        }
                        var ringCountMP = GetInt(buffer, ptr);
                        ptr += Int32Size;

                        wkt += "(";
                        for (uint r = 0; r < ringCountMP; r++)
                        {
                            if (ptr >= bufferLength)
                            {
                                return "Unsupported";
                            }
                            var pointCount = GetInt(buffer, ptr);
                            ptr += Int32Size;

                            wkt += "(";
                            for (uint p = 0; p < pointCount; p++)
                            {
                                if (ptr >= bufferLength)
                                {
                                    return "Unsupported";
                                }
                                wkt += $"{GetPointString(geoDimension)}{((p < pointCount - 1) ? "," : "")}";
                            }

                            wkt += $"){((r < ringCountMP - 1) ? "," : "")}"; // polygon(x,x),polygon(x,x,x,x)
                        }

                        wkt += $"){((poly < polyCountMP - 1) ? "," : "")}"; // multi(polygon(x), polygon(s,d))
                        ptr += Int32Size + 1;
                    }
                    ptr -= 5;
                    break;

                case WkbType.GEOMETRYCOLLECTION:
                case WkbType.COMPOUNDCURVE:
                case WkbType.CURVEPOLYGON:
                case WkbType.MULTICURVE:
                case WkbType.MULTISURFACE:
                    // Unlike the multi types above, each child is parsed by a recursive call that
                    // reads its own header, while ptr keeps moving forward through the shared
                    // buffer.
                    var itemCounti = GetInt(buffer, ptr);
                    ptr += Int32Size;
                    for (uint i = 0; i < itemCounti; i++)
                    {
                        // Passing false keeps nested items from appending the MySQL SRID suffix.
                        wkt += GetWktString(false);
                        wkt += $"{((i < itemCounti - 1) ? "," : "")}";
                    }
                    break;
                default:
                    return "Unsupported";
            }

            wkt += ")";

            // Example: a MySQL point with SRID 4326 becomes "POINT(1 2),4326". An SRID of 0 adds
            // no suffix.
            if (decoder == GeoDecoder.MySQL && srid > 0 && root)
            {
                wkt += $",{srid}";
            }

            return wkt;
        }

        /// <summary>
        /// Maps each type code to its enum name. For an unknown code, the "Unsupported Type" text
        /// is built but then discarded, because the switch default returns "Unsupported".
        /// </summary>
        private string GetGeoTypeString(WkbType type)
        {
            switch (type)
            {
                case WkbType.POINT:
                    return nameof(WkbType.POINT);
                case WkbType.LINESTRING:
                    return nameof(WkbType.LINESTRING);
                case WkbType.POLYGON:
                    return nameof(WkbType.POLYGON);
                case WkbType.MULTIPOINT:
                    return nameof(WkbType.MULTIPOINT);
                case WkbType.MULTILINESTRING:
                    return nameof(WkbType.MULTILINESTRING);
                case WkbType.MULTIPOLYGON:
                    return nameof(WkbType.MULTIPOLYGON);
                case WkbType.GEOMETRYCOLLECTION:
                    return nameof(WkbType.GEOMETRYCOLLECTION);
                case WkbType.CIRCULARSTRING:
                    return nameof(WkbType.CIRCULARSTRING);
                case WkbType.COMPOUNDCURVE:
                    return nameof(WkbType.COMPOUNDCURVE);
                case WkbType.CURVEPOLYGON:
                    return nameof(WkbType.CURVEPOLYGON);
                case WkbType.MULTICURVE:
                    return nameof(WkbType.MULTICURVE);
                case WkbType.POLYHEDRALSURFACE:
                    return nameof(WkbType.POLYHEDRALSURFACE);
                case WkbType.TIN:
                    return nameof(WkbType.TIN);
                case WkbType.TRIANGLE:
                    return nameof(WkbType.TRIANGLE);
                case WkbType.MULTISURFACE:
                    return nameof(WkbType.MULTISURFACE);
                default:
                    return "Unsupported Type";
            }
        }

        private int GetInt(byte[] bytes, int offset)
        {
            // Bounds are checked against bufferLength, not buffer.Length, so a read past the given
            // length returns 0 instead of throwing. BitConverter uses the machine's byte order.
            if (offset < 0 || offset + Int32Size > bufferLength)
            {
                return 0;
            }

            return BitConverter.ToInt32(bytes, offset);
        }

        private double GetDouble(byte[] bytes, int offset)
        {
            // A double needs 8 bytes. If they are not all within bufferLength, the result is 0.
            if (offset < 0 || offset + DoubleSize > bufferLength)
            {
                return 0;
            }

            return BitConverter.ToDouble(bytes, offset);
        }

        /// <summary>
        /// Applies the same reset and MySQL SRID prefix handling as WktString, but returns a
        /// dictionary instead of text.
        /// </summary>
        public Dictionary<string, object>? Coordinates()
        {
            ptr = 0;
            srid = 0;
            if (decoder == GeoDecoder.MySQL)
            {
                if (bufferLength < 9)
                {
                    return null;
                }

                srid = GetInt(buffer, ptr);
                ptr += Int32Size;
            }
            return ParseCoordinates();
        }

        /// <summary>
        /// Unlike GetWktString, every failure here gives null, including a byte order other than
        /// 0x01. So one bad child makes the whole result null.
        /// </summary>
        private Dictionary<string, object>? ParseCoordinates()
        {
            if (ptr < 0 || ptr + HeaderSize > bufferLength)
            {
                return null;
            }

            if (buffer[ptr] != 0x01)
            {
                return null;
            }

            ptr += 1;
            WkbType type = (WkbType)buffer[ptr];
            ptr += Int32Size;

            int geoDimension;
            if (decoder == GeoDecoder.PostGIS && buffer[ptr - 1] % 64 != 0)
            {
                if (ptr + Int32Size > bufferLength)
                {
                    return null;
                }
                srid = GetInt(buffer, ptr);
                geoDimension = (buffer[ptr - 1] - 32) / 64;
                ptr += Int32Size;
            }
            else if (decoder == GeoDecoder.PostGIS)
            {
                geoDimension = buffer[ptr - 1] / 64;
            }
            else
            {
                geoDimension = 0;
            }

            // Every supported type needs at least one more byte after the header.
            if (ptr >= bufferLength)
            {
                return null;
            }

            // Initialize coordinate arrays
            var coordinates = new List<object>();
            // One list is reused for every polygon ring, which is why each ring is copied before
            // the list is cleared.
            var ringCoordinates = new List<object>();

            switch (type)
            {
                case WkbType.POINT:
                    if (!CanReadPoint(geoDimension))
                    {
                        return null;
                    }
                    // GetPoint reads and moves past every coordinate (2 to 4), but only X and Y go
                    // into the result, so Z and M values are dropped.
                    var point = GetPoint(geoDimension);
                    return new Dictionary<string, object>
                    {
                        { "type", "Point" },
                        { "coordinates", new List<double> { point[0], point[1]} }
                    };

                case WkbType.LINESTRING:
                case WkbType.CIRCULARSTRING:
                    if (ptr + Int32Size > bufferLength)
                    {
                        return null;
                    }
                    var count = GetInt(buffer, ptr);
                    // A negative count read from the buffer is treated as corrupt data and gives
                    // null.
                    if (count < 0)
                    {
                        return null;
                    }
                    ptr += Int32Size;
                    for (uint i = 0; i < count; i++)
                    {
                        if (!CanReadPoint(geoDimension))
                        {
                            return null;
                        }
                        var p = GetPoint(geoDimension);
                        coordinates.Add(new List<double> { p[0], p[1] });
                    }
                    return new Dictionary<string, object>
                    {
                        { "type", "LineString" },
                        { "coordinates", coordinates }
                    };

                case WkbType.POLYGON:
                case WkbType.TRIANGLE: // Triangle is a Polygon with 4 points (last point equals first point)
                    if (ptr + Int32Size > bufferLength)
                    {
                        return null;
                    }
                    var ringCount = GetInt(buffer, ptr);
                    if (ringCount < 0)
                    {
                        return null;
                    }
                    ptr += Int32Size;
                    for (uint r = 0; r < ringCount; r++)
                    {
                        if (ptr + Int32Size > bufferLength)
                        {
                            return null;
                        }
                        var pointCount = GetInt(buffer, ptr);
                        if (pointCount < 0)
                        {
                            return null;
                        }
                        ptr += Int32Size;
                        for (uint p = 0; p < pointCount; p++)
                        {
                            if (!CanReadPoint(geoDimension))
                            {
                                return null;
                            }
                            var p_ = GetPoint(geoDimension);
                            ringCoordinates.Add(new List<double> { p_[0], p_[1] });
                        }
                        // Copying with ToList keeps the stored ring from being emptied by the
                        // Clear that follows.
                        coordinates.Add(ringCoordinates.ToList());
                        ringCoordinates.Clear();
                    }
                    return new Dictionary<string, object>
                    {
                        { "type", "Polygon" },
                        { "coordinates", coordinates }
                    };

                case WkbType.MULTIPOINT:
                    if (ptr + Int32Size > bufferLength)
                    {
                        return null;
                    }
                    var pointCount_ = GetInt(buffer, ptr);
                    if (pointCount_ < 0)
                    {
                        return null;
                    }
                    ptr += Int32Size;
                    for (uint i = 0; i < pointCount_; i++)
                    {
                        // Each child is a complete WKB point with its own header, so it is parsed
                        // recursively. Its coordinates must come back as a List<double>, otherwise
                        // the whole result is null.
                        var pointData = ParseCoordinates();
                        if (pointData != null && pointData.TryGetValue("coordinates", out var coord) &&
                            coord is List<double> c)
                        {
                            coordinates.Add(c);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    return new Dictionary<string, object>
                    {
                        { "type", "MultiPoint" },
                        { "coordinates", coordinates }
                    };

                case WkbType.MULTILINESTRING:
                    if (ptr + Int32Size > bufferLength)
                    {
                        return null;
                    }
                    var lineCount = GetInt(buffer, ptr);
                    if (lineCount < 0)
                    {
                        return null;
                    }
                    ptr += Int32Size;
                    for (uint i = 0; i < lineCount; i++)
                    {
                        // A child is accepted only if its coordinates come back as a List<object>.
                        var lineStringData = ParseCoordinates();
                        if (lineStringData != null &&
                            lineStringData.TryGetValue("coordinates", out var lineStringCoords) &&
                            lineStringCoords is List<object> line)
                        {
                            coordinates.Add(line);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    return new Dictionary<string, object>
                    {
                        { "type", "MultiLineString" },
                        { "coordinates", coordinates }
                    };

                case WkbType.MULTIPOLYGON:
                case WkbType.POLYHEDRALSURFACE:
                case WkbType.TIN:
                    if (ptr + Int32Size > bufferLength)
                    {
                        return null;
                    }
                    var polyCount = GetInt(buffer, ptr);
                    if (polyCount < 0)
                    {
                        return null;
                    }
                    ptr += Int32Size;
                    for (uint i = 0; i < polyCount; i++)
                    {
                        var polygonData = ParseCoordinates();
                        if (polygonData != null &&
                            polygonData.TryGetValue("coordinates", out var polyCoords) &&
                            polyCoords is List<object> poly)
                        {
                            coordinates.Add(poly);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    return new Dictionary<string, object>
                    {
                        { "type", "MultiPolygon" },
                        { "coordinates", coordinates }
                    };

                case WkbType.GEOMETRYCOLLECTION:
                case WkbType.COMPOUNDCURVE:
                case WkbType.CURVEPOLYGON:
                case WkbType.MULTICURVE:
                case WkbType.MULTISURFACE:
                    if (ptr + Int32Size > bufferLength)
                    {
                        return null;
                    }
                    var geometryCount = GetInt(buffer, ptr);
                    if (geometryCount < 0)
                    {
                        return null;
                    }
                    ptr += Int32Size;
                    for (uint i = 0; i < geometryCount; i++)
                    {
                        // Children are stored as whole dictionaries. All five collection-like
                        // types are reported as "GeometryCollection".
                        var geometryData = ParseCoordinates();
                        if (geometryData == null)
                        {
                            return null;
                        }
                        coordinates.Add(geometryData);
                    }
                    // GEOMETRYCOLLECTION uses 'geometries' instead of 'coordinates'
                    return new Dictionary<string, object>
                    {
                        { "type", "GeometryCollection" },
                        { "geometries", coordinates }
                    };

                default:
                    return null; // Unsupported type
            }
        }

        /// <summary>
        /// Formats 2 to 4 doubles separated by single spaces, with no leading space, moving ptr 8
        /// bytes per value. For example, a 3-coordinate point moves ptr 24 bytes.
        /// </summary>
        private string GetPointString(int geoDimension)
        {
            double v;
            string s = string.Empty;
            var dimension = CoordinateDimension(geoDimension);
            for (var i = 0; i < dimension; i++)
            {
                v = GetDouble(buffer, ptr);
                ptr += DoubleSize;

                if (i == 0)
                {
                    string r = SystemService.PrintFloat(v.ToString());
                    s += r;
                }
                else
                {
                    string r = " " + SystemService.PrintFloat(v.ToString());
                    s += r;
                }
            }

            return s;
        }

        /// <summary>
        /// Returns every coordinate read. Callers keep only the first two.
        /// </summary>
        private List<double> GetPoint(int geoDimension)
        {
            var coordinates = new List<double>();
            double v;
            var dimension = CoordinateDimension(geoDimension);
            for (var i = 0; i < dimension; i++)
            {
                v = GetDouble(buffer, ptr);
                ptr += DoubleSize;

                coordinates.Add(v);
            }
            return coordinates;
        }

        private static int CoordinateDimension(int geoDimension)
        {
            // Dimensions 1 and 2 both fall to the default case and give 3 coordinates.
            return geoDimension switch
            {
                0 => 2, // X Y
                3 => 4, // X Y Z M
                _ => 3  // X Y (Z | M)
            };
        }

        /// <summary>
        /// Example: a 2-coordinate point needs 16 bytes, so with ptr 10 and bufferLength 25 the
        /// check fails because 26 &gt; 25.
        /// </summary>
        private bool CanReadPoint(int geoDimension)
        {
            var pointSize = CoordinateDimension(geoDimension) * DoubleSize;
            return ptr >= 0 && ptr + pointSize <= bufferLength;
        }

        /// <summary>
        /// These codes are compared with the low byte of the type word. Any other value reaches the
        /// default branches.
        /// </summary>
        private enum WkbType : int
        {
            POINT = 1,
            LINESTRING = 2,
            POLYGON = 3,
            MULTIPOINT = 4,
            MULTILINESTRING = 5,
            MULTIPOLYGON = 6,
            GEOMETRYCOLLECTION = 7,

            // ISO SQL/MM Part 3.
            CIRCULARSTRING = 8,
            COMPOUNDCURVE = 9,
            CURVEPOLYGON = 10,
            MULTICURVE = 11,
            MULTISURFACE = 12,
            POLYHEDRALSURFACE = 15,
            TIN = 16,
            TRIANGLE = 17
        }

        private const int Int32Size = 4;
        private const int DoubleSize = 8;
        /// <summary>
        /// The header is 1 byte-order byte plus the 4-byte type word.
        /// </summary>
        private const int HeaderSize = 5;

        /// <summary>
        /// Can be smaller than buffer.Length, and every bounds check uses this value.
        /// </summary>
        private readonly int bufferLength;
        private readonly byte[] buffer;
        /// <summary>
        /// Read cursor shared by all parse methods, including recursive calls. It is reset only by
        /// WktString and Coordinates.
        /// </summary>
        private int ptr;
        /// <summary>
        /// Set from the MySQL prefix or from a PostGIS header flagged with an SRID. The most recent
        /// value read is the one kept.
        /// </summary>
        private int srid;
        private readonly GeoDecoder decoder;
    }
}

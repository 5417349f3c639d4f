using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using DuckDB.NET.Data;

namespace MelsaVel.Source.Drivers.DuckDB;

/// <summary>
/// Reads DuckDB cells that the reader's own GetValue cannot hand over for display.
/// </summary>
internal static class DuckDBDataReaderExtensions {
    private static readonly MethodInfo GetFieldValueMethod = typeof(DuckDBDataReader).GetMethod(nameof(DuckDBDataReader.GetFieldValue));

    /// <summary>
    /// A LIST cell as an array, nested lists as nested arrays and NULL elements as null.
    /// GetValue throws on a list that holds a NULL, so the list is read with nullable elements.
    /// </summary>
    public static object[] ReadListForDisplay(this DuckDBDataReader reader, int ordinal) {
        var type = WithNullableElements(reader.GetFieldType(ordinal));
        try {
            return ToArray((IList)GetFieldValueMethod.MakeGenericMethod(type).Invoke(reader, new object[] { ordinal }));
        } catch (TargetInvocationException error) when (error.InnerException != null) {
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            throw;
        }
    }

    /// <summary>
    /// The 64-bit integer DuckDB stores for a temporal cell (for TIME_NS, nanoseconds since
    /// midnight), as the reader hands it over.
    /// </summary>
    public static long GetRawTemporalInt64(this DuckDBDataReader reader, int ordinal) {
        return Convert.ToInt64(reader.GetProviderSpecificValue(ordinal), CultureInfo.InvariantCulture);
    }

    private static Type WithNullableElements(Type type) {
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
            return typeof(List<>).MakeGenericType(WithNullableElements(type.GetGenericArguments()[0]));
        }
        return type.IsValueType && Nullable.GetUnderlyingType(type) == null
            ? typeof(Nullable<>).MakeGenericType(type)
            : type;
    }

    private static object[] ToArray(IList list) {
        var items = new object[list.Count];
        for (var index = 0; index < list.Count; index++) {
            items[index] = list[index] is IList nested and not Array ? ToArray(nested) : list[index];
        }
        return items;
    }
}

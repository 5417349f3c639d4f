/*
 * Turns one fetched MySQL row, given as native value pointers and byte lengths, into a
 * CompactRowData by importing each non-null column into the row's page. Geometry and BIT values
 * are copied into a managed array and imported as decoded text together with the raw bytes. Other
 * values are imported as UTF-8 straight from the pointer when they validate, or as a hex string
 * when they do not. CompactMySqlColumnPlan resolves the column kinds once per column list. With a
 * plan, AddRow also skips validation for numeric and temporal types; without one, kinds are
 * resolved again per value and every text-like value is validated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Core
{
  /// <summary>
  /// Holds one kind per column position so type inspection happens once per column list rather than
  /// per row; slot i matches columns[i], values[i] and lengths[i].
  /// </summary>
  internal sealed class CompactMySqlColumnPlan
  {
    private readonly CompactMySqlColumnKind[] Kinds;

    internal CompactMySqlColumnPlan(List<ColumnInterface> columns)
    {
      Kinds = new CompactMySqlColumnKind[columns.Count];
      for (int i = 0; i < columns.Count; i++)
      {
        Kinds[i] = ResolveKind(columns[i]);
      }
    }

    internal int Count => Kinds.Length;

    internal CompactMySqlColumnKind KindAt(int slot) => Kinds[slot];

    /// <summary>
    /// Geometry is tested before BIT, so a column matching both is treated as geometry; anything
    /// outside the ASCII list falls through to validation.
    /// </summary>
    internal static CompactMySqlColumnKind ResolveKind(ColumnInterface column)
    {
      if (column.IsGeometry())
      {
        return CompactMySqlColumnKind.Geometry;
      }
      if (column.Type == DataType.MS_BIT)
      {
        return CompactMySqlColumnKind.Bit;
      }
      if (IsGuaranteedAscii(column.Type))
      {
        return CompactMySqlColumnKind.TrustedAscii;
      }
      return CompactMySqlColumnKind.ValidateUtf8OrHex;
    }

    /// <summary>
    /// Any DataType not listed here, including members added later, returns false and is therefore
    /// validated.
    /// </summary>
    private static bool IsGuaranteedAscii(DataType type)
    {
      switch (type)
      {
        // MySQL temporal, numeric, and year protocol values are ASCII. ENUM/SET are
        // deliberately not included: their text comes from schema metadata and is
        // outside the result-buffer invariant being relied upon here.
        case DataType.MS_DATE:
        case DataType.MS_DATETIME:
        case DataType.MS_DECIMAL:
        case DataType.MS_DOUBLE:
        case DataType.MS_FLOAT:
        case DataType.MS_INT24:
        case DataType.MS_LONG:
        case DataType.MS_LONGLONG:
        case DataType.MS_NEWDATE:
        case DataType.MS_NEWDECIMAL:
        case DataType.MS_SHORT:
        case DataType.MS_TIME:
        case DataType.MS_TIMESTAMP:
        case DataType.MS_TINY:
        case DataType.MS_YEAR:
          return true;
        default:
          return false;
      }
    }
  }

  internal static class CompactMySqlRowWriter
  {
    /// <summary>
    /// A plan must be built from the same column list, because the planned path loops to plan.Count
    /// and reads columns[i] only for the BIT size.
    /// </summary>
    internal static RowInterface AddRow(
      IntPtr[] values,
      int[] lengths,
      List<ColumnInterface> columns,
      CompactRowBuilder builder,
      CompactMySqlColumnPlan plan = null)
    {
      // During an active MySQL session the values pointer is only valid until the next
      // mysql_stmt_fetch. BLOB/GEOMETRY/BIT hex are materialized into owned storage here.
      if (plan != null)
      {
        return AddPlannedRow(values, lengths, columns, builder, plan);
      }
      return AddLegacyRow(values, lengths, columns, builder);
    }

    private static RowInterface AddPlannedRow(
      IntPtr[] values,
      int[] lengths,
      List<ColumnInterface> columns,
      CompactRowBuilder builder,
      CompactMySqlColumnPlan plan)
    {
      // The out page and offset let each value be written straight into the row's backing page.
      CompactRowData row = builder.CreateRow(out CompactRowPage page, out int offset);
      for (int i = 0; i < plan.Count; i++)
      {
        IntPtr value = values[i];
        // A zero pointer leaves the slot as CreateRow made it, with nothing imported.
        if (value == IntPtr.Zero)
        {
          continue;
        }

        int length = lengths[i];
        CompactMySqlColumnKind kind = plan.KindAt(i);
        if (kind == CompactMySqlColumnKind.Geometry || kind == CompactMySqlColumnKind.Bit)
        {
          ColumnInterface column = columns[i];
          // The copy keeps the bytes usable after the native buffer is reused.
          byte[] bytes = new byte[length];
          Marshal.Copy(value, bytes, 0, length);
          GeometryData geometry = new(bytes, length, GeometryData.GeoDecoder.MySQL);
          // BIT text depends on the declared column size; geometry is rendered as WKT.
          string text = kind == CompactMySqlColumnKind.Geometry
              ? geometry.WktString()
              : geometry.BitString(column.Size);
          page.Import(i, offset, text, false, bytes);
          continue;
        }

        if (kind == CompactMySqlColumnKind.TrustedAscii)
        {
          // The plan marks these types as ASCII, so the bytes are imported as UTF-8 without
          // validation.
          page.ImportUtf8(i, offset, value, length);
          continue;
        }

        // Columns not covered by the ASCII invariant (strings, text, JSON, VARBINARY,
        // BINARY, UNKNOWN) are validated before being imported as UTF-8.
        if (IsValidUtf8(value, length, true))
        {
          page.ImportUtf8(i, offset, value, length);
        }
        else
        {
          // For example, a lone 0xFF byte fails validation and is stored as hex text with the flag
          // set and no byte array.
          page.Import(i, offset, DatabaseUtils.IntPtrToHexString(value, length), true, null);
        }
      }
      return row;
    }

    /// <summary>
    /// Used when no plan is given; the local ResolveKind has no ASCII kind, so every non-geometry,
    /// non-BIT value is validated byte by byte without the word scan.
    /// </summary>
    private static RowInterface AddLegacyRow(IntPtr[] values, int[] lengths, List<ColumnInterface> columns, CompactRowBuilder builder)
    {
      CompactRowData row = builder.CreateRow(out CompactRowPage page, out int offset);
      for (int i = 0; i < columns.Count; i++)
      {
        IntPtr value = values[i];
        if (value == IntPtr.Zero)
        {
          continue;
        }

        int length = lengths[i];
        ColumnInterface column = columns[i];
        CompactMySqlColumnKind kind = ResolveKind(column);
        if (kind == CompactMySqlColumnKind.Geometry || kind == CompactMySqlColumnKind.Bit)
        {
          byte[] bytes = new byte[length];
          Marshal.Copy(value, bytes, 0, length);
          GeometryData geometry = new(bytes, length, GeometryData.GeoDecoder.MySQL);
          string text = kind == CompactMySqlColumnKind.Geometry
              ? geometry.WktString()
              : geometry.BitString(column.Size);
          page.Import(i, offset, text, false, bytes);
        }
        else if (IsValidUtf8(value, length, false))
        {
          page.ImportUtf8(i, offset, value, length);
        }
        else
        {
          page.Import(i, offset, DatabaseUtils.IntPtrToHexString(value, length), true, null);
        }
      }
      return row;
    }

    private static CompactMySqlColumnKind ResolveKind(ColumnInterface column)
    {
      if (column.IsGeometry())
      {
        return CompactMySqlColumnKind.Geometry;
      }
      if (column.Type == DataType.MS_BIT)
      {
        return CompactMySqlColumnKind.Bit;
      }
      return CompactMySqlColumnKind.ValidateUtf8OrHex;
    }

    /// <summary>
    /// Returns false at the first malformed sequence; a zero length is valid.
    /// </summary>
    private static unsafe bool IsValidUtf8(IntPtr value, int length, bool useAsciiWordScan)
    {
      byte* bytes = (byte*)value.ToPointer();
      int position = 0;

      // Same validation semantics as Encoding.UTF8 with a throwing decoder: accepts
      // minimal code points and rejects surrogates and overlongs. The bounded ASCII
      // word scan is an exact fast path for strings, text, JSON, and similar columns.
      while (useAsciiWordScan && position <= length - sizeof(ulong) &&
          ((*(ulong*)(bytes + position)) & 0x8080808080808080UL) == 0)
      {
        // A word whose eight high bits are all clear is pure ASCII. The scan stops at the first
        // word with a high bit set, or when fewer than 8 bytes remain. For example, with length 20
        // it checks the words at offsets 0 and 8, then bytes 16–19 singly.
        position += sizeof(ulong);
      }

      while (position < length)
      {
        byte first = bytes[position++];
        if (first <= 0x7F)
        {
          continue;
        }
        // Bytes C2–DF lead two-byte sequences, for example C3 A9. C0 and C1 could only encode
        // overlong ASCII, so they fall through to the final rejection.
        if (first >= 0xC2 && first <= 0xDF)
        {
          // The bounds test runs before the read, so a lead byte at the end of the buffer fails
          // without reading past length.
          if (position >= length || !IsContinuation(bytes[position++]))
          {
            return false;
          }
          continue;
        }
        if (first == 0xE0)
        {
          // After E0, the second byte must be A0–BF, which rejects overlong forms such as E0 80
          // 80.
          if (position + 1 >= length || bytes[position] < 0xA0 || bytes[position] > 0xBF ||
              !IsContinuation(bytes[position + 1]))
          {
            return false;
          }
          position += 2;
          continue;
        }
        if ((first >= 0xE1 && first <= 0xEC) || (first >= 0xEE && first <= 0xEF))
        {
          if (position + 1 >= length || !IsContinuation(bytes[position]) ||
              !IsContinuation(bytes[position + 1]))
          {
            return false;
          }
          position += 2;
          continue;
        }
        if (first == 0xED)
        {
          // Limiting the second byte to 80–9F excludes surrogates U+D800–U+DFFF, so ED A0 80
          // fails.
          if (position + 1 >= length || bytes[position] < 0x80 || bytes[position] > 0x9F ||
              !IsContinuation(bytes[position + 1]))
          {
            return false;
          }
          position += 2;
          continue;
        }
        if (first == 0xF0)
        {
          // Requiring 90–BF after F0 rejects overlong four-byte forms.
          if (position + 2 >= length || bytes[position] < 0x90 || bytes[position] > 0xBF ||
              !IsContinuation(bytes[position + 1]) || !IsContinuation(bytes[position + 2]))
          {
            return false;
          }
          position += 3;
          continue;
        }
        if (first >= 0xF1 && first <= 0xF3)
        {
          if (position + 2 >= length || !IsContinuation(bytes[position]) ||
              !IsContinuation(bytes[position + 1]) || !IsContinuation(bytes[position + 2]))
          {
            return false;
          }
          position += 3;
          continue;
        }
        if (first == 0xF4)
        {
          // Capping the second byte at 8F keeps code points at or below U+10FFFF, so F4 90 80 80
          // fails.
          if (position + 2 >= length || bytes[position] < 0x80 || bytes[position] > 0x8F ||
              !IsContinuation(bytes[position + 1]) || !IsContinuation(bytes[position + 2]))
          {
            return false;
          }
          position += 3;
          continue;
        }
        // Stray continuation bytes 80–BF and the leads C0, C1 and F5–FF end here.
        return false;
      }
      return true;
    }

    private static bool IsContinuation(byte value) => value >= 0x80 && value <= 0xBF;
  }
}

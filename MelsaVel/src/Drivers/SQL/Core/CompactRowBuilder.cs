/*
 * Hands out empty compact rows from fixed-size pages, opening a new page whenever the current one
 * is full. Every page shares the builder's schema, capacity and optional per-column typed plans.
 */
using System;
using System.Collections.Generic;

using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Core
{
  internal sealed class CompactRowBuilder
  {
    private const int DefaultPageCapacity = 4096;

    private readonly CompactRowSchema Schema;
    private readonly int PageCapacity;
    private readonly CompactResultColumnPlan[] TypedPlans;
    private CompactRowPage CurrentPage;

    internal CompactRowBuilder(List<ColumnInterface> columns)
        : this(new CompactRowSchema(columns), DefaultPageCapacity, null)
    {
    }

    internal CompactRowBuilder(List<ColumnInterface> columns, CompactResultColumnPlan[] typedPlans)
        : this(new CompactRowSchema(columns), DefaultPageCapacity, typedPlans)
    {
    }

    internal CompactRowBuilder(CompactRowSchema schema, int pageCapacity, CompactResultColumnPlan[] typedPlans = null)
    {
      Schema = schema ?? throw new ArgumentNullException(nameof(schema));
      // The capacity is clamped to 1–4096, so a request of 10000 becomes 4096 and 0 or a negative
      // value becomes 1.
      PageCapacity = Math.Max(1, Math.Min(DefaultPageCapacity, pageCapacity));
      // Plans are positional, one per schema column, so a length mismatch is rejected at
      // construction.
      if (typedPlans != null && typedPlans.Length != schema.Count)
      {
        throw new ArgumentException("Typed plans must match the compact row schema.", nameof(typedPlans));
      }
      TypedPlans = typedPlans;
    }

    internal CompactRowData CreateRow()
    {
      return EnsurePage().AddEmpty();
    }

    /// <summary>
    /// Also returns the page and the row's offset in it, so values can be imported directly without
    /// going through the row.
    /// </summary>
    internal CompactRowData CreateRow(out CompactRowPage page, out int offset)
    {
      page = EnsurePage();
      return page.AddEmpty(out offset);
    }

    private CompactRowPage EnsurePage()
    {
      // Only the current page is held; once it is full it is replaced, and the builder keeps no
      // reference to the old one.
      if (CurrentPage == null || !CurrentPage.HasCapacity)
      {
        CurrentPage = new CompactRowPage(Schema, PageCapacity, TypedPlans == null, TypedPlans);
      }
      return CurrentPage;
    }
  }
}

/*
 * Keeps a capped, memory-only list of run results for one board tab. Add trims message and query
 * text, caps the column list, folds a result identical to that item's newest entry into a run
 * count, then drops the oldest entries beyond Limit. Last finds an item's newest entry, and
 * AgentEntry turns an entry into a dictionary that leaves out empty fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelsaVel.Source.Windows.Metrics.Board;

/// Bounded, memory-only result log for one metrics board tab.
public sealed class MetricsBoardRunLog
{
	public enum Status
	{
		Ok,
		Warning,
		Error,
		Cancelled
	}

	public sealed class Entry
	{
		public string Item { get; set; } = "";
		public string Type { get; set; } = "";
		public Status Status { get; set; }
		public string Message { get; set; } = "";
		public int? Rows { get; set; }
		public List<string> Columns { get; set; } = new();
		public string Query { get; set; } = "";
		public int? Milliseconds { get; set; }
		public DateTime Time { get; set; }
		public int Runs { get; set; } = 1;

		// A cached icon, action, or hidden preview can run over and over unchanged.
		// Keep the newest row instead of filling the capped memory log with copies.
		public bool Repeats(Entry other)
		{
			// Type, Time, Milliseconds and Runs are not compared, so merged runs may differ only
			// in those.
			return Item == other.Item && Status == other.Status && Message == other.Message &&
				Rows == other.Rows && Columns.SequenceEqual(other.Columns) && Query == other.Query;
		}
	}

	public const int Limit = 100;
	public const int TextLimit = 500;
	public const int ColumnLimit = 30;

	readonly List<Entry> entries = new();
	public IReadOnlyList<Entry> Entries => entries;

	public void Add(Entry entry)
	{
		entry.Message = Cut(entry.Message);
		entry.Query = Cut(entry.Query);
		// With 40 columns, the first 30 are kept and "…" is appended, giving 31.
		if (entry.Columns.Count > ColumnLimit) entry.Columns = entry.Columns.Take(ColumnLimit).Concat(new[] { "…" }).ToList();

		// Only the item's newest entry is checked, so an identical result behind a differing one
		// is kept as a separate row.
		int index = entries.FindLastIndex(candidate => candidate.Item == entry.Item);
		if (index >= 0 && entries[index].Repeats(entry))
		{
			// A third identical run takes Runs 2 from the old row, becomes 3, and moves to the
			// end.
			entry.Runs = entries[index].Runs + 1;
			entries.RemoveAt(index);
		}
		entries.Add(entry);
		// Removes from the front, so the oldest entries go first.
		if (entries.Count > Limit) entries.RemoveRange(0, entries.Count - Limit);
	}

	public void Clear()
	{
		entries.Clear();
	}

	public Entry Last(string item)
	{
		return entries.LastOrDefault(entry => entry.Item == item);
	}

	static string Cut(string text)
	{
		string clean = text.Trim();
		// Text must be non-null; after trimming, 600 characters become the first 500 plus "…".
		return clean.Length <= TextLimit ? clean : clean.Substring(0, TextLimit) + "…";
	}

	// One vocabulary for the UI and tooltips.
	public static string StatusName(Status status)
	{
		switch (status)
		{
			case Status.Ok: return "ok";
			case Status.Warning: return "warning";
			case Status.Error: return "error";
			// Cancelled and any unmatched value both map to "cancelled".
			default: return "cancelled";
		}
	}

	public static Dictionary<string, object> AgentEntry(Entry entry)
	{
		// Only the time of day is written, not the date.
		var values = new Dictionary<string, object> { ["item"] = entry.Item, ["type"] = entry.Type, ["status"] = StatusName(entry.Status), ["time"] = entry.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) };
		if (entry.Message.Length > 0) values["message"] = entry.Message;
		if (entry.Rows != null) values["rows"] = (int)entry.Rows;
		if (entry.Columns.Count > 0) values["columns"] = entry.Columns;
		if (entry.Query.Length > 0) values["query"] = entry.Query;
		if (entry.Milliseconds != null) values["ms"] = (int)entry.Milliseconds;
		// The key appears only once an entry has absorbed a repeat.
		if (entry.Runs > 1) values["runs"] = entry.Runs;
		return values;
	}
}

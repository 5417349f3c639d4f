/*
 * Tracks line tops and the total document height without storing a height for every line.
 * Unmeasured lines count as DefaultLineHeight, and measured exceptions are kept in
 * measuredHeights. A paged Fenwick tree indexed by line number sums their differences from the
 * default, so a line's top is (n - 1) times the default plus the delta prefix. Callers announce
 * structural edits with BeforeRemoveLine or LineInserted, then call ChangeComplete, which rebuilds
 * the tree from the dictionary under the new line numbers; in between, new deltas reach only the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.MarkdownEditor.Document;
using ICSharpCode.AvalonEdit.Utils;
using ICSharpCode.AvalonEdit.Document;

namespace MelsaVel.Source.MarkdownEditor.Rendering
{
	/// <summary>
	/// Maintains a Fenwick tree of measured line-height deltas.
	/// </summary>
	internal sealed class LargeDocumentHeightMap : IDisposable
	{
		private readonly TextDocument document;
		/// <summary>
		/// Holds only heights that differ from the default, keyed by line object, so an entry
		/// follows its line through renumbering until the tree is reindexed.
		/// </summary>
		private Dictionary<DocumentLine, double> measuredHeights = new Dictionary<DocumentLine, double>();
		/// <summary>
		/// Fenwick array split into pages of FenwickPageSize doubles, keyed by index &gt;&gt;
		/// FenwickPageShift; a page is allocated on its first write, and a missing page reads as
		/// zeros.
		/// </summary>
		private Dictionary<int, double[]> fenwickPages = new Dictionary<int, double[]>();
		private int lineCount;
		private double defaultLineHeight;
		/// <summary>
		/// True after a structural edit: the tree's indices are stale, so deltas are not written
		/// and queries see the old layout until ChangeComplete.
		/// </summary>
		private bool structureDirty;
		private bool isDisposed;

		private const int FenwickPageShift = 12;
		private const int FenwickPageSize = 1 << FenwickPageShift;
		private const int FenwickPageMask = FenwickPageSize - 1;

		internal LargeDocumentHeightMap(TextDocument document, double defaultLineHeight)
		{
			if (document == null)
				throw new ArgumentNullException("document");

			this.document = document;
			this.defaultLineHeight = defaultLineHeight;
			lineCount = document.LineCount;
		}

		internal double DefaultLineHeight {
			get { return defaultLineHeight; }
			set {
				ThrowIfDisposed();
				if (defaultLineHeight == value)
					return;
				defaultLineHeight = value;
				// Every delta depends on the default, so all measurements are dropped rather than
				// adjusted.
				ClearMeasuredHeights();
			}
		}

		internal int LineCount {
			get {
				ThrowIfDisposed();
				return lineCount;
			}
		}

		internal double TotalHeight {
			get {
				ThrowIfDisposed();
				return lineCount * defaultLineHeight + GetDeltaPrefix(lineCount);
			}
		}

		internal void RebuildDocument()
		{
			ThrowIfDisposed();
			lineCount = document.LineCount;
			structureDirty = false;
			measuredHeights.Clear();
			fenwickPages.Clear();
		}

		internal void ClearMeasuredHeights()
		{
			ThrowIfDisposed();
			measuredHeights.Clear();
			fenwickPages.Clear();
			lineCount = document.LineCount;
			structureDirty = false;
		}

		internal void SetLineLength(DocumentLine line)
		{
			ThrowIfDisposed();

			// An unmeasured line has no delta in the tree, so there is nothing to cancel; a
			// measured line drops back to the default until it is measured again.
			if (!measuredHeights.Remove(line))
				return;
			if (structureDirty)
				return;

			int lineNumber = line.LineNumber;
			// The line's own delta is the difference of two adjacent prefix sums, and adding its
			// negation zeroes it.
			double currentDelta = GetDeltaPrefix(lineNumber) - GetDeltaPrefix(lineNumber - 1);
			AddDelta(lineNumber, -currentDelta);
		}

		internal void BeforeRemoveLine(DocumentLine line)
		{
			ThrowIfDisposed();
			// Dropped now while the entry can still be found; the tree is rebuilt later in
			// ChangeComplete.
			measuredHeights.Remove(line);
			structureDirty = true;
		}

		internal void LineInserted()
		{
			ThrowIfDisposed();
			structureDirty = true;
		}

		internal void ChangeComplete()
		{
			ThrowIfDisposed();
			if (!structureDirty)
				return;

			ReindexMeasuredHeights();
		}

		internal DocumentLine GetLineByNumber(int number)
		{
			ThrowIfDisposed();
			return document.GetLineByNumber(number);
		}

		internal DocumentLine GetLineByVisualPosition(double position)
		{
			ThrowIfDisposed();

			if (lineCount <= 1)
				return document.GetLineByNumber(1);
			if (double.IsNaN(position))
				return document.GetLineByNumber(lineCount);
			if (position <= 0)
				return document.GetLineByNumber(1);

			double totalHeight = TotalHeight;
			if (position >= totalHeight)
				return document.GetLineByNumber(lineCount);

			int low = 1;
			int high = lineCount;
			while (low < high)
			{
				int middle = low + ((high - low) >> 1);
				if (GetVisualBottom(middle) > position)
					high = middle;
				else
					low = middle + 1;
			}

			return document.GetLineByNumber(low);
		}

		internal double GetVisualPosition(DocumentLine line)
		{
			ThrowIfDisposed();
			int before = line.LineNumber - 1;
			return before * defaultLineHeight + GetDeltaPrefix(before);
		}

		internal double GetHeight(DocumentLine line)
		{
			ThrowIfDisposed();
			double height;
			return measuredHeights.TryGetValue(line, out height) ? height : defaultLineHeight;
		}

		internal void SetHeight(DocumentLine line, double height)
		{
			ThrowIfDisposed();
			if (line == null)
				throw new ArgumentNullException("line");
			if (line.IsDeleted)
				throw new InvalidOperationException("Cannot set the height of a deleted line.");

			double previousHeight;
			if (!measuredHeights.TryGetValue(line, out previousHeight))
				previousHeight = defaultLineHeight;

			// Heights within IsClose of the default snap to it and leave the dictionary, which
			// keeps the tree sparse.
			double newHeight = defaultLineHeight.IsClose(height) ? defaultLineHeight : height;
			if (previousHeight.IsClose(newHeight))
				return;

			if (newHeight == defaultLineHeight)
				measuredHeights.Remove(line);
			else
				measuredHeights[line] = newHeight;

			if (!structureDirty)
				AddDelta(line.LineNumber, newHeight - previousHeight);
		}

		internal List<KeyValuePair<DocumentLine, double>> CreateMeasuredHeightSnapshot()
		{
			ThrowIfDisposed();
			return new List<KeyValuePair<DocumentLine, double>>(measuredHeights);
		}

		private void ReindexMeasuredHeights()
		{
			lineCount = document.LineCount;
			fenwickPages.Clear();

			List<DocumentLine> stale = null;
			foreach (KeyValuePair<DocumentLine, double> entry in measuredHeights)
			{
				DocumentLine line = entry.Key;
				// Deleted lines can still be keys here; they are gathered and removed after the
				// loop because the dictionary cannot change while it is enumerated.
				if (line == null || line.IsDeleted)
				{
					if (stale == null)
						stale = new List<DocumentLine>();
					stale.Add(line);
					continue;
				}

				AddDelta(line.LineNumber, entry.Value - defaultLineHeight);
			}

			if (stale != null)
			{
				foreach (DocumentLine staleLine in stale)
					measuredHeights.Remove(staleLine);
			}

			structureDirty = false;
		}

		private double GetVisualBottom(int lineNumber)
		{
			return lineNumber * defaultLineHeight + GetDeltaPrefix(lineNumber);
		}

		private void AddDelta(int lineNumber, double delta)
		{
			if (delta == 0 || lineNumber < 1 || lineNumber > lineCount)
				return;

			for (int i = lineNumber; i <= lineCount; i += i & -i)
			{
				// Example: index 5000 falls on page 1 (5000 >> 12), slot 904 (5000 & 4095).
				int pageNumber = i >> FenwickPageShift;
				double[] page;
				if (!fenwickPages.TryGetValue(pageNumber, out page))
				{
					page = new double[FenwickPageSize];
					fenwickPages.Add(pageNumber, page);
				}

				page[i & FenwickPageMask] += delta;

				int lowestBit = i & -i;
				int next = i + lowestBit;
				if (next <= i)
					break;
			}
		}

		private double GetDeltaPrefix(int lineNumber)
		{
			double result = 0;
			// Clamps to 0..lineCount, so out-of-range numbers give an empty or a full prefix.
			for (int i = Math.Min(Math.Max(0, lineNumber), lineCount); i > 0; i -= i & -i)
			{
				double[] page;
				if (fenwickPages.TryGetValue(i >> FenwickPageShift, out page))
					result += page[i & FenwickPageMask];
			}
			return result;
		}

		[System.Diagnostics.CodeAnalysis.MemberNotNull("measuredHeights")]
		[System.Diagnostics.CodeAnalysis.MemberNotNull("fenwickPages")]
		private void ThrowIfDisposed()
		{
			if (isDisposed)
				throw new ObjectDisposedException("LargeDocumentHeightMap");
		}

		public void Dispose()
		{
			if (isDisposed)
				return;
			isDisposed = true;
			structureDirty = false;
			lineCount = 0;
			measuredHeights.Clear();
			fenwickPages.Clear();
			measuredHeights = null;
			fenwickPages = null;
		}
	}
}

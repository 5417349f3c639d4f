/*
 * Saves a binary cell's bytes to a file or loads bytes from a file the user picks in the standard
 * file dialogs, and builds a scaled thumbnail for bytes that BinaryCellData classifies as an
 * image. File errors are shown in an alert instead of being thrown, and IsFileError decides which
 * exceptions count as file errors. Thumbnail creation first decodes with System.Drawing. If that
 * throws, it decodes with SkiaSharp, re-encodes the result as PNG and decodes that. Both paths
 * share Scale.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.JsonViewer;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Theme;
using Window = System.Windows.Window;

namespace MelsaVel.Source.Windows.Workspace
{
	internal static class BinaryFileActions
	{
		internal static void Save(Window owner, string columnName, byte[] bytes)
		{
			// The suggested file name is the column name plus an extension that BinaryCellData
			// derives from the bytes themselves.
			var dialog = new Microsoft.Win32.SaveFileDialog
			{
				FileName = columnName + "." + BinaryCellData.FileExtension(bytes),
				Filter = "All files (*.*)|*.*",
				OverwritePrompt = true
			};
			// ShowDialog returns a nullable bool, so both cancel (false) and null leave the disk
			// untouched.
			if (dialog.ShowDialog(owner) != true) return;
			try
			{
				File.WriteAllBytes(dialog.FileName, bytes);
			}
			catch (Exception exception) when (IsFileError(exception))
			{
				// Only exceptions accepted by IsFileError are reported here; any other exception
				// propagates to the caller.
				Alert.ShowInMain(string.Format(Localizer.Localized("Binary_file_save_failed"), exception.Message),
					Localizer.Localized("Error"));
			}
		}

		internal static byte[]? Open(Window owner)
		{
			var dialog = new Microsoft.Win32.OpenFileDialog
			{
				Filter = "All files (*.*)|*.*",
				CheckFileExists = true,
				Multiselect = false
			};
			if (dialog.ShowDialog(owner) != true) return null;
			// The previous override cursor is saved so the finally block restores it even when
			// reading throws.
			var previousCursor = System.Windows.Input.Mouse.OverrideCursor;
			System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
			try
			{
				return File.ReadAllBytes(dialog.FileName);
			}
			catch (Exception exception) when (IsFileError(exception) || exception is OutOfMemoryException)
			{
				// OutOfMemoryException is also caught for files too large to hold in memory, and
				// the method returns null just as it does on cancel.
				Alert.ShowInMain(string.Format(Localizer.Localized("Binary_file_open_failed"), exception.Message),
					Localizer.Localized("Error"));
				return null;
			}
			finally { System.Windows.Input.Mouse.OverrideCursor = previousCursor; }
		}

		internal static Bitmap? CreateThumbnail(byte[] bytes, int maxWidth, int maxHeight)
		{
			// Non-positive bounds or content that is not an image give null without any decoding
			// attempt.
			if (maxWidth <= 0 || maxHeight <= 0 || BinaryCellData.DetectContent(bytes) != BinaryContentKind.Image)
				return null;
			try
			{
				using var stream = new MemoryStream(bytes);
				// The stream and source image stay alive through Scale, which copies the pixels
				// into a new Bitmap, so the result does not depend on either of them.
				using var source = Image.FromStream(stream, false, false);
				return Scale(source, maxWidth, maxHeight);
			}
			catch (Exception) { }
			// Any failure in the first attempt, including inside Scale, falls through to this
			// SkiaSharp path.
			try
			{
				using var bitmap = SkiaSharp.SKBitmap.Decode(bytes);
				// SKBitmap.Decode returns null for data it cannot read, and that means no
				// thumbnail.
				if (bitmap == null) return null;
				using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
				// Re-encoding as lossless PNG gives System.Drawing a format it can read for images
				// only SkiaSharp could decode.
				using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
				using var stream = new MemoryStream(encoded.ToArray());
				using var source = Image.FromStream(stream, false, false);
				return Scale(source, maxWidth, maxHeight);
			}
			catch (Exception) { return null; }
		}

		private static Bitmap Scale(Image image, int maxWidth, int maxHeight)
		{
			// The ratio is capped at 1, so images only shrink. For example, 800x400 into 200x200
			// gives min(0.25, 0.5) = 0.25, which is 200x100, while 100x50 stays 100x50.
			var ratio = Math.Min(1.0, Math.Min(maxWidth / (double)image.Width, maxHeight / (double)image.Height));
			// Max(1, …) keeps very thin images visible. For example, 1000x2 into 100x100 gives a
			// ratio of 0.1, the height rounds to 0 and is raised to 1.
			var width = Math.Max(1, (int)Math.Round(image.Width * ratio));
			var height = Math.Max(1, (int)Math.Round(image.Height * ratio));
			return new Bitmap(image, width, height);
		}

		/// <summary>
		/// These are the exception types the File read/write methods raise for bad paths, missing
		/// access or I/O failure.
		/// </summary>
		private static bool IsFileError(Exception exception) => exception is IOException || exception is UnauthorizedAccessException || exception is NotSupportedException || exception is ArgumentException || exception is System.Security.SecurityException;
	}
}

using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// How a binary cell opens: a preview of its value, or its bytes as hex to edit.
    /// </summary>
    internal enum BinaryQuickLookMode
    {
        Preview,
        Hex
    }

    /// <summary>
    /// The small window a binary file cell opens beside the cell. Preview shows the value as an
    /// image when it is one, otherwise its bytes as hex; Hex shows the bytes as hex pairs, sixteen
    /// a line, and when the cell is editable Save hands the edited bytes to the grid.
    /// </summary>
    internal sealed class BinaryQuickLookWindow : System.Windows.Window
    {
        private const int BytesPerLine = 16;

        private readonly Action<byte[]> apply;
        private readonly TextBox hexText;
        private Window closingParent;

        internal BinaryQuickLookWindow(byte[] bytes, BinaryQuickLookMode mode, bool editable, Action<byte[]> apply)
        {
            this.apply = apply;
            bytes ??= Array.Empty<byte>();
            Title = Localizer.Localized("Quick_look_editor");
            Width = 520;
            Height = 360;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            SetResourceReference(BackgroundProperty, "AppContentBackgroundBrush");

            var root = new DockPanel { Margin = new Thickness(8) };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            var image = mode == BinaryQuickLookMode.Preview ? TryDecodeImage(bytes) : null;
            if (image != null)
            {
                root.Children.Add(new Image { Source = image, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly });
            }
            else
            {
                bool canEdit = mode == BinaryQuickLookMode.Hex && editable && apply != null;
                hexText = new TextBox
                {
                    Text = ToHex(bytes),
                    IsReadOnly = !canEdit,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.NoWrap,
                    FontFamily = new FontFamily("Consolas"),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                root.Children.Add(hexText);
                if (canEdit)
                {
                    var save = new Button { Content = Localizer.Localized("Save"), MinWidth = 72, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
                    save.Click += (_, _) => Save();
                    buttons.Children.Add(save);
                }
            }

            var close = new Button { Content = Localizer.Localized(hexText != null && !hexText.IsReadOnly ? "Cancel" : "Close"), MinWidth = 72, IsCancel = true };
            close.Click += (_, _) => Close();
            buttons.Children.Add(close);
            Content = root;
            Closed += (_, _) => DetachParent();
        }

        /// <summary>
        /// The window closes itself when the given window is activated again, as a popup does when
        /// the user goes back to the grid.
        /// </summary>
        internal void CloseWhenActivated(Window parent)
        {
            DetachParent();
            if (parent == null) return;
            if (Owner == null && parent != this) Owner = parent;
            closingParent = parent;
            parent.Activated += ParentActivated;
        }

        private void ParentActivated(object sender, EventArgs e)
        {
            DetachParent();
            Close();
        }

        private void DetachParent()
        {
            if (closingParent == null) return;
            closingParent.Activated -= ParentActivated;
            closingParent = null;
        }

        private void Save()
        {
            if (!TryParseHex(hexText.Text, out byte[] edited))
            {
                Alert.ShowInMain(Localizer.Localized("Invalid_format"), Localizer.Localized("Warning"));
                return;
            }
            DetachParent();
            apply(edited);
            Close();
        }

        private static BitmapSource TryDecodeImage(byte[] bytes)
        {
            if (bytes.Length == 0) return null;
            try
            {
                using var stream = new MemoryStream(bytes, false);
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var frame = decoder.Frames.Count > 0 ? decoder.Frames[0] : null;
                frame?.Freeze();
                return frame;
            }
            catch (Exception)
            {
                // Not an image format WPF can decode: the bytes are shown as hex instead.
                return null;
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 3 + bytes.Length / BytesPerLine * 2);
            for (int index = 0; index < bytes.Length; index++)
            {
                if (index > 0) builder.Append(index % BytesPerLine == 0 ? Environment.NewLine : " ");
                builder.Append(bytes[index].ToString("X2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Hex digits in pairs; white space between them is ignored, anything else fails.
        /// </summary>
        private static bool TryParseHex(string text, out byte[] bytes)
        {
            var digits = new StringBuilder(text?.Length ?? 0);
            foreach (char character in text ?? string.Empty)
            {
                if (char.IsWhiteSpace(character)) continue;
                if (!Uri.IsHexDigit(character))
                {
                    bytes = null;
                    return false;
                }
                digits.Append(character);
            }
            if (digits.Length % 2 != 0)
            {
                bytes = null;
                return false;
            }
            bytes = Convert.FromHexString(digits.ToString());
            return true;
        }
    }
}

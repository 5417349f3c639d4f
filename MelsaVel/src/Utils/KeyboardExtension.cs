using System.Runtime.InteropServices;
using System.Windows.Input;

namespace MelsaVel.Source.Utils
{
    /// <summary>Shortcut tests on key events.</summary>
    public static class KeyboardExtension
    {
        private const uint MAPVK_VK_TO_CHAR = 2;

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        /// <summary>The key pressed, also when Alt turned it into a system key.</summary>
        private static Key RealKey(KeyEventArgs e)
        {
            return e.Key == Key.System ? e.SystemKey : e.Key;
        }

        /// <summary>Control (with or without other modifiers) and the key.</summary>
        public static bool IsControlOn(KeyEventArgs e, Key key)
        {
            return (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && RealKey(e) == key;
        }

        /// <summary>Shift and Control together and the key.</summary>
        public static bool IsShiftControlOn(KeyEventArgs e, Key key)
        {
            var both = ModifierKeys.Control | ModifierKeys.Shift;
            return (Keyboard.Modifiers & both) == both && RealKey(e) == key;
        }

        /// <summary>A key the input method or a dead key takes to compose text rather than a key of its own.</summary>
        public static bool IsTextInputRewrite(KeyEventArgs e)
        {
            return e.Key == Key.ImeProcessed || e.Key == Key.DeadCharProcessed;
        }

        /// <summary>Whether the key types the character on the current keyboard layout, with no modifier held.</summary>
        public static bool MatchesUnmodifiedCharacter(Key key, char character)
        {
            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            if (virtualKey == 0) return false;
            // The high bit marks a dead key; the low word is the character.
            uint mapped = MapVirtualKey((uint)virtualKey, MAPVK_VK_TO_CHAR) & 0xFFFF;
            return mapped != 0 && char.ToLowerInvariant((char)mapped) == char.ToLowerInvariant(character);
        }
    }
}

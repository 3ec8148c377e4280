/*
 * Checks hot-key specs in three ways. Each modifier flag, alone or combined, survives Serialize
 * followed by Parse and shows the expected display text. Unusable text makes Parse return the
 * fallback it was given. A per-layout shortcut can be stored and removed through Settings under a
 * fresh id.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace MonitorAlign.Tests
{
    public class HotKeySpecTests
    {
        [Theory]
        [InlineData(HotKeySpec.MOD_CONTROL, Keys.M, "Ctrl+M")]
        [InlineData(HotKeySpec.MOD_ALT, Keys.F5, "Alt+F5")]
        [InlineData(HotKeySpec.MOD_SHIFT, Keys.D1, "Shift+1")]
        [InlineData(HotKeySpec.MOD_WIN, Keys.Z, "Win+Z")]
        [InlineData(HotKeySpec.MOD_CONTROL | HotKeySpec.MOD_ALT | HotKeySpec.MOD_SHIFT | HotKeySpec.MOD_WIN, Keys.Left, "Ctrl+Alt+Shift+Win+Left")]
        public void RoundTripsEachModifierAndShowsItsText(uint mods, Keys key, string display)
        {
            // Parse gets null as its fallback here, so text that fails to parse gives a null spec
            // and the following asserts throw.
            var spec = HotKeySpec.Parse(new HotKeySpec(mods, key).Serialize(), null);
            Assert.Equal(mods, spec.Mods);
            Assert.Equal(key, spec.Key);
            Assert.Equal(display, spec.Display);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("M")]                 // no modifier
        [InlineData("Ctrl+Alt")]          // no key
        [InlineData("Ctrl+ShiftKey")]     // a modifier as the key
        [InlineData("Hyper+M")]
        [InlineData("Ctrl+NoSuchKey")]
        [InlineData("Ctrl+77")]           // a key code, not a name
        public void FallsBackOnTextItCannotUse(string text)
        {
            // Assert.Same demands the very fallback instance back, not just an equal spec built
            // from the same values.
            Assert.Same(HotKeySpec.DefaultUndo, HotKeySpec.Parse(text, HotKeySpec.DefaultUndo));
        }

        // A layout shortcut is kept in the settings and cleared from them
        [Fact]
        public void LayoutShortcutIsKeptAndCleared()
        {
            // A fresh random id keeps the test away from any shortcut already stored for a real
            // layout, and removing it afterwards is itself under test.
            var id = "test-" + Guid.NewGuid().ToString("N");
            Settings.SetLayoutHotKey(id, new HotKeySpec(HotKeySpec.MOD_CONTROL | HotKeySpec.MOD_ALT, Keys.D7));
            Assert.Equal("Ctrl+Alt+7", Settings.LayoutHotKey(id).Display);
            Settings.RemoveLayoutHotKey(id);
            Assert.Null(Settings.LayoutHotKey(id));
        }
    }
}

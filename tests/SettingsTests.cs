using Xunit;

namespace MonitorAlign.Tests
{
    public class SettingsTests
    {
        // The menu item toggles the Run entry for this exe and reads its state back
        [Fact]
        public void StartWithWindowsTogglesTheRunEntry()
        {
            bool was = Settings.AutoStart;
            try
            {
                Settings.AutoStart = true;
                Assert.True(Settings.AutoStart);
                Settings.AutoStart = false;
                Assert.False(Settings.AutoStart);
            }
            finally { Settings.AutoStart = was; }
        }
    }
}

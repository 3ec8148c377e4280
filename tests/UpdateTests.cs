/*
 * Checks the update feed and schedule. FeedJson.Parse reads the Windows entry and the support flag
 * from UTF-8 JSON and throws on non-JSON. UpdateState keeps the support flag and the last check
 * time through the get and set callbacks it is built with. UpdateSchedule.Due decides from the
 * last check time whether a check is owed.
 */
using System;
using System.Text;
using MonitorAlign;
using Xunit;

namespace MonitorAlign.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Encodes the text as UTF-8 bytes, the form Parse takes.
        /// </summary>
        static FeedRead Parse(string s) { return FeedJson.Parse(Encoding.UTF8.GetBytes(s)); }

        [Fact]
        public void FeedJsonReadsTheWindowsEntryAndSupport()
        {
            FeedRead r = Parse("{\"windows\":{\"version\":\"0.9.2\",\"url\":\"http://127.0.0.1:8765/MonitorAlign-0.9.2.zip\","
                + "\"sha256\":\"ab12\",\"notes\":\"새 기능\"},\"support\":\"on\"}");
            Assert.Equal("0.9.2", r.Windows.Version);
            Assert.Equal("http://127.0.0.1:8765/MonitorAlign-0.9.2.zip", r.Windows.Url);
            Assert.Equal("ab12", r.Windows.Sha256);
            Assert.Equal("새 기능", r.Windows.Notes);
            Assert.Equal("on", r.Support);
        }

        [Theory]
        [InlineData("{\"support\":\"on\"}", "on")]
        [InlineData("{\"mac\":{\"version\":\"1.0\"}}", null)]
        public void FeedJsonWithoutWindowsEntryStillGivesSupport(string doc, string support)
        {
            // A feed with no windows key, even one holding another platform's entry, gives a null
            // Windows and still reads support when it is present.
            FeedRead r = Parse(doc);
            Assert.Null(r.Windows);
            Assert.Equal(support, r.Support);
        }

        [Fact]
        public void FeedJsonThrowsOnNonJson()
        {
            Assert.ThrowsAny<Exception>(() => Parse("<html>502 Bad Gateway</html>"));
        }

        [Fact]
        public void ReceivedReportsOnlySupportChangesAndPersists()
        {
            string feed = null, last = null;
            // Each call builds a fresh UpdateState over the same two strings, so it acts as a
            // restart that reads back what the last instance stored.
            Func<UpdateState> open = () => new UpdateState(() => feed, v => feed = v, () => last, v => last = v);
            UpdateState s = open();
            DateTime t = new DateTime(2025, 3, 1, 8, 30, 0, DateTimeKind.Utc);
            Assert.False(s.SupportOn);
            Assert.Null(s.LastCheck);

            // Received returns true only when the support state flips: on turns it on, and yes
            // then leaves it on, so the value need not be on exactly.
            Assert.True(s.Received("on", t));
            Assert.False(s.Received("yes", t));
            // a restart reads both back
            s = open();
            Assert.True(s.SupportOn);
            Assert.Equal(t, s.LastCheck);
            // The time read back keeps DateTimeKind.Utc.
            Assert.Equal(DateTimeKind.Utc, s.LastCheck.Value.Kind);

            // Null turns support off, and an empty string after that leaves it off, so that call
            // returns false.
            Assert.True(s.Received(null, t.AddDays(1)));
            Assert.False(s.SupportOn);
            Assert.False(s.Received("", t.AddDays(2)));
            // Every Received call records the time, even one that changes nothing, and stored text
            // that is not a time reads back as no last check.
            Assert.Equal(t.AddDays(2), open().LastCheck);
            last = "not a time";
            Assert.Null(open().LastCheck);
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData(1.0, false)]
        [InlineData(23.9, false)]
        [InlineData(24.0, true)]
        [InlineData(100.0, true)]
        public void UpdateIsDueDaily(double? hoursAgo, bool due)
        {
            DateTime now = new DateTime(2025, 3, 2, 9, 0, 0, DateTimeKind.Utc);
            // A check is due with no last time or once 24 hours have passed: 23.9 hours is not
            // due, exactly 24 is.
            Assert.Equal(due, UpdateSchedule.Due(hoursAgo.HasValue ? now.AddHours(-hoursAgo.Value) : (DateTime?)null, now));
        }
    }
}

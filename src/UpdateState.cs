using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace MonitorAlign {

    /// <summary>What one read of the feed gave: the windows entry (null when absent) and the support text.</summary>
    internal sealed class FeedRead {
        public VersionEntry Windows;
        public string Support;
    }

    /// <summary>
    /// The feed document: {"windows": {...}, "support": "..."}. A non-empty "support" string turns
    /// the support entry on; "" or no member turns it off.
    /// </summary>
    internal static class FeedJson {
        [DataContract]
        internal sealed class SupportPart {
            [DataMember(Name = "support")] public string Support;
        }

        /// <summary>Throws when the bytes are not a JSON document of that shape.</summary>
        public static FeedRead Parse(byte[] bytes) {
            var file = (VersionFile)new DataContractJsonSerializer(typeof(VersionFile)).ReadObject(new MemoryStream(bytes));
            var part = (SupportPart)new DataContractJsonSerializer(typeof(SupportPart)).ReadObject(new MemoryStream(bytes));
            return new FeedRead { Windows = file.Windows, Support = part.Support };
        }
    }

    /// <summary>
    /// The kept support text and the time of the last successful feed read (round-trip UTC text),
    /// both through the given getters and setters, so SupportOn is right at start before any check.
    /// </summary>
    internal sealed class UpdateState {
        private readonly Func<string> getFeed;
        private readonly Action<string> setFeed;
        private readonly Func<string> getLastCheck;
        private readonly Action<string> setLastCheck;

        public UpdateState(Func<string> getFeed, Action<string> setFeed, Func<string> getLastCheck, Action<string> setLastCheck) {
            this.getFeed = getFeed;
            this.setFeed = setFeed;
            this.getLastCheck = getLastCheck;
            this.setLastCheck = setLastCheck;
        }

        public bool SupportOn { get { return !string.IsNullOrEmpty(getFeed()); } }

        /// <summary>Null when nothing usable is kept.</summary>
        public DateTime? LastCheck {
            get {
                DateTime t;
                return DateTime.TryParse(getLastCheck(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) ? t : (DateTime?)null;
            }
        }

        /// <summary>Keeps both; true only when SupportOn changed.</summary>
        public bool Received(string support, DateTime now) {
            bool was = SupportOn;
            setFeed(support ?? "");
            setLastCheck(now.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            return SupportOn != was;
        }
    }

    internal static class UpdateSchedule {
        /// <summary>True with no last check, or once a day has passed since it.</summary>
        public static bool Due(DateTime? last, DateTime now) {
            return last == null || now - last.Value >= TimeSpan.FromDays(1);
        }

        public static string Format(DateTime time) { return time.ToString("u", CultureInfo.InvariantCulture); }
    }
}

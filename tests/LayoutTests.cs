/*
 * Exercises the layout feature through a LayoutController wired to hand-driven fakes. These are a
 * fixed display list, an arranger that records each move set it is asked to apply, a settable
 * clock, and a deferrer whose pending action runs only when the test calls Run. Rig builds that
 * wiring around a LayoutStore whose read and write are in-memory lambdas. It logs every controller
 * callback as text, so one string comparison checks the order of offers, dismissals, applies and
 * list changes. Other tests call the static Layouts helpers directly for JSON round trips,
 * planning, monitor matching, default names and EDID parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MonitorAlign.Tests
{
    /// <summary>
    /// Live returns a copy of List, so the controller never holds the test's own list; Rig.Show
    /// replaces List to simulate plugging in or moving monitors.
    /// </summary>
    sealed class FixedDisplays : IDisplayProvider
    {
        public List<LiveDisplay> List = new List<LiveDisplay>();
        public List<LiveDisplay> Live() { return List.ToList(); }
    }

    /// <summary>
    /// Each Apply call is stored as one line of label, moves text and new main key, and Result
    /// decides what Apply reports, which lets a test force a failed arrange.
    /// </summary>
    sealed class RecordingArranger : IArranger
    {
        public bool Result = true;
        public readonly List<string> Calls = new List<string>();
        public bool Apply(IList<OriginMove> moves, string newMainKey, string label)
        {
            Calls.Add(label + ": " + Layouts.MovesText(moves) + " main=" + newMainKey);
            return Result;
        }
    }

    sealed class FixedClock : IClock
    {
        /// <summary>
        /// A fixed UTC start lets SavedAt and LastApplied be compared exactly; tests move time
        /// forward by setting UtcNow.
        /// </summary>
        public DateTime UtcNow { get; set; } = new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Keeps only the latest deferred action and its delay: Defer replaces any earlier one, so
    /// Pending and Ms show the most recent schedule.
    /// </summary>
    sealed class HandDeferrer : IDeferrer
    {
        public Action Pending;
        public int Ms;
        public void Defer(int ms, Action action) { Pending = action; Ms = ms; }
        public void Cancel() { Pending = null; }
        /// <summary>
        /// Pending is cleared before the action runs, so an action that defers again leaves its new
        /// action pending instead of having it wiped.
        /// </summary>
        public void Run() { var a = Pending; Pending = null; a(); }
    }

    /// The controller wired as TrayApp wires it, with every callback written to Events.
    sealed class Rig
    {
        public readonly FixedDisplays Displays = new FixedDisplays();
        public readonly RecordingArranger Arranger = new RecordingArranger();
        public readonly FixedClock Clock = new FixedClock();
        public readonly HandDeferrer Deferrer = new HandDeferrer();
        public readonly List<string> Events = new List<string>();
        public readonly LayoutStore Store;
        public readonly LayoutController C;
        /// <summary>
        /// The last text the store wrote, null until the first write; tests compare it by reference
        /// to prove no further write happened.
        /// </summary>
        public string Written;
        /// <summary>
        /// The constructor wires the controller's suggest toggle and busy check to these fields, so
        /// tests flip them directly.
        /// </summary>
        public bool Suggest = true, Busy;

        /// <summary>
        /// text is the stored file content the store loads at construction; live is the starting
        /// display set in the format Set reads.
        /// </summary>
        public Rig(string text = null, params string[] live)
        {
            Store = new LayoutStore(() => text, t => Written = t);
            C = new LayoutController(Store, Displays, Arranger, Clock, Deferrer);
            C.ReadSuggest = () => Suggest;
            C.WriteSuggest = v => Suggest = v;
            C.Busy = () => Busy;
            C.OnOffer = l => Events.Add("offer " + l.Name);
            C.OnDismiss = () => Events.Add("dismiss");
            C.OnApplied = (l, ok) => Events.Add((ok ? "applied " : "failed ") + l.Name);
            C.OnLayoutsChanged = () => Events.Add("changed");
            Show(live);
        }

        public void Show(params string[] live) { Displays.List = LayoutTests.Set(live); }
        public SavedLayout Saved(string name) { return Store.Layouts.Single(l => l.Name == name); }
        /// <summary>
        /// Joins the logged events with | and clears them, so each assertion sees only what
        /// happened since the last call; no events give the empty string.
        /// </summary>
        public string TakeEvents() { var s = string.Join("|", Events); Events.Clear(); return s; }
    }

    public class LayoutTests
    {
        /// <summary>
        /// Each spec is key, model, x, y and an optional main marker; D2Left and D2Up put the
        /// second monitor left of or above the first.
        /// </summary>
        const string D1 = "D1 1 0 0 main", D2 = "D2 2 1920 0", D2Left = "D2 2 -1920 0", D2Up = "D2 2 0 -1080";

        /// "key model x y [main]" per monitor: vendor DEL, no serial, 1920x1080.
        internal static List<LiveDisplay> Set(params string[] specs)
        {
            // Any fifth token marks the display as main whatever its text; the key doubles as the
            // name, both serials are null and every display is 1920x1080 at the given origin.
            return specs.Select(s => s.Split(' ')).Select(p => new LiveDisplay {
                Key = p[0], Name = p[0], Ident = new DisplayIdent(0x10AC, uint.Parse(p[1]), null, null, false),
                Bounds = new Rect(int.Parse(p[2]), int.Parse(p[3]), 1920, 1080), IsMain = p.Length > 4
            }).ToList();
        }

        /// <summary>
        /// Saves Home from D1 at the origin with D2 to its right, then switches the live set and
        /// clears that save's events. Each test therefore starts from one stored layout and a known
        /// screen state; called with no arguments, it leaves no display live.
        /// </summary>
        static Rig WithHome(params string[] liveAfterSave)
        {
            var r = new Rig(null, D1, D2);
            r.C.Save("Home", null);
            r.Show(liveAfterSave);
            r.Events.Clear();
            return r;
        }

        [Fact]
        public void Save_AppendsOrReplacesInPlace_AndWritesTheFile()
        {
            var r = new Rig(null, D1, D2);
            Assert.True(r.C.CanSave);
            r.C.Save("Home", null);
            r.C.Save("Office", null);
            var home = r.Saved("Home");
            r.Show(D1, D2Left);
            r.Clock.UtcNow = r.Clock.UtcNow.AddDays(1);
            // Passing the existing layout replaces it in place: the id and first position are
            // kept, the name takes the new case, and the positions and SavedAt come from the moved
            // set and the advanced clock.
            r.C.Save("HOME", home);

            Assert.Equal(new[] { "HOME", "Office" }, r.Store.Layouts.Select(l => l.Name));
            var replaced = r.Store.Layouts[0];
            Assert.Equal(home.Id, replaced.Id);
            Assert.Equal(-1920, replaced.Displays[1].X);
            Assert.Equal(r.Clock.UtcNow, replaced.SavedAt);
            // Each of the three saves raises exactly one changed event.
            Assert.Equal("changed|changed|changed", r.TakeEvents());
            Assert.Contains("\"x\":-1920,", r.Written);
            // Decoding the written text gives a list equal to the one in memory, so the file holds
            // everything SavedLayout equality compares.
            Assert.Equal(r.Store.Layouts, Layouts.Decode(r.Written).Layouts);

            // CanSave follows the live displays, not the stored layouts: dropping to one display
            // turns it off.
            r.Show(D1);
            Assert.False(r.C.CanSave);
        }

        [Fact]
        public void Apply_MovesEveryScreenAndTheMainFlagBack()
        {
            // D2 was made main and D1 moved left of it; the layout puts D1 back as main at (0,0).
            var r = WithHome("D1 1 -1920 0", "D2 2 0 0 main");
            var id = r.Saved("Home").Id;
            // The plan exists but does not already match, since the live positions differ from the
            // saved ones.
            Assert.False(r.C.MenuEntries().Single().Plan.AlreadyMatches);

            Assert.Equal(ApplyOutcome.Applied, r.C.Apply(id, "menu"));

            // One arranger call, labelled with the layout name and source, returns both screens to
            // their saved origins and makes D1 main again.
            Assert.Equal("layout \"Home\" via menu: D1->(0,0) D2->(1920,0) main=D1", r.Arranger.Calls.Single());
            Assert.Equal("applied Home", r.TakeEvents());
            // A successful apply stamps LastApplied with the clock time and writes the file.
            Assert.Equal(r.Clock.UtcNow, Layouts.Decode(r.Written).Layouts[0].LastApplied);
        }

        [Theory]
        [InlineData("unknown", false, true, ApplyOutcome.NotFound, "")]
        [InlineData(null, true, true, ApplyOutcome.MonitorsDiffer, "")]
        [InlineData(null, false, false, ApplyOutcome.Failed, "failed Home")]
        public void Apply_ThatDoesNotTakeEffect_RecordsNothing(string id, bool unplugged, bool arrangerOk,
            ApplyOutcome expected, string events)
        {
            // Case one asks for an unknown id, case two has D2 unplugged so the saved set cannot
            // match, and case three matches but the arranger reports failure.
            var r = unplugged ? WithHome(D1) : WithHome(D1, D2Left);
            r.Arranger.Result = arrangerOk;
            var written = r.Written;

            Assert.Equal(expected, r.C.Apply(id ?? r.Saved("Home").Id, "menu"));

            Assert.Equal(events, r.TakeEvents());
            // Only the failed case reaches the arranger; an unknown id and differing monitors stop
            // before any arrange call.
            Assert.Equal(expected == ApplyOutcome.Failed ? 1 : 0, r.Arranger.Calls.Count);
            Assert.Null(r.Saved("Home").LastApplied);
            // Assert.Same on the text captured before the call proves the file was not written
            // again, not merely rewritten with the same content.
            Assert.Same(written, r.Written);
            // MenuEntries gives a null plan exactly when the live displays cannot hold the layout.
            Assert.Equal(unplugged, r.C.MenuEntries().Single().Plan == null);
        }

        [Fact]
        public void Manage_RenamesSwitchesAutoApplyAndDeletes()
        {
            var r = WithHome(D1, D2);
            r.C.Save("Office", null);
            var home = r.Saved("Home").Id;
            var office = r.Saved("Office").Id;

            // The name is trimmed before it is stored, and non-ASCII text is kept as it is.
            Assert.True(r.C.Rename(home, "  거실 "));
            r.C.SetAutoApply(home, true);
            r.C.Delete(office);

            var file = Layouts.Decode(r.Written).Layouts.Single();
            Assert.Equal("거실", file.Name);
            Assert.True(file.AutoApply);
            // The save of Office and the three edits each raise one changed event.
            Assert.Equal("changed|changed|changed|changed", r.TakeEvents());
        }

        [Theory]
        [InlineData("", false, "Home")]
        [InlineData("   ", false, "Home")]
        [InlineData(" office", false, "Home")]
        [InlineData("HOME", true, "HOME")]
        public void Rename_RefusesEmptyOrTakenNames(string name, bool ok, string after)
        {
            var r = WithHome(D1, D2);
            r.C.Save("Office", null);

            // Names are trimmed and compared without case against the other layouts only: a blank
            // name or one matching Office is refused, while a new case of the layout's own name is
            // accepted.
            Assert.Equal(ok, r.C.Rename(r.Saved("Home").Id, name));

            Assert.Equal(new[] { after, "Office" }, r.Store.Layouts.Select(l => l.Name));
        }

        [Fact]
        public void Suggest_AtLaunch_OffersTheLayout_AndSwitchApplies()
        {
            // WithHome with no live displays is used only for the file text its save wrote.
            var saved = WithHome().Written;
            var r = new Rig(saved, D1, D2Left);   // restarted with a screen moved
            var id = r.Store.Layouts[0].Id;

            r.C.LaunchCheck();
            Assert.Equal("offer Home", r.TakeEvents());

            // The answer both turns AutoApply on, logged as changed, and applies the layout under
            // the suggestion label, in that order.
            r.C.AnswerSuggestion(id, true, true);
            Assert.Equal("layout \"Home\" via suggestion: D1->(0,0) D2->(1920,0) main=D1", r.Arranger.Calls.Single());
            Assert.Equal("changed|applied Home", r.TakeEvents());
            Assert.True(Layouts.Decode(r.Written).Layouts[0].AutoApply);
        }

        [Fact]
        public void Suggest_OnlyAChangedSetIsNews()
        {
            var r = WithHome(D1, D2Left);
            r.C.LaunchCheck();
            Assert.Equal("offer Home", r.TakeEvents());

            // Rearranging the same set: nothing, and the open card stays.
            r.Show(D1, D2Up);
            r.C.DisplayChanged();
            // Run executes the check the display change deferred.
            r.Deferrer.Run();
            Assert.Equal("", r.TakeEvents());

            // The background check, with no display-change call: a set no layout fits closes the
            // open card; the old set back is offered again.
            r.Show(D1);
            r.Deferrer.Run();
            r.Show(D1, D2Up);
            r.Deferrer.Run();
            // The single-monitor set closes the card, and the return of the two-monitor set counts
            // as a change, so the same layout is offered again.
            Assert.Equal("dismiss|offer Home", r.TakeEvents());

            // After the card timed out there is nothing to close.
            r.C.OfferExpired();
            r.Show(D1);
            r.C.DisplayChanged();
            r.Deferrer.Run();
            Assert.Equal("", r.TakeEvents());
        }

        [Fact]
        public void Suggest_WaitsWhileBusy()
        {
            var r = WithHome(D1, D2Left);
            r.Busy = true;
            r.C.LaunchCheck();
            // While Busy is true the check does nothing and retries after 2000 ms; once idle, it
            // offers the layout and schedules the next background check at 3000 ms.
            r.Deferrer.Run();
            Assert.Equal("", r.TakeEvents());
            Assert.Equal(2000, r.Deferrer.Ms);

            r.Busy = false;
            r.Deferrer.Run();
            Assert.Equal("offer Home", r.TakeEvents());
            Assert.Equal(3000, r.Deferrer.Ms);   // the next background check
        }

        [Theory]
        [InlineData(false, true, "offer Home", "")]
        [InlineData(false, false, "", "")]
        [InlineData(true, false, "applied Home", "layout \"Home\" via auto: D1->(0,0) D2->(1920,0) main=D1")]
        public void Suggest_AutoApplyActsWithoutAsking_TheToggleOnlyStopsOffers(bool autoApply, bool suggest,
            string events, string arranged)
        {
            var r = WithHome(D1, D2Left);
            // With AutoApply on, the layout is applied silently under the auto label even when
            // suggestions are off; with it off, the suggest toggle alone decides whether an offer
            // appears.
            r.Saved("Home").AutoApply = autoApply;
            r.Suggest = suggest;

            r.C.LaunchCheck();

            Assert.Equal(events, r.TakeEvents());
            Assert.Equal(arranged, string.Join("|", r.Arranger.Calls));
        }

        [Fact]
        public void SetSuggestOff_ClosesTheOpenCard()
        {
            var r = WithHome(D1, D2Left);
            r.C.LaunchCheck();
            // Turning suggestions off closes an offer that is still open, and SuggestEnabled
            // reflects the new state.
            r.C.SetSuggest(false);
            Assert.Equal("offer Home|dismiss", r.TakeEvents());
            Assert.False(r.C.SuggestEnabled);
        }

        [Fact]
        public void Store_RoundTripsThroughJson()
        {
            var live = Set(D1, D2);
            // The numeric and text serial and the name below carry quotes, backslashes, a tab and
            // a control character, so the JSON encoding must escape them to round-trip.
            live[1].Ident = new DisplayIdent(0x10AC, 2, 123456, "SN \"7\"\\", false);
            var layout = Layouts.MakeLayout("집 \"거실\"\\\t\u0001", live, null, new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc));
            layout.LastApplied = layout.SavedAt.AddMinutes(1.5);
            string text = null;
            var before = new LayoutStore(() => null, t => text = t);
            before.Layouts.Add(layout);
            before.Layouts.Add(Layouts.MakeLayout("Office", Set(D1, D2Left), null, layout.SavedAt));
            before.Save();

            var after = new LayoutStore(() => text, t => { });

            // Displays built by Set have no text serial, and that null stays null after reloading.
            Assert.Null(after.Layouts[0].Displays[0].Ident.SerialNumber);
            Assert.Equal(before.Layouts, after.Layouts);
            Assert.Equal(Layouts.FileVersion, Layouts.Decode(text).Version);
        }

        [Theory]
        [InlineData("")]
        [InlineData("not json")]
        [InlineData("{\"version\":1,\"layouts\":[]} x")]
        [InlineData("{\"version\":1,\"layouts\":[{\"id\":\"A\",\"name\":\"Home\",\"savedAt\":\"2024-05-01T09:00:00Z\",")]
        [InlineData("[1,2]")]
        // hand-edited: "main" left out of a display
        [InlineData("{\"version\":1,\"layouts\":[{\"id\":\"A\",\"name\":\"Home\",\"savedAt\":\"2024-05-01T09:00:00Z\",\"autoApply\":false,"
            + "\"displays\":[{\"ident\":{\"vendor\":4268,\"model\":1,\"builtin\":false},\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}]}]}")]
        public void Store_UnreadableTextLoadsNothing_AndIsNotOverwrittenOnLoad(string text)
        {
            string written = null;
            var store = new LayoutStore(() => text, t => written = t);

            // The cases are empty text, non-JSON, trailing text, truncated JSON, a top-level array
            // and a display missing its main field; Decode must throw FormatException for each.
            Assert.Throws<FormatException>(() => Layouts.Decode(text));
            Assert.False(LayoutStore.CanRead(text));
            // The store loads an empty list and, with written still null, does not write over text
            // it could not read.
            Assert.Empty(store.Layouts);
            Assert.Null(written);
        }

        [Theory]
        [InlineData("", 1)]
        [InlineData("1,2", 3)]
        [InlineData("3,1", 2)]
        public void NextDefaultName_FillsTheFirstGap(string taken, int expected)
        {
            var store = new LayoutStore(() => null, t => { });
            // Taken names are padded with a space and upper-cased, so the check must trim and
            // ignore case; the answer is the lowest unused number: 1 for none, 3 for 1 and 2, 2
            // for 3 and 1.
            foreach (var n in taken.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                store.Layouts.Add(new SavedLayout { Id = n, Name = " " + Layouts.DefaultName(int.Parse(n)).ToUpperInvariant() });

            Assert.Equal(Layouts.DefaultName(expected), store.NextDefaultName());
        }

        [Theory]
        // Identical monitors match either way; least movement wins even over keeping the main.
        [InlineData("D1 7 0 0 main|D2 7 -1920 0", "D1->(1920,0) D2->(0,0) main=D2 ways=2")]
        [InlineData("D1 7 0 0 main", "none")]
        [InlineData("D1 7 0 0 main|D2 7 1920 0|D3 7 3840 0", "none")]
        [InlineData("D1 7 0 0 main|D2 8 1920 0", "none")]
        public void PlanLayout_IdenticalMonitorsAndCountMismatch(string live, string expected)
        {
            // Both saved monitors share vendor and model and have no serials, so either live
            // monitor can stand for either saved one.
            var layout = Layouts.MakeLayout("Twins", Set("S1 7 0 0 main", "S2 7 1920 0"), null, DateTime.UtcNow);

            var plan = Layouts.PlanLayout(layout, Set(live.Split('|')));

            // ways=2 reports two fitting assignments; one monitor, three monitors or a different
            // model give no plan at all.
            Assert.Equal(expected, plan == null ? "none"
                : Layouts.MovesText(plan.Moves) + " main=" + plan.NewMain + " ways=" + plan.Ways);
        }

        [Theory]
        [InlineData(5, null, false, 5, null, false, true)]
        [InlineData(5, null, false, 6, null, false, false)]
        [InlineData(-1, null, false, 6, null, false, true)]       // a missing number matches any
        [InlineData(5, "AB1", false, 6, "AB1", false, true)]      // text serials on both sides decide
        [InlineData(5, "AB1", false, 5, "AB2", false, false)]
        [InlineData(5, "AB1", false, 5, null, false, true)]       // text on one side only: numbers decide
        [InlineData(5, "AB1", true, 6, "XY9", true, true)]        // built-in panels ignore serials
        [InlineData(5, null, true, 5, null, false, false)]
        public void SameMonitor_SerialRules(int aNum, string aText, bool aBuiltIn, int bNum, string bText, bool bBuiltIn, bool same)
        {
            // A negative number means no numeric serial; vendor and model are the same in every
            // case, so only the serial fields and the built-in flag decide.
            Func<int, string, bool, DisplayIdent> id = (n, t, b) =>
                new DisplayIdent(0x10AC, 7, n < 0 ? (uint?)null : (uint)n, t, b);

            Assert.Equal(same, Layouts.SameMonitor(id(aNum, aText, aBuiltIn), id(bNum, bText, bBuiltIn)));
        }

        [Fact]
        public void ParseEdid_ReadsHeaderFieldsAndDescriptors()
        {
            // Only the header and two descriptor slots are filled in a zeroed 128-byte block, so
            // every other field parses from zeros.
            var b = new byte[128];
            new byte[] { 0, 255, 255, 255, 255, 255, 255, 0, 0x10, 0xAC, 0xB1, 0xA0, 0x78, 0x56, 0x34, 0x12 }.CopyTo(b, 0);
            b[54] = 1;   // a timing descriptor, skipped
            Descriptor(b, 72, 0xFF, "SN123\n   ");
            Descriptor(b, 90, 0xFC, "DELL U2720Q\n");

            var e = Layouts.ParseEdid(b);

            // The descriptor texts come back with their trailing newline and padding removed.
            Assert.Equal("vendor DEL product 41137 serial 305419896 alnum SN123 name DELL U2720Q", e.ToString());
            // Altering one header byte makes ParseEdid return null, as does a block one byte short
            // of 128.
            b[1] = 0;
            Assert.Null(Layouts.ParseEdid(b));
            Assert.Null(Layouts.ParseEdid(new byte[127]));
        }

        /// <summary>
        /// Puts the tag at offset 3 of the slot and the ASCII text from offset 5, leaving the
        /// slot's other bytes zero.
        /// </summary>
        static void Descriptor(byte[] b, int off, byte tag, string text)
        {
            b[off + 3] = tag;
            System.Text.Encoding.ASCII.GetBytes(text).CopyTo(b, off + 5);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace MonitorAlign
{
    /// <summary>A saved layout as the menu shows it; Plan is null when other monitors are attached.</summary>
    internal sealed class LayoutMenuEntry
    {
        public SavedLayout Layout;
        public LayoutPlan Plan;
    }

    /// <summary>
    /// Saving, applying and managing layouts, and the suggestion when the attached monitors
    /// change. The monitors, the arranger, the clock and the timer come in from outside, so tests
    /// run it by hand.
    /// </summary>
    internal sealed class LayoutController
    {
        // A burst of display-change events settles into one check.
        const int SettleMs = 1500;
        // How long a check waits while the user is busy before looking again.
        const int BusyRetryMs = 2000;
        // The background check: each check defers the next, so a changed set is seen even when no
        // display-change event arrives.
        const int WatchMs = 3000;

        readonly LayoutStore store;
        readonly IDisplayProvider displays;
        readonly IArranger arranger;
        readonly IClock clock;
        readonly IDeferrer deferrer;
        string lastSignature;   // the attached set at the last check; null before the first
        string offered;         // id of the layout whose card is open

        public Func<bool> ReadSuggest = () => true;
        public Action<bool> WriteSuggest = v => { };
        public Func<bool> Busy = () => false;
        public Action<SavedLayout> OnOffer = l => { };
        public Action OnDismiss = () => { };
        public Action<SavedLayout, bool> OnApplied = (l, ok) => { };
        public Action OnLayoutsChanged = () => { };

        public LayoutController(LayoutStore store, IDisplayProvider displays, IArranger arranger,
            IClock clock, IDeferrer deferrer)
        {
            this.store = store;
            this.displays = displays;
            this.arranger = arranger;
            this.clock = clock;
            this.deferrer = deferrer;
        }

        public List<LiveDisplay> SafeLive()
        {
            try { return displays.Live(); }
            catch (Exception e)
            {
                Log.Write("reading monitors failed: " + e.Message);
                return new List<LiveDisplay>();
            }
        }

        public bool CanSave { get { return SafeLive().Count >= 2; } }

        public void Save(string name, SavedLayout existing)
        {
            var live = SafeLive();
            var layout = Layouts.MakeLayout(name, live, existing, clock.UtcNow);
            int i = existing == null ? -1 : store.Layouts.FindIndex(l => l.Id == existing.Id);
            if (i >= 0) store.Layouts[i] = layout;
            else store.Layouts.Add(layout);
            store.Save();
            Log.Write("layout \"" + name + "\" " + (i >= 0 ? "replaced" : "saved") + ": " + Layouts.DescribeLive(live));
            OnLayoutsChanged();
        }

        public List<LayoutMenuEntry> MenuEntries()
        {
            var live = SafeLive();
            return store.Layouts.Select(l => new LayoutMenuEntry { Layout = l, Plan = Layouts.PlanLayout(l, live) }).ToList();
        }

        public ApplyOutcome Apply(string id, string via)
        {
            var layout = store.Find(id);
            if (layout == null) return ApplyOutcome.NotFound;
            var plan = Layouts.PlanLayout(layout, SafeLive(), true);
            if (plan == null)
            {
                Log.Write("layout \"" + layout.Name + "\" via " + via + ": different monitors are connected");
                return ApplyOutcome.MonitorsDiffer;
            }
            bool ok = arranger.Apply(plan.Moves, plan.NewMain, "layout \"" + layout.Name + "\" via " + via);
            if (ok)
            {
                layout.LastApplied = clock.UtcNow;
                store.Save();
            }
            OnApplied(layout, ok);
            return ok ? ApplyOutcome.Applied : ApplyOutcome.Failed;
        }

        /// <summary>False, and nothing changes, for an empty name or one another layout holds.</summary>
        public bool Rename(string id, string name)
        {
            var layout = store.Find(id);
            name = (name ?? "").Trim();
            if (layout == null || name.Length == 0 || store.LayoutNamed(name, id) != null) return false;
            Log.Write("layout \"" + layout.Name + "\" renamed \"" + name + "\"");
            layout.Name = name;
            store.Save();
            OnLayoutsChanged();
            return true;
        }

        public void Delete(string id)
        {
            var layout = store.Find(id);
            if (layout == null) return;
            store.Layouts.Remove(layout);
            store.Save();
            Log.Write("layout \"" + layout.Name + "\" deleted");
            OnLayoutsChanged();
        }

        public void SetAutoApply(string id, bool on)
        {
            var layout = store.Find(id);
            if (layout == null) return;
            layout.AutoApply = on;
            store.Save();
            Log.Write("layout \"" + layout.Name + "\" auto-apply " + (on ? "on" : "off"));
            OnLayoutsChanged();
        }

        public bool SuggestEnabled { get { return ReadSuggest(); } }

        public void SetSuggest(bool on)
        {
            WriteSuggest(on);
            Log.Write("layout suggestions " + (on ? "on" : "off"));
            if (!on) Dismiss();
        }

        /// <summary>At launch the attached set counts as changed.</summary>
        public void LaunchCheck()
        {
            lastSignature = null;
            Check();
        }

        public void DisplayChanged()
        {
            deferrer.Defer(SettleMs, Check);
        }

        void Check()
        {
            if (Busy())
            {
                deferrer.Defer(BusyRetryMs, Check);
                return;
            }
            CheckSet();
            deferrer.Defer(WatchMs, Check);
        }

        void CheckSet()
        {
            var live = SafeLive();
            // Only another set of monitors is news; a rearrangement of the same set is the user's
            // own doing (or ours) and offers nothing.
            var sig = Layouts.SetSignature(live);
            if (sig == lastSignature) return;
            lastSignature = sig;
            var d = Layouts.DecideSuggestion(store.Layouts, live);
            Log.Write("layout check " + d.Kind + (d.Layout != null ? " \"" + d.Layout.Name + "\"" : d.Name != null ? " \"" + d.Name + "\"" : ""));
            if (d.Kind != SuggestionKind.Offer)
            {
                Dismiss();
                return;
            }
            // Switching automatically is the layout's own setting, so it does not depend on the
            // menu toggle, which only turns the asking off.
            if (d.Layout.AutoApply)
            {
                Dismiss();
                Apply(d.Layout.Id, "auto");
                return;
            }
            if (!SuggestEnabled) return;
            offered = d.Layout.Id;
            OnOffer(d.Layout);
        }

        public void AnswerSuggestion(string id, bool apply, bool dontAsk)
        {
            offered = null;
            if (dontAsk) SetAutoApply(id, true);
            if (apply) Apply(id, "suggestion");
        }

        /// <summary>The card timed out; the set stays seen, so it is not offered again until it changes.</summary>
        public void OfferExpired()
        {
            offered = null;
        }

        void Dismiss()
        {
            if (offered == null) return;
            offered = null;
            OnDismiss();
        }
    }
}

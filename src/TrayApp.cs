/*
 * Runs the program as a tray-resident application context: it builds the tray icon and menu,
 * registers global hotkeys, and routes menu clicks and hotkeys to align mode, the engine's connect
 * and undo, and the layout controller. The confirming and recording flags, together with
 * alignMode.IsActive, gate the actions, so a hotkey or menu item cannot start another operation
 * while a modal dialog is open or a shortcut is being recorded. The layout controller reads the
 * same gate through its Busy callback. Display and power events are posted onto the UI thread
 * through the hidden invoker control, whose handle is forced at construction. Update checks run
 * eight seconds after launch, then on a daily timer, and 30 seconds after a resume if the schedule
 * says one is due.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MonitorAlign
{
    /// <summary>
    /// The message loop driven by this context lasts until ExitApp calls ExitThread.
    /// </summary>
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Fixed hotkey ids for undo, align and the Escape key that cancels align mode.
        /// </summary>
        const int HK_UNDO = 1;
        const int HK_ALIGN = 2;
        const int HK_ESC = 3;
        /// <summary>
        /// Layout hotkeys take ids from 100 upward by their index in the store, which keeps them
        /// apart from the three fixed ids.
        /// </summary>
        const int HK_LAYOUT_BASE = 100;

        static Icon appIcon;

        /// <summary>
        /// Loads the embedded icon on first use and caches it. Any exception falls back to the
        /// system application icon, and that fallback is cached too, so the load is tried only
        /// once.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                if (appIcon == null)
                {
                    try
                    {
                        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                            "MonitorAlign.MonitorAlign.ico"))
                        {
                            appIcon = new Icon(s);
                        }
                    }
                    catch
                    {
                        appIcon = SystemIcons.Application;
                    }
                }
                return appIcon;
            }
        }

        // The tray icon is small, and a multi-size .ico picks the closest stored image instead of scaling one
        static Icon TrayIcon()
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "MonitorAlign.MonitorAlign.ico"))
                {
                    return new Icon(s, SystemInformation.SmallIconSize);
                }
            }
            catch
            {
                return AppIcon;
            }
        }

        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip menu;
        private readonly ToolStripMenuItem alignItem;
        private readonly ToolStripMenuItem undoItem;
        private readonly ToolStripMenuItem autoStartItem;
        private readonly ToolStripMenuItem layoutsMenu;
        private readonly HotKeyWindow hotkeys = new HotKeyWindow();
        private readonly AlignMode alignMode = new AlignMode();
        private readonly Engine engine = new Engine();
        /// <summary>
        /// A hidden control used only as a BeginInvoke target, so work raised elsewhere runs on the
        /// thread that created it.
        /// </summary>
        private readonly Control invoker = new Control();
        private readonly Updater updater;
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// The four delegates let UpdateState read and write the support flag and the last check
        /// time straight through Settings, so both persist.
        /// </summary>
        private readonly UpdateState updateState = new UpdateState(
            () => Settings.SupportFeed,
            v => Settings.SupportFeed = v,
            () => Settings.LastUpdateCheck,
            v => Settings.LastUpdateCheck = v);
        /// <summary>
        /// Holds the items that BuildMenuTail appended, so the next rebuild can remove and dispose
        /// exactly those.
        /// </summary>
        private readonly List<ToolStripItem> tailItems = new List<ToolStripItem>();
        private readonly LayoutStore store;
        private readonly LayoutController layouts;
        /// <summary>
        /// Maps a layout id to its hotkey. It is filled from Settings at startup and edited by the
        /// settings form callbacks.
        /// </summary>
        private readonly Dictionary<string, HotKeySpec> layoutKeys = new Dictionary<string, HotKeySpec>();
        /// <summary>
        /// Holds the ids currently taken by layout hotkeys, so they can be unregistered before the
        /// next registration pass.
        /// </summary>
        private readonly List<int> layoutHotKeyIds = new List<int>();
        private SettingsForm settingsForm;
        private GuideForm guideForm;
        /// <summary>
        /// Set while a confirm or save dialog is up.
        /// </summary>
        private bool confirming;
        /// <summary>
        /// Set while the settings form is capturing a key combination.
        /// </summary>
        private bool recording;
        /// <summary>
        /// In-memory copies that are kept in step with Settings whenever the settings form changes
        /// them.
        /// </summary>
        private HotKeySpec alignKey = Settings.AlignKey;
        private HotKeySpec undoKey = Settings.UndoKey;

        public TrayApp()
        {
            // Reading Handle creates the window handle on this thread. BeginInvoke on the invoker
            // needs that handle before anything posts to it.
            var created = invoker.Handle;   // force the handle now; the poller marshals from its thread
            updater = new Updater(invoker, ExitApp);
            updater.Received = support =>
            {
                // Received returns false when nothing needs a change, and then the menu tail is
                // left alone.
                if (!updateState.Received(support, DateTime.UtcNow)) return;
                Log.Write("support menu " + (updateState.SupportOn ? "on" : "off"));
                BuildMenuTail();
            };

            Layouts.LogSink = Log.Write;
            // The writer runs before each overwrite. If the stored JSON is non-empty but
            // unreadable, it is copied to LayoutsUnreadable, so the new value never silently
            // replaces it.
            store = new LayoutStore(() => Settings.LayoutsJson, json =>
            {
                // The value about to be destroyed is the last chance to keep it
                var bad = Settings.LayoutsJson;
                if (!string.IsNullOrEmpty(bad) && !LayoutStore.CanRead(bad)) Settings.LayoutsUnreadable = bad;
                Settings.LayoutsJson = json;
            });
            layouts = new LayoutController(store, new WinDisplays(), new EngineArranger(engine),
                new SystemClock(), new TimerDeferrer());
            layouts.ReadSuggest = () => Settings.SuggestLayouts;
            layouts.WriteSuggest = v => Settings.SuggestLayouts = v;
            // The controller defers its own work while align mode, a dialog or shortcut recording
            // is active.
            layouts.Busy = () => alignMode.IsActive || confirming || recording;
            // A suggestion toast reports the user's answer back to the controller, and
            // OfferExpired is called when the toast lapses.
            layouts.OnOffer = s => SuggestionToast.Show(s.Id, s.Name,
                (id, apply, dontAsk) => layouts.AnswerSuggestion(id, apply, dontAsk),
                id => layouts.OfferExpired());
            layouts.OnDismiss = SuggestionToast.Dismiss;
            // On success, the toast naming the layout and the undo key appears 800 ms later
            // through After. On failure, the error toast shows at once for two seconds.
            layouts.OnApplied = (l, ok) =>
            {
                if (ok)
                    After(800, () => Toast.Show(L.T(l.Name + " 배치로 맞췄어요. 되돌리기는 " + undoKey.Display,
                            "Switched to " + l.Name + ". Undo: " + undoKey.Display), 1.8));
                else
                    Toast.Show(L.T("배치를 바꾸지 못했어요. 로그를 확인해 주세요",
                        "Couldn't change the arrangement. See the log for details."), 2.0);
            };
            // Layout ids and order may have changed, so hotkeys are re-registered without a
            // balloon, and an open settings form reloads its list.
            layouts.OnLayoutsChanged = () =>
            {
                ApplyHotKeys(false);
                if (settingsForm != null && !settingsForm.IsDisposed) settingsForm.ReloadLayouts();
            };
            // Only hotkeys belonging to layouts still in the store are restored.
            foreach (var saved in store.Layouts)
            {
                var hk = Settings.LayoutHotKey(saved.Id);
                if (hk != null) layoutKeys[saved.Id] = hk;
            }

            menu = new ContextMenuStrip();
            menu.Font = new System.Drawing.Font("Malgun Gothic", 9f);
            alignItem = new ToolStripMenuItem(L.T("모니터 정렬하기…", "Align monitors…"), null, (o, e) => StartAlign());
            undoItem = new ToolStripMenuItem(L.T("되돌리기", "Undo"), null, (o, e) => Undo());
            autoStartItem = new ToolStripMenuItem(L.T("Windows 시작 시 실행", "Start with Windows"),
                null, (o, e) => ToggleAutoStart());
            // ToggleAutoStart sets Checked itself from the stored value after flipping it.
            autoStartItem.CheckOnClick = false;

            layoutsMenu = new ToolStripMenuItem(L.T("저장한 배치", "Saved Layouts"));
            // The placeholder gives the submenu something to open, so DropDownOpening fires, and
            // BuildLayoutsMenu then replaces it.
            layoutsMenu.DropDownItems.Add(new ToolStripMenuItem("…"));   // built lazily on open
            layoutsMenu.DropDownOpening += (o, e) => BuildLayoutsMenu();

            menu.Items.Add(alignItem);
            menu.Items.Add(undoItem);
            menu.Items.Add(new ToolStripMenuItem(L.T("단축키 설정…", "Shortcut settings…"), null, (o, e) => OpenSettings()));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(layoutsMenu);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(L.T("사용법", "How to use"), null, (o, e) => ShowGuide()));
            menu.Items.Add(new ToolStripMenuItem(L.T("업데이트 확인", "Check for updates…"), null, (o, e) => updater.Check(true)));
            menu.Items.Add(autoStartItem);
            // The tail goes after autoStartItem and can be rebuilt later, when the support state
            // changes.
            BuildMenuTail();
            // The check mark is refreshed on every open from the stored setting.
            menu.Opening += (o, e) => autoStartItem.Checked = Settings.AutoStart;

            tray = new NotifyIcon();
            tray.Icon = TrayIcon();
            tray.Text = "MonitorAlign 0.9.1";
            tray.ContextMenuStrip = menu;
            tray.Visible = true;

            // Left click opens the same menu
            tray.MouseUp += (o, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                try
                {
                    var mi = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (mi != null) mi.Invoke(tray, null);
                }
                catch { }
            };

            alignMode.Picked += (a, b) => Confirm(a, b);
            // Escape is claimed as a global hotkey only while align mode is active, and released
            // when it ends.
            alignMode.ActiveChanged += () =>
            {
                if (alignMode.IsActive)
                    hotkeys.Register(HK_ESC, 0, Keys.Escape, () =>
                    {
                        Log.Write("align mode cancelled (esc hotkey)");
                        alignMode.Stop();
                    });
                else
                    hotkeys.Unregister(HK_ESC);
            };

            // Passing true shows a balloon at startup when any shortcut is already taken.
            ApplyHotKeys(true);

            // One check shortly after launch, then one a day while the tray lives
            var first = new System.Windows.Forms.Timer();
            first.Interval = 8000;
            first.Tick += (o, e) => { first.Stop(); first.Dispose(); updater.Check(false); };
            first.Start();
            // 1000 × 60 × 60 × 24 = 86,400,000 ms, which is one day and fits in the int Interval.
            updateTimer.Interval = 1000 * 60 * 60 * 24;
            updateTimer.Tick += (o, e) => updater.Check(false);
            updateTimer.Start();

            // A laptop that slept past the interval gets one on wake;
            // the throttle is the point, since every wake sends a request
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            // Sleep and lid reopen are the richest place to detect re-enumeration
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

            Log.Write("layouts: " + store.Layouts.Count + " saved, suggest=" + Settings.SuggestLayouts);
            After(2000, () => layouts.LaunchCheck());

            // The flag is stored before the guide opens. BeginInvoke posts the guide to the
            // message loop, so it opens only after construction has finished.
            if (!Settings.GuideShown)
            {
                Settings.GuideShown = true;
                invoker.BeginInvoke(new Action(ShowGuide));
            }
        }

        /// <summary>
        /// Posts the work onto the invoker's thread. The Edid invalidation runs before the
        /// controller is told of the change. A failed post is logged and dropped.
        /// </summary>
        void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            try { invoker.BeginInvoke(new Action(() =>
            {
                Edid.Invalidate();
                layouts.DisplayChanged();
            })); }
            catch (Exception ex) { Log.Write("display change dispatch failed: " + ex.Message); }
        }

        /// <summary>
        /// Only resume events count. The check runs 30 s after the post through a one-shot timer,
        /// and CheckIfDue decides whether one is actually due.
        /// </summary>
        void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.Resume) return;
            try { invoker.BeginInvoke(new Action(() =>
            {
                After(30000, () => CheckIfDue("resume"));
            })); }
            catch (Exception ex) { Log.Write("resume dispatch failed: " + ex.Message); }
        }

        /// <summary>
        /// UpdateSchedule.Due compares the last check with now. When the check is not due, the skip
        /// and the last time are logged and no request is sent.
        /// </summary>
        void CheckIfDue(string reason)
        {
            var last = updateState.LastCheck;
            if (!UpdateSchedule.Due(last, DateTime.UtcNow))
            {
                Log.Write("update check on " + reason + " skipped, last " + UpdateSchedule.Format(last.Value));
                return;
            }
            Log.Write("update check on " + reason);
            updater.Check(false);
        }

        /// <summary>
        /// Removes and disposes the previous tail, then appends one item per entry from L.MenuTail.
        /// Each entry becomes a separator, or a menu item that runs OpenSupport for Support and
        /// ExitApp for any other entry.
        /// </summary>
        void BuildMenuTail()
        {
            foreach (var old in tailItems)
            {
                menu.Items.Remove(old);
                old.Dispose();
            }
            tailItems.Clear();

            foreach (var t in L.MenuTail(updateState.SupportOn))
            {
                ToolStripItem item;
                if (t == L.Tail.Separator)
                {
                    item = new ToolStripSeparator();
                }
                else
                {
                    var act = t == L.Tail.Support ? (Action)OpenSupport : ExitApp;
                    item = new ToolStripMenuItem(L.TailTitle(t, L.Korean), null, (o, e) => act());
                }
                menu.Items.Add(item);
                tailItems.Add(item);
            }
        }

        // False when any registration could not be taken
        bool ApplyHotKeys(bool notifyOnFailure)
        {
            bool undoOk = hotkeys.Register(HK_UNDO, undoKey.Mods, undoKey.Key, Undo);
            bool alignOk = hotkeys.Register(HK_ALIGN, alignKey.Mods, alignKey.Key, StartAlign);
            alignItem.ShortcutKeyDisplayString = alignKey.Display;
            undoItem.ShortcutKeyDisplayString = undoKey.Display;

            foreach (var id in layoutHotKeyIds) hotkeys.Unregister(id);
            layoutHotKeyIds.Clear();
            string layoutFail = null;
            var parts = new List<string>();
            for (int i = 0; i < store.Layouts.Count; i++)
            {
                var l = store.Layouts[i];
                if (!layoutKeys.TryGetValue(l.Id, out var reg)) continue;
                // Ids follow store position, so the third layout gets 102. After a deletion the
                // ids shift, which is why all previous ids are released first.
                int id = HK_LAYOUT_BASE + i;
                string lid = l.Id;
                bool ok = hotkeys.Register(id, reg.Mods, reg.Key, () => ApplyLayout(lid, "hotkey"));
                // The id is recorded even when registration failed, so the next pass unregisters
                // it as well.
                layoutHotKeyIds.Add(id);
                parts.Add("\"" + l.Name + "\"=" + reg.Display + (ok ? "" : "(FAILED)"));
                if (!ok && layoutFail == null) layoutFail = reg.Display;
            }

            Log.Write("hotkeys align=" + alignKey.Display + (alignOk ? "" : "(FAILED)") +
                " undo=" + undoKey.Display + (undoOk ? "" : "(FAILED)") +
                (parts.Count > 0 ? " layouts " + string.Join(" ", parts) : ""));

            bool all = alignOk && undoOk && layoutFail == null;
            if (notifyOnFailure && !all)
            {
                // The conflict named in the balloon is the align key first, then the undo key,
                // then the first layout key that failed.
                string conflict = !alignOk ? alignKey.Display : !undoOk ? undoKey.Display : layoutFail;
                tray.ShowBalloonTip(5000, "MonitorAlign",
                    L.T(conflict + " 단축키를 다른 앱이 쓰고 있어요. 단축키 설정에서 바꿔 주세요.",
                        "Another app is already using " + conflict + ". Pick a different one in Shortcut settings."),
                    ToolTipIcon.Warning);
            }
            return all;
        }

        /// <summary>
        /// Releases the align, undo and layout hotkeys while a shortcut is recorded. The recording
        /// callback calls ApplyHotKeys to take them back. The Escape hotkey is not touched here.
        /// </summary>
        void UnregisterHotKeys()
        {
            hotkeys.Unregister(HK_UNDO);
            hotkeys.Unregister(HK_ALIGN);
            foreach (var id in layoutHotKeyIds) hotkeys.Unregister(id);
            layoutHotKeyIds.Clear();
        }

        /// <summary>
        /// A false result from Start is reported as needing exactly two monitors.
        /// </summary>
        void StartAlign()
        {
            if (confirming || recording) return;
            if (!alignMode.Start())
                Toast.Show(L.T("모니터가 두 대일 때만 쓸 수 있어요", "This only works with exactly two monitors"), 1.2);
        }

        /// <summary>
        /// The side comes from the first pick, and the second display is joined on the opposite
        /// side. The confirming flag stays set for as long as the modal box is up. The engine
        /// reports its result through a callback that shows a success or error toast.
        /// </summary>
        void Confirm(Pick a, Pick b)
        {
            var side = a.Edge.Side;
            var text = L.T(
                Label(a.Disp) + "의 " + L.Side(side) + " 가장자리와 " + Label(b.Disp) + "의 " + L.Side(Geometry.Opposite(side)) + " 가장자리를, 클릭한 두 점이 맞닿게 이어요.",
                "The " + L.Side(side) + " edge of " + Label(a.Disp) + " will meet the " + L.Side(Geometry.Opposite(side)) + " edge of " + Label(b.Disp) + ", with the two points you clicked touching.");
            confirming = true;
            DialogResult r;
            using (var owner = TopmostOwner())
            {
                r = MessageBox.Show(owner, text, L.T("이렇게 이을까요?", "Connect them like this?"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                owner.Close();
            }
            confirming = false;

            if (r != DialogResult.Yes)
            {
                Log.Write("align confirm cancelled");
                return;
            }
            engine.Connect(a, b, (ok, pt) =>
            {
                if (ok) Toast.Show(L.T("정렬했어요 · " + undoKey.Display + " 되돌리기",
                    "Aligned · " + undoKey.Display + " to undo"), 1.2);
                else Toast.Show(L.T("배치를 바꾸지 못했어요. 로그를 확인해 주세요",
                    "Couldn't change the arrangement. See the log for details."), 2.0);
            });
        }

        /// <summary>
        /// The friendly name is appended only when it is non-empty and the display is not built in.
        /// For example, name "A" and friendly name "B" give "A(B)".
        /// </summary>
        static string Label(Display d)
        {
            return d.Friendly.Length > 0 && !d.BuiltIn ? d.Name + "(" + d.Friendly + ")" : d.Name;
        }

        /// <summary>
        /// Creates an invisible 1×1 topmost form at the cursor, then shows and activates it, so a
        /// dialog owned by it opens in front. The caller must close and dispose it, and both
        /// callers do so in a using block.
        /// </summary>
        internal static Form TopmostOwner()
        {
            Native.POINT p;
            Native.GetCursorPos(out p);
            var owner = new Form();
            owner.FormBorderStyle = FormBorderStyle.None;
            owner.ShowInTaskbar = false;
            owner.StartPosition = FormStartPosition.Manual;
            owner.Location = new Point(p.X, p.Y);
            owner.Size = new Size(1, 1);
            owner.Opacity = 0;
            owner.TopMost = true;
            owner.Show();
            owner.Activate();
            return owner;
        }

        /// <summary>
        /// Blocked while a dialog or recording is active. CanUndo is checked first, so the Undo
        /// result only decides between the restored and failed toasts.
        /// </summary>
        void Undo()
        {
            if (confirming || recording) return;
            if (!engine.CanUndo)
            {
                Toast.Show(L.T("되돌릴 게 없어요", "Nothing to undo"), 1.2);
                return;
            }
            Toast.Show(engine.Undo()
                ? L.T("원래 배치로 되돌렸어요", "Restored the previous arrangement")
                : L.T("되돌리지 못했어요", "Couldn't undo"), 1.2);
        }

        /// <summary>
        /// Rebuilt from the controller on every open. Layouts without a plan for the current
        /// monitors are shown disabled with a second line and a tooltip. The others are checked
        /// when their plan already matches.
        /// </summary>
        void BuildLayoutsMenu()
        {
            var items = layoutsMenu.DropDownItems;
            items.Clear();

            var save = new ToolStripMenuItem(L.T("지금 배치 저장…", "Save Current Layout…"), null,
                (o, e) => SaveLayout());
            save.Enabled = layouts.CanSave;
            items.Add(save);

            var entries = layouts.MenuEntries();
            if (entries.Count > 0) items.Add(new ToolStripSeparator());
            var unavailable = L.T("지금 연결된 모니터가 달라요", "Different monitors are connected");
            foreach (var entry in entries)
            {
                string id = entry.Layout.Id;
                var item = new ToolStripMenuItem(entry.Layout.Name, null, (o, e) => ApplyLayout(id, "menu"));
                if (layoutKeys.TryGetValue(id, out var hk)) item.ShortcutKeyDisplayString = hk.Display;
                if (entry.Plan != null) item.Checked = entry.Plan.AlreadyMatches;
                else
                {
                    item.Enabled = false;
                    item.Text = entry.Layout.Name + "\n" + unavailable;
                    item.ToolTipText = unavailable;
                }
                items.Add(item);
            }

            items.Add(new ToolStripSeparator());
            var suggest = new ToolStripMenuItem(L.T("모니터가 바뀌면 저장한 배치 추천하기", "Suggest a saved layout when monitors change"));
            suggest.Checked = layouts.SuggestEnabled;
            // The click flips the controller's current state rather than the menu's check mark.
            suggest.Click += (o, e) => layouts.SetSuggest(!layouts.SuggestEnabled);
            items.Add(suggest);

            var manage = new ToolStripMenuItem(L.T("배치 관리…", "Manage Layouts…"), null, (o, e) => OpenSettings());
            // Manage opens the settings form and is enabled only when at least one layout exists.
            manage.Enabled = store.Layouts.Count > 0;
            items.Add(manage);
        }

        /// <summary>
        /// Needs at least two live displays. The confirming flag covers the whole dialog sequence
        /// and is cleared in finally, including on both early returns.
        /// </summary>
        void SaveLayout()
        {
            if (confirming || recording) return;
            var live = layouts.SafeLive();
            if (live.Count < 2) return;
            var suggested = store.NextDefaultName();

            confirming = true;
            try
            {
                var name = SaveLayoutDialog.Ask(suggested, Layouts.HasIndistinguishable(live));
                if (name == null)
                {
                    Log.Write("layout save cancelled");
                    return;
                }
                // An existing layout with the same name is passed to Save, to be replaced after
                // the user agrees. Otherwise null is passed for a new layout.
                var existing = store.LayoutNamed(name, null);
                if (existing != null)
                {
                    // Overwrite on the same name
                    bool replace;
                    using (var owner = TopmostOwner())
                    {
                        replace = ConfirmDialog.Ask(owner,
                            L.T("같은 이름의 배치가 있어요. 바꿔 쓸까요?",
                                "A layout with this name already exists. Replace it?"),
                            L.T("바꿔 쓰기", "Replace"), L.T("취소", "Cancel"));
                        owner.Close();
                    }
                    if (!replace)
                    {
                        Log.Write("layout save cancelled (name \"" + existing.Name + "\" taken)");
                        return;
                    }
                }
                layouts.Save(name, existing);
            }
            finally { confirming = false; }
        }

        /// <summary>
        /// Align mode is stopped before a layout is applied. Only MonitorsDiffer gets a toast here,
        /// because the other results arrive through OnApplied.
        /// </summary>
        void ApplyLayout(string id, string via)
        {
            if (confirming || recording) return;
            if (alignMode.IsActive) alignMode.Stop();
            if (layouts.Apply(id, via) == ApplyOutcome.MonitorsDiffer)
                Toast.Show(L.T("지금 연결된 모니터가 달라요", "Different monitors are connected"), 2.0);
        }

        /// <summary>
        /// Only one settings form exists at a time. When the guide is visible, the settings form is
        /// made topmost so it is not hidden behind the guide.
        /// </summary>
        void OpenSettings()
        {
            bool pinOnTop = guideForm != null && !guideForm.IsDisposed && guideForm.Visible;
            if (settingsForm != null && !settingsForm.IsDisposed)
            {
                if (pinOnTop) settingsForm.TopMost = true;
                settingsForm.Activate();
                return;
            }
            settingsForm = new SettingsForm(
                () =>
                {
                    // Layout keys are exposed under a "layout." prefix followed by the id, next to
                    // the align and undo keys.
                    var all = new Dictionary<string, HotKeySpec>
                        { { "align", alignKey }, { "undo", undoKey } };
                    foreach (var kv in layoutKeys) all["layout." + kv.Key] = kv.Value;
                    return all;
                },
                (name, spec) =>
                {
                    // Names with the prefix go to layoutKeys and Settings. Any other name that is
                    // not "align" is treated as undo.
                    if (name.StartsWith("layout.", StringComparison.Ordinal))
                    {
                        var lid = name.Substring("layout.".Length);
                        layoutKeys[lid] = spec;
                        Settings.SetLayoutHotKey(lid, spec);
                    }
                    else if (name == "align")
                    {
                        alignKey = spec;
                        Settings.AlignKey = spec;
                    }
                    else
                    {
                        undoKey = spec;
                        Settings.UndoKey = spec;
                    }
                    Log.Write("hotkey " + name + " = " + spec.Display);
                    if (guideForm != null && !guideForm.IsDisposed)
                        guideForm.SetShortcuts(alignKey, undoKey);
                    // Recording ends before re-registering, and the form gets the result of
                    // ApplyHotKeys.
                    recording = false;
                    return ApplyHotKeys(false);
                },
                r =>
                {
                    // Recording frees all main hotkeys, and ending it registers them again.
                    recording = r;
                    if (r) UnregisterHotKeys();
                    else ApplyHotKeys(false);
                },
                () => store.Layouts,
                name =>
                {
                    // Only layout keys can be cleared. Other names are ignored.
                    if (!name.StartsWith("layout.", StringComparison.Ordinal)) return;
                    var lid = name.Substring("layout.".Length);
                    layoutKeys.Remove(lid);
                    Settings.RemoveLayoutHotKey(lid);
                    Log.Write("hotkey " + name + " cleared");
                    ApplyHotKeys(false);
                },
                (id, name) => layouts.Rename(id, name),
                id =>
                {
                    // The hotkey mapping and its stored setting are removed before the layout
                    // itself is deleted.
                    layoutKeys.Remove(id);
                    Settings.RemoveLayoutHotKey(id);
                    layouts.Delete(id);
                },
                (id, on) => layouts.SetAutoApply(id, on));
            // Clearing the reference lets the next OpenSettings create a new form.
            settingsForm.FormClosed += (o, e) => settingsForm = null;
            settingsForm.TopMost = pinOnTop;
            settingsForm.Show();
            settingsForm.Activate();
        }

        /// <summary>
        /// Only one guide exists at a time. Its align callback is queued through BeginInvoke rather
        /// than run inside the guide's own handler.
        /// </summary>
        void ShowGuide()
        {
            if (guideForm != null && !guideForm.IsDisposed)
            {
                guideForm.Activate();
                return;
            }
            guideForm = new GuideForm(alignKey, undoKey,
                () => invoker.BeginInvoke(new Action(StartAlign)),
                OpenSettings);
            guideForm.FormClosed += (o, e) => guideForm = null;
            guideForm.Show();
            guideForm.Activate();
        }

        /// <summary>
        /// UseShellExecute hands the URL to the shell's default handler. A failure is logged and
        /// shown as a toast.
        /// </summary>
        void OpenSupport()
        {
            var url = L.SupportUrl();
            Log.Write("open support " + url);
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Write("open support failed: " + ex.Message);
                Toast.Show(L.T("브라우저를 열지 못했어요", "Couldn't open the browser"), 2.0);
            }
        }

        /// <summary>
        /// Flips the stored value and then reads it back for the check mark.
        /// </summary>
        void ToggleAutoStart()
        {
            Settings.AutoStart = !Settings.AutoStart;
            autoStartItem.Checked = Settings.AutoStart;
        }

        /// <summary>
        /// A one-shot WinForms timer that runs on the UI thread. It stops and disposes itself
        /// before running the action.
        /// </summary>
        static void After(int ms, Action a)
        {
            var t = new System.Windows.Forms.Timer();
            t.Interval = ms;
            t.Tick += (o, e) => { t.Stop(); t.Dispose(); a(); };
            t.Start();
        }

        /// <summary>
        /// Unhooks the static SystemEvents handlers and dismisses any open suggestion. It hides the
        /// tray icon before disposing it, releases the hotkeys, and then ends the context's message
        /// loop.
        /// </summary>
        void ExitApp()
        {
            Log.Write("exit");
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SuggestionToast.Dismiss();
            alignMode.Stop();
            tray.Visible = false;
            tray.Dispose();
            hotkeys.Dispose();
            ExitThread();
        }
    }
}

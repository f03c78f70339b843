/*
 * Runs a four-step install or update wizard in a borderless WPF window: welcome with language
 * choice, terms plus install folder, the engine run with progress, and a finish page with options.
 * Each step's page comes from a Build method wrapped in Fresh, is stored by Go and BuildPage into
 * _pages, _footerButtons and _focusOf, and is put on screen by Display, which also moves the
 * sidebar pill, swaps the footer and places the focus. Folder checks, folder measuring and
 * progress polling run on thread-pool tasks and report back through the dispatcher, where run
 * counters and the _closed flag drop answers that arrive too late. Language, theme and
 * high-contrast changes rebuild the current step's page, while the long-lived chrome keeps its
 * texts current through the actions that Localize registers. Closing is refused while the engine
 * runs, and a close on the finish page first applies its options.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Solbevan.Setup.Install;
using Solbevan.Setup.Native;

namespace Solbevan.Setup {
    // The setup window: the Settings window's sidebar, components and motion,
    // with a small custom title bar. The window moves when dragged on its
    // drag areas.
    internal sealed class SetupWindow : Window {
        /// <summary>
        /// The values double as indexes into _pages, _nav, _footerButtons and _focusOf, because the
        /// constructor adds one page per StepPages entry in this same order; Reachable, ShowPage
        /// and the Ctrl+Tab cycle compare them as numbers, so the order Welcome, Terms, Installing,
        /// Done must stay.
        /// </summary>
        private enum Step { Welcome = 0, Terms = 1, Installing = 2, Done = 3 }

        /// <summary>
        /// Desktop shortcut choice: the constructor turns it on for a fresh install and, on an
        /// update, mirrors whether the existing install has one; the finish page's switch writes it
        /// back and FinishAndClose hands it to Finish.Apply.
        /// </summary>
        private bool _shortcutOn;
        /// <summary>
        /// Set once Finish.Apply has run; after that a close request simply closes, and
        /// RebuildShownPages no longer rebuilds the finish page, so its problem list and Close
        /// button survive a language or theme change.
        /// </summary>
        private bool _finishApplied;
        private CheckBox _launchSwitch;
        private CheckBox _shortcutSwitch;
        private ContentControl _finishNote;
        private ProgressBar _bar;
        private TextBlock _percent;
        /// <summary>
        /// Created on the first install and reused on a retry; it ticks every 50 ms at render
        /// priority and only redraws the bar from the polled values.
        /// </summary>
        private DispatcherTimer _progressTimer;
        /// <summary>
        /// The fraction the bar shows, from 0 to 1; between ticks it only grows toward the polled
        /// target and is reset to 0 when an install starts.
        /// </summary>
        private double _shown;
        /// <summary>
        /// Kept so a language or theme change can redraw the failure page for the same result;
        /// cleared when a new install starts.
        /// </summary>
        private EngineResult _lastFailure;
        /// <summary>
        /// Written by the polling task on a pool thread and read by the UI thread, hence
        /// Interlocked for the byte count and Volatile for the phase.
        /// </summary>
        private long _polledBytes;
        private int _polledPhase;
        /// <summary>
        /// Passed to the terms_version format for the note under the terms group heading.
        /// </summary>
        private const string TermsVersion = "2026-11-14";
        private const double TermsBottomGap = 24;
        /// <summary>
        /// Lower bound for the terms area when FitTermsArea shares out the page height; TermsAreaH
        /// is only the height the area has before the first layout pass.
        /// </summary>
        private const double TermsAreaMinH = 160;
        private const double TermsAreaH = 300;
        private const double TermsFadeH = 70;
        private const double TermsBarLane = 24;
        /// <summary>
        /// The folder shown on the terms page and the one Validate checks; it can differ from
        /// _folder while a check is still running.
        /// </summary>
        private string _folderText;
        /// <summary>
        /// Kept across rebuilds of the terms page, since BuildTerms seeds its check box from this
        /// flag.
        /// </summary>
        private bool _agreed;
        /// <summary>
        /// The folder that passed the latest check, or null; TryInstall and the Next button need
        /// it, and Validate clears it at the start of every check.
        /// </summary>
        private string _folder;
        private ContentControl _locationNote;
        /// <summary>
        /// Shared by the terms page and the failure page: whichever was built last owns the slot
        /// that ShowRunningNotice fills.
        /// </summary>
        private ContentControl _runningSlot;
        private Button _nextButton;
        private TextBlock _folderPath;
        private TextBlock _locationHint;
        private Button _changeFolder;
        /// <summary>
        /// Whether the language chips are unfolded; kept so a rebuilt welcome page opens the list
        /// in the same state.
        /// </summary>
        private bool _languageListOpen;
        private Reveal _languageList;
        /// <summary>
        /// Folds the list shortly after a language is picked with the mouse; created on first use.
        /// </summary>
        private DispatcherTimer _languageFold;
        /// <summary>
        /// True while the chips are created with IsChecked already set, so the Checked events this
        /// fires do not count as a choice.
        /// </summary>
        private bool _buildingLanguages;
        /// <summary>
        /// True only while Strings.SetLanguage runs after a keyboard pick, so the welcome page
        /// rebuilt meanwhile focuses the chosen chip.
        /// </summary>
        private bool _focusLanguageChip;

        private readonly Payload _payload;
        private readonly ExistingInstall _existing;
        private readonly bool _isUpdate;
        private readonly Grid _frame;
        private readonly Grid _scaler;
        private readonly Border _shadow;
        /// <summary>
        /// Created in the constructor and refreshed by ApplyTheme; it gets its look from ShadowLook
        /// for a given size.
        /// </summary>
        private WpfWindowShadow _windowShadow;
        /// <summary>
        /// The Rendering handler of the transition being measured; at most one is attached at a
        /// time, and each handler stops reacting once it is no longer this one.
        /// </summary>
        private EventHandler _frameMeter;
        private readonly Canvas _surface;
        private readonly SidebarShape _sidebar;
        private readonly StackPanel _breadcrumb;
        private readonly ScrollViewer _scroll;
        /// <summary>
        /// Incremented by every Present call; a deferred rise animation runs only if no later
        /// Present has started meanwhile.
        /// </summary>
        private int _presentRun;
        /// <summary>
        /// Sidebar motion that is waiting for the next layout pass; a Present that comes before
        /// that pass takes it over, so the pill still moves.
        /// </summary>
        private Action<bool> _pendingMotion;
        private readonly Image _brand;
        private FrameworkElement _subpage;
        private Func<string> _subpageTitle;
        private bool _closed;
        private readonly string _accent = "theme";
        private readonly UiThemeKind _uiTheme = UiPalette.Current;
        private Button _closeButton;
        /// <summary>
        /// One entry per sidebar step, indexed by Step; Root stays null until that step is first
        /// built.
        /// </summary>
        private readonly List<Page> _pages = new List<Page>();
        /// <summary>
        /// Footer buttons and initial focus of each step, indexed like _pages and replaced on every
        /// build of that step.
        /// </summary>
        private readonly Button[][] _footerButtons;
        private readonly UIElement[] _focusOf;
        private Step _step = Step.Welcome;
        /// <summary>
        /// Becomes true with the first install and stays true, so the welcome and terms steps can
        /// no longer be revisited.
        /// </summary>
        private bool _installStarted;
        /// <summary>
        /// True only while the engine runs; it blocks closing and a second TryInstall.
        /// </summary>
        private bool _installing;
        private readonly StackPanel _actions = new StackPanel { Orientation = Orientation.Horizontal };
        private bool _launchOn = true;
        /// <summary>
        /// Size of the existing install folder in bytes, or -1 until the background measuring
        /// finishes; ShowLocation treats any value that is not positive as unknown.
        /// </summary>
        private long _existingBytes = -1;
        /// <summary>
        /// Coalesces bursts of system theme notifications into one queued check.
        /// </summary>
        private bool _themeQueued;
        /// <summary>
        /// The ThemeKey last applied; a notification that leaves it unchanged rebuilds nothing.
        /// </summary>
        private string _themeKey;
        private bool _relocalizing;
        private const double InkOffset = 4;
        private readonly Dictionary<string, RadioButton> _chips = new Dictionary<string, RadioButton>();
        private readonly List<RadioButton> _nav = new List<RadioButton>();
        private readonly Grid _pageHost = new Grid();
        /// <summary>
        /// Index of the page on screen, or -1 before the first Display.
        /// </summary>
        private int _current = -1;
        private bool _allowClose = true;
        /// <summary>
        /// Cleared during a rebuild when the keyboard focus was not inside the current page, so a
        /// rebuild does not pull the focus onto the page.
        /// </summary>
        private bool _focusOnDisplay = true;
        /// <summary>
        /// Actions that set texts for the current language; each runs once when registered and
        /// again on every language change.
        /// </summary>
        private readonly List<Action> _localizers = new List<Action>();
        private Spacing _spacing = GeneralSpacing;

        private const double RingRoom = 6;

        public SetupWindow(Payload payload, ExistingInstall existing) {
            _payload = payload;
            _existing = existing;
            _isUpdate = existing.IsInstalled;
            // An update starts from the existing install folder, a fresh install from the app's
            // default folder.
            _folderText = existing.IsInstalled ? existing.Folder : SolbevanApp.DefaultFolder();
            // On for a fresh install; on an update only when the existing install has a desktop
            // shortcut.
            _shortcutOn = !existing.IsInstalled || existing.HasDesktopShortcut;
            // Runs now and again on each language change, which also flips the window's flow
            // direction for right-to-left languages.
            Localize(() => {
                Title = Strings.T(_isUpdate ? "window_title_update" : "window_title");
                FlowDirection = Strings.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            });
            // No system frame: the custom title bar, drag areas and window buttons replace it.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = false;
            SetResourceReference(BackgroundProperty, "Sd.Surface");
            ResizeMode = ResizeMode.CanMinimize;
            ShowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            Resources.MergedDictionaries.Add(SettingsDesign.Styles);
            Resources.MergedDictionaries.Add(GuideCheck.Styles);
            UiText.Attach(this);

            _scroll = SettingsChrome.PageScroll();
            _scroll.Content = _pageHost;
            _breadcrumb = new StackPanel { Orientation = Orientation.Horizontal };
            // Sets the theme resources before the frame is built; it runs again once the frame and
            // the window shadow exist, so the shadow and sidebar also get the colours.
            ApplyTheme();

            var frame = SettingsChrome.NewFrame();
            _scaler = frame.Scaler;
            _frame = frame.Rounded;
            _shadow = frame.Shadow;
            _surface = frame.Surface;
            Content = _scaler;
            Localize(() => SettingsChrome.UseFont(_surface, Resources));

            // Drawn on the surface at the full design size; it ignores hit tests so clicks reach
            // the nav items above it.
            _sidebar = new SidebarShape { Width = 1440, Height = 900, IsHitTestVisible = false };
            _surface.Children.Add(_sidebar);
            _brand = BrandImage("titlebar", 38);
            AutomationProperties.SetName(_brand, "Solbevan");

            // One page per StepPages entry, in Step order; the roots are filled in as steps are
            // built.
            foreach (var (key, icon) in StepPages)
                _pages.Add(new Page(key, null, icon));
            // Both arrays are sized by the page count so they can be indexed by Step.
            _footerButtons = new Button[_pages.Count][];
            _focusOf = new UIElement[_pages.Count];

            BuildChrome();
            // With _current still -1, Go displays the welcome page without animation.
            ShowWelcome(0);

            // Each static event is paired with an unsubscribe on Closed, since these sources would
            // otherwise keep calling into the closed window.
            Strings.Changed += Relocalize;
            Closed += (s, e) => { Strings.Changed -= Relocalize; };
            SystemParameters.StaticPropertyChanged += OnSystemParameter;
            Closed += (s, e) => { SystemParameters.StaticPropertyChanged -= OnSystemParameter; };
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            Closed += (s, e) => { SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged; };
            Closing += OnClosing;
            Closed += OnClosedWindow;
            PreviewKeyDown += WindowKeyDown;
            KeyDown += EscapeKeyDown;

            // Fits the window now, again once the native handle exists, and on every DPI change.
            FitToScreen();
            SourceInitialized += (s, e) => FitToScreen();
            _windowShadow = new WpfWindowShadow(this, ShadowLook);
            // Second theme pass, now with the frame and the window shadow in place; the key it
            // stands for is stored so later notifications can be compared with it.
            ApplyTheme();
            _themeKey = ThemeKey();
            DpiChanged += (s, e) => FitToScreen();

            // Only an update needs the existing folder's size, for the space check.
            if (_isUpdate) StartMeasuringExistingFolder();
        }

        protected override void OnContentRendered(EventArgs e) {
            base.OnContentRendered(e);
            // Only the left and top edges are pulled back into the virtual screen, so the title
            // bar stays reachable after the first render.
            if (Left < SystemParameters.VirtualScreenLeft) Left = SystemParameters.VirtualScreenLeft;
            if (Top < SystemParameters.VirtualScreenTop) Top = SystemParameters.VirtualScreenTop;
        }

        // ---- shared: progress + finish --------------------------------------

        private void ShowDone(int direction) {
            // Fresh drops the localizers registered while building, since a language change
            // rebuilds this page instead.
            Go(Step.Done, Fresh(BuildDone), direction);
        }

        // The last screen, with a switch each for the desktop shortcut and for
        // starting the app after finishing.
        private Built BuildDone() {
            // The subtitle comes from the done_tray key for both install and update.
            PageBody page = PageRoot(Strings.T(_isUpdate ? "done_title_update" : "done_title"), Strings.T("done_tray"));
            _shortcutSwitch = Switch(_shortcutOn, "opt_shortcut");
            // The switches write straight into the fields, which outlive a rebuild of this page.
            _shortcutSwitch.Checked += (_, _) => { _shortcutOn = true; };
            _shortcutSwitch.Unchecked += (_, _) => { _shortcutOn = false; };
            var shortcut = Row("M 4 3 H 20 A 2 2 0 0 1 22 5 V 15 A 2 2 0 0 1 20 17 H 4 A 2 2 0 0 1 2 15 V 5 A 2 2 0 0 1 4 3 Z M 8 21 h 8 M 12 17 v 4", "opt_shortcut",
                null, _shortcutSwitch);
            _launchSwitch = Switch(_launchOn, "opt_launch");
            _launchSwitch.Checked += (_, _) => { _launchOn = true; };
            _launchSwitch.Unchecked += (_, _) => { _launchOn = false; };
            var start = Row("M 6 3 L 20 12 L 6 21 Z", "opt_launch", null, _launchSwitch);
            page.Children.Add(Group(null, true, true, shortcut, start));
            _finishNote = Slot();
            page.Children.Add(_finishNote);
            // The button reads _launchOn at click time, so the switch's latest state counts.
            Button done = FooterButton("btn_done", true, () => FinishAndClose(_launchOn));
            done.IsDefault = true;
            return new Built { Root = page, Buttons = new[] { done }, Focus = done };
        }

        // Finish: apply the options. Whatever could not be done is listed on
        // this same page, the switches go off and the footer button becomes Close.
        private void FinishAndClose(bool launch) {
            // The footer button has become Close by now, so a second click only closes.
            if (_finishApplied) { Close(); return; }    // second click while its note is up
            _finishApplied = true;
            // Falls back to the shown folder text when _folder is null; the third argument is true
            // only when launching after a fresh install, not an update.
            var problems = Finish.Apply(_folder ?? _folderText, launch,
                launch && !_isUpdate, Strings.ChosenUiLanguage, _shortcutOn);
            // An empty problem list closes the window right away; otherwise each string in the
            // list is a text key shown on this page.
            if (problems.Count == 0) { Close(); return; }

            // The options were applied once, so the switches are locked rather than offering a
            // second run.
            foreach (var cb in new[] { _launchSwitch, _shortcutSwitch })
                cb.IsEnabled = false;
            var lines = new StackPanel();
            foreach (string key in problems) {
                var line = IconLine("M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01", Strings.T(key), "Sd.Critical", size: 14);
                // Lines after the first get a 6 px gap above them.
                line.Margin = new Thickness(0, lines.Children.Count > 0 ? 6 : 0, 0, 0);
                lines.Children.Add(line);
            }
            var note = Note(lines);
            note.Margin = new Thickness(0, 24, 0, 0);
            _finishNote.Content = note;

            var close = FooterButton("btn_close", true, Close);
            // The Done step's footer is swapped; as that step is on screen, ReplaceFooter shows
            // the Close button at once.
            ReplaceFooter((int)Step.Done, close);
            FocusLater(close);
        }

        // ---- installing (progress) ------------------------------------------

        // No Cancel in the footer: closing goes through the window, which
        // refuses while the install is running.
        private void ShowInstalling() {
            // _installStarted locks the earlier steps for good, _installing blocks closing until
            // the engine ends.
            _installStarted = true;
            _installing = true;
            _lastFailure = null;
            SetCloseAllowed(false);
            // Progress state restarts at zero so a retry does not begin from the last run's
            // figures.
            _shown = 0;
            Interlocked.Exchange(ref _polledBytes, 0);
            _polledPhase = 0;
            Go(Step.Installing, Fresh(BuildInstalling), 1);
            // One timer for the window's lifetime; a retry only starts it again.
            if (_progressTimer == null) {
                _progressTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
                _progressTimer.Tick += (s, e) => TickProgress(false);
            }
            _progressTimer.Start();
            // async void: it returns at its first await, and the rest runs on the UI thread as the
            // engine progresses.
            RunEngine();
        }

        private Built BuildInstalling() {
            string title = Strings.T(_isUpdate ? "updating_title" : "installing_title");
            PageBody page = PageRoot(title, Strings.T("install_hint"));
            // The percent text is set left-to-right and left-aligned so the number and its sign
            // keep their order and place on right-to-left pages.
            _percent = Text(24, "Sd.Text", FontWeights.SemiBold, 34, false);
            _percent.FontFamily = SettingsDesign.Poppins;
            _percent.FlowDirection = FlowDirection.LeftToRight;
            _percent.HorizontalAlignment = HorizontalAlignment.Left;
            // The bar spans 0 to 1 and starts indeterminate until the first bytes or phase are
            // polled.
            _bar = new ProgressBar {
                Style = S("Sd.ProgressBar"), Minimum = 0, Maximum = 1, IsIndeterminate = true,
                Margin = new Thickness(0, 12, 0, 0)
            };
            AutomationProperties.SetName(_bar, title);
            var progress = new StackPanel();
            progress.Children.Add(_percent);
            progress.Children.Add(_bar);
            page.Children.Add(progress);
            // Fills the percent text at once instead of waiting for the first timer tick.
            TickProgress(false);
            return new Built { Root = page, Focus = null };
        }

        private void RelabelInstalling() {
            // A running install is not rebuilt on a language change; only the percent text is
            // formatted again in the new culture.
            TickProgress(false);
        }

        private async void RunEngine() {
            // The validated folder is captured once, so nothing done in the window later changes
            // where this run installs.
            string folder = _folder;
            var engine = new Engine(folder, Strings.Code);
            // The estimator compares what lands in the folder with the payload's byte total and
            // also reads the engine's log.
            var estimator = new ProgressEstimator(folder, _payload.Bytes);
            estimator.SetLog(engine.LogPath);
            SetupLog.Write("engine", (_isUpdate ? "update" : "install") + " into " + folder + ": SolbevanEngine.exe " + engine.Arguments());
            using var stop = new CancellationTokenSource();
            EngineResult result;
            try {
                // The estimator's snapshot is taken before the engine starts, so that bytes already
                // on disk are not counted as progress.
                await Task.Run(() => estimator.Snapshot());
                // Polling runs beside the engine on the thread pool until stop is cancelled.
                Task polling = Task.Run(() => Poll(estimator, stop.Token));
                result = await engine.RunAsync(null);
                // Polling is stopped and awaited before one last read, so the final byte count is
                // stored after the loop has ended.
                stop.Cancel();
                // Errors from the polling task or the last read are ignored except out-of-memory,
                // leaving the previous count; the result already came from the engine.
                try {
                    await polling;
                    var last = await Task.Run(() => estimator.Poll());
                    Interlocked.Exchange(ref _polledBytes, last.Bytes);
                } catch (Exception e) when (!(e is OutOfMemoryException)) {
                }
            } catch (Exception e) {
                // Any exception before or while the engine runs becomes a Failed result with the
                // fail_start key and the exception's type and message as detail.
                stop.Cancel();
                result = new EngineResult {
                    Outcome = Outcome.Failed, MessageKey = "fail_start",
                    Detail = e.GetType().Name + ": " + e.Message
                };
            }
            // Outcome, exit code, detail and engine log path go to the setup log whatever the
            // outcome.
            SetupLog.Write("engine", "ended: " + result.Outcome + ", exit code " + result.ExitCode
                + (result.Detail != null ? ", " + result.Detail : "")
                + (result.LogPath != null ? ", engine log " + result.LogPath : ""));
            // Closed while the engine ran: no page is shown.
            if (_closed) return;
            // Success first shows 100% and pauses, 450 ms with motion and 150 ms without, so the
            // full bar is seen before the finish page.
            if (result.Outcome == Outcome.Succeeded) {
                TickProgress(true);
                await Task.Delay(Motion.On ? 450 : 150);
                _progressTimer.Stop();
                _installing = false;
                SetCloseAllowed(true);
                // The engine log is deleted only after success; a failure keeps it for the
                // open-log link.
                TryDeleteLog(result.LogPath ?? engine.LogPath);
                // Checked again because the window may have closed during the pause.
                if (!_closed) ShowDone(1);
                return;
            }
            // Any other outcome stops the timer, allows closing again and shows the failure page.
            _progressTimer.Stop();
            _installing = false;
            SetCloseAllowed(true);
            ShowFailure(result, 1);
        }

        private void Poll(ProgressEstimator estimator, CancellationToken stop) {
            // Loops until cancelled, reading about every 300 ms.
            while (!stop.IsCancellationRequested) {
                try {
                    // IO, access and security errors skip this reading and the next turn tries
                    // again; any other exception ends the task and surfaces when RunEngine awaits
                    // it.
                    var polled = estimator.Poll();
                    Interlocked.Exchange(ref _polledBytes, polled.Bytes);
                    Volatile.Write(ref _polledPhase, polled.Phase);
                } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SecurityException) {
                }
                // WaitOne returns true as soon as the token is cancelled, so the loop ends without
                // sitting out the rest of the 300 ms.
                if (stop.WaitHandle.WaitOne(300)) break;
            }
        }

        private void TickProgress(bool final) {
            // Nothing to draw until BuildInstalling has created the bar.
            if (_bar == null) return;
            long polled = Interlocked.Read(ref _polledBytes);
            int phase = Volatile.Read(ref _polledPhase);
            // At least 1 so an empty payload size cannot divide by zero.
            long total = Math.Max(1L, _payload.Bytes);
            // The target stops at 0.97 until the engine reports success; for example 500 MB polled
            // of a 1000 MB payload gives 0.485.
            double target = final ? 1 : Math.Min(0.97, 0.97 * polled / total);
            if (final) {
                _shown = 1;
            } else if (target > _shown) {
                // With motion each tick covers 12% of the gap to the target, at least 0.0005,
                // never past it: shown 0.2 and target 0.485 give 0.2 + 0.0342 = 0.2342; without
                // motion the bar jumps to the target.
                _shown = Math.Min(target, _shown + Math.Max((target - _shown) * (Motion.On ? 0.12 : 1), 0.0005));
            }
            // Indeterminate only while neither a phase nor any bytes have been polled.
            _bar.IsIndeterminate = !final && phase == 0 && polled == 0;
            _bar.Value = _shown;
            // Floored, so 0.999 reads 99% and only success shows 100%.
            _percent.Text = ((int)Math.Floor(_shown * 100)).ToString(Strings.Culture) + "%";
        }

        private void ShowFailure(EngineResult result, int direction) {
            // The failure page takes the Installing step's slot, so the sidebar stays on that
            // step; the result is kept for rebuilds.
            _lastFailure = result;
            Go(Step.Installing, Fresh(() => BuildFailure(result)), direction);
        }

        private Built BuildFailure(EngineResult result) {
            // RestartNeeded gets its own title, no advice text and only a Close button.
            bool restart = result.Outcome == Outcome.RestartNeeded;
            // Cancelled, RestartNeeded and every other outcome each get their own title key.
            string title = Strings.T(result.Outcome == Outcome.Cancelled ? "fail_title_cancelled" : restart ? "fail_title_restart" : "fail_title");
            PageBody page = PageRoot(title, null);
            var body = new StackPanel();
            // The fail_code key is formatted with the exit code; a null key falls back to the
            // fail_code text without any number.
            string message = result.MessageKey == "fail_code"
                ? Strings.F(result.MessageKey, result.ExitCode)
                : Strings.T(result.MessageKey ?? "fail_code");
            // Only Failed gets the critical colour; the other outcomes use the caution colour and
            // a different icon.
            bool failed = result.Outcome == Outcome.Failed;
            var line = IconLine(failed
                    ? "M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01"
                    : "M 2 12 A 10 10 0 1 0 22 12 A 10 10 0 1 0 2 12 Z M 12 16 v -4 M 12 8 h 0.01",
                message, failed ? "Sd.Critical" : "Sd.Caution", 16);
            line.MaxWidth = 700;
            line.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(line);

            // An explicit Detail wins; otherwise an error_code line with the exit code appears
            // only when the outcome is not success, the message is not already fail_code and the
            // code is not 0, for example Failed with fail_start and code 5.
            string detail = result.Detail ?? (result.Outcome != Outcome.Succeeded && result.MessageKey != "fail_code" && result.ExitCode != 0
                ? Strings.F("error_code", result.ExitCode) : null);
            if (detail != null) {
                var detailText = LtrText(detail, 13, "Sd.Desc", 20);
                // 28 px matches the text start in the message line: its size 16 gives an 18 px
                // icon plus a 10 px gap.
                detailText.Margin = new Thickness(28, 8, 0, 0);
                body.Children.Add(detailText);
            }
            // Advice is left out when a restart is needed.
            if (!restart) {
                var advice = Text(15, "Sd.Body", null, 22);
                advice.Text = Strings.T("fail_advice");
                advice.Margin = new Thickness(0, 18, 0, 0);
                advice.MaxWidth = 700;
                advice.HorizontalAlignment = HorizontalAlignment.Left;
                body.Children.Add(advice);
            }
            string log = result.LogPath;
            // The open-log link appears only when the engine's log file still exists.
            if (log != null && File.Exists(log)) {
                var openLog = LinkButton(Strings.T("open_log"), () => OpenFile(log), 15);
                openLog.HorizontalAlignment = HorizontalAlignment.Left;
                openLog.Margin = new Thickness(0, 16, 0, 0);
                body.Children.Add(openLog);
            }
            // A fresh slot on this page, so Retry can show the running notice here.
            _runningSlot = Slot();
            body.Children.Add(_runningSlot);
            page.Children.Add(body);

            // The Close button is primary only when it stands alone on the restart page; otherwise
            // Retry is the primary and default button.
            Button close = FooterButton("btn_close", restart, Close);
            if (restart)
                return new Built { Root = page, Buttons = new[] { close }, Focus = close };
            // Retry goes through TryInstall, so the folder and running checks run again before a
            // new install.
            Button retry = FooterButton("btn_retry", true, TryInstall);
            retry.IsDefault = true;
            return new Built { Root = page, Buttons = new[] { close, retry }, Focus = retry };
        }

        /// <summary>
        /// Opens the file with its default handler; if the shell cannot, Notepad is tried with the
        /// path quoted, and a failure there is ignored too; the returned Process objects are
        /// disposed at once.
        /// </summary>
        private static void OpenFile(string path) {
            try {
                using (Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })) { }
            } catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is FileNotFoundException) {
                try {
                    using (Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = false })) { }
                } catch (Exception e2) when (e2 is Win32Exception || e2 is InvalidOperationException) {
                }
            }
        }

        private static void TryDeleteLog(string log) {
            // Nothing to delete without a path; IO or access errors leave the file in place.
            if (string.IsNullOrEmpty(log)) return;
            try {
                File.Delete(log);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
            }
        }

        // ---- page parts -----------------------------------------------------

        private PageBody PageRoot(string title, string subtitle) {
            // The left margin of 6 lines the page up with the breadcrumb, which sits 6 px right of
            // the scroll area.
            var page = new PageBody { Margin = new Thickness(6, 0, 24, 0) };
            // keep is false: these texts are not registered as localizers, since the whole page is
            // rebuilt on a language change.
            FrameworkElement header = PageHeader(() => title,
                subtitle == null ? null : new Func<string>(() => subtitle), 45, null, false);
            // The gap below the header is the General spacing's header-to-first-group value.
            header.Margin = new Thickness(0, 0, 0, SettingsStructure.General.HeaderToFirstGroup);
            AutomationProperties.SetName(header, title);
            page.Children.Add(header);
            return page;
        }

        /// <summary>
        /// Shortcut for a group without a note under its heading.
        /// </summary>
        private StackPanel Group(string heading, bool first, bool rule, params UIElement[] items) {
            return GroupWithNote(heading, null, first, rule, items);
        }

        private StackPanel GroupWithNote(string heading, string note, bool first, bool rule, params UIElement[] items) {
            // The first group on a page has no top margin, later ones start 40 px down.
            var group = new StackPanel { Margin = new Thickness(0, first ? 0 : 40, 0, 0) };
            if (heading != null) {
                FrameworkElement head = GroupHeading(() => heading,
                    note == null ? null : new Func<string>(() => note), null, false);
                head.Margin = new Thickness(0, 0, 0, 12);
                group.Children.Add(head);
            }
            if (rule) group.Children.Add(Divider());
            // Null items are skipped, so callers can pass parts that may be absent.
            foreach (UIElement item in items)
                if (item != null) group.Children.Add(item);
            return group;
        }

        // ---- footer buttons and small helpers -------------------------------

        private Button FooterButton(string key, bool primary, Action click) {
            // A primary button gets its label from FooterPrimary, otherwise the cancel style
            // supplies both button and label.
            Button button; TextBlock label;
            if (primary) { button = new Button(); label = SettingsChrome.FooterPrimary(button); }
            else { button = SettingsChrome.FooterCancel(out label); }
            // Text is set once, not localized, because footers are rebuilt with their page.
            label.Text = Strings.T(key);
            AutomationProperties.SetName(button, label.Text);
            button.Click += (s, e) => click();
            return button;
        }

        /// <summary>
        /// Underlined text button with no padding, in the Sd.LinkButton style.
        /// </summary>
        private Button LinkButton(string text, Action click, double size = 14) {
            var b = new Button { Style = S("Sd.LinkButton"), FontSize = size, Padding = new Thickness(0) };
            var label = new TextBlock { Text = text, TextDecorations = TextDecorations.Underline };
            // The label follows the button's Foreground, so the style's states such as hover
            // recolour the underlined text.
            label.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = b });
            b.Content = label;
            AutomationProperties.SetName(b, text);
            b.Click += (s, e) => click();
            return b;
        }

        private CheckBox CheckBox(string text, bool isChecked) {
            var label = Text(14, "Sd.Text", null, 21);
            label.Text = text;
            // Uses the check style from GuideCheck, not the settings switch.
            var box = new CheckBox { Style = (Style)GuideCheck.Styles["Gd.Check"], Content = label, IsChecked = isChecked };
            AutomationProperties.SetName(box, text);
            return box;
        }

        // A notice line: small icon + text. size sets the text and icon sizes;
        // the icon is centred on the first line.
        private static DockPanel IconLine(string icon, string text, string brush, double size = 14) {
            var line = new DockPanel { LastChildFill = true };
            // The line height is 1.6 times the size, rounded: 14 gives 22 and 16 gives 26.
            double lineHeight = Math.Round(size * 1.6);
            // Sizes from 15 up get an 18 px icon, smaller ones 16 px.
            double iconSize = size >= 15 ? 18 : 16;
            // The top margin centres the icon on the first text line: size 14 gives (22 - 16) / 2
            // = 3 px, size 16 gives (26 - 18) / 2 = 4 px.
            var glyph = new LineIcon(icon, iconSize, 1.35) {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, (lineHeight - iconSize) / 2, 10, 0)
            };
            glyph.SetResourceReference(LineIcon.ForegroundProperty, brush);
            DockPanel.SetDock(glyph, Dock.Left);
            line.Children.Add(glyph);
            var label = Text(size, brush, null, lineHeight);
            label.Text = text;
            line.Children.Add(label);
            return line;
        }

        private static Border Note(UIElement content) {
            var note = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 13, 18, 14), Child = content };
            // A tinted fill; high contrast adds a plain outline.
            note.SetResourceReference(Border.BackgroundProperty, "Sd.CautionFill");
            // The outline uses the text colour so the note keeps an edge when the fill may not
            // stand out.
            if (SystemParameters.HighContrast) { note.BorderThickness = new Thickness(1); note.SetResourceReference(Border.BorderBrushProperty, "Sd.Text"); }
            return note;
        }

        // A path reads left to right in every language, also on a
        // right-to-left page.
        private static TextBlock LtrText(string text, double size, string brush, double lineHeight) {
            var t = Text(size, brush, null, lineHeight);
            t.Text = text;
            t.FlowDirection = FlowDirection.LeftToRight;
            t.HorizontalAlignment = HorizontalAlignment.Left;
            // Text alignment is also forced left, so a wrapped path does not line up to the right.
            t.TextAlignment = TextAlignment.Left;
            return t;
        }

        // A place in the layout where a note can go in later.
        private static ContentControl Slot() {
            // Not focusable and no tab stop, so an empty slot is skipped by Tab.
            return new ContentControl { Focusable = false, IsTabStop = false };
        }

        // On an update the existing folder's size is measured once, so the
        // space check can ask only for the growth over it.
        private void StartMeasuringExistingFolder() {
            string folder = _existing.Folder;
            // Runs on the thread pool; a faulted or cancelled measurement is ignored and
            // _existingBytes stays -1.
            Task.Run(() => Location.FolderBytes(folder)).ContinueWith(t => {
                if (t.Status != TaskStatus.RanToCompletion) return;
                Dispatcher.BeginInvoke((Action)(() => {
                    _existingBytes = t.Result;
                    // The stored size is applied on the UI thread and the check re-run only while
                    // the terms page is up.
                    if (_step == Step.Terms && !_closed) Validate();
                }));
            }, TaskScheduler.Default);
        }

        // ---- terms and location ---------------------------------------------

        private void ShowTerms(int direction) {
            // Go builds the page first, so the location slot exists when Validate starts.
            Go(Step.Terms, Fresh(BuildTerms), direction);
            // Each showing re-checks the folder, which also clears _folder until the answer
            // arrives.
            Validate();
        }

        private Built BuildTerms() {
            PageBody page = PageRoot(Strings.T("terms_title"), Strings.T("terms_intro"));

            Border topRule = Divider();
            topRule.Margin = new Thickness(0, 0, 0, 20);
            // Seeded from _agreed, so agreement survives a rebuild or a visit back.
            CheckBox check = CheckBox(Strings.T("terms_agree"), _agreed);
            check.Margin = new Thickness(2, 20, 0, 0);
            check.HorizontalAlignment = HorizontalAlignment.Left;
            // Both changes re-evaluate the Next button, which also needs a validated folder.
            check.Checked += (s, e) => { _agreed = true; UpdateNextButton(); };
            check.Unchecked += (s, e) => { _agreed = false; UpdateNextButton(); };

            FrameworkElement location = LocationBox();
            location.Margin = new Thickness(0, 16, 0, 0);
            // New slots for every build; Validate and TryInstall write into whichever exists now.
            _locationNote = Slot();
            _runningSlot = Slot();
            FrameworkElement status = StatusLine(Strings.T("terms_status"));
            status.Margin = new Thickness(0, 20, 0, 0);

            var area = TermsArea();
            // The group has a heading and version note but neither a top margin nor a rule of its
            // own, as topRule already leads it.
            StackPanel group = GroupWithNote(Strings.T("terms_group"), Strings.F("terms_version", TermsVersion), true, false,
                topRule,
                area, Divider(),
                check,
                location, _locationNote, _runningSlot, status);
            page.Children.Add(group);
            // The terms area takes the height the rest of the page leaves.
            page.SizeChanged += (s, e) => FitTermsArea(page, group, area);
            _locationNote.SizeChanged += (s, e) => FitTermsArea(page, group, area);
            _runningSlot.SizeChanged += (s, e) => FitTermsArea(page, group, area);

            Button back = FooterButton("btn_back", false, () => ShowWelcome(-1));
            // Next starts disabled until Validate accepts the folder and the box is ticked.
            _nextButton = FooterButton("btn_next", true, TryInstall);
            _nextButton.IsDefault = true;
            _nextButton.IsEnabled = false;
            // Focus starts on the agreement box.
            return new Built { Root = page, Buttons = new[] { back, _nextButton }, Focus = check };
        }

        /// <summary>
        /// Gives the terms area what is left of a 662 px budget after all other parts of the page
        /// and of its group.
        /// </summary>
        private static void FitTermsArea(Panel page, Panel group, FrameworkElement area) {
            // Starts from the group's own margins, then adds every other element's outer height.
            double fixedHeight = group.Margin.Top + group.Margin.Bottom;
            foreach (UIElement child in page.Children)
                if (child != group) fixedHeight += OuterHeight(child);
            foreach (UIElement child in group.Children)
                if (child != area) fixedHeight += OuterHeight(child);
            // Floored and never below TermsAreaMinH: 400 px of other parts leaves 262 px, while
            // 560 px would leave 102 and is raised to 160.
            double height = Math.Max(TermsAreaMinH, Math.Floor(662 - fixedHeight));
            // Half-pixel changes are ignored so setting the height does not keep retriggering
            // layout.
            if (Math.Abs(area.Height - height) > 0.5) area.Height = height;
        }

        // The height an element takes including its margins; none when collapsed.
        private static double OuterHeight(UIElement element) {
            var fe = element as FrameworkElement;
            if (fe == null || fe.Visibility == Visibility.Collapsed) return 0;
            return fe.ActualHeight + fe.Margin.Top + fe.Margin.Bottom;
        }

        // The fade over the bottom of the terms text while more follows below.
        private static Brush NewTermsFadeMask() {
            // Transparent at the top to opaque at the bottom, so the surface-coloured rectangle
            // using it fades in over the last lines.
            var brush = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black,
                new Point(0, 0), new Point(0, 1));
            // Frozen, so the one static brush can serve every terms page built.
            brush.Freeze();
            return brush;
        }

        private FrameworkElement TermsArea() {
            // The terms text comes from the payload and is built into a flow document, then given
            // the UI font.
            var document = TermsDocument.Build(_payload.Terms);
            document.FontFamily = SettingsDesign.UiFont();
            // The RichTextBox keeps its own scrolling off; the outer ScrollViewer scrolls by
            // pixels, and left-to-right keeps its scrollbar on the right.
            var viewer = new System.Windows.Controls.RichTextBox {
                Document = document, IsReadOnly = true, IsDocumentEnabled = true,
                BorderThickness = new Thickness(0), Padding = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                FlowDirection = FlowDirection.LeftToRight,  // the body's own RTL must not put the scrollbar on the far side
                FocusVisualStyle = null,
                IsTabStop = false,
                Margin = new Thickness(0, 0, 24, 0)
            };
            viewer.SetResourceReference(Control.ForegroundProperty, "Sd.Text");
            viewer.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Sd.Accent");
            // The outer viewer is what takes the tab stop and shows the focus card.
            var scroll = new ScrollViewer {
                Style = S("Sd.ScrollViewer"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                CanContentScroll = false,
                PanningMode = PanningMode.VerticalOnly,
                Focusable = true,
                IsTabStop = true,
                FocusVisualStyle = S("Sd.FocusCard"),
                Content = viewer
            };
            AutomationProperties.SetName(scroll, Strings.T("terms_group"));
            // Home and End act only when the viewer itself has focus and no modifier is held.
            scroll.PreviewKeyDown += (s, e) => {
                // Home and End while the terms have the focus
                if (e.OriginalSource != scroll || Keyboard.Modifiers != ModifierKeys.None) return;
                if (e.Key == Key.Home) { scroll.ScrollToTop(); e.Handled = true; }
                else if (e.Key == Key.End) { scroll.ScrollToBottom(); e.Handled = true; }
            };
            // The wheel over the text scrolls the viewer around it
            viewer.PreviewMouseWheel += (s, e) => {
                // The wheel event is marked handled on the text and raised again on the outer
                // viewer, so the wheel scrolls while the pointer is over the text.
                e.Handled = true;
                scroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
                    RoutedEvent = MouseWheelEvent, Source = viewer });
            };
            // Arrow, page and Home/End keys inside the text scroll the outer viewer; with Shift
            // held they are left alone, for selecting.
            viewer.PreviewKeyDown += (s, e) => {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
                switch (e.Key) {
                    case Key.Up: scroll.LineUp(); break;
                    case Key.Down: scroll.LineDown(); break;
                    case Key.Prior: scroll.PageUp(); break;
                    case Key.Next: scroll.PageDown(); break;
                    case Key.Home: scroll.ScrollToTop(); break;
                    case Key.End: scroll.ScrollToBottom(); break;
                    default: return;
                }
                e.Handled = true;
            };
            // Starts collapsed and ignores hit tests, so it never blocks clicks on the text.
            var fade = new Rectangle { Height = TermsFadeH, VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false, Visibility = Visibility.Collapsed, OpacityMask = TermsFadeMask };
            fade.SetResourceReference(Shape.FillProperty, "Sd.Surface");

            // Shows the fade while more than 1 px is left to scroll; both scrolling and resizing
            // re-check it.
            Action sync = () => {
                var next = scroll.ScrollableHeight - scroll.VerticalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
                if (fade.Visibility != next) fade.Visibility = next;
            };
            scroll.ScrollChanged += (s, e) => sync();
            scroll.SizeChanged += (s, e) => sync();
            // TermsAreaH is only the starting height; FitTermsArea replaces it after layout.
            var body = new Grid { Height = TermsAreaH };
            body.Children.Add(scroll);
            body.Children.Add(fade);
            return body;
        }

        /// <summary>
        /// A bordered box with a folder badge, the folder path with a hint, and a button to pick
        /// another folder.
        /// </summary>
        private FrameworkElement LocationBox() {
            var box = new Border {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18, 14, 16, 14)
            };
            box.SetResourceReference(Border.BorderBrushProperty, "Sd.ControlBorder");
            box.SetResourceReference(Border.BackgroundProperty, "Sd.Surface");
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A 44 px folder badge, then the label block.
            var badge = new Grid { Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Center };
            var blob = new Border { CornerRadius = new CornerRadius(12) };
            // High contrast gets a text-coloured outline; otherwise the badge is the accent colour
            // at 12% opacity.
            if (SystemParameters.HighContrast) { blob.BorderThickness = new Thickness(1); blob.SetResourceReference(Border.BorderBrushProperty, "Sd.Text"); }
            else { blob.Opacity = 0.12; blob.SetResourceReference(Border.BackgroundProperty, "Sd.Accent"); }
            badge.Children.Add(blob);
            var folder = new LineIcon("M 20 20 a 2 2 0 0 0 2 -2 V 8 a 2 2 0 0 0 -2 -2 h -7.9 a 2 2 0 0 1 -1.69 -0.9 L 9.6 3.9 A 2 2 0 0 0 7.93 3 H 4 a 2 2 0 0 0 -2 2 v 13 a 2 2 0 0 0 2 2 Z", 22, 1.5) {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            folder.SetResourceReference(LineIcon.ForegroundProperty, "Sd.Accent");
            badge.Children.Add(folder);
            row.Children.Add(badge);

            var texts = new StackPanel { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            var heading = Text(16, "Sd.Text", FontWeights.SemiBold, 22);
            heading.Text = Strings.T("location");
            texts.Children.Add(heading);
            // The path stays on one left-to-right line and is cut with an ellipsis; ShowFolder
            // puts the full path in the tooltip.
            _folderPath = LtrText(_folderText ?? "", 15, "Sd.Body", 22);
            _folderPath.TextWrapping = TextWrapping.NoWrap;
            _folderPath.TextTrimming = TextTrimming.CharacterEllipsis;
            _folderPath.Margin = new Thickness(0, 3, 0, 0);
            texts.Children.Add(_folderPath);
            _locationHint = Text(13, "Sd.Desc", null, 20);
            _locationHint.Margin = new Thickness(0, 2, 0, 0);
            texts.Children.Add(_locationHint);
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);

            // Button registers a localizer for its label, but inside Fresh it is dropped again, as
            // this page is rebuilt on a language change.
            _changeFolder = Button("change_location", "change_location", false);
            _changeFolder.Height = 44; _changeFolder.Padding = new Thickness(22, 0, 22, 0);
            _changeFolder.VerticalAlignment = VerticalAlignment.Center;
            _changeFolder.Click += (s, e) => Browse();
            Grid.SetColumn(_changeFolder, 2);
            row.Children.Add(_changeFolder);

            box.Child = row;
            // Fills the path and a hint without space figures until Validate answers.
            ShowFolder();
            ShowSpace(-1, -1);
            return box;
        }

        // The folder is shown as the path itself; the whole path is in the
        // tooltip when it is cut short.
        private void ShowFolder() {
            // Works before the box is built, as both controls are checked for null.
            string folder = _folderText ?? "";
            if (_folderPath != null) {
                _folderPath.Text = folder;
                // No tooltip for an empty path.
                _folderPath.ToolTip = folder.Length > 0 ? folder : null;
            }
            if (_changeFolder != null) AutomationProperties.SetHelpText(_changeFolder, folder);
        }

        // free < 0 means the value could not be read; required 0 shows only
        // the free space.
        private void ShowSpace(long required, long free) {
            // Nothing to write before the location box exists.
            if (_locationHint == null) return;
            string line = Strings.T("location_hint");
            // With a free value, the hint gains either required and free space or free space
            // alone: required 0 and 5 GB free gives the location_free text.
            if (free >= 0)
                line += " · " + (required > 0
                    ? Strings.F("location_space", Strings.Size(required), Strings.Size(free))
                    : Strings.F("location_free", Strings.Size(free)));
            _locationHint.Text = line;
        }

        private static FrameworkElement StatusLine(string text) {
            var line = new DockPanel { LastChildFill = true };
            // The 8 px dot is pushed down 7.5 px to sit on the first line of the status text.
            var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 7.5, 10.5, 0), VerticalAlignment = VerticalAlignment.Top };
            dot.SetResourceReference(Shape.FillProperty, "Sd.Accent");
            DockPanel.SetDock(dot, Dock.Left);
            line.Children.Add(dot);
            var label = SettingsChrome.FooterStatus();
            label.Text = text;
            line.Children.Add(label);
            return line;
        }

        private void UpdateNextButton() {
            // Next needs both the agreement and a folder accepted by the latest check.
            if (_nextButton != null) _nextButton.IsEnabled = _agreed && _folder != null;
        }

        private void Browse() {
            // The picker opens from the current folder text and returns null on cancel.
            string picked = FolderPicker.Pick(new WindowInteropHelper(this).Handle, Strings.T("browse_title"), _folderText);
            if (picked == null) return;
            // Picking the existing install folder reinstalls into it as it is;
            // any other folder gets the app's own folder inside it.
            string folder = picked;
            // The existing install folder is taken as picked; any other choice gets the app's
            // folder added by Location.WithAppFolder.
            if (!_existing.IsInstalled || !SamePath(picked, _existing.Folder)) {
                folder = Location.WithAppFolder(picked);
            }
            _folderText = folder;
            // A new pick forgets the remembered write problem before the check runs.
            _writeProblem = _writeProblemFolder = null;
            ShowFolder();
            Validate();
        }

        private static bool SamePath(string a, string b) {
            // Trailing backslashes are trimmed and case is ignored, so C:\Apps\ and c:\apps match;
            // null on either side never matches.
            return a != null && b != null && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        // The folder check and the free-space read run on a Task; only the
        // latest answer is shown, and only while the terms page is up.
        private int _validateRun;
        /// <summary>
        /// _validateRun counts checks; the write problem and its folder are remembered from a
        /// failed writability test in TryInstall.
        /// </summary>
        private string _writeProblem, _writeProblemFolder;
        private void Validate() {
            if (_locationNote == null) return;      // terms page not built yet
            // This check's number; an answer carrying an older number is dropped.
            int run = ++_validateRun;
            string input = _folderText;
            // Passed only while a write problem is remembered, so the task retests writability for
            // that folder alone.
            string failedFolder = _writeProblem != null ? _writeProblemFolder : null;
            // The folder is unset and the hint cleared until the new answer is in, so nothing can
            // install from a stale check.
            _folder = null;                         // nothing installs until the new answer is in
            UpdateNextButton();
            ShowSpace(-1, -1);
            // Location.Check returns a problem key or null, plus the folder it will use; free
            // space is read only when there is no problem.
            Task.Run(() => {
                string folder;
                string problem = Location.Check(input, out folder);
                long free = problem == null ? Location.FreeBytes(folder) : -1;
                bool writable = false;
                // Writability is retested only when the checked folder is the one that failed
                // before.
                if (problem == null && failedFolder != null && SamePath(folder, failedFolder))
                    writable = Location.CheckWritable(folder) == null;
                return (problem, folder, free, writable);
            }).ContinueWith(t => {
                // A faulted or cancelled task brings no answer, leaving the folder unset and Next
                // disabled.
                if (t.Status != TaskStatus.RanToCompletion) return;
                var (problem, folder, free, writable) = t.Result;
                Dispatcher.BeginInvoke((Action)(() => {
                    // A newer check has started, the window closed, or the page changed meanwhile:
                    // this answer is dropped.
                    if (run != _validateRun || _closed) return;     // an answer going out of date
                    if (_step != Step.Terms || _locationNote == null) return;  // left that page
                    // A passing retest clears the remembered write problem before the result is
                    // shown.
                    if (writable && SamePath(folder, _writeProblemFolder)) _writeProblem = _writeProblemFolder = null;
                    ShowLocation(problem, folder, free);
                }));
            }, TaskScheduler.Default);
        }

        private void ShowLocation(string problem, string folder, long free) {
            var notes = new StackPanel();
            // The full payload size is needed for a new folder; reusing the existing folder is
            // computed below.
            long required = _payload.Bytes;
            // Reinstalling into the existing folder needs only the growth
            // over it, but at least a twentieth of the payload.
            bool keeps = problem == null && _existing.IsInstalled && SamePath(folder, _existing.Folder);
            // Reusing the folder with 700 MB in it for an 800 MB payload needs max(100, 40) = 100
            // MB; with 790 MB in it, max(10, 40) = 40 MB; the 16 MB margin is added after.
            long needed = keeps && _existingBytes > 0
                ? Math.Max(required - _existingBytes, required / 20)
                : required;
            needed += 16L * 1024 * 1024;            // 16 MB margin
            // An unreadable free value of -1 never counts as low.
            bool spaceLow = free >= 0 && free < needed;
            // When reusing, only free space is shown; the free value is hidden when there is a
            // problem or too little space, as the note then says it.
            ShowSpace(keeps ? 0 : needed, problem == null && !spaceLow ? free : -1);
            // Cases in order: a path problem, a remembered write problem for this folder, too
            // little space, else the folder is accepted.
            if (problem != null) {
                _folder = null;
                notes.Children.Add(IconLine("M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01",
                    problem == "loc_too_long" ? Strings.F(problem, Location.MaxLength) : Strings.T(problem), "Sd.Critical", size: 14));
            } else if (_writeProblem != null && SamePath(folder, _writeProblemFolder)) {
                _folder = null;                     // not writable: blocked until it passes
                notes.Children.Add(IconLine("M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01", Strings.T(_writeProblem), "Sd.Critical", size: 14));
            } else {
                if (free >= 0 && free < needed) {
                    _folder = null;
                    notes.Children.Add(IconLine("M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01",
                        Strings.F("space_low", Strings.Size(needed), Strings.Size(free)), "Sd.Critical", size: 14));
                } else {
                    _folder = folder;
                }
                // An update into another folder adds the moved note, even below a space warning,
                // with a 4 px gap after another line.
                if (_existing.IsInstalled && !keeps) {
                    var moved = IconLine("M 2 12 A 10 10 0 1 0 22 12 A 10 10 0 1 0 2 12 Z M 12 16 v -4 M 12 8 h 0.01",
                        Strings.F("moved_note", _existing.Folder), "Sd.Caution", size: 14);
                    moved.Margin = new Thickness(0, notes.Children.Count > 0 ? 4 : 0, 0, 0);
                    notes.Children.Add(moved);
                }
            }
            // No notes clears the slot.
            SetLocationNote(notes.Children.Count > 0 ? notes : null);
            UpdateNextButton();
        }

        private void SetLocationNote(FrameworkElement note) {
            // The note gets an 8 px gap above it inside the slot.
            if (note != null) note.Margin = new Thickness(0, 8, 0, 0);
            _locationNote.Content = note;
        }

        private void TryInstall() {
            // Guards against a second start while the engine is running.
            if (_installing) return;
            // Only a validated folder with the terms agreed can install; a stale click while a
            // check runs does nothing.
            if (_folder == null || !_agreed) return;
            // Whether this account can write into the folder is checked now
            // rather than with a failure later.
            string writeProblem = Location.CheckWritable(_folder);
            // An unwritable folder is remembered, so later checks of it stay blocked until a
            // retest passes.
            if (writeProblem != null) {
                SetupLog.Write("location", "not writable: " + _folder + " (" + writeProblem + ")");
                _writeProblem = writeProblem;
                _writeProblemFolder = _folder;
                // On the terms page the problem shows at once and Next turns off; from the failure
                // page the terms page is shown again and its check picks up the remembered
                // problem.
                if (_step == Step.Terms) {
                    SetLocationNote(IconLine("M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01", Strings.T(writeProblem), "Sd.Critical", size: 14));
                    _folder = null;
                    UpdateNextButton();
                } else {
                    ShowTerms(-1);
                }
                return;
            }
            // A running app stops the install with a notice and a Retry button instead.
            if (SolbevanApp.IsRunning()) {
                SetupLog.Write("install", "Solbevan is running: the user is asked to quit it");
                ShowRunningNotice();
                return;
            }

            // Any earlier running notice is removed before the install page appears.
            if (_runningSlot != null) _runningSlot.Content = null;
            ShowInstalling();
        }

        // "running" with a Retry next to it; shown again, the note flashes.
        private void ShowRunningNotice() {
            // Only possible on a page that built a slot.
            if (_runningSlot == null) return;
            var note = _runningSlot.Content as FrameworkElement;
            if (note != null) {
                // The notice is already up: it flashes from 25% opacity back to full over 320 ms
                // instead of being added again.
                if (Motion.On) { note.Opacity = 0.25; Motion.Animate(note, OpacityProperty, 1, 320, Bezier.Decelerate, 0); }
                return;
            }
            var panel = new DockPanel { LastChildFill = true };
            // Retry goes back through every TryInstall check.
            var retry = Button("btn_retry", "btn_retry");
            retry.Click += (s, e) => TryInstall();
            retry.Margin = new Thickness(16, 0, 0, 0);
            retry.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(retry, Dock.Right);
            panel.Children.Add(retry);
            var text = IconLine("M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01", Strings.T("running"), "Sd.Caution", size: 14);
            text.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(text);
            var box = Note(panel);
            box.Margin = new Thickness(0, 12, 0, 0);
            _runningSlot.Content = box;
            // A new notice fades in over 200 ms when motion is on.
            if (Motion.On) { box.Opacity = 0; Motion.Animate(box, OpacityProperty, 1, 200, Bezier.Decelerate, 0); }
            // The focus moves to Retry so Enter or Space tries again.
            FocusLater(retry);
        }

        // ---- welcome --------------------------------------------------------

        private void ShowWelcome(int direction) {
            Go(Step.Welcome, Fresh(BuildWelcome), direction);
        }

        private Built BuildWelcome() {
            // An incomplete payload takes precedence over an unsupported Windows as the reason to
            // stop.
            string blocking = null;
            if (!_payload.IsComplete) blocking = Strings.T("incomplete");
            else if (!SolbevanApp.WindowsSupported(out _)) blocking = Strings.T("unsupported");

            PageBody page = PageRoot(Strings.T(_isUpdate ? "welcome_title_update" : "welcome_title"),
                Strings.T("welcome_line"));
            ((FrameworkElement)page.Children[0]).Margin = new Thickness(0, 0, 0, 14);
            page.Children.Add(LanguageLine());
            page.Children.Add(LanguageList());

            if (_isUpdate) {
                // The same version on both sides gives the welcome_same_line text; otherwise
                // welcome_update_line, with ? for an empty existing version.
                string versions = _existing.Version.Length > 0 && _existing.Version == _payload.Version
                    ? Strings.F("welcome_same_line", _existing.Version)
                    : Strings.F("welcome_update_line", _existing.Version.Length > 0 ? _existing.Version : "?", _payload.Version);
                var existingLine = IconLine("M 2 12 A 10 10 0 1 0 22 12 A 10 10 0 1 0 2 12 Z M 12 16 v -4 M 12 8 h 0.01", versions, "Sd.Body", size: 14);
                existingLine.Margin = new Thickness(0, 24, 0, 0);
                existingLine.MaxWidth = 700;
                existingLine.HorizontalAlignment = HorizontalAlignment.Left;
                page.Children.Add(existingLine);
            }
            // The machine-wide note shows only on a fresh install that is not blocked.
            if (_existing.MachineWideFolder != null && blocking == null && !_isUpdate) {
                var machineWide = Note(IconLine("M 2 12 A 10 10 0 1 0 22 12 A 10 10 0 1 0 2 12 Z M 12 16 v -4 M 12 8 h 0.01", Strings.F("welcome_machine", _existing.MachineWideFolder), "Sd.Body", size: 14));
                machineWide.Margin = new Thickness(0, 24, 0, 0); page.Children.Add(machineWide);
            }
            if (blocking != null) {
                var bad = Note(IconLine("M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01", blocking, "Sd.Critical", size: 14));
                bad.Margin = new Thickness(0, 24, 0, 0); page.Children.Add(bad);
                SetupLog.Write("welcome", "cannot go on: " + blocking);
            }
            page.Children.Add(UseBanner());
            page.Children.Add(Reassurances());

            // A language chip picked by keyboard keeps the focus after the
            // page is rebuilt.
            Button next = FooterButton("btn_next", true, () => ShowTerms(1));
            // A blocked welcome page disables Next and starts the focus on the window's close
            // button.
            next.IsEnabled = blocking == null;
            next.IsDefault = blocking == null;
            UIElement initialFocus = blocking == null ? next : _closeButton;
            RadioButton chip;
            // After a keyboard language pick, the chip for the setting gets the focus instead.
            if (_focusLanguageChip && _chips.TryGetValue(Strings.Setting, out chip))
                initialFocus = chip;
            return new Built { Root = page, Buttons = new[] { next }, Focus = initialFocus };
        }

        // The strip of usage steps, joined by arrows.
        private FrameworkElement UseBanner() {
            var banner = new Border {
                CornerRadius = new CornerRadius(28), Padding = new Thickness(28, 30, 28, 38),
                Margin = new Thickness(0, 40, 0, 0)
            };
            banner.SetResourceReference(Border.BackgroundProperty, "Sd.Sidebar");
            if (SystemParameters.HighContrast) {
                banner.BorderThickness = new Thickness(1);
                banner.SetResourceReference(Border.BorderBrushProperty, "Sd.Text");
            }
            var strip = new Grid();
            Brush shadow = CircleShadow();
            // Each step gets a star column, and an 18 px arrow column sits between steps: four
            // steps make seven columns.
            for (int i = 0; i < UseSteps.Length; i++) {
                if (i > 0) {
                    strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                    // The 18 px arrow at 37 px from the top has its centre at 46 px, the same
                    // height as the centre of the step disc.
                    var arrow = new LineIcon("M 5 12 h 14 M 12 5 l 7 7 -7 7", 18, 1.5) {
                        VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 37, 0, 0) };
                    arrow.SetResourceReference(LineIcon.ForegroundProperty, "Sd.RadioOff");
                    Grid.SetColumn(arrow, strip.ColumnDefinitions.Count - 1);
                    strip.Children.Add(arrow);
                }
                strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                FrameworkElement step = UseStep(UseSteps[i].Icon, Strings.T(UseSteps[i].Title), Strings.T(UseSteps[i].Desc), shadow);
                Grid.SetColumn(step, strip.ColumnDefinitions.Count - 1);
                strip.Children.Add(step);
            }
            banner.Child = strip;
            return banner;
        }

        // A soft shadow behind the step discs; none in high contrast or a
        // dark theme, where the discs get an outline instead.
        private Brush CircleShadow() {
            // No shadow in high contrast or a dark app theme; a null return makes UseStep outline
            // the discs instead.
            if (SystemParameters.HighContrast || IconFactory.AppsDark) return null;
            var text = TryFindResource("Sd.Text") as SolidColorBrush;
            if (text == null) return null;
            var c = text.Color;
            // The text colour at alpha 28 up to 55% of the radius, fading to transparent at the
            // edge.
            var shadow = new RadialGradientBrush {
                GradientStops = {
                    new GradientStop(Color.FromArgb(28, c.R, c.G, c.B), 0.55),
                    new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1.0)
                }
            };
            shadow.Freeze();
            return shadow;
        }

        // One step: a 72 px surface circle with a 30 px glyph inside, then the
        // title and description.
        private static FrameworkElement UseStep(string icon, string title, string text, Brush shadow) {
            var stack = new StackPanel { Margin = new Thickness(6, 0, 6, 0) };
            // The grid is taller than the disc so the shadow can sit 6 px lower than the bubble.
            var disc = new Grid { Width = 92, Height = 98, HorizontalAlignment = HorizontalAlignment.Center };
            if (shadow != null) disc.Children.Add(new Ellipse { Width = 92, Height = 92, Fill = shadow, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 0, 0) });
            // The bubble starts 10 px down, so its centre is at 10 + 36 = 46 px.
            var bubble = new Ellipse { Width = 72, Height = 72, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0) };
            bubble.SetResourceReference(Shape.FillProperty, "Sd.Surface");
            if (shadow == null) {
                bubble.StrokeThickness = 1;
                bubble.SetResourceReference(Shape.StrokeProperty, SystemParameters.HighContrast ? "Sd.Text" : "Sd.Divider");
            }
            disc.Children.Add(bubble);
            // The 30 px glyph at 31 px has its centre at 46 px too, inside the bubble.
            var glyph = new LineIcon(icon, 30, 1.6) {
                VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 31, 0, 0)
            };
            glyph.SetResourceReference(LineIcon.ForegroundProperty, "Sd.Accent");
            disc.Children.Add(glyph);
            stack.Children.Add(disc);
            var label = Text(17, "Sd.Text", FontWeights.SemiBold, 24);
            label.Text = title;
            label.TextAlignment = TextAlignment.Center;
            stack.Children.Add(label);
            var desc = Text(13.5, "Sd.Desc", null, 20);
            desc.Text = text;
            desc.TextAlignment = TextAlignment.Center;
            desc.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(desc);
            return stack;
        }

        private static FrameworkElement Reassurances() {
            // The -6 bottom margin cancels the 6 px under each item, so the last row adds no gap.
            var panel = new WrapPanel { Margin = new Thickness(0, 28, 0, -6) };
            var items = new[] {
                ("M 20 13 c 0 5 -3.5 7.5 -7.66 8.95 a 1 1 0 0 1 -0.67 -0.01 C 7.5 20.5 4 18 4 13 V 6 a 1 1 0 0 1 1 -1 c 2 0 4.5 -1.2 6.24 -2.72 a 1.17 1.17 0 0 1 1.52 0 C 14.51 3.81 17 5 19 5 a 1 1 0 0 1 1 1 z", "trust_ocr"),
                ("M 22 12 H 2 M 5.45 5.11 L 2 12 v 6 a 2 2 0 0 0 2 2 h 16 a 2 2 0 0 0 2 -2 v -6 l -3.45 -6.89 A 2 2 0 0 0 16.76 4 H 7.24 a 2 2 0 0 0 -1.79 1.11 z M 6 16 h 0.01 M 10 16 h 0.01", "trust_user"),
                ("M 20 6 L 9 17 l -5 -5", "trust_uninstall")
            };
            foreach (var (icon, key) in items) {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 34, 6) };
                var glyph = new LineIcon(icon, 17, 1.4) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                glyph.SetResourceReference(LineIcon.ForegroundProperty, "Sd.Muted");
                item.Children.Add(glyph);
                var label = Text(14, "Sd.Muted", null, 22, false);
                label.Text = Strings.T(key);
                label.VerticalAlignment = VerticalAlignment.Center;
                item.Children.Add(label);
                panel.Children.Add(item);
            }
            return panel;
        }

        // ---- interface language ---------------------------------------------

        private static string LanguageName() {
            string name = Strings.Find(Strings.Code).NativeName;
            // When following Windows, the native name is wrapped in the lang_system text.
            return Strings.Setting == "system" ? Strings.F("lang_system", name) : name;
        }

        private FrameworkElement LanguageLine() {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            var globe = new LineIcon("M 2 12 A 10 10 0 1 0 22 12 A 10 10 0 1 0 2 12 Z M 12 2 a 14.5 14.5 0 0 0 0 20 14.5 14.5 0 0 0 0 -20 M 2 12 h 20", 16, 1.35) {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0) };
            globe.SetResourceReference(LineIcon.ForegroundProperty, "Sd.Desc");
            line.Children.Add(globe);
            var current = Text(14, "Sd.Desc", null, 22, false);
            current.Text = Strings.F("lang_line", LanguageName());
            current.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(current);
            var dot = Text(14, "Sd.Desc", null, 22, false);
            dot.Text = " · ";
            dot.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(dot);
            Button change = LinkButton(Strings.T("lang_change"), ToggleLanguageList, 14);
            change.VerticalAlignment = VerticalAlignment.Center;
            // The change link's help text reads out the current language line.
            AutomationProperties.SetHelpText(change, current.Text);
            line.Children.Add(change);
            return line;
        }

        private FrameworkElement LanguageList() {
            var chips = new WrapPanel { Margin = new Thickness(-4, 14, 0, 0) };
            AutomationProperties.SetName(chips, Strings.T("lang_label"));
            // The flag is reset in finally, so a failure while building cannot leave choices
            // ignored.
            _buildingLanguages = true;
            _chips.Clear();
            try {
                // The first chip follows the system language and stores the setting "system"; the
                // others store a language code.
                chips.Children.Add(Chip(Strings.F("lang_follow", Strings.Find(Strings.SystemCode).NativeName), "system"));
                foreach (Strings.Language language in Strings.Languages)
                    chips.Children.Add(Chip(language.NativeName, language.Code));
            } finally {
                _buildingLanguages = false;
            }
            // The Reveal starts open or closed as the list last was.
            _languageList = new Reveal(chips, _languageListOpen);
            return _languageList;
        }

        private RadioButton Chip(string name, string setting) {
            var label = Text(14, "Sd.Text", null, 0, false);
            label.Text = name;
            // Cleared so the label takes its colour from the chip's style.
            label.ClearValue(TextBlock.ForegroundProperty);
            // One radio group for all chips; the one matching the current setting starts checked.
            var chip = new RadioButton {
                Style = S("Sd.Chip"), GroupName = "setup-language", Content = label,
                Margin = new Thickness(0, 0, 6, 6), IsChecked = Strings.Setting == setting
            };
            AutomationProperties.SetName(chip, name);
            // Stored by setting, so BuildWelcome can find the chosen chip to focus.
            _chips[setting] = chip;
            chip.Checked += (s, e) => {
                if (!_buildingLanguages) ChooseLanguage(setting);
            };
            return chip;
        }

        private void ToggleLanguageList() {
            if (_languageList == null) return;
            // A pending automatic fold is cancelled so it does not undo this toggle.
            _languageFold?.Stop();
            // The new state is read from the Reveal itself, then stored and applied.
            _languageListOpen = !_languageList.IsOpen;
            _languageList.Set(_languageListOpen);
        }

        // A language picked with the mouse folds the list shortly after; one
        // picked by keyboard leaves it open with the chip focused.
        private void ChooseLanguage(string setting) {
            // Ignores the chip events of a rebuild and a re-pick of the current setting.
            if (_relocalizing || setting == Strings.Setting) return;
            // Kept open so the rebuilt welcome page shows the list unfolded.
            _languageListOpen = true;
            // The most recent input device tells a keyboard pick from a mouse pick.
            bool byKeyboard = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
            string code = Strings.Code;
            _focusLanguageChip = byKeyboard;
            try {
                Strings.SetLanguage(setting);
                // If the resolved language code did not change, Relocalize is called here so the
                // page still rebuilds for the new setting.
                if (Strings.Code == code) Relocalize();
            } finally {
                _focusLanguageChip = false;
            }
            if (byKeyboard) return;
            if (_languageFold == null) {
                // Folds after 420 ms, on background priority.
                _languageFold = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(420) };
                _languageFold.Tick += (s, e) => {
                    _languageFold.Stop();
                    // The list stays open while the keyboard focus is inside it.
                    if (_languageList != null && _languageList.IsKeyboardFocusWithin) return;
                    _languageListOpen = false;
                    // Folding is applied only while the welcome page is up; the flag is still
                    // cleared for its next build.
                    if (!_closed && _step == Step.Welcome) _languageList?.Set(false);
                };
            }
            _languageFold.Stop();
            _languageFold.Start();
        }

        // ---- window chrome and navigation -----------------------------------

        private void BuildChrome() {
            // Drag areas on the surface call DragWindow.
            SettingsChrome.DragAreas(_surface, DragWindow);
            Place(_brand, 45, 47);
            for (int i = 0; i < _pages.Count; i++) {
                int index = i;
                // Steps are numbered 01 to 04 in invariant digits.
                RadioButton item = NavItem(_pages[i], (i + 1).ToString("00", CultureInfo.InvariantCulture));
                item.Checked += (s, e) => {
                    // Re-checking the current item, as Display does, does not show the page again.
                    if (_current != index) ShowPage(index, true);
                };
                string key = _pages[i].TitleKey;
                // The terms step uses the longer terms_title key for its tooltip and help text.
                string longKey = key == "step_terms" ? "terms_title" : key;
                Localize(() => {
                    // The help text gives the position, such as step 2 of 4, and the step's title.
                    AutomationProperties.SetHelpText(item, Strings.F("step_of", index + 1, StepPages.Length, Strings.T(longKey)));
                    item.ToolTip = Strings.T(longKey);
                });
                _nav.Add(item);
                Place(item, 40, SettingsChrome.NavTop(i));
            }
            Place(_breadcrumb, 364, 49);

            // The labels are text keys, looked up by WindowButton in each language.
            Button minimize = WindowButton("M 5 12 h 14", "最小化");
            minimize.Click += (s, e) => { WindowState = WindowState.Minimized; };
            Button close = _closeButton = WindowButton("M 18 6 L 6 18 M 6 6 l 12 12", "关闭");
            close.Click += (s, e) => OnCloseRequested();
            // The close button dims to 40% while closing is refused.
            close.IsEnabledChanged += (s, e) => { close.Opacity = close.IsEnabled ? 1 : 0.4; };
            Place(minimize, 1286, 38);
            Place(close, 1338, 38);

            SettingsChrome.PlacePage(_surface, _scroll);
            // The scroll area is widened by 6 px and set at x 358, so with the page's 6 px left
            // margin the content starts at 364, where the breadcrumb sits.
            _scroll.Width += 6;
            Canvas.SetLeft(_scroll, 358);
            _actions.VerticalAlignment = VerticalAlignment.Center;
            TextBlock status = SettingsChrome.FooterStatus();
            // The footer keeps its status text but hides it; only the buttons are shown.
            SettingsChrome.PlaceFooter(_surface, status, _actions);
            ((FrameworkElement)status.Parent).Visibility = Visibility.Collapsed;
        }

        private string CrumbRoot() {
            return Strings.T(_isUpdate ? "window_title_update" : "window_title");
        }

        // Only the current step and, before the install starts, the steps
        // before it can be visited.
        private void ShowPage(int index, bool animate) {
            // The current step is shown again without a rebuild.
            if (index == (int)_step) {
                Display(index, animate);
                return;
            }
            // Before the install starts, an earlier step is rebuilt and shown backwards; Go then
            // lowers _step to it.
            if (!_installStarted && index < (int)_step) {
                if (index == (int)Step.Welcome) { ShowWelcome(-1); return; }
                if (index == (int)Step.Terms) { ShowTerms(-1); return; }
            } else if (_current >= 0) {
                // Any other click restores the check on the shown step's item, undoing the radio
                // change.
                _nav[_current].IsChecked = true;
            }
        }

        private void BuildPage(int index, Built built) {
            // Page is a record, so the entry is replaced with a copy holding the new root.
            _pages[index] = _pages[index] with { Root = built.Root };
            _footerButtons[index] = built.Buttons;
            _focusOf[index] = built.Focus;
        }

        // Builds a page; localizers registered while building are dropped, as
        // the page is rebuilt on a language change instead.
        private Built Fresh(Func<Built> build) {
            // With 12 localizers before a build that adds 5, the list is cut back to 12 even when
            // the build throws.
            int count = _localizers.Count;
            try {
                return build();
            } finally {
                if (_localizers.Count > count)
                    _localizers.RemoveRange(count, _localizers.Count - count);
            }
        }

        private void Display(int index, bool animate) {
            // Set first, so the Checked event raised below finds the index already current and
            // does not call ShowPage again.
            _current = index;
            // Keeps the sidebar selection in step when a page is shown from code.
            if (!_nav[index].IsChecked.GetValueOrDefault()) _nav[index].IsChecked = true;
            double pill = SettingsChrome.NavTop(index);
            // The sidebar pill moves to the item's top, animated or not as Present decides.
            Present(_pages[index].Root, animate, moving => _sidebar.MoveTo(pill, moving));
            UpdateBreadcrumb();
            SetFooter(index);
            UpdateNavigation();
            // Skipped during rebuilds where the focus was not on the page.
            if (_focusOnDisplay) FocusLater(_focusOf[index]);
        }

        private void Go(Step step, Built built, int direction) {
            _step = step;
            BuildPage((int)step, built);
            // Direction 0 is a rebuild; if another page is on screen, the rebuilt step is only
            // stored and the navigation updated.
            if (direction == 0 && _current != (int)step && _current >= 0) {
                UpdateNavigation();
                return;
            }
            Display((int)step, direction != 0);
        }

        private bool Reachable(int index) {
            // Going back lowers _step, so later steps must be reached with Next again.
            return index == (int)_step || !_installStarted && index < (int)_step;
        }

        private void UpdateNavigation() {
            for (int i = 0; i < _nav.Count; i++) {
                bool reachable = Reachable(i);
                // Unreachable items can be neither clicked nor focused.
                _nav[i].IsHitTestVisible = reachable;
                _nav[i].Focusable = reachable;
            }
        }

        private void SetFooter(int index) {
            _actions.Children.Clear();
            // A step without buttons gets an empty footer.
            Button[] buttons = _footerButtons[index] ?? new Button[0];
            for (int i = 0; i < buttons.Length; i++) {
                var parent = buttons[i].Parent as Panel;
                // The buttons are taken out of the panel that held them on an earlier showing
                // before being added again.
                if (parent != null) parent.Children.Remove(buttons[i]);
                // The first button sits 24 px after the status area, the next 15 px after it.
                buttons[i].Margin = new Thickness(i == 0 ? 24 : 15, 0, 0, 0);
                _actions.Children.Add(buttons[i]);
            }
        }

        private void ReplaceFooter(int index, params Button[] buttons) {
            _footerButtons[index] = buttons;
            // The footer on screen is replaced only when that step is the one shown.
            if (_current == index) SetFooter(_current);
        }

        private void FocusLater(UIElement element) {
            if (element == null) return;
            // Queued at input priority so the element is laid out first; skipped if the window
            // closed or the element is hidden or not focusable.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() => {
                if (!_closed && element.IsVisible && element.Focusable) element.Focus();
            }));
        }

        /// <summary>
        /// Logs the detail and shows it as a critical note on the current page.
        /// </summary>
        public void ShowUnexpected(string detail) {
            SetupLog.Write("error", detail);
            var note = Note(IconLine("M 21.73 18 l -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01", Strings.F("error_unexpected", detail), "Sd.Critical", 14));
            note.Margin = new Thickness(0, 0, 24, 20);
            if (_current >= 0) {
                var root = _pages[_current].Root as Panel;
                // Inserted right under the header, or first on an empty page.
                if (root != null) root.Children.Insert(Math.Min(1, root.Children.Count), note);
            }
            // Closing is allowed again unless the engine is running.
            if (!_installing) SetCloseAllowed(true);
        }

        private void Relocalize() {
            if (_closed) return;
            SetupLog.Write("ui", "interface language: " + Strings.Code + (Strings.Setting == "system" ? " (follows Windows)" : " (chosen)"));
            // Blocks ChooseLanguage while the rebuilt chips raise Checked events.
            _relocalizing = true;
            try {
                // A copy is iterated, so the list can change while the actions run.
                foreach (Action apply in _localizers.ToArray()) apply();
                RebuildPages();
            } finally {
                _relocalizing = false;
            }
        }

        private void Changed() {
        }

        private void SetCloseAllowed(bool allowed) {
            _allowClose = allowed;
            _closeButton.IsEnabled = allowed;
        }

        private void OnCloseRequested() {
            if (!_allowClose || _installing) return;
            // Closing from the finish page first applies its options without launching; the
            // shortcut choice still counts.
            if (_step == Step.Done && !_finishApplied) {
                FinishAndClose(false);
                return;
            }
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e) {
            // Also catches Alt+F4 and system closes: refused while installing or while closing is
            // not allowed.
            if (_installing || !_allowClose) {
                e.Cancel = true;
                return;
            }
            if (_step == Step.Done && !_finishApplied) {
                e.Cancel = true;
                // The close is cancelled and FinishAndClose runs afterwards, so Close is not
                // called from inside this Closing handler.
                Dispatcher.BeginInvoke((Action)(() => FinishAndClose(false)));
            }
        }

        private void OnClosedWindow(object sender, EventArgs e) {
            // Every queued callback and async continuation checks this flag before touching the
            // window.
            _closed = true;
            StopFrameMeter();
            _progressTimer?.Stop();
            _languageFold?.Stop();
            Workspace.DeleteCurrent();
            SetupLog.Write("setup", "window closed");
        }

        private void EscapeKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Escape) return;
            // Escape is always handled here, so nothing else acts on it.
            e.Handled = true;
            var box = Keyboard.FocusedElement as TextBoxBase;
            // In an editable text box Escape only moves the focus to the window; read-only text
            // such as the terms still closes.
            if (box != null && !box.IsReadOnly) {
                Keyboard.Focus(this);
                return;
            }
            OnCloseRequested();
        }

        // Ctrl+Tab and Ctrl+Shift+Tab cycle through the reachable steps.
        private void WindowKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Tab || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            // Ctrl+Tab is handled in the preview pass, before focused controls see it.
            e.Handled = true;
            if (_current < 0) return;
            var reachable = new List<int>();
            for (int i = 0; i < _nav.Count; i++)
                if (Reachable(i)) reachable.Add(i);
            int at = reachable.IndexOf(_current);
            if (at < 0 || reachable.Count < 2) return;
            bool back = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Forward adds 1, back adds count - 1, both modulo the count: with reachable steps 0,
            // 1, 2 and step 0 shown, back goes to 2.
            int target = reachable[(at + (back ? reachable.Count - 1 : 1)) % reachable.Count];
            if (!_nav[target].IsChecked.GetValueOrDefault()) _nav[target].IsChecked = true;
        }

        // ---- theme ----------------------------------------------------------

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e) {
            // Only general, colour, visual style and accessibility changes can change the theme.
            if (e.Category != UserPreferenceCategory.General && e.Category != UserPreferenceCategory.Color
                && e.Category != UserPreferenceCategory.VisualStyle && e.Category != UserPreferenceCategory.Accessibility) return;
            // Marshalled to the window's dispatcher.
            Dispatcher.BeginInvoke((Action)OnThemeChanged);
        }

        private void OnThemeChanged() {
            // Calls from other threads are re-posted to the dispatcher.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke((Action)OnThemeChanged);
                return;
            }
            // Only one check is queued at a time; further notifications before it runs are folded
            // into it.
            if (_closed || _themeQueued) return;
            _themeQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                _themeQueued = false;
                if (_closed) return;
                string key = ThemeKey();
                // A notification that leaves the theme key unchanged does nothing.
                if (key == _themeKey) return;
                _themeKey = key;
                ApplyTheme();
                RebuildPages();
            }));
        }

        private static string ThemeKey() {
            bool contrast = SystemParameters.HighContrast;
            string key = (IconFactory.AppsDark ? "dark" : "light") + (contrast ? "/contrast" : "");
            // In high contrast the system colours join the key, so switching between two contrast
            // themes counts as a change.
            if (contrast)
                key += "/" + SystemColors.WindowColor + "/" + SystemColors.WindowTextColor
                    + "/" + SystemColors.HighlightColor + "/" + SystemColors.HighlightTextColor
                    + "/" + SystemColors.GrayTextColor + "/" + SystemColors.HotTrackColor;
            return key;
        }

        private void RebuildPages() {
            // The focus goes back to the page only if it was inside the page being rebuilt.
            _focusOnDisplay = _current >= 0 && _pages[_current].Root != null && _pages[_current].Root.IsKeyboardFocusWithin;
            try {
                RebuildShownPages();
            } finally {
                _focusOnDisplay = true;
            }
        }

        private void RebuildShownPages() {
            switch (_step) {
                case Step.Welcome:
                    ShowWelcome(0);
                    break;
                case Step.Terms:
                    ShowTerms(0);
                    break;
                case Step.Installing:
                    // A running install is only relabelled; after a failure the failure page is
                    // rebuilt; before the first run nothing is.
                    if (_installing) RelabelInstalling();
                    else if (_lastFailure != null) ShowFailure(_lastFailure, 0);
                    break;
                case Step.Done:
                    if (!_finishApplied) ShowDone(0);
                    break;
            }
            if (_current >= 0) UpdateBreadcrumb();
        }

        private void FitToScreen() {
            SettingsChrome.FitToScreen(this, _scaler);
        }

        private FrameShadowLook ShadowLook(System.Drawing.Size size) {
            return SettingsChrome.ShadowLook(Resources, size);
        }

        private void ApplyTheme() {
            // The accent resolves against the dark flag and the UI theme; the window shadow
            // refreshes only once it exists.
            SettingsChrome.ApplyTheme(Resources, ThemeColor.Resolve(_accent, IconFactory.AppsDark, _uiTheme), _uiTheme, _shadow, _sidebar);
            _windowShadow?.Refresh();
        }

        private void OnSystemParameter(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "HighContrast") OnThemeChanged();
        }

        // ---- building blocks ------------------------------------------------

        private T Place<T>(T element, double x, double y) where T : UIElement {
            return SettingsChrome.Place(_surface, element, x, y);
        }

        private void DragWindow(object sender, MouseButtonEventArgs e) {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try {
                // DragMove throws when the left button is no longer pressed; that is ignored.
                DragMove();
            } catch (InvalidOperationException) {
            }
        }

        private Button WindowButton(string icon, string labelKey) {
            Button button = SettingsChrome.WindowButton(icon);
            // Kept as a localizer, as the window buttons are never rebuilt.
            Localize(() => {
                button.ToolTip = Strings.T(labelKey);
                AutomationProperties.SetName(button, Strings.T(labelKey));
            });
            return button;
        }

        private RadioButton NavItem(Page page, string number) {
            TextBlock name;
            RadioButton item = SettingsChrome.NavItem(page.Icon, number, "settings-pages", out name);
            Localize(() => {
                name.Text = Strings.T(page.TitleKey);
                AutomationProperties.SetName(item, name.Text);
            });
            return item;
        }

        private void UpdateBreadcrumb() {
            // The root crumb is the window title; the page crumb is clickable only while a subpage
            // is open.
            var crumbs = new List<(string, Action)> { (CrumbRoot(), null) };
            if (_current >= 0)
                crumbs.Add((Strings.T(_pages[_current].TitleKey), _subpage != null ? new Action(() => ShowPage(_current, true)) : null));
            if (_subpage != null && _subpageTitle != null)
                crumbs.Add((_subpageTitle(), null));
            SettingsChrome.Breadcrumb(_breadcrumb, crumbs);
        }

        private void UpdateFade() {
            SettingsChrome.UpdateFade(_scroll);
        }

        private FrameworkElement PageHeader(Func<string> title, Func<string> subtitle, double size, FrameworkElement end = null, bool keep = true) {
            // keep decides whether the texts are registered for language changes or only set once.
            void Apply(Action apply) {
                if (keep) Localize(apply);
                else apply();
            }
            Grid header = SettingsChrome.PageHeader(size, subtitle != null, end, out TextBlock titleText, out TextBlock sub);
            Apply(() => titleText.Text = title());
            if (sub != null) Apply(() => sub.Text = subtitle());
            return header;
        }

        // Shows a page. With animation the page rises into place on the next
        // layout pass; pages no longer held by a step are removed afterwards.
        private void Present(FrameworkElement root, bool animate, Action<bool> motion = null, string id = null, long requested = 0) {
            // The run number lets the deferred animation tell whether a later Present replaced it.
            int run = ++_presentRun;
            if (requested == 0) requested = Stopwatch.GetTimestamp();
            // A motion waiting from an earlier call is carried over, so the sidebar still moves.
            if (motion == null) motion = _pendingMotion;
            _pendingMotion = null;
            // A root is added to the host once and reused on later showings.
            if (root.Parent == null) _pageHost.Children.Add(root);
            var left = new List<UIElement>();
            foreach (UIElement child in _pageHost.Children) {
                if (child == root) continue;
                child.Visibility = Visibility.Collapsed;
                // Other pages are hidden; those no longer held by any step are removed later at
                // background priority, except an open subpage.
                if (!_pages.Any(p => p.Root == child)) left.Add(child);
            }
            if (left.Count > 0) {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                    foreach (UIElement e in left)
                        if (e != _subpage) _pageHost.Children.Remove(e);
                }));
            }
            root.Visibility = Visibility.Visible;
            // Every shown page starts at the top.
            _scroll.ScrollToTop();
            // Without animation, or when Windows turns client-area animation off, the page appears
            // at once and the sidebar moves without motion.
            if (!animate || !SystemParameters.ClientAreaAnimation) {
                SettingsChrome.Uncover(_scroll);
                root.RenderTransform = null;
                motion?.Invoke(false);
                if (animate) MeasureTransition(id, requested, false);
            } else {
                // The page starts 8 px low and rises once layout has run, on Loaded priority.
                var shift = new TranslateTransform(0, 8);
                root.RenderTransform = shift;
                SettingsChrome.Cover(_scroll);
                _pendingMotion = motion;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => {
                    // Skipped if a later Present started or the window closed before the layout
                    // pass.
                    if (run != _presentRun || _closed) return;
                    _pendingMotion = null;
                    SettingsChrome.PlayRise(_scroll, shift);
                    motion?.Invoke(true);
                    MeasureTransition(id, requested, true);
                }));
            }
            // The scroll fade is updated after layout, when the page's height is known.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)UpdateFade);
        }

        // Logs how long a page switch took, and with frames, how smooth the
        // first 300 ms of its animation ran.
        private void MeasureTransition(string id, long requested, bool frames) {
            StopFrameMeter();
            var times = new List<TimeSpan>(48);
            var clock = Stopwatch.StartNew();
            string ready = null;
            EventHandler meter = null;
            meter = (_, e) => {
                // A handler replaced by a newer measurement stops reacting.
                if (_frameMeter != meter) return;
                // The first rendered frame fixes the ready time, from the request to now, in
                // milliseconds.
                if (ready == null)
                    ready = string.Format(CultureInfo.InvariantCulture, "Settings page switch{0}: ready in {1:0} ms",
                        id != null ? " (" + id + ")" : "",
                        (Stopwatch.GetTimestamp() - requested) * 1000d / Stopwatch.Frequency);
                // Without frames only the ready time is logged, and the measurement ends.
                if (!frames) {
                    StopFrameMeter();
                    SetupLog.Write("perf", ready);
                    return;
                }
                var rendering = e as RenderingEventArgs;
                TimeSpan time = rendering != null ? rendering.RenderingTime : clock.Elapsed;
                // Rendering can fire more than once for the same frame; equal rendering times are
                // counted once.
                if (times.Count > 0 && time == times[times.Count - 1]) return;
                times.Add(time);
                double span = (time - times[0]).TotalMilliseconds;
                // Frames are collected until they span 300 ms or the clock passes 2 s.
                if (span < 300 && clock.ElapsedMilliseconds < 2000) return;
                StopFrameMeter();
                int count = times.Count - 1;
                // Fewer than two frames give no rate, so only the ready time is logged.
                if (count < 1 || span <= 0) {
                    SetupLog.Write("perf", ready);
                    return;
                }
                double longest = 0;
                for (int i = 1; i < times.Count; i++)
                    longest = Math.Max(longest, (times[i] - times[i - 1]).TotalMilliseconds);
                // The rate is frames per span: 18 frames over 300 ms logs 60 fps, with the longest
                // gap between frames.
                SetupLog.Write("perf", ready + string.Format(CultureInfo.InvariantCulture,
                    "; {0} frames in {1:0} ms ({2:0} fps), longest frame {3:0} ms", count, span, count * 1000 / span, longest));
            };
            _frameMeter = meter;
            CompositionTarget.Rendering += meter;
        }

        private void StopFrameMeter() {
            if (_frameMeter == null) return;
            // Detaches from the static Rendering event so the handler does not keep running.
            CompositionTarget.Rendering -= _frameMeter;
            _frameMeter = null;
        }

        private void Localize(Action apply) {
            // The action runs now and again on each language change.
            apply();
            _localizers.Add(apply);
        }

        private static Image BrandImage(string kind, double height) {
            return SettingsChrome.BrandImage(kind, height);
        }

        private static TextBlock Text(double size, string brush = "Sd.Text", FontWeight? weight = default, double lineHeight = 0, bool wrap = true) {
            return SettingsChrome.Text(size, brush, weight, lineHeight, wrap);
        }

        private TextBlock Label(string key, double size = 14, string brush = "Sd.Text", FontWeight? weight = default, double lineHeight = 0) {
            TextBlock text = Text(size, brush, weight, lineHeight);
            // A null or empty key leaves the text blank and registers nothing.
            if (!string.IsNullOrEmpty(key)) Localize(() => text.Text = Strings.T(key));
            return text;
        }

        private static TextBlock RowTitle() {
            return Text(18, "Sd.Text", FontWeights.Bold, 25);
        }

        private static TextBlock RowDescription() {
            return Text(14, "Sd.Desc", null, 22.5);
        }

        private static FrameworkElement Badge(string icon, double size = 44, double glyph = 18) {
            var badge = new Grid { Width = size, Height = size };
            var circle = new Ellipse { StrokeThickness = 1 };
            circle.SetResourceReference(Shape.FillProperty, "Sd.Surface");
            circle.SetResourceReference(Shape.StrokeProperty, "Sd.BadgeBorder");
            badge.Children.Add(circle);
            var mark = new LineIcon(icon, glyph, 0) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            mark.SetResourceReference(LineIcon.ForegroundProperty, "Sd.Icon");
            badge.Children.Add(mark);
            return badge;
        }

        private SettingRow Row(string icon, string titleKey, string descriptionKey, FrameworkElement control, TextBlock description = null, bool divider = true) {
            // Keys are wrapped in lookups so the texts follow the language.
            return Row(icon, () => Strings.T(titleKey),
                descriptionKey == null ? null : new Func<string>(() => Strings.T(descriptionKey)),
                control, description, divider);
        }

        private SettingRow Row(string icon, Func<string> title, Func<string> description, FrameworkElement control, TextBlock descriptionBlock = null, bool divider = true) {
            TextBlock titleBlock = RowTitle();
            Localize(() => titleBlock.Text = title());
            // A caller's description block only gets the row's size and line height; its text is
            // left to the caller.
            if (descriptionBlock == null && description != null) {
                descriptionBlock = RowDescription();
                Localize(() => descriptionBlock.Text = description());
            } else if (descriptionBlock != null) {
                descriptionBlock.FontSize = 14;
                descriptionBlock.LineHeight = 22.5;
                descriptionBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            }
            if (control != null) {
                string name = AutomationProperties.GetName(control);
                // Only a control with an empty automation name gets the row title as its name.
                if (name != null && name.Length == 0)
                    Localize(() => AutomationProperties.SetName(control, title()));
            }
            return new SettingRow(icon, titleBlock, descriptionBlock, control, _spacing, divider);
        }

        private FrameworkElement GroupHeading(Func<string> title, Func<string> note = null, FrameworkElement end = null, bool keep = true) {
            void Apply(Action apply) {
                if (keep) Localize(apply);
                else apply();
            }
            TextBlock heading = Text(13, "Sd.Secondary", FontWeights.SemiBold, 18);
            heading.VerticalAlignment = VerticalAlignment.Center;
            Compat.SetHeadingLevel2(heading);
            Apply(() => heading.Text = title());
            var block = new StackPanel();
            // An end element sits at the right of the heading line with a 24 px gap.
            if (end == null) {
                block.Children.Add(heading);
            } else {
                var line = new DockPanel { LastChildFill = true };
                end.VerticalAlignment = VerticalAlignment.Center;
                end.Margin = new Thickness(24, 0, 0, 0);
                DockPanel.SetDock(end, Dock.Right);
                line.Children.Add(end);
                line.Children.Add(heading);
                block.Children.Add(line);
            }
            if (note != null) {
                TextBlock text = Text(13, "Sd.Desc", null, 20);
                text.Margin = new Thickness(0, 4, 0, 0);
                text.MaxWidth = 700;
                text.HorizontalAlignment = HorizontalAlignment.Left;
                Apply(() => text.Text = note());
                block.Children.Add(text);
            }
            return block;
        }

        private static Border Divider() {
            return SettingsChrome.Divider();
        }

        private static Style S(string key) {
            return SettingsChrome.S(key);
        }

        private CheckBox Switch(bool value, string labelKey) {
            var check = new CheckBox { Style = S("Sd.Switch"), IsChecked = value };
            // Each switch carries the name of its label key for screen readers.
            SwitchMotion.Attach(check);
            Localize(() => AutomationProperties.SetName(check, Strings.T(labelKey)));
            check.Checked += (_, _) => Changed();
            check.Unchecked += (_, _) => Changed();
            return check;
        }

        private Button Button(string contentKey, string labelKey, bool external = false) {
            var button = new Button { Style = S("Sd.OutlineButton"), MinWidth = 48 };
            if (contentKey != null) {
                TextBlock label = Label(contentKey, 15, "Sd.Text", null, 0);
                label.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
                label.VerticalAlignment = VerticalAlignment.Center;
                // An external button adds a small arrow after its label, kept left-to-right.
                if (external) {
                    var content = new StackPanel { Orientation = Orientation.Horizontal };
                    content.Children.Add(label);
                    content.Children.Add(new LineIcon("M 7 7 h 10 v 10 M 7 17 L 17 7", 12, 1.3) {
                        Margin = new Thickness(24, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                        FlowDirection = FlowDirection.LeftToRight });
                    button.Content = content;
                    button.Padding = new Thickness(19, 0, 18, 0);
                } else {
                    button.Content = label;
                }
            }
            Localize(() => AutomationProperties.SetName(button, Strings.T(labelKey)));
            return button;
        }

        private TextBox Input(string value, string labelKey) {
            var input = new TextBox { Style = S("Sd.TextBox"), Text = value ?? "" };
            Localize(() => AutomationProperties.SetName(input, Strings.T(labelKey)));
            input.TextChanged += (_, _) => Changed();
            return input;
        }

        /// <summary>
        /// Built once for all terms pages.
        /// </summary>
        private static readonly Brush TermsFadeMask = NewTermsFadeMask();

        // The usage steps on the welcome page: icon, title key, description key.
        private static readonly (string Icon, string Title, string Desc)[] UseSteps = {
            ("M 12 2 A 7 7 0 0 1 19 9 V 15 A 7 7 0 0 1 5 15 V 9 A 7 7 0 0 1 12 2 Z M 12 6 v 4", "stage_start", "stage_start_desc"),
            ("M 6 2 v 14 a 2 2 0 0 0 2 2 h 14 M 18 22 V 8 a 2 2 0 0 0 -2 -2 H 2", "stage_select", "stage_select_desc"),
            ("M 3 7 V 5 a 2 2 0 0 1 2 -2 h 2 M 17 3 h 2 a 2 2 0 0 1 2 2 v 2 M 21 17 v 2 a 2 2 0 0 1 -2 2 h -2 M 7 21 H 5 a 2 2 0 0 1 -2 -2 v -2 M 7 8 h 8 M 7 12 h 10 M 7 16 h 6", "stage_read", "stage_read_desc"),
            ("M 12 17 v 5 M 9 10.76 a 2 2 0 0 1 -1.11 1.79 l -1.78 0.9 A 2 2 0 0 0 5 15.24 V 16 a 1 1 0 0 0 1 1 h 12 a 1 1 0 0 0 1 -1 v -0.76 a 2 2 0 0 0 -1.11 -1.79 l -1.78 -0.9 A 2 2 0 0 1 15 10.76 V 7 a 1 1 0 0 1 1 -1 2 2 0 0 0 0 -4 H 8 a 2 2 0 0 0 0 4 1 1 0 0 1 1 1 z", "stage_use", "stage_use_desc"),
        };

        // The steps in the sidebar: title key and icon.
        private static readonly (string Key, string Icon)[] StepPages = {
            ("step_welcome", "M 9.937 15.5 A 2 2 0 0 0 8.5 14.063 l -6.135 -1.582 a 0.5 0.5 0 0 1 0 -0.962 L 8.5 9.936 A 2 2 0 0 0 9.937 8.5 l 1.582 -6.135 a 0.5 0.5 0 0 1 0.963 0 L 14.063 8.5 A 2 2 0 0 0 15.5 9.937 l 6.135 1.581 a 0.5 0.5 0 0 1 0 0.964 L 15.5 14.063 a 2 2 0 0 0 -1.437 1.437 l -1.582 6.135 a 0.5 0.5 0 0 1 -0.963 0 z M 20 3 v 4 M 22 5 h -4 M 4 17 v 2 M 5 18 H 3"),
            ("step_terms", "M 15 2 H 6 a 2 2 0 0 0 -2 2 v 16 a 2 2 0 0 0 2 2 h 12 a 2 2 0 0 0 2 -2 V 7 Z M 14 2 v 4 a 2 2 0 0 0 2 2 h 4 M 10 9 H 8 M 16 13 H 8 M 16 17 H 8"),
            ("step_install", "M 21 15 v 4 a 2 2 0 0 1 -2 2 H 5 a 2 2 0 0 1 -2 -2 v -4 M 7 10 l 5 5 5 -5 M 12 15 V 3"),
            ("step_done", "M 21.801 10 A 10 10 0 1 1 17 3.335 M 9 11 l 3 3 L 22 4"),
        };

        /// <summary>
        /// _spacing starts as GeneralSpacing, which sets the padding of each SettingRow.
        /// </summary>
        private static readonly Spacing GeneralSpacing = new Spacing(30, 28),
            TranslationSpacing = new Spacing(23, 22), SaveSpacing = new Spacing(20, 20),
            AboutSpacing = new Spacing(25.5, 23), ShortcutSpacing = new Spacing(18, 18);

        // ---- nested types ---------------------------------------------------

        private sealed class Built {
            public FrameworkElement Root;
            public UIElement Focus;
            /// <summary>
            /// Defaults to no buttons, so SetFooter can show an empty footer.
            /// </summary>
            public Button[] Buttons = new Button[0];
        }

        /// <summary>
        /// TitleKey and Icon come from StepPages; Root is filled in when the step is built.
        /// </summary>
        private sealed record Page(string TitleKey, FrameworkElement Root, string Icon);

        private readonly record struct Spacing(double Top, double Bottom);

        // A settings row: badge, title and description, control at the end.
        private sealed class SettingRow : Border {
            public TextBlock Title { get; }
            public TextBlock Description { get; }
            public FrameworkElement Control { get; }
            public StackPanel Texts { get; }

            public SettingRow(string icon, TextBlock title, TextBlock description, FrameworkElement control, Spacing spacing, bool divider) {
                Title = title;
                Description = description;
                Control = control;
                BorderThickness = new Thickness(0, 0, 0, divider ? 1 : 0);
                SetResourceReference(BorderBrushProperty, "Sd.Divider");
                bool hasDescription = description != null;
                // The padding takes 4 px off the top spacing and 3.6 or 4 px plus 1 for the
                // divider off the bottom: GeneralSpacing with a description gives 26 and 23.4.
                double top = spacing.Top - 4;
                double bottom = spacing.Bottom - (hasDescription ? 3.6 : 4) - 1;
                Padding = new Thickness(0, top, 0, bottom);
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82.5) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                if (icon != null) {
                    FrameworkElement badge = Badge(icon, 44, 18);
                    badge.HorizontalAlignment = HorizontalAlignment.Left;
                    badge.VerticalAlignment = VerticalAlignment.Center;
                    // Negative margins cancel the padding, so the badge centres on the row's full
                    // height.
                    badge.Margin = new Thickness(0, -top, 0, -bottom);
                    grid.Children.Add(badge);
                }
                Texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Texts.Children.Add(title);
                if (description != null) {
                    description.Margin = new Thickness(0, 7, 0, 0);
                    description.MaxWidth = 560;
                    description.HorizontalAlignment = HorizontalAlignment.Left;
                    Texts.Children.Add(description);
                }
                Grid.SetColumn(Texts, 1);
                grid.Children.Add(Texts);
                if (control != null) {
                    control.VerticalAlignment = VerticalAlignment.Center;
                    control.HorizontalAlignment = HorizontalAlignment.Right;
                    control.Margin = new Thickness(24, 0, 0, 0);
                    Grid.SetColumn(control, 2);
                    grid.Children.Add(control);
                }
                Child = grid;
                // A disabled row dims its texts to half opacity.
                IsEnabledChanged += (_, _) => { Texts.Opacity = IsEnabled ? 1 : 0.5; };
            }
        }

        // A page's stack; hides its last rule when the page is short enough
        // for it to sit on the footer.
        private sealed class PageBody : StackPanel {
            /// <summary>
            /// The rule currently hidden, so it can be shown again when another one is picked or
            /// none is.
            /// </summary>
            private Border _hiddenRule;

            protected override Size MeasureOverride(Size constraint) {
                Size size = base.MeasureOverride(constraint);
                // The page's measured height and 686 decide whether the last rule stays visible;
                // if not, the last visible rule is found.
                Border rule = SettingsStructure.LastRuleShown(size.Height, 686) ? null : LastRule(this);
                // When the choice changes, the old rule is shown again before the new one is
                // hidden.
                if (rule != _hiddenRule) {
                    if (_hiddenRule != null) ShowRule(_hiddenRule, true);
                    if (rule != null) ShowRule(rule, false);
                    _hiddenRule = rule;
                }
                return new Size(size.Width, SettingsStructure.PageHeight(size.Height, 686));
            }

            private static Border LastRule(UIElement element) {
                var border = element as Border;
                if (border != null) {
                    // A bordered element with a child counts by its bottom border, as a SettingRow
                    // does.
                    if (border.BorderThickness.Bottom > 0 && border.Child != null) return border;
                    // A 1 px high childless border counts as a rule.
                    if (border.Height == 1 && border.Child == null) return border;
                    return null;
                }
                var reveal = element as Reveal;
                if (reveal != null) {
                    // A Reveal counts only while visible, and then by its child.
                    if (element.Visibility != Visibility.Visible) return null;
                    UIElement child = reveal.Child;
                    return child != null ? LastRule(child) : null;
                }
                var panel = element as StackPanel;
                if (panel != null) {
                    // A panel counts by its last visible child.
                    for (int i = panel.Children.Count - 1; i >= 0; i--) {
                        UIElement child = panel.Children[i];
                        if (child != null && child.Visibility == Visibility.Visible) return LastRule(child);
                    }
                    return null;
                }
                return null;
            }

            private static void ShowRule(Border rule, bool shown) {
                // A bottom-border rule is hidden through its border brush, a plain one through its
                // background.
                DependencyProperty property = rule.BorderThickness.Bottom > 0 ? Border.BorderBrushProperty : Border.BackgroundProperty;
                if (shown) {
                    rule.SetResourceReference(property, "Sd.Divider");
                    return;
                }
                // Made transparent rather than collapsed, so the page height stays the same.
                rule.SetValue(property, Brushes.Transparent);
            }
        }
    }
}

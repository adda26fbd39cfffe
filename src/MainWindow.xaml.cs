using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using VeltaRel.Bravevan;

namespace TorleRel
{
    // Main wizard window. Colors are the mockup's hex values; "--green" == #34D07F, "--cyan" == #2FD6EE, etc.
    public partial class MainWindow : Window
    {
        // ---- resources -------------------------------------------------------
        private Brush bCyan, bGreen, bDim, bLine, bWhite, bActive, bTrans;

        // ---- step model: one stepper entry and one screen per wizard step ------
        private Border[] _stepNum, _stepBg;
        private TextBlock[] _stepNumT, _stepLbl;
        private Rectangle[] _stepUl;
        private Grid[] _screen;

        // ---- cluster-wide target (set after a Proxmox cluster loads) --------
        private bool _isCluster = false;
        private List<string> _clusterNodes;

        // ---- destination picked in the placement picker ----
        private bool _hasPlacement = false;

        // ---- per-node memory, loaded once on the target screen ----
        // _nodeMem[node] = { freeGB, totalGB }
        private readonly List<PveNode> _pveNodes = new List<PveNode>();
        private readonly List<PveStorage> _pveStorages = new List<PveStorage>();
        private readonly Dictionary<string, double[]> _nodeMem =
            new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        // local host memory — cached so we never spawn
        // a PowerShell process from inside the UI refresh
        private double _hostMemFree = -1, _hostMemTotal = -1;

        // ---- data ------------------------------------------------------------
        private ObservableCollection<VmRow> _rows = new ObservableCollection<VmRow>();
        private bool _pveConnected;                       // target (PVE) verified - gates Migrate
        private readonly Dictionary<string, ComboBox> _netMapRows = new Dictionary<string, ComboBox>();

        // ---- migration state -------------------------------------------------
        private readonly List<QueueItem> _queue = new List<QueueItem>();
        private PowerShellHost _host;
        private bool _migRunning;
        private bool _cancelRequested;
        private bool _connected;

        // ---- copy-progress polling (the engine copies synchronously, so we
        // watch the target file grow and update a "live copy" line) ----
        private DispatcherTimer _copyTimer;
        private Run _copyLogRun;          // the live "copying X / Y GB" line in the migration log
        private string _copyPath;         // file being copied
        private long _copyExpected;       // total bytes to copy
        private string _copyVm;           // VM being copied
        private string _exportDir;
        private long _exportExpected;
        private string _exportVm;
        private bool _exporting;
        private long _exportGot;
        private bool _copying;
        private long _copyGot;
        private double _copyBarBase;

        // ---- host-copy progress ----
        private Run _hostCopyRun;         // "copying to host X%" line in the migration log
        private long _hostCopyTotal;      // total bytes to copy (from HOSTCOPY detail)
        private string _hostCopyVm;
        private double _hostCopyBarBase = 82, _hostCopyBarSpan = 13;   // bar segment for host copy

        // ---- elapsed-time cue for the long uncounted step (upload) ----
        private DispatcherTimer _upTimer;
        private DateTime _upStart;
        private string _upLabel;

        // ---- per-VM progress-bar sizing ----
        private double _copyBarSpan = 40;
        private QueueItem _activeItem;   // queue row being migrated (engine log attaches here)

        // ---- migration report accumulated across the session ----
        private readonly List<MigrationRecord> _report = new List<MigrationRecord>();
        private string _reportHvWhere = "Proxmox VE";

        // ---- placement chooser (multi-node target) ----
        private string _placeMode = "none";
        private List<PlacementTarget> _placeTargets = new List<PlacementTarget>();
        private List<VmRow> _placeVms = new List<VmRow>();
        private readonly List<ComboBox> _placeCombos = new List<ComboBox>();
        private readonly List<Ellipse> _placeDots = new List<Ellipse>();
        private bool _placeUpdating;

        // migration log text
        private readonly StringBuilder _logText = new StringBuilder();
        private const string ARR = "→", MID = "·", CHK = "✔";
        private int _cur = 1;

        public MainWindow()
        {
            InitializeComponent();
            bCyan = B("#2FD6EE"); bGreen = B("#34D07F"); bDim = B("#8A98AC");
            bLine = B("#2A3648"); bWhite = B("#FFFFFF"); bActive = B("#1A2432");
            bTrans = Brushes.Transparent;

            _stepNum = new Border[] { stepNum1, stepNum2, stepNum3, stepNum4, stepNum5 };
            _stepBg = new Border[] { stepBg1, stepBg2, stepBg3, stepBg4, stepBg5 };
            _stepNumT = new TextBlock[] { stepNumT1, stepNumT2, stepNumT3, stepNumT4, stepNumT5 };
            _stepLbl = new TextBlock[] { stepLbl1, stepLbl2, stepLbl3, stepLbl4, stepLbl5 };
            _stepUl = new Rectangle[] { stepUl1, stepUl2, stepUl3, stepUl4, stepUl5 };
            // The array is indexed by wizard step, so the fourth stepper entry shows screen5 and
            // the fifth shows screen4; swapping these back changes which screen each step opens.
            _screen = new Grid[] { screen1, screen2, screen3, screen5, screen4 }; // placement now comes before migrate

            verText.Text = "  v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            RefreshLicenseBadge();

            // sane default for the work path, anchored at the temp dir, so the engine
            // doesn't create work under a profile folder that qemu-img can't open
            workDir.Text = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bravevan-work");

            WireChrome();
            WireNav();
            PopulateAssess(new List<VmRow>(), "");
            Go(1);
            RefreshStepperShape();
            // make sure the engine host is closed cleanly when the user closes the window.
            // Without this the process lingers.
            this.Closed += (s, e) =>
            {
                // Cancel and dispose run on a worker with a 2.5 second cap so a stuck engine
                // cannot hold the window open; every failure is swallowed because the process
                // exits on the next line regardless.
                try { System.Threading.Tasks.Task.Run(() => { try { _host?.CancelCurrent(); } catch { } try { _host?.Dispose(); } catch { } }).Wait(2500); } catch { }
                // Exit ends the whole process even if engine threads or child processes are still
                // running.
                System.Environment.Exit(0);
            };

            // test switch: BRAVEVAN_TEST_HOST[/USER/PASS] pre-fills + auto-connects;
            // BRAVEVAN_TEST_SCREEN=N jumps to a screen after load (for visual checks)
            string testHost = System.Environment.GetEnvironmentVariable("BRAVEVAN_TEST_HOST");
            if (!string.IsNullOrEmpty(testHost))
            {
                srcHost.Text = testHost;
                srcUser.Text = System.Environment.GetEnvironmentVariable("BRAVEVAN_TEST_USER") ?? "root";
                srcPass.Password = System.Environment.GetEnvironmentVariable("BRAVEVAN_TEST_PASS") ?? "";
                // Connecting waits for Loaded so the window and its controls exist before the
                // connect writes status text into them.
                Loaded += (s, e) => BeginEngineConnect(false);
            }
            string testScreen = System.Environment.GetEnvironmentVariable("BRAVEVAN_TEST_SCREEN");
            int testStep;
            // Only screens 1 to 4 are accepted; any other value, or text that does not parse, is
            // ignored and the wizard stays on step 1.
            if (!string.IsNullOrEmpty(testScreen) && int.TryParse(testScreen, out testStep) && testStep >= 1 && testStep <= 4)
                Loaded += (s, e) => Go(testStep);
        }

        // ---------------------------------------------------------------- helpers
        private static SolidColorBrush B(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        // Selectable rich-text surface: IsReadOnly but still selectable, no caret/box look.
        private RichTextBox MakeSelectableBlock() => new RichTextBox
        {
            IsReadOnly = true, IsReadOnlyCaretVisible = false, IsDocumentEnabled = false,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Margin = new Thickness(0), SelectionBrush = B("#205E7C"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            FontSize = 12, IsTabStop = false, Cursor = Cursors.IBeam,
            Document = { PagePadding = new Thickness(0) }
        };
        // Read-only TextBox styled to blend in, but still selectable/copyable.
        private TextBox SelBox(string text, double size, Brush fg, FontWeight? weight = null, Thickness? margin = null)
        {
            return new TextBox
            {
                Text = text, IsReadOnly = true, IsReadOnlyCaretVisible = false,
                AcceptsReturn = true, Margin = margin ?? new Thickness(0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                TextWrapping = TextWrapping.Wrap, FontSize = size, Foreground = fg, FontWeight = weight ?? FontWeights.Normal,
                IsTabStop = false, Cursor = Cursors.IBeam, SelectionBrush = B("#205E7C")
            };
        }
        private static DropShadowEffect Glow(string hex, double blur) => new DropShadowEffect
        {
            Color = (Color)ColorConverter.ConvertFromString(hex),
            BlurRadius = blur, ShadowDepth = 0
        };

        // ---- PowerShell host + engine ------------------------------------
        private void EnsureHost()
        {
            // The host is built once and reused, so the environment variables below are set only
            // on the first call.
            if (_host != null) return;
            // point the engine at the modules and the bundled
            // qemu-img / govc / OpenSSH / PuTTY next to the window
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            System.Environment.SetEnvironmentVariable("BRAVEVAN_QEMU", System.IO.Path.Combine(dir, "qemu", "qemu-img.exe"));
            System.Environment.SetEnvironmentVariable("BRAVEVAN_GOVC", System.IO.Path.Combine(dir, "govc", "govc.exe"));
            System.Environment.SetEnvironmentVariable("BRAVEVAN_OPENSSH", System.IO.Path.Combine(dir, "openssh"));
            System.Environment.SetEnvironmentVariable("BRAVEVAN_PUTTY", System.IO.Path.Combine(dir, "putty"));
            string mods = System.IO.Path.Combine(dir, "Modules");
            if (Directory.Exists(mods))
            {
                string cur = System.Environment.GetEnvironmentVariable("PSModulePath");
                // The bundled Modules folder is put first so its modules are found ahead of any
                // installed copies with the same name.
                System.Environment.SetEnvironmentVariable("PSModulePath", mods + ";" + cur);
            }
            _host = new PowerShellHost();
        }

        private void OnEngineLog(PsLogLine line)
        {
            // Engine lines can arrive off the UI thread, so all handling is marshalled to the
            // dispatcher before any control is touched.
            Dispatcher.Invoke(() =>
            {
                // copy-progress handles stay OUT of the visible log: COPYINFO arms a
                // poller that grows the queue-row bar (and the active row's status line)
                if (line.Level == "COPYINFO")
                {
                    // The message is tab separated as path, expected bytes, VM name and an
                    // optional "data" flag; missing fields fall back to empty, 0, the active row's
                    // name, and the base-disk segment.
                    string[] cp = line.Message.Split('\t');
                    _copyPath = cp.Length > 0 ? cp[0] : "";
                    long.TryParse(cp.Length > 1 ? cp[1] : "0", out _copyExpected);
                    _copyVm = cp.Length > 2 ? cp[2] : (_activeItem?.Name ?? "copy");
                    // A data-disk copy fills bar 95 to 99, while a base copy fills 0 to 40.
                    if (cp.Length > 3 && cp[3] == "data") { _copyBarBase = 95; _copyBarSpan = 4; }  // data-disk copy
                    else { _copyBarBase = 0; _copyBarSpan = 40; }
                    StartCopyTimer();
                    return;
                }
                // post-copy marker: the engine starts uploading. Kill the
                // poller NOW so the bar and the "copying" line can't fight later updates
                // (COPYING is consumed here - it must never reach the engine log).
                if (line.Level == "COPYING")
                {
                    // Export and copy are closed out before the pollers stop, so their log lines
                    // end as "exported" or "copied" instead of being left mid-count.
                    FinishExport();
                    FinishCopy();
                    StopCopyTimer();
                    // cue a live elapsed timer for the upload, so the
                    // admin never stares at a frozen status line
                    StopUpTimer();
                    if (_activeItem != null)
                    {
                        // The upload gives no byte counts, so the bar turns indeterminate and only
                        // an elapsed-time line shows progress.
                        _activeItem.Pb.IsIndeterminate = true;
                        _upLabel = "uploading " + line.Message + " GB to the node";
                        _upStart = DateTime.Now;
                        _activeItem.St.Text = _upLabel + " ...";
                        _upTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                        _upTimer.Tick += (s2, e2) =>
                        {
                            TimeSpan el = DateTime.Now - _upStart;
                            if (_activeItem != null)
                                _activeItem.St.Text = string.Format("{0}  ·  {1:0}m {2:00}s",
                                    _upLabel, Math.Floor(el.TotalMinutes), el.Seconds);
                        };
                        _upTimer.Start();
                    }
                    return;
                }
                // plain percent: stop the pollers and timers so nothing fights it
                if (line.Level == "PROGRESS")
                {
                    FinishExport();
                    FinishCopy();
                    StopCopyTimer();
                    StopUpTimer();
                    double v;
                    // A message that is not a number is dropped without touching the bar.
                    if (double.TryParse(line.Message, out v))
                        SetItemBar(v);
                    return;
                }
                // qemu-img convert percent
                if (line.Level == "CONVERTINFO")
                {
                    FinishExport();
                    FinishCopy();
                    StopCopyTimer();
                    double pct;
                    if (_activeItem != null && double.TryParse(line.Message, out pct))
                    {
                        // tell the admin the disk is still being finalized on the storage,
                        // not that the migration has hung after "converting 100%"
                        if (pct >= 99.5)
                        {
                            _activeItem.Pb.IsIndeterminate = true;
                            _activeItem.St.Text = "finalizing disk (writing to storage)...";
                        }
                        else
                        {
                            _activeItem.Pb.IsIndeterminate = false;
                            _activeItem.St.Text = string.Format("converting {0:0}%", pct);
                        }
                    }
                    return;
                }
                if (line.Level == "EXPORTINFO")
                {
                    // Tab separated as export directory, expected bytes and VM name; an expected
                    // total of 0 makes the poller show size only.
                    string[] ex = line.Message.Split('\t');
                    _exportDir = ex.Length > 0 ? ex[0] : "";
                    long.TryParse(ex.Length > 1 ? ex[1] : "0", out _exportExpected);
                    _exportVm = ex.Length > 2 ? ex[2] : (_activeItem?.Name ?? "export");
                    StartExportTimer();
                    return;
                }

                // host-copy phase (HOSTCOPY = armed, HOSTCOPYP = progress)
                // -> bar + "copying to host X%" line
                if (line.Level == "HOSTCOPY")
                {
                    string[] hc = line.Message.Split('\t');
                    // Tab separated as total bytes, VM name and an optional "data" flag.
                    long.TryParse(hc.Length > 0 ? hc[0] : "0", out _hostCopyTotal);
                    _hostCopyVm = hc.Length > 1 ? hc[1] : (_activeItem?.Name ?? "copy");
                    // A data-disk host copy fills bar 95 to 98, a base host copy 82 to 95.
                    if (hc.Length > 2 && hc[2] == "data") { _hostCopyBarBase = 95; _hostCopyBarSpan = 3; }    // data-disk host-copy
                    else { _hostCopyBarBase = 82; _hostCopyBarSpan = 13; }  // base-only host-copy
                    _hostCopyRun = AddLiveLine("[" + _hostCopyVm + "] copying to host 0% ...", "#2FD6EE");
                    return;
                }
                if (line.Level == "HOSTCOPYP")
                {
                    string[] hp = line.Message.Split('\t');
                    long hdone; long.TryParse(hp.Length > 0 ? hp[0] : "0", out hdone);
                    // A total in the progress message overrides the one from HOSTCOPY; with no
                    // usable total the line is ignored, which also avoids dividing by zero.
                    long htot = _hostCopyTotal; if (hp.Length > 1) long.TryParse(hp[1], out htot);
                    if (htot > 0)
                    {
                        double pct = Math.Min(100, (double)hdone / htot * 100);
                        if (_hostCopyRun != null) _hostCopyRun.Text = string.Format(
                            "[{0}] copying to host {1:0.00} / {2:0.00} GB", _hostCopyVm, hdone / 1073741824d, htot / 1073741824d);
                        if (_activeItem != null) _activeItem.St.Text = string.Format(
                            "copying to host {0:0.0} / {1:0.0} GB", hdone / 1073741824d, htot / 1073741824d);
                        // For example 5 GiB done of 10 on a base copy gives 82 + 0.5 × 13 = 88.5.
                        SetItemBar(_hostCopyBarBase + pct / 100 * _hostCopyBarSpan);
                    }
                    return;
                }

                if (line.Level == "STATUS")
                {
                    // another migration stage: the elapsed timer must not linger, or
                    // it tramples the real status line
                    StopUpTimer();
                    // mirror engine step progress into the active queue row's status line
                    if (_activeItem != null) _activeItem.St.Text = line.Message;
                    return;
                }
                // the node is now importing, not uploading - drop the upload timer
                if (_upTimer != null && line.Message != null &&
                    line.Message.IndexOf("importing into VM", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StopUpTimer();
                    if (_activeItem != null) _activeItem.St.Text = "importing on the node...";
                }
                // count integrity-check results so the batch summary can report them
                if (_activeItem != null && line.Message != null &&
                    line.Message.IndexOf("integrity check", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (line.Message.IndexOf("integrity check passed", StringComparison.OrdinalIgnoreCase) >= 0)
                        _activeItem.IntegrityPassed++;
                    else
                        _activeItem.IntegrityOther++;
                }
                // Lines with none of the special levels above land here and are written to the
                // visible log.
                AddLog(LevelTag(line.Level), "engine", line.Message);
            });
        }

        // ---------------------------------------------------------------- copy progress
        private void StartCopyTimer()
        {
            // An export still running is closed out first, so its log line ends as "exported";
            // stopping then clears any earlier export or copy poller, since both share _copyTimer
            // and _copyLogRun.
            FinishExport();
            StopCopyTimer();
            _copying = true; _copyGot = 0;
            if (_activeItem != null) _activeItem.St.Text = "copying...";
            _copyLogRun = AddLiveLine("[" + _copyVm + "] copying 0% ...", "#2FD6EE");
            _copyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _copyTimer.Tick += (s, e) =>
            {
                try
                {
                    // Ticks before the target file exists, or with no expected total, do nothing,
                    // so the bar stays where it was.
                    if (_copyExpected <= 0 || string.IsNullOrEmpty(_copyPath) || !File.Exists(_copyPath)) return;
                    long got = new FileInfo(_copyPath).Length;
                    _copyGot = got;
                    // Capped at 99 so only FinishCopy moves the bar to the segment's end.
                    double pct = Math.Min(99, (double)got / _copyExpected * 100);
                    SetItemBar(_copyBarBase + (pct / 100) * _copyBarSpan);   // segment: 0-40, data disk 95-99
                    if (_activeItem != null)
                        _activeItem.St.Text = string.Format("copying {0:0.0} / {1:0.0} GB", got / 1073741824d, _copyExpected / 1073741824d);
                    if (_copyLogRun != null)
                        _copyLogRun.Text = string.Format("[{0}] copying {1:0.0} / {2:0.0} GB", _copyVm, got / 1073741824d, _copyExpected / 1073741824d);
                }
                catch { }
            };
            _copyTimer.Start();
        }
        private void StopUpTimer()
        {
            try { if (_upTimer != null) _upTimer.Stop(); } catch { }
            _upTimer = null;
        }
        private void StopCopyTimer()
        {
            if (_copyTimer != null) { _copyTimer.Stop(); _copyTimer = null; }
            // Both live log lines are released, so later updates cannot rewrite a line that
            // belongs to a finished phase.
            _copyLogRun = null; _hostCopyRun = null;
            _copying = false; _exporting = false;
        }
        // the bar never moves backwards
        private void SetItemBar(double v)
        {
            if (_activeItem == null) return;
            _activeItem.Pb.IsIndeterminate = false;
            // Lower values are ignored, so a late or out-of-order update cannot pull the bar back;
            // IsIndeterminate is still cleared.
            if (v > _activeItem.Pb.Value) _activeItem.Pb.Value = v;
        }
        // ---------------------------------------------------------------- source export
        // A poller watches the export DIRECTORY grow and animates the queue-row bar
        // (0-34 of the per-row track). When no expected total is known we show an
        // indeterminate bar so the row never looks frozen.
        private void StartExportTimer()
        {
            StopCopyTimer();
            _exporting = true; _exportGot = 0;
            if (_activeItem != null) { _activeItem.Pb.IsIndeterminate = true; _activeItem.St.Text = "exporting..."; }
            _copyLogRun = AddLiveLine("[" + _exportVm + "] preparing export ...", "#2FD6EE");
            _copyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _copyTimer.Tick += (s, e) =>
            {
                try
                {
                    if (string.IsNullOrEmpty(_exportDir) || !Directory.Exists(_exportDir)) return;
                    long got = 0;
                    // Only .vmdk files under the directory are counted; a file that vanishes or is
                    // locked mid-scan is skipped.
                    foreach (string f in Directory.GetFiles(_exportDir, "*.vmdk", SearchOption.AllDirectories))
                    { try { got += new FileInfo(f).Length; } catch { } }
                    if (got <= 0) return;   // export still preparing - keep the indeterminate bar
                    _exportGot = got;
                    if (_exportExpected > 0)
                    {
                        double pct = Math.Min(99, (double)got / _exportExpected * 100);
                        // base segment = export share of the row track (34 of 100)
                        SetItemBar((pct / 100) * 34);
                        if (_activeItem != null)
                            _activeItem.St.Text = string.Format("exporting {0:0.0} / {1:0.0} GB", got / 1073741824d, _exportExpected / 1073741824d);
                        if (_copyLogRun != null)
                            _copyLogRun.Text = string.Format("[{0}] exporting {1:0.0} / {2:0.0} GB", _exportVm, got / 1073741824d, _exportExpected / 1073741824d);
                    }
                    else
                    {
                        // no expected total: show plain activity
                        if (_activeItem != null)
                        { _activeItem.Pb.IsIndeterminate = true; _activeItem.St.Text = string.Format("exporting {0:0.0} GB", got / 1073741824d); }
                        if (_copyLogRun != null)
                            _copyLogRun.Text = string.Format("[{0}] exporting {1:0.0} GB ...", _exportVm, got / 1073741824d);
                    }
                }
                catch { }
            };
            _copyTimer.Start();
        }
        private void FinishExport()
        {
            // The flag makes this a no-op on every call after the first, since several engine
            // levels call it on each line.
            if (!_exporting) return; _exporting = false;
            if (_copyLogRun != null)
                _copyLogRun.Text = string.Format("[{0}] exported {1:0.0} GB", _exportVm, _exportGot / 1073741824d);
            SetItemBar(34);
            if (_activeItem != null) _activeItem.St.Text = "exported";
        }
        private void FinishCopy()
        {
            if (!_copying) return; _copying = false;
            if (_copyLogRun != null)
                _copyLogRun.Text = string.Format("[{0}] copied {1:0.0} GB", _copyVm, _copyGot / 1073741824d);
            // Moves the bar to the end of the active segment, 40 for a base disk and 99 for a data
            // disk.
            SetItemBar(_copyBarBase + _copyBarSpan);
            if (_activeItem != null) _activeItem.St.Text = "copied";
        }

        // ---------------------------------------------------------------- busy guard
        /// <summary>Refuses navigation/connect while a migration is in flight.
        /// Surfaces a clear notice instead of a modal.</summary>
        private bool GuardBusy()
        {
            // Returns true when the caller must stop; the notice goes to the log, and also to the
            // connect status text on the first screen.
            if (!_migRunning) return false;
            AddLog("w", "system", "a migration is running - cancel it first");
            if (_cur == 1) connState.Text = "migration running - cancel it first";
            return true;
        }

        private static string LevelTag(string lvl)
        {
            // ERROR and WARN share the "w" tag; unknown levels fall back to "t".
            switch (lvl) { case "OK": return "o"; case "WARN": return "w"; case "ERROR": return "w"; case "INFO": return "i"; default: return "t"; }
        }

        private static string CleanErr(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg)) return "unknown error";
            // When the message carries a JSON-like "String" field, that value is shown on its own.
            var m = Regex.Match(msg, "\"String\"\\s*:\\s*\"([^\"]+)\"");
            if (m.Success) return m.Groups[1].Value.Trim();
            int at = msg.IndexOf('{');
            // Text is cut before the first '{' only when that brace is not the first character, so
            // a message that starts with '{' is kept whole.
            string s = at > 0 ? msg.Substring(0, at) : msg;
            return Regex.Replace(s, @"\s+", " ").Trim().TrimEnd(':', '-', ' ');
        }

        // "Connect" clicked -> connect -> fill the table -> stepper turns green
        private async void ConnectLive(bool advanceOnSuccess = false)
        {
            if (GuardBusy()) return;
            EnsureHost();
            connState.Text = "connecting to " + srcHost.Text.Trim() + "...";
            var conn = new HvConnection
            {
                Host = srcHost.Text.Trim(),
                User = srcUser.Text.Trim(),
                Password = srcPass.SecurePassword,
                Port = ParsePort(srcPort.Text.Trim(), 5985),
                UseSsl = false,
                TrustAnyCert = false,
                EnableMigrationCredSsp = true
            };
            try
            {
                var lines = await _host.ConnectAsync(conn);
                // Success and the CredSSP warning are both found by searching the joined engine
                // output text, not by a result value.
                string joined = string.Join(" ", lines);
                // even on a successful connect, CredSSP may have failed best-effort - surface
                // an inline admin hint instead of a modal
                if (joined.IndexOf("CredSSP arm failed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AddLog("w", "system", "CredSSP not enabled on this source - multi-hop transfers and remote HybridMode may need one admin run: "
                        + "PowerShell Enable-WSManCredSSP -Role Client -DelegateComputer *");
                }
                // The match is case-sensitive, unlike the CredSSP check above.
                if (joined.IndexOf("CONNECT OK", StringComparison.Ordinal) >= 0)
                {
                    _connected = true; connState.Text = "";
                    // Memory, destination checks and the mode summary run after the VM table
                    // loads, since they may read the loaded rows.
                    LoadVmTable(await _host.ScanAsync());
                    EnsureHostMem();
                    CheckDest();
                    UpdateModeSummary();
                    LockTargets(false);
                    // Step 3 is opened only when the caller asked for it and GoReady allows it.
                    if (advanceOnSuccess && GoReady()) Go(3);
                }
                else connState.Text = "connect failed — check host / credentials: " +
                        (_host.LastLogs.Count > 0 ? string.Join(" | ", _host.LastLogs) : "no detail");
            }
            catch (Exception ex) { connState.Text = "connect failed — " + CleanErr(ex.Message); }
        }
    }
}

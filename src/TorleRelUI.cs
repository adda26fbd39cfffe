#pragma warning disable 1591
#pragma warning disable 0219

namespace TorleRel
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Management.Automation;
    using System.Windows.Automation;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private static readonly string _logFile = ResolveLogPath();
        
        // ============================================================
        //  Helpers
        // ============================================================
        private static readonly string[] _placeColors = new[] {
            "#2FD6EE", "#8E9DFF", "#46E3C4", "#F0A52A", "#FF8A3A", "#5EE39B", "#C98BFF", "#4EA8FF" };
        // Field = text of the named property of an engine row, or "" when the property
        // is absent or null.
        private static string Field(string n, PSObject o)
        {
            var p = o.Properties[n]; var v = p == null ? null : p.Value; return v == null ? "" : v.ToString();
        }

        // Generic written log line (appended to the given Run Log box).
        private void AddLogLine(System.Windows.Controls.RichTextBox rtb, string k, string v, System.Windows.Media.Brush vb = null)
        {
            var p = new System.Windows.Documents.Paragraph() { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
            p.Inlines.Add(new System.Windows.Documents.Run(k + "  ") { Foreground = bDim });
            p.Inlines.Add(new System.Windows.Documents.Run(v) { Foreground = vb ?? B("#E7EDF5") });
            rtb.Document.Blocks.Add(p);
        }
    }
}

namespace TorleRel {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management.Automation;
    using System.Windows;
    using System.Windows.Controls;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        internal System.Windows.Controls.TextBlock verText;
        internal System.Windows.Controls.Border licBadge;
        internal System.Windows.Controls.TextBlock licBadgeText;
        internal System.Windows.Controls.Button btnAbout;
        internal System.Windows.Controls.Button btnMin;
        internal System.Windows.Controls.Button btnMax;
        internal System.Windows.Controls.Button btnClose;
        internal System.Windows.Controls.Primitives.UniformGrid stepperGrid;
        internal System.Windows.Controls.Border stepBg1;
        internal System.Windows.Controls.Border stepNum1;
        internal System.Windows.Controls.TextBlock stepNumT1;
        internal System.Windows.Controls.TextBlock stepLbl1;
        internal System.Windows.Shapes.Rectangle stepUl1;
        internal System.Windows.Controls.Border stepBg2;
        internal System.Windows.Controls.Border stepNum2;
        internal System.Windows.Controls.TextBlock stepNumT2;
        internal System.Windows.Controls.TextBlock stepLbl2;
        internal System.Windows.Shapes.Rectangle stepUl2;
        internal System.Windows.Controls.Border stepBg3;
        internal System.Windows.Controls.Border stepNum3;
        internal System.Windows.Controls.TextBlock stepNumT3;
        internal System.Windows.Controls.TextBlock stepLbl3;
        internal System.Windows.Shapes.Rectangle stepUl3;
        internal System.Windows.Controls.Border stepBg4;
        internal System.Windows.Controls.Border stepNum4;
        internal System.Windows.Controls.TextBlock stepNumT4;
        internal System.Windows.Controls.TextBlock stepLbl4;
        internal System.Windows.Shapes.Rectangle stepUl4;
        internal System.Windows.Controls.Border stepBg5;
        internal System.Windows.Controls.Border stepNum5;
        internal System.Windows.Controls.TextBlock stepNumT5;
        internal System.Windows.Controls.TextBlock stepLbl5;
        internal System.Windows.Shapes.Rectangle stepUl5;
        internal System.Windows.Controls.Grid screen1;
        internal System.Windows.Controls.RadioButton modeLive;
        internal System.Windows.Controls.RadioButton modeFile;
        internal System.Windows.Controls.Border cardLive;
        internal System.Windows.Controls.TextBox srcHost;
        internal System.Windows.Controls.TextBox srcPort;
        internal System.Windows.Controls.TextBox srcUser;
        internal System.Windows.Controls.PasswordBox srcPass;
        internal System.Windows.Shapes.Ellipse statusDot;
        internal System.Windows.Controls.Grid authGlyph;
        internal System.Windows.Controls.TextBox connState;
        internal System.Windows.Controls.Button btnConnect;
        internal System.Windows.Controls.Border cardFile;
        internal System.Windows.Controls.TextBox filePath;
        internal System.Windows.Controls.Button btnBrowse;
        internal System.Windows.Controls.Button btnBrowseFolder;
        internal System.Windows.Controls.TextBlock fileFound;
        internal System.Windows.Controls.Button btnScanFile;
        internal System.Windows.Controls.Grid screen2;
        internal System.Windows.Controls.TextBox assessConn;
        internal System.Windows.Controls.DataGrid grid;
        internal System.Windows.Controls.TextBlock moreRow;
        internal System.Windows.Controls.TextBox selSummary;
        internal System.Windows.Controls.StackPanel selWhyPanel;
        internal System.Windows.Controls.Button reassess;
        internal System.Windows.Controls.Button toTarget;
        internal System.Windows.Controls.Grid screen3;
        internal System.Windows.Controls.TextBox pveHost;
        internal System.Windows.Controls.TextBox pvePort;
        internal System.Windows.Controls.RadioButton authPass;
        internal System.Windows.Controls.RadioButton authToken;
        internal System.Windows.Controls.TextBox pveUser;
        internal System.Windows.Controls.StackPanel passPanel;
        internal System.Windows.Controls.PasswordBox pvePass;
        internal System.Windows.Controls.Grid tokenPanel;
        internal System.Windows.Controls.TextBox tokenName;
        internal System.Windows.Controls.PasswordBox tokenSecret;
        internal System.Windows.Controls.StackPanel sshKeySection;
        internal System.Windows.Controls.TextBox sshKeyPath;
        internal System.Windows.Controls.Button btnBrowseKey;
        internal System.Windows.Controls.TextBox sshUser;
        internal System.Windows.Controls.Button btnPveLoad;
        internal System.Windows.Controls.TextBlock pveState;
        internal System.Windows.Controls.StackPanel storageSection;
        internal System.Windows.Controls.ComboBox storageCombo;
        internal System.Windows.Controls.TextBlock storageHint;
        internal System.Windows.Controls.StackPanel defaultSwitchSection;
        internal System.Windows.Controls.ComboBox switchCombo;
        internal System.Windows.Controls.StackPanel netMapSection;
        internal System.Windows.Controls.StackPanel netMapPanel;
        internal System.Windows.Controls.TextBlock clusterHint;
        internal System.Windows.Controls.TextBox workDir;
        internal System.Windows.Controls.Button btnBrowseWork;
        internal System.Windows.Controls.TextBlock workDirSpace;
        internal System.Windows.Controls.CheckBox chkPowerOn;
        internal System.Windows.Controls.CheckBox chkReplace;
        internal System.Windows.Controls.CheckBox chkQuarantine;
        internal System.Windows.Controls.Button backToAssess;
        internal System.Windows.Controls.Button startMig;
        internal System.Windows.Controls.Grid screen4;
        internal System.Windows.Controls.TextBlock migHeading;
        internal System.Windows.Controls.Button cancelMig;
        internal System.Windows.Controls.Button retryBtn;
        internal System.Windows.Controls.StackPanel queuePanel;
        internal System.Windows.Controls.RichTextBox logBox;
        internal System.Windows.Controls.StackPanel summaryPanel;
        internal System.Windows.Controls.Button backToTarget;
        internal System.Windows.Controls.Button btnSaveReport;
        internal System.Windows.Controls.Button btnExportLog;
        internal System.Windows.Controls.Button closeBtn;
        internal System.Windows.Controls.Grid screen5;
        internal System.Windows.Controls.Border placeBanner;
        internal System.Windows.Controls.TextBlock placeHeading;
        internal System.Windows.Controls.TextBlock placeSub;
        internal System.Windows.Controls.Border placeAssignBar;
        internal System.Windows.Controls.Button btnSpread;
        internal System.Windows.Controls.ComboBox cboSetAll;
        internal System.Windows.Controls.Button btnLetDecide;
        internal System.Windows.Controls.Border placeTablePanel;
        internal System.Windows.Controls.TextBlock placeTargetHdr;
        internal System.Windows.Controls.StackPanel placeList;
        internal System.Windows.Controls.ItemsControl placeCards;
        internal System.Windows.Controls.Border placeNothingPanel;
        internal System.Windows.Controls.TextBlock placeNothingHead;
        internal System.Windows.Controls.TextBlock placeNothingBody;
        internal System.Windows.Controls.Button placeBack;
        internal System.Windows.Controls.Button placeStart;
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/TorleRel;component/mainwindow.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.verText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 2:
            this.licBadge = ((System.Windows.Controls.Border)(target));
            return;
            case 3:
            this.licBadgeText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 4:
            this.btnAbout = ((System.Windows.Controls.Button)(target));
            return;
            case 5:
            this.btnMin = ((System.Windows.Controls.Button)(target));
            return;
            case 6:
            this.btnMax = ((System.Windows.Controls.Button)(target));
            return;
            case 7:
            this.btnClose = ((System.Windows.Controls.Button)(target));
            return;
            case 8:
            this.stepperGrid = ((System.Windows.Controls.Primitives.UniformGrid)(target));
            return;
            case 9:
            this.stepBg1 = ((System.Windows.Controls.Border)(target));
            return;
            case 10:
            this.stepNum1 = ((System.Windows.Controls.Border)(target));
            return;
            case 11:
            this.stepNumT1 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 12:
            this.stepLbl1 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 13:
            this.stepUl1 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 14:
            this.stepBg2 = ((System.Windows.Controls.Border)(target));
            return;
            case 15:
            this.stepNum2 = ((System.Windows.Controls.Border)(target));
            return;
            case 16:
            this.stepNumT2 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 17:
            this.stepLbl2 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 18:
            this.stepUl2 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 19:
            this.stepBg3 = ((System.Windows.Controls.Border)(target));
            return;
            case 20:
            this.stepNum3 = ((System.Windows.Controls.Border)(target));
            return;
            case 21:
            this.stepNumT3 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 22:
            this.stepLbl3 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 23:
            this.stepUl3 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 24:
            this.stepBg4 = ((System.Windows.Controls.Border)(target));
            return;
            case 25:
            this.stepNum4 = ((System.Windows.Controls.Border)(target));
            return;
            case 26:
            this.stepNumT4 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 27:
            this.stepLbl4 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 28:
            this.stepUl4 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 29:
            this.stepBg5 = ((System.Windows.Controls.Border)(target));
            return;
            case 30:
            this.stepNum5 = ((System.Windows.Controls.Border)(target));
            return;
            case 31:
            this.stepNumT5 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 32:
            this.stepLbl5 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 33:
            this.stepUl5 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 34:
            this.screen1 = ((System.Windows.Controls.Grid)(target));
            return;
            case 35:
            this.modeLive = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 36:
            this.modeFile = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 37:
            this.cardLive = ((System.Windows.Controls.Border)(target));
            return;
            case 38:
            this.srcHost = ((System.Windows.Controls.TextBox)(target));
            return;
            case 39:
            this.srcPort = ((System.Windows.Controls.TextBox)(target));
            return;
            case 40:
            this.srcUser = ((System.Windows.Controls.TextBox)(target));
            return;
            case 41:
            this.srcPass = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 42:
            this.statusDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 43:
            this.authGlyph = ((System.Windows.Controls.Grid)(target));
            return;
            case 44:
            this.connState = ((System.Windows.Controls.TextBox)(target));
            return;
            case 45:
            this.btnConnect = ((System.Windows.Controls.Button)(target));
            return;
            case 46:
            this.cardFile = ((System.Windows.Controls.Border)(target));
            return;
            case 47:
            this.filePath = ((System.Windows.Controls.TextBox)(target));
            return;
            case 48:
            this.btnBrowse = ((System.Windows.Controls.Button)(target));
            return;
            case 49:
            this.btnBrowseFolder = ((System.Windows.Controls.Button)(target));
            return;
            case 50:
            this.fileFound = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 51:
            this.btnScanFile = ((System.Windows.Controls.Button)(target));
            return;
            case 52:
            this.screen2 = ((System.Windows.Controls.Grid)(target));
            return;
            case 53:
            this.assessConn = ((System.Windows.Controls.TextBox)(target));
            return;
            case 54:
            this.grid = ((System.Windows.Controls.DataGrid)(target));
            return;
            case 56:
            this.moreRow = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 57:
            this.selSummary = ((System.Windows.Controls.TextBox)(target));
            return;
            case 58:
            this.selWhyPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 59:
            this.reassess = ((System.Windows.Controls.Button)(target));
            return;
            case 60:
            this.toTarget = ((System.Windows.Controls.Button)(target));
            return;
            case 61:
            this.screen3 = ((System.Windows.Controls.Grid)(target));
            return;
            case 62:
            this.pveHost = ((System.Windows.Controls.TextBox)(target));
            return;
            case 63:
            this.pvePort = ((System.Windows.Controls.TextBox)(target));
            return;
            case 64:
            this.authPass = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 65:
            this.authToken = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 66:
            this.pveUser = ((System.Windows.Controls.TextBox)(target));
            return;
            case 67:
            this.passPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 68:
            this.pvePass = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 69:
            this.tokenPanel = ((System.Windows.Controls.Grid)(target));
            return;
            case 70:
            this.tokenName = ((System.Windows.Controls.TextBox)(target));
            return;
            case 71:
            this.tokenSecret = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 72:
            this.sshKeySection = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 73:
            this.sshKeyPath = ((System.Windows.Controls.TextBox)(target));
            return;
            case 74:
            this.btnBrowseKey = ((System.Windows.Controls.Button)(target));
            return;
            case 75:
            this.sshUser = ((System.Windows.Controls.TextBox)(target));
            return;
            case 76:
            this.btnPveLoad = ((System.Windows.Controls.Button)(target));
            return;
            case 77:
            this.pveState = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 78:
            this.storageSection = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 79:
            this.storageCombo = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 80:
            this.storageHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 81:
            this.defaultSwitchSection = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 82:
            this.switchCombo = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 83:
            this.netMapSection = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 84:
            this.netMapPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 85:
            this.clusterHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 86:
            this.workDir = ((System.Windows.Controls.TextBox)(target));
            return;
            case 87:
            this.btnBrowseWork = ((System.Windows.Controls.Button)(target));
            return;
            case 88:
            this.workDirSpace = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 89:
            this.chkPowerOn = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 90:
            this.chkReplace = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 91:
            this.chkQuarantine = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 92:
            this.backToAssess = ((System.Windows.Controls.Button)(target));
            return;
            case 93:
            this.startMig = ((System.Windows.Controls.Button)(target));
            return;
            case 94:
            this.screen4 = ((System.Windows.Controls.Grid)(target));
            return;
            case 95:
            this.migHeading = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 96:
            this.cancelMig = ((System.Windows.Controls.Button)(target));
            return;
            case 97:
            this.retryBtn = ((System.Windows.Controls.Button)(target));
            return;
            case 98:
            this.queuePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 99:
            this.logBox = ((System.Windows.Controls.RichTextBox)(target));
            return;
            case 100:
            this.summaryPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 101:
            this.backToTarget = ((System.Windows.Controls.Button)(target));
            return;
            case 102:
            this.btnSaveReport = ((System.Windows.Controls.Button)(target));
            return;
            case 103:
            this.btnExportLog = ((System.Windows.Controls.Button)(target));
            return;
            case 104:
            this.closeBtn = ((System.Windows.Controls.Button)(target));
            return;
            case 105:
            this.screen5 = ((System.Windows.Controls.Grid)(target));
            return;
            case 106:
            this.placeBanner = ((System.Windows.Controls.Border)(target));
            return;
            case 107:
            this.placeHeading = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 108:
            this.placeSub = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 109:
            this.placeAssignBar = ((System.Windows.Controls.Border)(target));
            return;
            case 110:
            this.btnSpread = ((System.Windows.Controls.Button)(target));
            return;
            case 111:
            this.cboSetAll = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 112:
            this.btnLetDecide = ((System.Windows.Controls.Button)(target));
            return;
            case 113:
            this.placeTablePanel = ((System.Windows.Controls.Border)(target));
            return;
            case 114:
            this.placeTargetHdr = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 115:
            this.placeList = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 116:
            this.placeCards = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 117:
            this.placeNothingPanel = ((System.Windows.Controls.Border)(target));
            return;
            case 118:
            this.placeNothingHead = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 119:
            this.placeNothingBody = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 120:
            this.placeBack = ((System.Windows.Controls.Button)(target));
            return;
            case 121:
            this.placeStart = ((System.Windows.Controls.Button)(target));
            return;
            }
            this._contentLoaded = true;
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
            if (connectionId == 55)
            {
            ((System.Windows.Controls.CheckBox)(target)).Click += new System.Windows.RoutedEventHandler(this.VmCheck_Click);
            }
        }

        // ----------------------------- local models -----------------------------
        private sealed class PveNode { public string Name; public bool Online; public int Cpus; public double MemFreeGB = -1, MemTotalGB = -1; public string Address = ""; }
        private sealed class PveStorage { public string Name; public string Type; public string Format; public bool Shared; public bool HoldsDisks; public double FreeGB = -1, TotalGB = -1; }
        private sealed class QueueItem { public string Name; public ProgressBar Pb; public TextBlock St; public VmRow Row; public bool Done; public int IntegrityPassed; public int IntegrityOther; public Button RollBtn; }
        // What is recorded about one source VM's migration.
        private sealed class MigrationRecord
        {
            public string Name;
            public VmRow Src;
            public string Status;
            public string Error;
            public DateTime Start, End;
            public bool HasTarget;
            public string EngineStatus, TgtState, TgtDisk, DiskFormat, TgtNode, TgtStorage;
            public string TgtFirmware, TgtController;
            public int TgtVmId, TgtDataDisks;
            public Dictionary<string, string> NetMap = new Dictionary<string, string>();
            public int IntegrityPassed, IntegrityOther;
            public TimeSpan Duration { get { return (End > Start) ? (End - Start) : TimeSpan.Zero; } }
        }
        private sealed class PlacementTarget { public string Id, Primary, Sub, ColorHex; public bool HasCapacity; public double FreeGB = -1; public string Format = ""; public double MemFreeGB = -1, MemTotalGB = -1; }

        private async void BeginEngineConnect(bool advanceOnSuccess)
        {
            btnConnect.IsEnabled = false;
            EnsureHost();
            connState.Foreground = bDim;
            connState.Text = "connecting to " + srcHost.Text.Trim() + " ...";
            // Authenticate step: show the status dot while connecting.
            authGlyph.Visibility = Visibility.Collapsed;
            statusDot.Visibility = Visibility.Visible;
            try
            {
                var cred = new PSCredential(srcUser.Text.Trim(), srcPass.SecurePassword);
                int port; if (!int.TryParse(srcPort.Text.Trim(), out port)) port = 443;
                var connectArgs = new Dictionary<string, object>
                {
                    { "Server", srcHost.Text.Trim() },
                    { "Port", port },
                    { "Credential", cred }
                };
                var raw = await _host.InvokeAsync("Invoke-BravevanConnect", connectArgs, OnEngineLog);
                var list = raw.Select(MapRow).ToList();
                if (list.Count == 0)
                {
                    connState.Text = "connected - no VMs found";
                    return;
                }
                PopulateAssess(list, srcHost.Text.Trim());
                _connected = true;
                connState.Foreground = bGreen;
                connState.Text = "✔ Connected  ·  " + list.Count + " VMs discovered  ·  click Review Assessment";
                btnConnect.Content = "Review Assessment ▸";
                if (advanceOnSuccess) Go(2);   // only the explicit Assessment-step action advances
            }
            catch (Exception ex)
            {
                string m = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                bool authFail = m.IndexOf("incorrect user name or password", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("Cannot complete login", StringComparison.OrdinalIgnoreCase) >= 0;
                // Unreachable host: a missing IP/hostname, a refused connection, no route, or a
                // timeout from dialing the host. Distinct from a bad login so the user
                // gets the right prompt instead of a generic failure.
                bool unreachable = !authFail && (m.IndexOf("404", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("no such host", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("dial tcp", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("no connection could be made", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("connection refused", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("no route to host", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("i/o timeout", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("server misbehaving", StringComparison.OrdinalIgnoreCase) >= 0);
                connState.Foreground = B("#FF5A5A");
                if (authFail || unreachable) {
                    // Validation error state: status dot hidden, error glyph shown.
                    statusDot.Visibility = Visibility.Collapsed;
                    authGlyph.Visibility = Visibility.Visible;
                    connState.Text = authFail ? "Invalid username or password" : "Host not detected — check the IP or hostname";
                } else {
                    connState.Text = "connect failed: " + CleanErr(m) + "  —  check the host / credentials, then click Assess Inventory to retry.";
                }
                _connected = false;
                // A failed connect drops the engine host.
                try { if (_host != null) _host.Dispose(); } catch { }
                _host = null;
            }
            finally { btnConnect.IsEnabled = true; }
        }
    }
}

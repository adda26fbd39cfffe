/*
 * Wires the wizard's controls to step navigation, source and target connection, placement and
 * migration actions, and builds the license badge, About and activation dialogs and the assessment
 * grid with its selection summary. Navigation runs through Go(step). The shared flags _connected
 * and _pveConnected record whether a source or target read is still current, and credential edits
 * clear them so Continue cannot skip a reconnect. _migRunning blocks start, retry and placement
 * start while a run is active, and only lets cancel act during one. On the assessment screen,
 * every change to a row's Sel re-runs RefreshSelection, which rewrites the summary and the reasons
 * panel and rebuilds the predicted queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TorleRel
{
    public partial class MainWindow : Window
    {
        // ── stepper / screen navigation ──────────────────────────────
        void WireNav()
        {
            // clicking a step circle jumps to that step
            for (int b = 1; b <= _stepBg.Length; b++)
            {
                // Copies the loop variable so each handler keeps its own step number; a for loop
                // shares one variable across iterations, so capturing b directly would leave every
                // circle jumping to the step after the last one.
                int t = b;
                _stepBg[b - 1].MouseLeftButtonUp += (s, e) => Go(t);
            }
            // The live and file radio buttons swap which source card is shown, so only one of the
            // two cards is ever visible.
            modeLive.Checked += (s, e) => { cardLive.Visibility = Visibility.Visible; cardFile.Visibility = Visibility.Collapsed; };
            modeFile.Checked += (s, e) => { cardLive.Visibility = Visibility.Collapsed; cardFile.Visibility = Visibility.Visible; };

            // Once a source read is current, this button only moves on to step 2; otherwise it
            // starts a fresh connect.
            btnConnect.Click += (s, e) => { if (GuardBusy()) return; if (_connected) Go(2); else BeginEngineConnect(false); };
            // Reassess always returns to step 1 first. In file mode it rescans the offline files;
            // otherwise it clears _connected before reconnecting so the new read replaces the old
            // one.
            reassess.Click += (s, e) => { if (GuardBusy()) return; Go(1); if (modeFile.IsChecked == true) ScanOffline(); else { _connected = false; BeginEngineConnect(true); } };
            btnScanFile.Click += (s, e) => { if (GuardBusy()) return; ScanOffline(); };

            // editing the source credentials invalidates a prior connection — Continue
            // must not skip the Connect step into a screen that has nothing in it
            TextChangedEventHandler srcEdited = (s, e) => { if (_connected) { _connected = false; btnConnect.Content = "Assess Inventory ▸"; } };
            srcHost.TextChanged += srcEdited; srcUser.TextChanged += srcEdited;
            // PasswordBox raises PasswordChanged rather than TextChanged, so the shared srcEdited
            // handler cannot be reused and the same reset is written inline.
            srcPass.PasswordChanged += (s, e) => { if (_connected) { _connected = false; btnConnect.Content = "Assess Inventory ▸"; } };

            btnBrowseWork.Click += (s, e) => { var p = ModernFolderDialog.Pick("Select the working folder", WinHandle()); if (p != null) workDir.Text = p; };
            // Re-evaluates the working-folder space on every keystroke as well as after browsing,
            // because a browse writes into workDir.Text and raises this event too.
            workDir.TextChanged += (s, e) => UpdateWorkDirSpace();
            btnBrowse.Click += (s, e) =>
            {
                var d = new OpenFileDialog { Title = "Select a VM export (OVA / OVF / VMX / VMDK)", Filter = "Virtual machines (*.ova;*.ovf;*.vmx;*.vmdk)|*.ova;*.ovf;*.vmx;*.vmdk|OVA / OVF (*.ova;*.ovf)|*.ova;*.ovf|VMX (*.vmx)|*.vmx|VMDK (*.vmdk)|*.vmdk|All files (*.*)|*.*" };
                // The fileFound label only records whether a file or a folder was chosen; typing a
                // path by hand leaves it unchanged.
                if (d.ShowDialog() == true) { filePath.Text = d.FileName; fileFound.Text = "file selected"; }
            };
            btnBrowseFolder.Click += (s, e) =>
            {
                var p = ModernFolderDialog.Pick("Select a folder of VM exports", WinHandle());
                if (p != null) { filePath.Text = p; fileFound.Text = "folder selected"; }
            };

            toTarget.Click += (s, e) => Go(3);
            btnPveLoad.Click += async (s, e) => await LoadPveAsync();

            // API token ⇄ password credential screens
            authPass.Checked += (s, e) => { if (passPanel != null) { passPanel.Visibility = Visibility.Visible; tokenPanel.Visibility = Visibility.Collapsed; sshKeySection.Visibility = Visibility.Collapsed; } };
            // Token auth shows the SSH key section; password auth hides it.
            authToken.Checked += (s, e) => { if (passPanel != null) { passPanel.Visibility = Visibility.Collapsed; tokenPanel.Visibility = Visibility.Visible; sshKeySection.Visibility = Visibility.Visible; } };
            btnBrowseKey.Click += (s, e) => {
                var d = new OpenFileDialog { Title = "Select the SSH private key", Filter = "SSH private keys (id_*;*.key;*.pem;*.ppk)|id_*;*.key;*.pem;*.ppk|All files (*.*)|*.*" };
                if (d.ShowDialog() == true) sshKeyPath.Text = d.FileName;
            };
            // changing a target connection setting invalidates the Proxmox read — Continue
            // must not skip checking, or the screen would advertise the OLD storages/networks
            TextChangedEventHandler pveEdited = (s, e) => { if (_pveConnected) { _pveConnected = false; pveState.Foreground = bDim; pveState.Text = "settings changed — click Connect to target to re-read the target"; } };
            pveHost.TextChanged += pveEdited; pvePort.TextChanged += pveEdited; pveUser.TextChanged += pveEdited; tokenName.TextChanged += pveEdited;
            // Password fields need their own PasswordChanged handlers, which repeat the pveEdited
            // reset word for word.
            pvePass.PasswordChanged += (s, e) => { if (_pveConnected) { _pveConnected = false; pveState.Foreground = bDim; pveState.Text = "settings changed — click Connect to target to re-read the target"; } };
            tokenSecret.PasswordChanged += (s, e) => { if (_pveConnected) { _pveConnected = false; pveState.Foreground = bDim; pveState.Text = "settings changed — click Connect to target to re-read the target"; } };
            storageCombo.SelectionChanged += (s, e) => UpdateStorageHint();

            backToAssess.Click += (s, e) => Go(2);
            // Back from the run screen returns to the placement wizard (step 4) only when
            // placement applies; otherwise it returns to target selection (step 3).
            backToTarget.Click += (s, e) => Go(_hasPlacement ? 4 : 3);
            // The stepper is reshaped before _hasPlacement is read. With placement, the run waits
            // for the wizard. Without it, the queue is reset, step 5 is shown and the migration
            // starts right away.
            startMig.Click += (s, e) => { if (_migRunning) return; RefreshStepperShape(); if (_hasPlacement) Go(4); else { ResetQueueForFreshRun(); Go(5); Migrate_Click(null, null); } };

            // placement wizard
            placeBack.Click += (s, e) => Go(3);
            // Matches the no-placement path of startMig: reset the queue, show step 5, then start.
            placeStart.Click += (s, e) => { if (_migRunning) return; ResetQueueForFreshRun(); Go(5); Migrate_Click(null, null); };
            btnSpread.Click += (s, e) => SpreadEvenly();
            btnLetDecide.Click += (s, e) => ApplyTargets((vm, i) => "");
            cboSetAll.SelectionChanged += (s, e) =>
            {
                int x = cboSetAll.SelectedIndex;
                // Index 0 of cboSetAll is not a target, so entry x maps to _placeTargets[x - 1];
                // for example, x = 2 applies _placeTargets[1].Id to every row. Setting
                // SelectedIndex back to 0 fires this handler again with x = 0, which does nothing.
                if (x > 0 && x <= _placeTargets.Count) { string tid = _placeTargets[x - 1].Id; ApplyTargets((vm, i) => tid); cboSetAll.SelectedIndex = 0; }
            };

            cancelMig.Click += (s, e) =>
            { if (!_migRunning) return; _cancelRequested = true; cancelMig.IsEnabled = false; AddLog("w", "system", "cancelling - stopping current operation (may take a moment) ..."); Task.Run(() => { try { _host?.CancelCurrent(); } catch { } }); };
            closeBtn.Click += (s, e) => Close();
            // Retry, unlike start, does not call ResetQueueForFreshRun, so the run continues from
            // the queue as it stands.
            retryBtn.Click += (s, e) => { if (_migRunning) return; Migrate_Click(null, null); };
            btnSaveReport.Click += (s, e) => SaveMigrationReport();
            btnExportLog.Click += (s, e) =>
            {
                var d = new SaveFileDialog { FileName = "bravevan-migration-log.txt", Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*" };
                // Writes the whole accumulated log text. A write failure is reported in the log as
                // a warning and never reaches the user as an exception.
                if (d.ShowDialog() == true) { try { File.WriteAllText(d.FileName, _logText.ToString()); AddLog("o", "system", "log exported to " + d.FileName); } catch (Exception ex) { AddLog("w", "system", "export failed: " + ex.Message); } }
            };
            btnAbout.Click += (s, e) => ShowAbout();
        }

        /// <summary>
        /// Restyles the header badge from LicenseGate.Read(): licensed, or trial shown as
        /// used/limit. Any exception leaves the badge as it was.
        /// </summary>
        void RefreshLicenseBadge()
        {
            try
            {
                var li = LicenseGate.Read();
                if (li.Licensed) { licBadgeText.Text = "LICENSED"; licBadgeText.Foreground = bGreen; licBadge.BorderBrush = B("#1F5A38"); licBadge.Background = B("#08160E"); }
                else { licBadgeText.Text = "UNLICENSED - TRIAL " + li.TrialUsed + "/" + li.TrialLimit; licBadgeText.Foreground = B("#F0A52A"); licBadge.BorderBrush = B("#5A4A1E"); licBadge.Background = B("#1E1806"); }
            }
            catch { }
        }

        void ShowAbout()
        {
            // An assembly with no version number shows an empty string after "Version".
            string ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            string licenses = "Migrates VMware VMs (vCenter / ESXi) to Proxmox VE — assess boot-readiness, copy + convert each disk to the target storage's format (qcow2 or raw), fix guest bootability (STOP 0x7B), then build and start the VM on the chosen node.\n\n"
                + "YOUR RESPONSIBILITIES\n"
                + "You review what will be migrated and you approve it. You are responsible for maintaining a current, tested FULL SYSTEM BACKUP of every machine this software changes — the source hosts, the target hosts, and the VMs themselves. Nothing this software writes is a backup.\n\n"
                + "SESSION LOG\n"
                + "Every run appends to bravevan-migrate.log next to the application — what ran, by which user, on which machine. The file stays on this machine; nothing is transmitted anywhere.\n\n"
                + "THIRD-PARTY COMPONENTS\n"
                + "• govc (govmomi) — VMware vSphere API client; used to read inventory and copy VM disks. Apache License 2.0 (bundled: govc\\LICENSE.txt).\n"
                + "• qemu-img (QEMU 11.0.50) — converts VMware VMDK disks to qcow2 / raw / VHDX. GNU GPL v2; invoked as a separate process. Full library licenses + the GPL/LGPL source offer are in qemu\\THIRD-PARTY-NOTICES.txt.\n"
                + "• OpenSSH for Windows (scp / ssh) — uploads converted disks to the Proxmox VE node when an SSH key is supplied. BSD/ISC licenses (bundled: openssh\\LICENSE.txt).\n"
                + "• PuTTY (pscp / plink) — uploads converted disks when connecting with username + password (OpenSSH cannot take a password non-interactively). MIT license (bundled: putty\\LICENSE.txt).\n\n"
                + "TRADEMARKS\n"
                + "NorleNor™ is a product brand of Example Software LLC. VMware, ESXi and vSphere are trademarks of Broadcom Inc. "
                + "Microsoft and Windows are trademarks of Microsoft Corporation. Proxmox® and Proxmox VE® are registered trademarks of "
                + "Proxmox Server Solutions GmbH. This product is independent and is NOT affiliated with, authorized, sponsored, or endorsed by "
                + "Broadcom/VMware, Microsoft, or Proxmox Server Solutions GmbH.";
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(SelBox("NorleNor™ V2V Migrator for Proxmox VE", 16, B("#E7EDF5"), FontWeights.Bold));
            panel.Children.Add(SelBox("Version " + ver + "      © 2026 Example Software LLC", 12, bDim, null, new Thickness(0, 2, 0, 12)));
            // The license state is read again each time the dialog opens, so the line reflects any
            // activation since the last opening.
            var aboutLi = LicenseGate.Read();
            panel.Children.Add(SelBox(aboutLi.Licensed
                ? "License:  ACTIVATED — this computer is licensed; the trial limit no longer applies"
                : "License:  TRIAL — " + aboutLi.TrialUsed + " of " + aboutLi.TrialLimit + " free migration used on this computer (one, once; it does not renew)",
                12, aboutLi.Licensed ? bGreen : B("#F0A52A"), FontWeights.SemiBold, new Thickness(0, 0, 0, 14)));
            panel.Children.Add(SelBox(licenses, 12, B("#C6D0DE"), null, new Thickness(0, 0, 0, 0)));
            var actBtn = new Button { Content = "Enter license key", MinWidth = 130, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 6, 14, 6) };
            // FindResource throws when a style key is missing; the catch leaves the button with
            // its default look.
            try { actBtn.Style = (Style)FindResource("BtnGhost"); } catch { }
            var termsBtn = new Button { Content = "License agreement", MinWidth = 130, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 6, 14, 6) };
            try { termsBtn.Style = (Style)FindResource("BtnGhost"); } catch { }
            var closeBtn = new Button { Content = "Close", MinWidth = 90, Padding = new Thickness(14, 6, 14, 6) };
            try { closeBtn.Style = (Style)FindResource("Btn"); } catch { }
            var navPnl = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            navPnl.Children.Add(actBtn); navPnl.Children.Add(termsBtn); navPnl.Children.Add(closeBtn);
            panel.Children.Add(navPnl);
            // The dialog window is created before the button handlers are attached, because those
            // handlers close it.
            var win = BravevanDialogChrome.Make("About", 580,
                new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 620 }, this);
            // "License agreement" opens the bundled LICENSE.txt, if it is present
            termsBtn.Click += (s, ev) =>
            {
                try
                {
                    string p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE.txt");
                    // Opens the file through the shell with its associated program; if the file is
                    // missing, nothing happens.
                    if (System.IO.File.Exists(p)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
                }
                catch { }
            };
            // About is closed before the license dialog opens, so only one modal dialog is on
            // screen at a time.
            actBtn.Click += (s, ev) => { win.Close(); ShowLicenseDialog(false); };
            closeBtn.Click += (s, ev) => win.Close();
            win.ShowDialog();
        }

        /// <summary>
        /// trialExhausted only changes the title and message while unlicensed; once licensed, the
        /// activated wording wins whatever is passed. The key box and Activate button appear only
        /// while unlicensed.
        /// </summary>
        void ShowLicenseDialog(bool trialExhausted)
        {
            var li = LicenseGate.Read();
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(SelBox(li.Licensed ? "License activated" : (trialExhausted ? "Free trial used on this computer" : "Free trial: one migration"), 16, B("#E7EDF5"), FontWeights.Bold));
            string status = li.Licensed
                ? "This computer is licensed. The one-migration trial limit no longer applies. Thank you for your purchase."
                : (trialExhausted
                    ? "The free trial is one completed migration per computer, once, and it has been used on this computer. Enter your license key to continue, or buy one at norlenor.example."
                    : "Free trial: " + li.TrialUsed + " of " + li.TrialLimit + " migration used on this computer. The trial is ONE completed migration, once, per computer; it does not renew, and re-downloading does not reset it. Enter your license key any time to remove the limit.");
            panel.Children.Add(SelBox(status, 12, B("#C6D0DE"), null, new Thickness(0, 8, 0, 14)));

            var keyBox = new TextBox
            {
                Padding = new Thickness(10, 8, 10, 8), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 13,
                Background = B("#070B12"), Foreground = B("#E7EDF5"), BorderBrush = bLine, BorderThickness = new Thickness(1),
                Text = li.Key ?? ""
            };
            keyBox.SetValue(TextBox.TextProperty, li.Key ?? "");
            if (!li.Licensed)
            {
                panel.Children.Add(SelBox("License key", 11, bDim, null, new Thickness(0, 0, 0, 4)));
                panel.Children.Add(keyBox);
            }
            var statusTb = new TextBlock { Foreground = bDim, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(statusTb);

            var buyBtn = new Button { Content = "Buy a license", MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 6, 14, 6) };
            try { buyBtn.Style = (Style)FindResource("BtnGhost"); } catch { }
            var actBtn = new Button { Content = "Activate", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 6, 14, 6) };
            try { actBtn.Style = (Style)FindResource("BtnGo"); } catch { }
            var closeBtn = new Button { Content = "Close", MinWidth = 90, Padding = new Thickness(14, 6, 14, 6) };
            try { closeBtn.Style = (Style)FindResource("Btn"); } catch { }
            // A licensed computer sees no Activate button.
            if (li.Licensed) actBtn.Visibility = Visibility.Collapsed;
            var navPnl = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            navPnl.Children.Add(buyBtn); navPnl.Children.Add(actBtn); navPnl.Children.Add(closeBtn);
            panel.Children.Add(navPnl);

            var win = BravevanDialogChrome.Make("License", 560, panel, this);
            buyBtn.Click += (s, ev) => { try { Process.Start(new ProcessStartInfo("https://norlenor.example/v2v-migrator-proxmox") { UseShellExecute = true }); } catch { } };
            closeBtn.Click += (s, ev) => win.Close();
            actBtn.Click += (s, ev) =>
            {
                // Disabling the button during the call blocks a second activation request while
                // one is pending.
                actBtn.IsEnabled = false; statusTb.Foreground = bDim; statusTb.Text = "Activating ...";
                string key = keyBox.Text;
                // Activation runs off the UI thread. The continuation is scheduled on the captured
                // UI synchronization context because it writes to statusTb, actBtn and keyBox,
                // which only the UI thread may touch.
                System.Threading.Tasks.Task.Run(() => LicenseGate.Activate(key)).ContinueWith(t =>
                {
                    var r = t.Result; bool ok = r.Ok; string msg = r.Message;
                    statusTb.Foreground = ok ? bGreen : B("#FF6B72");
                    statusTb.Text = msg;
                    actBtn.IsEnabled = true;
                    // On success, the button is hidden, the key box is locked and the main
                    // window's badge is restyled, so no second activation can be sent from this
                    // dialog.
                    if (ok) { AddLog("o", "license", "activated - this computer is licensed; the trial limit no longer applies."); actBtn.Visibility = Visibility.Collapsed; keyBox.IsEnabled = false; RefreshLicenseBadge(); }
                    else AddLog("w", "license", "activation refused: " + msg);
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            };
            win.ShowDialog();
        }

        // ── build assessment grid from live source data ──────────────
        void PopulateAssess(IEnumerable<VmRow> rows, string sourceLabel)
        {
            // Each call replaces the whole row collection. Every new row is subscribed so that a
            // Sel change made anywhere, not just through the checkbox, refreshes the summary.
            _rows = new System.Collections.ObjectModel.ObservableCollection<VmRow>(rows);
            foreach (var v in _rows) v.PropertyChanged += Row_PropertyChanged;
            grid.ItemsSource = _rows;
            // An empty collection shows a how-to-load hint instead of a zero count.
            assessConn.Text = _rows.Count == 0
                ? "No VMs loaded yet — go to Source and connect to vCenter/ESXi, or scan offline VMDK/OVA files."
                : "Source: " + sourceLabel + "   ·   " + _rows.Count + " VMs";
            RefreshSelection();
        }

        void VmCheck_Click(object sender, RoutedEventArgs e)
        {
            // Both casts bail out quietly, so a click from any other sender or an unbound row does
            // nothing.
            var cb = sender as CheckBox; if (cb == null) return;
            var vm = cb.DataContext as VmRow; if (vm == null) return;
            vm.Sel = cb.IsChecked == true;        // update the bound value so other bindings (Fix) follow
            RefreshSelection();
        }

        void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
        { if (e.PropertyName == "Sel") RefreshSelection(); }

        void RefreshSelection()
        {
            var sel = _rows.Where(vm => vm.Sel).ToList();
            // Sizes are summed and rounded to one decimal; for example, 40.2 GB + 12.34 GB gives
            // 52.5 GB.
            double totalGb = Math.Round(sel.Sum(v => v.DiskGb), 1);
            selSummary.Text = sel.Count + " VMs selected   ·   " + totalGb + " GB";
            selWhyPanel.Children.Clear();
            // RichTextBox so every reason line can be selected and copied (Ctrl+A then Ctrl+C),
            // plain selectable spans, colour kept by severity.
            var why = MakeSelectableBlock();
            why.MaxWidth = 640;
            why.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            var flagged = sel.Where(vm => vm.NeedsFix).ToList();
            if (flagged.Count > 0)
            {
                // Ranks flagged statuses for display order: manual first, then user, then prep.
                // Every flagged row's Status must be one of these three keys, because the lookup
                // below has no fallback.
                var sev = new Dictionary<string, int> { { "manual", 0 }, { "user", 1 }, { "prep", 2 } };
                // Rows sharing a Reason collapse into one line such as "a, b — reason". That line
                // takes its status, and so its order and colour, from the first row in the group.
                foreach (var g in flagged.GroupBy(v => v.Reason).Select(g => new {
                    Names = string.Join(", ", g.Select(v => v.Name)),
                    Reason = g.Key,
                    St = g.First().Status }).OrderBy(x => sev[x.St]))
                {
                    // The colour is chosen per group by status, giving each of manual, user and
                    // the remaining prep status its own colour.
                    string col = g.St == "manual" ? "#FF5A5A" : (g.St == "user" ? "#FF8A3A" : "#F0A52A");
                    var p = new Paragraph { Margin = new Thickness(0, 3, 0, 0), Foreground = B(col) };
                    p.Inlines.Add(new Run(g.Names + " — ") { FontWeight = FontWeights.SemiBold });
                    p.Inlines.Add(new Run(g.Reason));
                    why.Document.Blocks.Add(p);
                }
            }
            else why.Document.Blocks.Add(new Paragraph(new Run(sel.Count > 0 ? "All selected VMs boot clean - no guest prep required." : "No VMs selected.")) { Margin = new Thickness(0, 4, 0, 0), Foreground = B(sel.Count > 0 ? "#34D07F" : "#8A98AC") });
            selWhyPanel.Children.Add(why);

            // predicted queue for the selection
            BuildQueue(sel);
        }
    }
}

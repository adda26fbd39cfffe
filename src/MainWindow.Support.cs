/*
 * Runs the migration wizard's screen flow and its support work inside the main window: it switches
 * screens and redraws the stepper, and it drops the Placement step when there is nothing to
 * choose. It writes run-log lines to the on-screen box, to an in-memory copy and to a file beside
 * the program. It turns PowerShell engine results into VM rows and builds the per-VM migration
 * queue. It works out storage, RAM and node plans for the selected VMs, keeps a network-to-bridge
 * map, and confirms rollbacks. It also folds engine answers into report records that can be saved
 * as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;

namespace TorleRel
{
    public partial class MainWindow
    {
        // ── navigation and stepper ───────────────────────────────────
        void Go(int n)
        {
            // Leaving the current screen is refused while GuardBusy reports true; calling Go again
            // with the current screen always passes, which redraws the stepper.
            if (n != _cur && GuardBusy()) return;
            _cur = n;
            // Screens are numbered from 1, so screen n is array index n-1 and every other screen
            // is collapsed.
            for (int i = 0; i < _screen.Length; i++) _screen[i].Visibility = i == n - 1 ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < _stepNum.Length; i++)
            {
                // Steps before the current one count as done. For n = 3, steps 0 and 1 get the
                // green check, step 2 is highlighted and the rest are dimmed.
                bool done = i < n - 1, cur = i == n - 1;
                _stepBg[i].Background = cur ? bActive : bTrans;
                _stepNum[i].Background = done ? bGreen : (cur ? bCyan : bTrans);
                _stepNum[i].BorderBrush = done ? bGreen : (cur ? bCyan : bLine);
                _stepNum[i].Effect = cur ? Glow("#2FD6EE", 14) : null;
                // numbered as shown: without Placement, Migrate is step 4
                _stepNumT[i].Text = done ? CHK : (i < 4 || _hasPlacement ? i + 1 : i).ToString();
                _stepNumT[i].Foreground = done || cur ? bActive : bDim;
                _stepLbl[i].Foreground = cur ? bWhite : (done ? bGreen : bDim);
                _stepUl[i].Fill = cur ? bCyan : (done ? bGreen : bTrans);
            }
            // Entering step 3 rebuilds the network map and refreshes free space and the storage
            // hint; entering step 4 fills the placement choices.
            if (n == 3) { BuildNetMap(); UpdateWorkDirSpace(); CheckDest(); }
            if (n == 4) PopulatePlacement();
        }

        // Placement exists when there is a choice: several online cluster nodes, or several
        // eligible storages on a standalone node.
        void RefreshStepperShape()
        {
            // Only online nodes are counted, both for node placement and for the later RAM
            // figures.
            var online = _pveNodes.Where(x => x.Online).ToList();
            var eligible = EligibleStorages();
            _placeTargets = new List<PlacementTarget>();
            // Node placement needs a live connection, a cluster and more than one online node;
            // storage placement needs a standalone node with more than one eligible storage; any
            // other case has a single option, so mode "none" is set.
            if (_pveConnected && _isCluster && online.Count > 1)
            {
                _placeMode = "node";
                foreach (var x in online)
                    _placeTargets.Add(new PlacementTarget { Id = x.Name, Primary = x.Name, Sub = x.Cpus + " CPUs", MemFreeGB = x.MemFreeGB, MemTotalGB = x.MemTotalGB });
            }
            else if (_pveConnected && !_isCluster && eligible.Count > 1)
            {
                _placeMode = "storage";
                foreach (var s in eligible)
                    _placeTargets.Add(new PlacementTarget { Id = s.Name, Primary = s.Name, Sub = s.Type + " · " + s.Format, HasCapacity = s.FreeGB >= 0, FreeGB = s.FreeGB, Format = s.Format });
            }
            else _placeMode = "none";
            // Colours are dealt in order and wrap with the modulo, so once the targets outnumber
            // the palette, the colours repeat from its first entry.
            for (int i = 0; i < _placeTargets.Count; i++) _placeTargets[i].ColorHex = _placeColors[i % _placeColors.Length];
            _hasPlacement = _placeMode != "none";
            // Without placement, step index 3 is hidden, the grid shrinks to four columns and the
            // last step is relabelled 4.
            _stepBg[3].Visibility = _hasPlacement ? Visibility.Visible : Visibility.Collapsed;
            stepperGrid.Columns = _hasPlacement ? 5 : 4;
            _stepNumT[4].Text = (_hasPlacement ? 5 : 4).ToString();
            // The hint is redrawn because the eligible storages or the mode may have just changed.
            UpdateStorageHint();
        }

        // ── window chrome ────────────────────────────────────────────
        void WireChrome()
        {
            btnMin.Click += (s, e) => WindowState = WindowState.Minimized;
            btnMax.Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            btnClose.Click += (s, e) => Close();
            // the title strip drags the window
            MouseLeftButtonDown += (s, e) => { if (e.GetPosition(this).Y < 32 && e.ButtonState == MouseButtonState.Pressed) DragMove(); };
        }

        /// <summary>
        /// WindowInteropHelper gives IntPtr.Zero until the window's native handle exists.
        /// </summary>
        IntPtr WinHandle() => new WindowInteropHelper(this).Handle;

        // ── run log and session log ──────────────────────────────────
        void AddLog(string tag, string who, string msg)
        {
            // Tag "o" is green, "w" amber and "i" cyan; any other tag gets the neutral grey.
            string hex = tag == "o" ? "#34D07F" : tag == "w" ? "#F0A52A" : tag == "i" ? "#2FD6EE" : "#C6D0DE";
            string time = DateTime.Now.ToString("HH:mm:ss"), line = time + "  [" + who + "] " + msg;
            AddLogLine(logBox, time + "  " + who, msg, B(hex));
            logBox.ScrollToEnd();
            // The in-memory copy keeps only the time, while the file line below adds the date and
            // user@machine.
            _logText.AppendLine(line);
            // A failed file write is swallowed, so an unwritable log never breaks the UI action
            // that logged.
            try { File.AppendAllText(_logFile, DateTime.Now.ToString("yyyy-MM-dd ") + line + "  (" + Environment.UserName + "@" + Environment.MachineName + ")" + Environment.NewLine); } catch { }
        }

        /// <summary>
        /// The log file lives in the program's base directory, not in the working directory.
        /// </summary>
        static string ResolveLogPath() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bravevan-migrate.log");

        /// <summary>
        /// Returns the Run, so the caller can change this line's text or colour later while it
        /// stays in place in the log.
        /// </summary>
        Run AddLiveLine(string text, string hex)
        {
            var run = new Run(text) { Foreground = B(hex) };
            logBox.Document.Blocks.Add(new Paragraph(run) { Margin = new Thickness(0, 3, 0, 3) });
            logBox.ScrollToEnd();
            return run;
        }

        // ── source rows ──────────────────────────────────────────────
        VmRow MapRow(PSObject o)
        {
            // A failed TryParse leaves 0 or false, so a missing or non-numeric field gives a zero
            // CPU, memory or disk and NeedsFix false.
            int cpu; double mem, disk; bool fix;
            int.TryParse(Field("Cpu", o), out cpu);
            double.TryParse(Field("MemGB", o), out mem);
            double.TryParse(Field("DiskGb", o), out disk);
            bool.TryParse(Field("NeedsFix", o), out fix);
            return new VmRow
            {
                Name = Field("Name", o), Os = Field("Os", o), Cpu = cpu, MemGB = mem, DiskGb = disk,
                DiskFiles = UnpackStrings(o.Properties["DiskFiles"]?.Value).ToArray(),
                Networks = UnpackStrings(o.Properties["Networks"]?.Value).ToArray(),
                Status = Field("Status", o).ToLowerInvariant(), Reason = Field("Reason", o), NeedsFix = fix
            };
        }

        static List<string> UnpackStrings(object v)
        {
            // PSObject wrappers are unwrapped first, so the type checks below see the real value.
            if (v is PSObject p) v = p.BaseObject;
            if (v == null) return new List<string>();
            // A string is tested before IEnumerable because it would otherwise split into
            // characters; "LAN" stays one entry, not three.
            if (v is string s) return new List<string> { s };
            // Null elements are dropped and the others become strings through ToString.
            if (v is IEnumerable e) return e.Cast<object>().Where(x => x != null).Select(x => x.ToString()).ToList();
            // Any other single value becomes a one-item list.
            return new List<string> { v.ToString() };
        }

        async void ScanOffline()
        {
            string path = filePath.Text.Trim();
            // An empty path stops before the engine is touched.
            if (path.Length == 0) { fileFound.Text = "choose a file or a folder of exports first"; return; }
            // The PowerShell host must exist before InvokeAsync is called.
            EnsureHost();
            btnScanFile.IsEnabled = false;
            fileFound.Text = "scanning " + path + " ...";
            try
            {
                // The engine command gets the path as its Path argument and streams its log lines
                // through OnEngineLog.
                var raw = await _host.InvokeAsync("Invoke-BravevanScanOffline", new Dictionary<string, object> { { "Path", path } }, OnEngineLog);
                // Rows and the found count come from the same list, so the table and the message
                // always agree.
                var list = raw.Select(MapRow).ToList();
                PopulateAssess(list, path);
                fileFound.Text = "✔ " + list.Count + " VM(s) found";
                // The wizard moves on only when at least one VM was found; an empty scan stays on
                // step 1. On failure, the inner exception's message is preferred, and the button
                // is re-enabled either way.
                if (list.Count > 0) Go(2);
            }
            catch (Exception ex) { fileFound.Text = "scan failed: " + CleanErr(ex.InnerException?.Message ?? ex.Message); }
            finally { btnScanFile.IsEnabled = true; }
        }

        // ── migration queue ──────────────────────────────────────────
        void BuildQueue(List<VmRow> sel)
        {
            // The list and the panel are cleared together, so queue item i always belongs to panel
            // row i.
            _queue.Clear();
            queuePanel.Children.Clear();
            foreach (var v in sel)
            {
                var item = new QueueItem { Name = v.Name, Row = v };
                var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                // Columns are name (200), progress (star), status (280) and the rollback button
                // (auto).
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var name = new TextBlock { Text = v.Name, Foreground = bWhite, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                item.Pb = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                item.St = new TextBlock { Text = "queued", Foreground = bDim, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                // The rollback button starts collapsed.
                item.RollBtn = new Button { Content = "Roll back", Visibility = Visibility.Collapsed, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
                // FindResource throws when the key is absent; the catch keeps the default button
                // style.
                try { item.RollBtn.Style = (Style)FindResource("BtnGhost"); } catch { }
                // The lambda captures this item, so each button rolls back only its own VM.
                item.RollBtn.Click += (s, e) => RollbackAsync(item);
                Grid.SetColumn(item.Pb, 1); Grid.SetColumn(item.St, 2); Grid.SetColumn(item.RollBtn, 3);
                g.Children.Add(name); g.Children.Add(item.Pb); g.Children.Add(item.St); g.Children.Add(item.RollBtn);
                queuePanel.Children.Add(g);
                _queue.Add(item);
            }
        }

        /// <summary>
        /// A fresh run queues only the rows whose Sel is set.
        /// </summary>
        void ResetQueueForFreshRun() => BuildQueue(_rows.Where(r => r.Sel).ToList());

        void UpdateWorkDirSpace()
        {
            try
            {
                // The work directory is reduced to its drive root, e.g. "D:\work\vms" to "D:\".
                var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(workDir.Text.Trim())));
                // Bytes are divided by 1073741824 (2^30), so 53687091200 bytes shows as "50 GB
                // free".
                workDirSpace.Text = string.Format("{0:0.#} GB free on {1}", d.AvailableFreeSpace / 1073741824d, d.Name);
            }
            catch { workDirSpace.Text = ""; }
        }

        // ── target storages and capacity ─────────────────────────────
        // Storages that hold VM disks ('images' content); a cluster needs them shared.
        List<PveStorage> EligibleStorages() => _pveStorages.Where(s => s.HoldsDisks && (!_isCluster || s.Shared)).ToList();

        /// <summary>
        /// A negative FreeGB is shown as unknown rather than as a number.
        /// </summary>
        static string StorageLabel(PveStorage s) =>
            s.Name + "  (" + s.Type + ", " + s.Format + ", " + (s.FreeGB >= 0 ? FmtGB(s.FreeGB) + " free" : "free space unknown") + ")";

        /// <summary>
        /// The combo index is read against EligibleStorages, so it matches only while the combo
        /// lists those storages in the same order; -1 or an index out of range gives null.
        /// </summary>
        PveStorage SelectedStorage()
        {
            var e = EligibleStorages();
            int i = storageCombo.SelectedIndex;
            return i >= 0 && i < e.Count ? e[i] : null;
        }

        void UpdateStorageHint()
        {
            var st = SelectedStorage();
            // With no storage, the hint turns dim and no space or RAM check runs.
            if (st == null) { storageHint.Text = "no storage selected"; storageHint.Foreground = bDim; return; }
            bool stOver, ramOver;
            // Either summary may be null and is then left out; either over flag turns the whole
            // hint red.
            string space = StorageSpaceSummary(out stOver), ram = RamHeadroomNote(out ramOver);
            storageHint.Text = "Disks go to " + StorageLabel(st) + "." + (space != null ? "\nStorage  " + space : "") + (ram != null ? "\nRAM  " + ram : "");
            storageHint.Foreground = stOver || ramOver ? B("#FF5A5A") : bDim;
        }

        PveStorage StorageForVm(VmRow v)
        {
            // In storage mode a VM's own Target wins; a Target that is no longer eligible falls
            // back to the Target-step storage, as does every VM in the other modes.
            if (_placeMode == "storage" && v != null && !string.IsNullOrEmpty(v.Target))
                return EligibleStorages().FirstOrDefault(s => s.Name == v.Target) ?? SelectedStorage();
            return SelectedStorage();
        }

        /// <summary>
        /// Sizes come straight from the row; with VmWriteGB, a 100 GB disk counts as 101 GB on
        /// qcow2 and 100 GB on other formats.
        /// </summary>
        static double VmSizeGB(VmRow v) => v.DiskGb;
        static double VmRamGB(VmRow v) => v.MemGB;
        // Worst case written on the storage: the full disk size, plus qcow2's metadata (about 1 %).
        static double VmWriteGB(PveStorage st, VmRow v) => VmSizeGB(v) * (st != null && st.Format == "qcow2" ? 1.01 : 1.0);

        string HostRamNote()
        {
            // A negative free figure means it was never read.
            if (_hostMemFree < 0) return "  Free memory on the node could not be read.";
            // Only the VMs in _placeVms are summed. For example, 8 + 16 = 24 GB against 20 GB free
            // adds the warning sentence.
            double need = _placeVms.Sum(VmRamGB);
            string note = string.Format("  Node memory: {0:0.#} of {1:0.#} GB free; this batch assigns {2:0.#} GB.", _hostMemFree, _hostMemTotal, need);
            if (need > _hostMemFree) note += " That is more than the free memory.";
            return note;
        }

        // Node per VM: its chosen node, else the online node with the most free RAM left.
        Dictionary<VmRow, string> AssignNodes(List<VmRow> selected)
        {
            var plan = new Dictionary<VmRow, string>();
            var online = _pveNodes.Where(x => x.Online).ToList();
            if (!_isCluster)
            {
                // A standalone node gets every VM; if no node is online, the plan stays empty.
                string one = online.FirstOrDefault()?.Name;
                if (one != null) foreach (var v in selected) plan[v] = one;
                return plan;
            }
            // left holds each node's remaining free RAM, with names matched case-insensitively.
            var left = online.ToDictionary(x => x.Name, x => x.MemFreeGB, StringComparer.OrdinalIgnoreCase);
            // Explicit node targets are honoured first, only in node mode and only for nodes that
            // are online, and their RAM is charged before auto placement.
            foreach (var v in selected.Where(v => _placeMode == "node" && !string.IsNullOrEmpty(v.Target) && left.ContainsKey(v.Target)))
            { plan[v] = v.Target; left[v.Target] -= VmRamGB(v); }
            // Each remaining VM goes to the node with the most RAM left, re-ranked after every
            // assignment. With A at 32 and B at 24, a 16 GB VM goes to A (16 left), then an 8 GB
            // VM goes to B. Remaining RAM may fall below zero, and ties go to the earlier node in
            // online order.
            foreach (var v in selected.Where(v => !plan.ContainsKey(v)))
            {
                // With no online nodes, the rest stay unassigned.
                if (left.Count == 0) break;
                string best = left.OrderByDescending(kv => kv.Value).First().Key;
                plan[v] = best; left[best] -= VmRamGB(v);
            }
            return plan;
        }

        // Entry 0 of each placement combo is the automatic choice (id "").
        string AutoLabel => _placeMode == "node" ? "auto — most free RAM" : "auto — Target-step storage";
        /// <summary>
        /// Index 0 is the auto entry, so an empty or unknown id gives 0 and the target at position
        /// k gives k+1.
        /// </summary>
        int IndexOfTargetId(string id)
        {
            int i = string.IsNullOrEmpty(id) ? -1 : _placeTargets.FindIndex(t => t.Id == id);
            return i < 0 ? 0 : i + 1;
        }
        /// <summary>
        /// This is the inverse of IndexOfTargetId: index 0 or out of range gives "", the auto id.
        /// </summary>
        string IdAtIndex(int i) => i >= 1 && i <= _placeTargets.Count ? _placeTargets[i - 1].Id : "";
        /// <summary>
        /// Auto and unknown ids fall back to a neutral grey.
        /// </summary>
        string ColorForId(string id) => _placeTargets.FirstOrDefault(t => t.Id == id)?.ColorHex ?? "#5B6980";

        // ── network map ──────────────────────────────────────────────
        // One row per source network of the selected VMs; a row left empty follows the default bridge,
        // and a bridge the user picked is kept by network.
        void BuildNetMap()
        {
            // The bridge list comes from the default-bridge combo; when it is empty, nothing is
            // rebuilt and the old rows stay.
            var bridges = switchCombo.Items.Cast<object>().Select(x => x.ToString()).ToList();
            if (bridges.Count == 0) return;
            // Current picks are saved by network name before the rows are destroyed.
            var old = _netMapRows.ToDictionary(kv => kv.Key, kv => kv.Value.SelectedItem?.ToString());
            _netMapRows.Clear();
            netMapPanel.Children.Clear();
            // Each network used by any selected VM gets one row, deduplicated and sorted.
            foreach (var net in _rows.Where(r => r.Sel).SelectMany(r => r.Networks).Distinct().OrderBy(x => x))
            {
                var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var combo = new ComboBox { MinWidth = 180 };
                foreach (var b in bridges) combo.Items.Add(b);
                string prev;
                // A saved pick is restored only if that bridge still exists; otherwise -1 leaves
                // the row empty, which means the default bridge.
                combo.SelectedIndex = old.TryGetValue(net, out prev) && bridges.Contains(prev) ? bridges.IndexOf(prev) : -1;
                var label = new TextBlock { Text = net + "  " + ARR, Foreground = bWhite, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(combo, 1);
                g.Children.Add(label); g.Children.Add(combo);
                netMapPanel.Children.Add(g);
                _netMapRows[net] = combo;
            }
            // With no networks on the selected VMs, the whole section is hidden.
            netMapSection.Visibility = _netMapRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // The bridge each of the VM's networks lands on: its mapped bridge, else the default.
        static Dictionary<string, string> ResolveAppliedNetMap(VmRow row, Hashtable map, string defaultBridge)
        {
            var d = new Dictionary<string, string>();
            // A null row yields an empty map. With "LAN" mapped to vmbr1 and "DMZ" absent from the
            // Hashtable, LAN gives vmbr1 and DMZ gives defaultBridge.
            foreach (var net in row?.Networks ?? new string[0]) d[net] = map.ContainsKey(net) ? map[net].ToString() : defaultBridge;
            return d;
        }

        // ── roll back and report ─────────────────────────────────────
        bool ConfirmRollback(string name, int vmid, string node, int drives, bool unquarantine)
        {
            // A VM id above 0 means something was built on the target and can be removed;
            // otherwise the dialog only reports that nothing was built.
            string text = vmid > 0
                ? "Remove VM " + vmid + " '" + name + "' and its " + drives + " disk(s) from " + (string.IsNullOrEmpty(node) ? "the target" : node) + "?"
                : "Nothing was built on the target for '" + name + "'.";
            if (unquarantine) text += "\nThe source VM is taken out of quarantine.";
            // Only an explicit Yes confirms; closing the box counts as No.
            return MessageBox.Show(this, text, "Roll back " + name, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        void ExtractTarget(Collection<PSObject> res, MigrationRecord rec)
        {
            // Only the last object returned is read; a null or empty result leaves the record
            // unchanged.
            var o = res?.LastOrDefault();
            if (o == null) return;
            string err = Field("Error", o), node = Field("Node", o), storage = Field("Storage", o), format = Field("Format", o);
            rec.EngineStatus = Field("Status", o);
            // An existing error is overwritten only by a non-empty one.
            if (err.Length > 0) rec.Error = err;
            // A failed parse leaves 0, which makes HasTarget false.
            int.TryParse(Field("VmId", o), out rec.TgtVmId);
            int.TryParse(Field("DataDisks", o), out rec.TgtDataDisks);
            rec.HasTarget = rec.TgtVmId > 0;
            // the engine's answer wins; what was planned stays where it says nothing
            if (node.Length > 0) rec.TgtNode = node;
            if (storage.Length > 0) rec.TgtStorage = storage;
            if (format.Length > 0) rec.DiskFormat = format;
            // These four fields are always replaced, even by empty strings.
            rec.TgtDisk = Field("Disk", o); rec.TgtFirmware = Field("Firmware", o);
            rec.TgtController = Field("Controller", o); rec.TgtState = Field("State", o);
        }

        void UpsertReport(MigrationRecord rec)
        {
            // Records are keyed by VM name, so a rerun replaces its old entry instead of adding a
            // second one.
            int i = _report.FindIndex(r => r.Name == rec.Name);
            if (i >= 0) _report[i] = rec; else _report.Add(rec);
        }

        void SaveMigrationReport()
        {
            var d = new SaveFileDialog { FileName = "bravevan-migration-report.txt", Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*" };
            // A cancelled dialog writes nothing.
            if (d.ShowDialog() != true) return;
            var sb = new StringBuilder();
            sb.AppendLine("Migration report  " + MID + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + MID + "  target " + _reportHvWhere);
            foreach (var r in _report)
            {
                sb.AppendLine().AppendLine(r.Name + ": " + r.Status);
                sb.AppendLine("  started " + r.Start.ToString("HH:mm:ss") + ", ended " + r.End.ToString("HH:mm:ss") + " (" + r.Duration.ToString(@"hh\:mm\:ss") + ")");
                // Target details are written only when a target VM id was recorded.
                if (r.HasTarget)
                    sb.AppendLine("  target VM " + r.TgtVmId + " on " + r.TgtNode + ", storage " + r.TgtStorage + " (" + r.DiskFormat + "), disk " + r.TgtDisk + ", "
                        + r.TgtDataDisks + " data disk(s), firmware " + r.TgtFirmware + ", controller " + r.TgtController + ", state " + r.TgtState);
                // Each network line shows the bridge it was mapped to.
                foreach (var kv in r.NetMap) sb.AppendLine("  network " + kv.Key + " " + ARR + " " + kv.Value);
                sb.AppendLine("  integrity checks: " + r.IntegrityPassed + " passed, " + r.IntegrityOther + " other");
                if (!string.IsNullOrEmpty(r.Error)) sb.AppendLine("  error: " + r.Error);
            }
            // Success and failure both end up in the run log.
            try { File.WriteAllText(d.FileName, sb.ToString()); AddLog("o", "system", "report saved to " + d.FileName); }
            catch (Exception ex) { AddLog("w", "system", "report save failed: " + ex.Message); }
        }

        // ── used by ConnectLive only ─────────────────────────────────
        static int ParsePort(string text, int fallback) { int p; return int.TryParse(text, out p) && p > 0 ? p : fallback; }
        /// <summary>
        /// The source host text is used as the source label for the table.
        /// </summary>
        void LoadVmTable(Collection<PSObject> rows) => PopulateAssess(rows.Select(MapRow).ToList(), srcHost.Text.Trim());
        void EnsureHostMem()
        {
            // Node memory is filled only once and only on a standalone node; in a cluster these
            // figures stay unset.
            if (_hostMemFree >= 0 || _isCluster) return;
            var x = _pveNodes.FirstOrDefault(n => n.Online);
            // Without an online node, both values stay unread.
            if (x != null) { _hostMemFree = x.MemFreeGB; _hostMemTotal = x.MemTotalGB; }
        }
        /// <summary>
        /// Without a target connection, the storage hint is left as it is.
        /// </summary>
        void CheckDest() { if (_pveConnected) UpdateStorageHint(); }
        void UpdateModeSummary() => RefreshStepperShape();
        void LockTargets(bool locked)
        {
            // Locking disables every target-connection input, so a connected target can't be
            // edited mid-run.
            pveHost.IsEnabled = pvePort.IsEnabled = pveUser.IsEnabled = pvePass.IsEnabled = !locked;
            tokenName.IsEnabled = tokenSecret.IsEnabled = btnPveLoad.IsEnabled = !locked;
        }
        /// <summary>
        /// Going on needs a source connection and at least one VM row.
        /// </summary>
        bool GoReady() => _connected && _rows.Count > 0;
    }
}

/*
 * Runs the migration of the queued VMs to a Proxmox VE target. Migrate_Click first checks the
 * license or trial state, the target connection and the SSH credentials, then blocks or warns on
 * storage free space and warns on per-node RAM before touching any VM. It then walks the queue in
 * order and awaits one engine call per VM through _host, turning each result into row status, a
 * roll back or clean up button, and a MigrationRecord upserted into the report. _migRunning stops
 * a second run from starting, and _cancelRequested is checked before each VM and after each engine
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TorleRel
{
    public sealed class PsLogLine { public string Level { get; set; } public string Message { get; set; } }

    public partial class MainWindow
    {
        // ---------------- migration execution ----------------
        private async void Migrate_Click(object sender, RoutedEventArgs e)
        {
            if (_migRunning) return;
            _migRunning = true;
            _cancelRequested = false;
            this.logBox.Document.Blocks.Clear(); _logText.Clear();
            // license / free-trial gate (works offline)
            var L = LicenseGate.Read();
            if (!L.Licensed && L.TrialRemaining <= 0) { _migRunning = false; ShowLicenseDialog(trialExhausted: true); return; }
            // A local countdown so one run cannot exceed the trial. For a licensed copy it is
            // int.MaxValue, so the per-VM check never trips. With TrialRemaining 1, the first
            // successful VM drops it to 0 and every later VM is marked "trial used".
            int trialLeft = L.Licensed ? int.MaxValue : L.TrialRemaining;
            if (!L.Licensed)
                AddLog("w", "trial", "TRIAL MODE - this computer may complete " + (L.TrialLimit == 1 ? "ONE migration" : L.TrialLimit + " migrations") +
                    " without a license key, once; the trial does not renew. A license key removes the limit (About -> Enter license key).");
            if (!_pveConnected)
            { AddLog("w", "system", "not connected to a Proxmox VE target — open the Target screen and click Connect to target first."); _migRunning = false; return; }
            // Blocks only when API-token auth is chosen and no key path is entered. Password
            // logins pass without a key.
            if (string.IsNullOrWhiteSpace(this.sshKeyPath.Text) && this.authToken.IsChecked == true)
            { AddLog("w", "system", "BLOCKED — API-token auth carries no password, so the SSH disk upload has nothing to log in with. Enter an SSH private key on the Target screen, or connect with username + password instead."); _migRunning = false; return; }

            var pveHost = this.pveHost.Text.Trim();
            this._reportHvWhere = "Proxmox VE (" + pveHost + ")";
            // Items left Done by an earlier run count as skipped. For example, 5 queued with 2
            // done logs "migrating 3 VM(s) ... skipping 2".
            int pending = _queue.Count(q => !q.Done);
            int skipped = _queue.Count - pending;
            AddLog("t", "ready", "migrating " + pending + " VM(s) to " + pveHost + (skipped > 0 ? "  (retry - skipping " + skipped + " already done)" : "") + " ...");

            // ---- storage write checks: per-storage worst-case write of the ticked VMs vs the free space that storage reports.
            var pendingRows = _queue.Where(q => q.Row != null && q.Row.Sel && !q.Done).Select(q => q.Row).ToList();
            // Rows with no resolved storage fall into the "(none)" group. No real storage has that
            // name, so the lookup below fails and the run is blocked.
            foreach (var grp in pendingRows.GroupBy(r => StorageForVm(r)?.Name ?? "(none)"))
            {
                var st = _pveStorages.FirstOrDefault(s => s.Name == grp.Key);
                if (st == null) { AddLog("w", "system", "BLOCKED — no target storage is selected. Connect to the target, pick a storage, then Start again."); _migRunning = false; cancelMig.IsEnabled = true; return; }
                // BLOCK: the single biggest VM written on this storage exceeds what the storage reports free —
                // it cannot possibly fit, so refuse before starting rather than failing hours in.
                if (st.FreeGB >= 0)
                {
                    // Reached only when the storage reported a free figure, since a negative
                    // FreeGB skips both checks. worst is the largest single-VM write onto this
                    // storage.
                    double worst = 0; string worstVm = "";
                    foreach (var v in grp) { double w = VmWriteGB(st, v); if (w > worst) { worst = w; worstVm = v.Name; } }
                    // Only one VM that cannot fit on its own blocks the run. With 100 GB free and
                    // VMs writing 80 and 60 GB, 80 fits, so there is no block. The 140 GB sum then
                    // only triggers the warning below.
                    if (worst > 0 && st.FreeGB < worst)
                    {
                        AddLog("w", "system", string.Format("BLOCKED — storage {0} reports {1:0.0} GB free, but '{2}' writes ~{3:0} GB there as {4}. Free space there (or pick another storage), then Start again.", st.Name, st.FreeGB, worstVm, worst, st.Format));
                        _migRunning = false; cancelMig.IsEnabled = true; return;
                    }
                    double sum = 0; foreach (var v in grp) sum += VmWriteGB(st, v);
                    if (sum > st.FreeGB)
                        AddLog("w", "system", string.Format("Storage check — {0}: this batch writes ~{1:0.#} GB but it reports {2:0.#} GB free. Review before continuing.", st.Name, sum, st.FreeGB));
                }
            }

            // Node assignment and the RAM check are advisory and any exception is swallowed. If
            // AssignNodes throws, nodePlan stays null and every VM later falls back to the first
            // cluster node.
            Dictionary<VmRow, string> nodePlan = null;
            try
            {
                nodePlan = AssignNodes(pendingRows);
                foreach (var grp in pendingRows.GroupBy(r => nodePlan != null && nodePlan.ContainsKey(r) ? nodePlan[r] : "")) // per assigned node
                {
                     double[] f;
                     // f[0] is compared as free RAM in GB. A negative value, or a VM with no
                     // assigned node (empty key), skips the check.
                     if (!string.IsNullOrEmpty(grp.Key) && _nodeMem.TryGetValue(grp.Key, out f) && f[0] >= 0)
                     {
                         double need = grp.Sum(VmRamGB);
                         // Warning only. VMs still build, and the message says those past the free
                         // RAM will not start.
                         if (need > f[0]) AddLog("w", "system", string.Format("RAM check — {0}: {1:0.#} GB of VM RAM lands there, but it reported {2:0.#} GB free. VMs past the free RAM build but do not start — free memory on {0}, then start them.", grp.Key, need, f[0]));
                     }
                }
            }
            catch { }
            // Everything from here sits inside try/finally, so the timers, _migRunning,
            // _activeItem and the buttons are reset however the loop ends, including when
            // EnsureHost throws.
            try
            {
            this.EnsureHost();
            var defaultBridge = switchCombo.SelectedItem?.ToString() ?? "";
            var firstNode = (_clusterNodes != null && _clusterNodes.Count > 0) ? _clusterNodes[0] : "";

            // adapter -> target bridge map, captured once and applied uniformly.
            var networkMap = new System.Collections.Hashtable();
            // Only adapters with a non-blank selection enter the map. The Bridge parameter carries
            // defaultBridge alongside it.
            foreach (var kv in _netMapRows)
            {
                var v = kv.Value.SelectedItem?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) networkMap[kv.Key] = v;
            }

            // Iterates a snapshot so the queue can change during the awaits without breaking
            // enumeration.
            foreach (var it in _queue.ToList())
            {
                // Cancellation is honoured between VMs. The VM already in flight finishes its
                // engine call first.
                if (_cancelRequested) break;
                if (it.Done) continue;
                if (!L.Licensed && trialLeft <= 0) { it.St.Text = "trial used — activate"; it.St.Foreground = B("#F0A52A"); AddLog("w", it.Name, "skipped: the free trial migration on this computer has already been used. Enter a license key (About -> Enter license key) to migrate the rest."); continue; }
                _activeItem = it;
                it.Pb.Value = 0; it.St.Text = "migrating...";
                if (it.RollBtn != null) { it.RollBtn.Visibility = Visibility.Collapsed; it.RollBtn.IsEnabled = true; }
                // The record starts as "Failed" so any path that does not set a status reports
                // failure. The finally below upserts it.
                var rep = new MigrationRecord { Name = it.Name, Src = it.Row, Start = DateTime.Now, Status = "Failed" };
                // recorded whatever the outcome — the report names the bridge each network ended up on
                rep.NetMap = ResolveAppliedNetMap(it.Row, networkMap, defaultBridge);
                it.IntegrityPassed = 0; it.IntegrityOther = 0; // live result tally for this VM

                var firstDisk = it.Row?.DiskFiles == null ? null : it.Row.DiskFiles.FirstOrDefault();
                // These skips happen before the try block, so each one stamps End and upserts its
                // own record.
                if (string.IsNullOrEmpty(firstDisk))
                { it.St.Text = "skipped"; it.St.Foreground = bDim; AddLog("w", it.Name, "no source disk on this VM - nothing to migrate"); rep.Status = "Skipped"; rep.Error = "no source disk"; rep.End = DateTime.Now; UpsertReport(rep); continue; }

                // Falls back to the first cluster node when the plan has no entry for this row.
                var node = (nodePlan != null && it.Row != null && nodePlan.ContainsKey(it.Row)) ? nodePlan[it.Row] : firstNode;
                var storage = StorageForVm(it.Row) ?? this.SelectedStorage();
                if (string.IsNullOrEmpty(node) || storage == null)
                { it.St.Text = "skipped"; it.St.Foreground = bDim; AddLog("w", it.Name, "no target node/storage resolved - reconnect on the Target screen and retry"); rep.Status = "Skipped"; rep.Error = "no target node/storage"; rep.End = DateTime.Now; UpsertReport(rep); continue; }
                rep.TgtNode = node; rep.TgtStorage = storage.Name; rep.DiskFormat = storage.Format;

                // SSH to the data plane: use the node address the cluster reported
                var nodeAddr = _pveNodes.FirstOrDefault(n => n.Name == node)?.Address;
                // When the cluster reported no address for the node, SSH goes to the host used for
                // the API connection.
                if (string.IsNullOrWhiteSpace(nodeAddr)) nodeAddr = pveHost;

                // A blank work directory falls back to a "bravevan-work" folder under the user's
                // temp path.
                var workDir = string.IsNullOrWhiteSpace(this.workDir.Text) ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bravevan-work") : this.workDir.Text.Trim();
                var p = new Dictionary<string, object>
                {
                    ["VmName"] = it.Name,
                    ["Node"] = node,
                    ["Storage"] = storage.Name,
                    ["WorkDir"] = workDir,
                    ["NodeAddress"] = nodeAddr,
                    ["SshUser"] = string.IsNullOrWhiteSpace(this.sshUser.Text) ? "root" : this.sshUser.Text.Trim(),
                    ["Bridge"] = defaultBridge,
                    ["NetworkMap"] = networkMap,
                    ["StartAfter"] = chkPowerOn.IsChecked == true,
                    ["QuarantineSource"] = chkQuarantine.IsChecked == true,
                    ["ReplaceExisting"] = chkReplace.IsChecked == true,
                };
                if (!string.IsNullOrWhiteSpace(this.sshKeyPath.Text)) p["SshKeyPath"] = this.sshKeyPath.Text.Trim();
                if (it.Row.Cpu > 0) p["CpuCount"] = it.Row.Cpu;
                // The engine takes MB. For example, 3.5 GB becomes round(3584) = 3584 MB. A zero
                // or unknown value leaves the key out.
                if (it.Row.MemGB > 0) p["MemoryMB"] = (int)Math.Round(it.Row.MemGB * 1024);

                try
                {
                    // Awaits the engine for this one VM. OnEngineLog receives its log output while
                    // it runs.
                    var res = await _host.InvokeAsync("Invoke-BravevanMigrateVmPve", p, OnEngineLog);
                    it.Pb.IsIndeterminate = false;
                    // A cancel seen after the call returns stops the whole loop. The finally still
                    // records this VM as Cancelled, and later VMs are left untouched.
                    if (_cancelRequested) { it.Pb.Value = 0; it.St.Text = "cancelled"; it.St.Foreground = bDim; rep.Status = "Cancelled"; if (it.RollBtn != null) { it.RollBtn.Content = "Clean up"; it.RollBtn.Visibility = Visibility.Visible; } break; }
                    ExtractTarget(res, rep);
                    rep.IntegrityPassed = it.IntegrityPassed; rep.IntegrityOther = it.IntegrityOther;

                    // Success requires EngineStatus to equal "Migrated", ignoring case. Any other
                    // value, including null, is a failure, with a generic error used if the engine
                    // gave none.
                    if (!string.Equals(rep.EngineStatus, "Migrated", StringComparison.OrdinalIgnoreCase))
                    {
                        it.St.Text = "failed"; it.St.Foreground = B("#FF5A5A"); rep.Status = "Failed";
                        if (string.IsNullOrWhiteSpace(rep.Error)) rep.Error = "the engine reported '" + (rep.EngineStatus ?? "no result") + "' - see the activity log";
                        if (it.RollBtn != null) { it.RollBtn.Content = "Clean up"; it.RollBtn.Visibility = Visibility.Visible; }
                        AddLog("w", it.Name, "ERROR: " + rep.Error);
                    }
                    else
                    {
                        it.Pb.Value = 100; it.Done = true;
                        // A trial use is counted only for a successful migration. Failed, skipped
                        // and cancelled VMs do not consume it.
                        if (!L.Licensed) { LicenseGate.RecordMigration(); trialLeft--; RefreshLicenseBadge(); } // count one use of the free trial
                        bool wantOn = chkPowerOn.IsChecked == true;
                        // Only checked when power-on was requested. A VM whose reported state is
                        // not "running" is kept as Done but recorded as "Built (not started)".
                        if (wantOn && !string.Equals(rep.TgtState, "running", StringComparison.OrdinalIgnoreCase))
                        {
                            rep.Status = "Built (not started)";
                            it.St.Text = "built — did not start"; it.St.Foreground = B("#F0A52A");
                            AddLog("w", it.Name, "migration OK, but the VM did not power on (state: " + (string.IsNullOrEmpty(rep.TgtState) ? "unknown" : rep.TgtState) + ") - see the log above. Free resources on the node, then start it.");
                        }
                        else
                        {
                            rep.Status = "Success"; it.St.Text = "✔ done"; it.St.Foreground = bGreen;
                        }
                        if (it.RollBtn != null) { it.RollBtn.Content = "Roll back"; it.RollBtn.Visibility = Visibility.Visible; }
                    }
                }
                catch (Exception ex)
                {
                    // The exception path stops the copy timer itself, because the engine call
                    // ended without a normal result.
                    StopCopyTimer();
                    it.Pb.IsIndeterminate = false;
                    if (_cancelRequested) { it.St.Text = "cancelled"; it.St.Foreground = bDim; rep.Status = "Cancelled"; if (it.RollBtn != null) { it.RollBtn.Content = "Clean up"; it.RollBtn.Visibility = Visibility.Visible; } break; }
                    // Prefers the inner exception's message, falling back to the outer one.
                    it.St.Text = "failed"; it.St.Foreground = B("#FF5A5A"); rep.Status = "Failed"; rep.Error = ex.InnerException?.Message ?? ex.Message;
                    if (it.RollBtn != null) { it.RollBtn.Content = "Clean up"; it.RollBtn.Visibility = Visibility.Visible; }
                    AddLog("w", it.Name, "ERROR: " + (ex.InnerException?.Message ?? ex.Message));
                }
                finally { rep.End = DateTime.Now; UpsertReport(rep); }
            }
            // Logs "cancelled" or "done" depending on whether a cancel was requested during the
            // run.
            AddLog("t", _cancelRequested ? "cancelled" : "done", _cancelRequested ? "migration cancelled" : "all selected VMs processed");
            }
            finally { StopCopyTimer(); StopUpTimer(); _migRunning = false; _activeItem = null; cancelMig.IsEnabled = true; btnSaveReport.IsEnabled = _report.Count > 0; }
        }
    }
}

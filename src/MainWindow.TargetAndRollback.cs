/*
 * Connects to a Proxmox VE target through the engine host, turns its reply into the window's
 * shared node, storage, memory and bridge state, and rolls back one finished migration row on that
 * target. LoadPveAsync calls "Connect-BravevanPveTarget", parses the pipe-separated lists in the
 * first result object, fills the combos and hints, and only then sets _pveConnected and reshapes
 * the stepper. RollbackAsync takes the VMID and node from this run's _report record, asks for
 * confirmation, calls "Invoke-BravevanRollbackPve", and on success marks both the row and the
 * record as rolled back. It refuses to start while _migRunning is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TorleRel
{
    public partial class MainWindow : Window
    {
        // -------------------------------------------------------------- CONNECT PVE ---

        private async Task LoadPveAsync()
        {
            try
            {
                // Disabling the button stops a second connect from overlapping this one; the
                // finally block re-enables it on every exit, including the early returns below.
                btnPveLoad.IsEnabled = false;
                EnsureHost();
                var server = pveHost.Text.Trim();
                if (string.IsNullOrWhiteSpace(server)) { pveState.Text = "enter the Proxmox VE host first"; return; }
                pveState.Foreground = bDim; pveState.Text = "connecting to " + server + " ...";
                // A port that does not parse falls back to 8006, so "abc" gives 8006; a number
                // that parses is used as typed, with no range check.
                int port; if (!int.TryParse(pvePort.Text.Trim(), out port)) port = 8006;

                var pveArgs = new Dictionary<string, object> {
                    { "Server", server }, { "Port", port }, { "User", pveUser.Text.Trim() },
                    { "SshUser", string.IsNullOrWhiteSpace(sshUser.Text) ? "root" : sshUser.Text.Trim() } };
                if (!string.IsNullOrWhiteSpace(sshKeyPath.Text)) pveArgs["SshKeyPath"] = sshKeyPath.Text.Trim();
                // Token mode sends TokenName and TokenSecret and no Password; otherwise only
                // Password is sent, so exactly one credential set goes out.
                if (authToken.IsChecked == true) { pveArgs["TokenName"] = tokenName.Text.Trim(); pveArgs["TokenSecret"] = tokenSecret.Password; }
                else pveArgs["Password"] = pvePass.Password;

                // Any exception from the call lands in the catch, which clears _pveConnected and
                // shows the inner exception's message when there is one.
                var res = await _host.InvokeAsync("Connect-BravevanPveTarget", pveArgs, OnEngineLog);
                var first = res.FirstOrDefault();
                if (first == null) { pveState.Text = "no response from the target"; return; }

                bool clustered = false;             string clusterName = ""; bool quorate = false; string ver = "";
                // Each read has its own try, so a value that fails to convert keeps its default
                // (false or empty) and does not abort the other reads.
                try { clustered  = Convert.ToBoolean(first.Properties["Clustered"]?.Value); } catch { }
                try { clusterName = first.Properties["ClusterName"]?.Value?.ToString() ?? ""; } catch { }
                try { quorate    = Convert.ToBoolean(first.Properties["Quorate"]?.Value); } catch { }
                try { ver        = first.Properties["Version"]?.Value?.ToString() ?? ""; } catch { }

                _pveNodes.Clear();
                // A node entry is name|online|cpus|free|total with an optional address; entries
                // with fewer than five fields are skipped.
                foreach (var x in UnpackStrings(first.Properties["Nodes"]?.Value))
                {
                    var f = x.Split('|');
                    if (f.Length >= 5) {
                        var n = new PveNode { Name = f[0], Online = f[1] == "1" };
                        // If the CPU field does not parse, TryParse writes 0 into Cpus.
                        int.TryParse(f[2], out n.Cpus);
                        // Memory is divided by 1024, so "8192|65536" gives 8.0 GB free and 64.0 GB
                        // total; a negative or unparsable value leaves the field unset.
                        long fm, tm; if (long.TryParse(f[3], out fm) && fm >= 0) n.MemFreeGB = fm / 1024.0;
                                     if (long.TryParse(f[4], out tm) && tm >= 0) n.MemTotalGB = tm / 1024.0;
                        if (f.Length >= 6) n.Address = f[5];          // may be blank
                        _pveNodes.Add(n);
                    }
                }
                _pveStorages.Clear();
                foreach (var x in UnpackStrings(first.Properties["Storages"]?.Value))
                {
                    var f = x.Split('|');
                    // A storage entry needs exactly seven fields (name, type, shared, holds-disks,
                    // format, free, total); any other count is dropped.
                    if (f.Length == 7) {
                        var s = new PveStorage { Name = f[0], Type = f[1], Shared = f[2] == "1",
                            HoldsDisks = f[3] == "1", Format = f[4] };
                        long fr, to; if (long.TryParse(f[5], out fr) && fr >= 0) s.FreeGB = fr / 1024.0;
                                     if (long.TryParse(f[6], out to) && to >= 0) s.TotalGB = to / 1024.0;
                        _pveStorages.Add(s);
                    }
                }
                var bridges = UnpackStrings(first.Properties["Bridges"]?.Value);

                _isCluster    = clustered;
                // Only online nodes count, so the node counts shown in the hints leave out offline
                // nodes.
                _clusterNodes = _pveNodes.Where(n => n.Online).Select(n => n.Name).ToList();

                // Per-node free/total RAM snapshot, keyed by the bare node name.
                _nodeMem.Clear();
                foreach (var n in _pveNodes) _nodeMem[n.Name] = new[] { n.MemFreeGB, n.MemTotalGB };
                // The single host's memory when the target is not a cluster.
                var hostNode = _isCluster ? null : _pveNodes.FirstOrDefault(n => n.Online);
                _hostMemFree  = hostNode != null ? hostNode.MemFreeGB  : -1;
                _hostMemTotal = hostNode != null ? hostNode.MemTotalGB : -1;

                switchCombo.Items.Clear();
                foreach (var b in bridges) switchCombo.Items.Add(b);
                // The first bridge is selected only when nothing is selected yet.
                if (switchCombo.Items.Count > 0 && switchCombo.SelectedIndex < 0) switchCombo.SelectedIndex = 0;
                BuildNetMap();

                // The eligible count drives both the storage combo and the red no-storage warning
                // below.
                var eligible = EligibleStorages();
                storageCombo.Items.Clear();
                foreach (var s in eligible) storageCombo.Items.Add(StorageLabel(s));
                if (storageCombo.Items.Count > 0) storageCombo.SelectedIndex = 0;

                storageSection.Visibility = Visibility.Visible;
                UpdateStorageHint();
                if (_isCluster) {
                    clusterHint.Visibility = Visibility.Visible;
                    clusterHint.Text =
                        "Cluster detected: '" + clusterName + "' (" + _clusterNodes.Count + " node" + (_clusterNodes.Count == 1 ? "" : "s") + " online"
                        + (quorate ? "" : ", NOT QUORATE - VMs cannot be created until quorum returns") + ").  " +
                        "Disks go on the shared storage above; with more than one node, Next opens the Placement step so you can put each VM on a specific node.";
                } else clusterHint.Visibility = Visibility.Collapsed;

                _pveConnected = true;
                // Runs after _isCluster and _pveConnected are set, so it sees the new target's
                // values.
                RefreshStepperShape();

                pveState.Foreground = bGreen;
                string where = !_isCluster ? "standalone node" : "cluster '" + clusterName + "'  ·  " + _clusterNodes.Count + " node(s)";
                pveState.Text = "✔ Proxmox VE " + ver + "  ·  " + where + "  ·  " + eligible.Count + " storage(s)  ·  " + bridges.Count + " bridge(s)";
                // With no eligible storage, this replaces the success text with a red warning, yet
                // _pveConnected stays true.
                if (eligible.Count == 0) { pveState.Foreground = B("#FF5A5A");
                    pveState.Text = "connected, but no storage there accepts VM disks" + (!_isCluster ? " (needs 'images' content)" : " cluster-wide (a cluster needs SHARED storage with 'images' content)"); }
            }
            catch (Exception ex) { _pveConnected = false; pveState.Foreground = B("#FF5A5A"); pveState.Text = "connect failed: " + (ex.InnerException?.Message ?? ex.Message); }
            finally { btnPveLoad.IsEnabled = true; }
        }

        // -------------------------------------------------------------- ROLL BACK ---
        // Undo one finished row on the target and, where its disks were quarantined,
        // un-quarantine the source.

        private async void RollbackAsync(QueueItem item)
        {
            if (item == null) return;
            // Refuses while a migration runs, so a rollback never overlaps a live transfer.
            if (_migRunning) { AddLog("w", "system", "can't roll back while a migration is running - cancel it first."); return; }

            // VMID comes from THIS RUN's record, never a guess.
            var rec = _report.FirstOrDefault(r => r.Name == item.Name);
            // With no record for this name, vmid is 0 and node is empty, and those values reach
            // the confirmation dialog and the engine.
            int vmid = rec != null ? rec.TgtVmId : 0;
            string node = rec != null ? (rec.TgtNode ?? "") : "";
            int driveCount = item.Row?.DiskFiles?.Length ?? 0;
            // The source is un-quarantined only when the first disk path starts with "["; an empty
            // or missing disk list gives false.
            bool unquar = (item.Row?.DiskFiles?.FirstOrDefault() ?? "").StartsWith("[");

            if (!ConfirmRollback(item.Name, vmid, node, driveCount, unquar)) return;

            // The button stays disabled on success and is hidden; only the failure path turns it
            // back on.
            item.RollBtn.IsEnabled = false;
            item.St.Text = "rolling back...";
            item.St.Foreground = bDim;

            var opts = new Dictionary<string, object> {
                { "VmName", item.Name }, { "VmId", vmid }, { "UnquarantineSource", unquar }
            };
            // Node is passed only when the record names one.
            if (!string.IsNullOrWhiteSpace(node)) opts["Node"] = node;

            try
            {
                EnsureHost();
                await _host.InvokeAsync("Invoke-BravevanRollbackPve", opts, OnEngineLog);
                // Clearing Done and the progress bar returns the row to its not-finished state.
                item.St.Text = "rolled back"; item.St.Foreground = bDim; item.Pb.Value = 0; item.Done = false;
                item.RollBtn.Visibility = Visibility.Collapsed;
                // Keep the report honest - the record no longer describes real state.
                var r = _report.FirstOrDefault(x => x.Name == item.Name);
                // Only the first record with this name is updated.
                if (r != null) r.Status = "Rolled back";
            }
            catch (Exception ex) {
                // On failure the report record keeps its old status, and the button is enabled
                // again so the rollback can be retried.
                item.St.Text = "rollback failed"; item.St.Foreground = B("#FF5A5A");
                item.RollBtn.IsEnabled = true;
                AddLog("w", item.Name, "ROLLBACK ERROR: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }
    }
}

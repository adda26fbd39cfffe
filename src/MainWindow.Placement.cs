/*
 * Builds the placement step that sends each selected VM to a cluster node (node mode) or to a
 * storage (storage mode) and shows how full each target would get. PopulatePlacement copies the
 * selected rows into _placeVms and builds one row per VM with a combo and a coloured dot, stored
 * in _placeCombos and _placeDots at the same index as the VM. ApplyTargets and SpreadEvenly depend
 * on that index alignment. Each Target change, whether from a row combo or from ApplyTargets, ends
 * in RenderPlaceCards redrawing the summary cards. _placeUpdating mutes the row handlers while
 * ApplyTargets sets combos itself. The note and summary methods compare the batch's disk or RAM
 * needs with free capacity and flag any overflow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace TorleRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Node-mode banner note: in that mode every disk goes to the one storage chosen on the
        /// Target step, so the whole _placeVms batch is summed against that storage. The text
        /// starts with two spaces, which the caller trims.
        /// </summary>
        private string SharedStorageNote()
        {
            PveStorage st = SelectedStorage();
            if (st == null) return "  No target storage is selected.";
            // A negative FreeGB marks free space that was not read, so no comparison is attempted.
            if (st.FreeGB < 0) return "  Free space on storage '" + st.Name + "' could not be read from the API.";
            // Reads _placeVms, so it must run after PopulatePlacement has refreshed that list.
            // Example: 500 GB free and VMs writing 300 + 250 GB gives need 550, so the over
            // sentence is appended.
            double need = _placeVms.Sum(v => VmWriteGB(st, v));
            string note = string.Format("  Storage {0}: {1:0.#} of {2:0.#} GB free; this batch writes ~{3:0.#} GB as {4}.", st.Name, st.FreeGB, st.TotalGB, need, st.Format);
            if (need > st.FreeGB) note += " That is more than the free space.";
            return note;
        }

        /// <summary>Capacity read-out, one line per storage this run writes to. overAny flags a storage
        /// the batch would fill past its free space. Returns null when nothing is selected or not connected.</summary>
        private string StorageSpaceSummary(out bool overAny)
        {
            // Cleared first so the early null returns report no overflow.
            overAny = false;
            var selected = _rows.Where(r => r.Sel).ToList();
            if (selected.Count == 0 || !_pveConnected) return null;
            var lines = new List<string>();
            // VMs are grouped by the storage StorageForVm resolves for them; a VM with no storage
            // falls into the "" group, which is dropped below when no known storage has that name.
            foreach (var grp in selected.GroupBy(v => StorageForVm(v)?.Name ?? ""))
            {
                var st = _pveStorages.FirstOrDefault(s => s.Name == grp.Key);
                if (st == null) continue;
                double need = grp.Sum(v => VmWriteGB(st, v));
                // Unreadable free space still produces a line but can never set overAny.
                if (st.FreeGB < 0) { lines.Add(string.Format("{0}: free space unreadable / batch writes ~{1:0.#} GB", st.Name, need)); continue; }
                bool over = need > st.FreeGB;
                if (over) overAny = true;
                lines.Add(string.Format("{0}: {1:0.#} GB free / batch writes ~{2:0.#} GB{3}", st.Name, st.FreeGB, need, over ? " (OVER)" : ""));
            }
            // Null also when every group was skipped, so callers treat "no lines" like "nothing to
            // show".
            return lines.Count > 0 ? string.Join("   ·   ", lines) : null;
        }

        /// <summary>
        /// RAM read-out for the batch, with overAny set when any host would be asked for more
        /// memory than it has free. Returns null when nothing is selected, or outside cluster node
        /// mode when host memory was not read.
        /// </summary>
        private string RamHeadroomNote(out bool overAny)
        {
            overAny = false;
            var selected = _rows.Where(r => r.Sel).ToList();
            if (selected.Count == 0) return null;
            // Per-node output needs both node mode and a cluster; all other cases fall through to
            // the single-host comparison.
            if (_placeMode == "node" && _isCluster)
            {
                // Cluster: show per-node headroom for the planned assignment.
                var plan = AssignNodes(selected);
                var lines = new List<string>();
                foreach (var n in _placeTargets)
                {
                    // Nodes whose free memory was not read get no line and cannot raise overAny.
                    if (n.MemFreeGB < 0) continue;
                    // Only VMs that AssignNodes mapped to this node id count, matched
                    // case-insensitively. Example: 32 GB free with 20 + 16 GB assigned gives 36 >
                    // 32, so the line ends in "(OVER)".
                    double need = selected.Where(v => plan.ContainsKey(v) && string.Equals(plan[v], n.Id, StringComparison.OrdinalIgnoreCase)).Sum(VmRamGB);
                    bool over = need > n.MemFreeGB;
                    if (over) overAny = true;
                    lines.Add(string.Format("{0}: {1:0.#} GB free / {2:0.#} GB assigned{3}", n.Primary, n.MemFreeGB, need, over ? " (OVER)" : ""));
                }
                return lines.Count > 0 ? string.Join("   ·   ", lines) : null;
            }
            // A negative _hostMemFree means host memory was not read, which yields null.
            if (_hostMemFree >= 0)
            {
                // Standalone node: one host, so compare the batch's total RAM with its free memory.
                double total = selected.Sum(VmRamGB);
                overAny = total > _hostMemFree;
                return string.Format("{0:0.#} GB free / {1:0.#} GB assigned{2}", _hostMemFree, total, overAny ? " (OVER)" : "");
            }
            return null;
        }

        private void PopulatePlacement()
        {
            // Snapshot of the selection. Every later index into _placeCombos and _placeDots refers
            // to this list.
            _placeVms = _rows.Where(r => r.Sel).ToList();
            bool byNode = _placeMode == "node";

            // A single node or a single storage leaves nothing to choose: hide the placement UI and explain.
            if (_placeTargets.Count <= 1)
            {
                // Collapses every interactive part and shows only the explanatory panel; the early
                // return leaves the row lists and cards as they were.
                placeAssignBar.Visibility = Visibility.Collapsed;
                placeTablePanel.Visibility = Visibility.Collapsed;
                placeCards.Visibility = Visibility.Collapsed;
                placeBanner.Visibility = Visibility.Collapsed;
                placeNothingPanel.Visibility = Visibility.Visible;
                // With no targets at all, the entered host name stands in as the destination.
                string where = _placeTargets.Count == 1
                    ? (byNode ? _placeTargets[0].Primary + " (the only cluster node)" : "storage " + _placeTargets[0].Primary + "  (" + _placeTargets[0].Sub + ")")
                    : pveHost.Text.Trim();
                placeHeading.Text = "Placement";
                placeSub.Text = "";
                placeNothingHead.Text = "Nothing to place here";
                placeNothingBody.Text = "All " + _placeVms.Count + (_placeVms.Count == 1 ? " selected VM " : " selected VMs ")
                    + "will build on " + where + ". There is no per-VM placement to choose here — continue to start the migration.";
                return;
            }
            // Re-shows the panels, because an earlier call with one target may have collapsed
            // them.
            placeNothingPanel.Visibility = Visibility.Collapsed;
            placeAssignBar.Visibility = Visibility.Visible;
            placeTablePanel.Visibility = Visibility.Visible;
            placeCards.Visibility = Visibility.Visible;
            placeBanner.Visibility = Visibility.Visible;
            placeBanner.BorderBrush = B(byNode ? "#3A8C5A" : "#1E6E86");
            placeBanner.Background = B(byNode ? "#0F1E17" : "#0C1A22");

            // Banner: icon + a plain-English explanation, with the capacity note.
            var banner = new DockPanel { VerticalAlignment = VerticalAlignment.Center, LastChildFill = true };
            var icon = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(1.5), BorderBrush = B(byNode ? "#34D07F" : "#2FD6EE"), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            icon.Child = new TextBlock { Text = byNode ? "✓" : "▣", Foreground = B(byNode ? "#34D07F" : "#2FD6EE"), FontWeight = FontWeights.Bold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(icon, Dock.Left); banner.Children.Add(icon);
            // Node mode reports the shared storage and storage mode reports host RAM. Trimming
            // removes the leading spaces, and an empty note adds no extra line.
            string capNote = (byNode ? SharedStorageNote() : HostRamNote()).Trim();
            banner.Children.Add(new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Foreground = bDim, TextWrapping = TextWrapping.Wrap,
                Text = (byNode
                    ? "Proxmox VE cluster — " + _placeTargets.Count + " nodes. Disks land on the shared storage picked on the Target step, so any node can run any VM; pick where each one lives."
                    : "Standalone node — " + _placeTargets.Count + " storages accept VM disks. Each VM's disks land on the storage you pick; the tool flags a storage before it overfills.")
                    + (capNote.Length > 0 ? "\n" + capNote : "") });
            placeBanner.Child = banner;
            placeHeading.Text = byNode ? "Place each VM on a node" : "Place each VM on a storage";
            placeSub.Text = byNode
                ? "Every VM is created directly on the node you choose; its disks go to the shared storage. Spread the batch across the cluster, or send specific VMs to specific nodes."
                : "This node has more than one storage that accepts VM disks. Send each VM to a specific storage, or spread the batch so no single storage fills up.";
            placeTargetHdr.Text = byNode ? "ENDS UP ON (NODE)" : "ENDS UP ON (STORAGE)";
            btnSpread.Content = byNode ? "Spread across nodes" : "Spread across storages";
            btnLetDecide.Content = AutoLabel;

            // Batch picker.
            cboSetAll.Items.Clear();
            // Item 0 is a prompt, so the targets here sit one index after their position in
            // _placeTargets.
            cboSetAll.Items.Add("Set all to…");
            foreach (var n in _placeTargets) cboSetAll.Items.Add(byNode ? n.Primary : n.Primary + "  " + n.Sub);
            cboSetAll.SelectedIndex = 0;

            // The three collections are cleared together so that a row's index keeps matching its
            // VM in _placeVms.
            placeList.Children.Clear();
            _placeCombos.Clear();
            _placeDots.Clear();
            foreach (var v in _placeVms)
            {
                var g = new Grid { Margin = new Thickness(0) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });               // Name
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // OS
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });                // Size
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });               // Places on

                var name = new TextBlock { Text = v.Name, Foreground = B("#E7EDF5"), FontFamily = new FontFamily("Consolas"), FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 10, 4, 10), TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(name, 0); g.Children.Add(name);
                var os = new TextBlock { Text = v.Os, Foreground = bDim, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 10, 4, 10), TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(os, 1); g.Children.Add(os);
                var size = new TextBlock { Text = ((int)Math.Round(VmSizeGB(v))) + " GB", Foreground = B("#C6D0DE"), FontFamily = new FontFamily("Consolas"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4, 10, 4, 10) };
                Grid.SetColumn(size, 2); g.Children.Add(size);

                var placeSp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 8, 12, 8), VerticalAlignment = VerticalAlignment.Center };
                var dot = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
                var combo = new ComboBox { Width = 250, VerticalAlignment = VerticalAlignment.Center };
                // The auto entry comes first and targets follow in _placeTargets order. The
                // selection is set and read through IndexOfTargetId and IdAtIndex.
                combo.Items.Add(AutoLabel);
                // Storage entries show rounded free space, or the storage's Sub text when free
                // space is unknown.
                foreach (var n in _placeTargets) combo.Items.Add(byNode ? n.Primary : n.Primary + "   ·   " + (n.FreeGB >= 0 ? FmtGB(n.FreeGB) + " free" : n.Sub));
                combo.SelectedIndex = IndexOfTargetId(v.Target);
                PaintDot(dot, ColorForId(v.Target));
                // Each handler captures this iteration's v, combo and dot, so a change updates
                // only its own VM and dot.
                combo.SelectionChanged += (s2, e2) =>
                {
                    // Set by ApplyTargets so that programmatic selections do not write Target
                    // again or trigger a render per row.
                    if (_placeUpdating) return;
                    v.Target = IdAtIndex(combo.SelectedIndex);
                    PaintDot(dot, ColorForId(v.Target));
                    RenderPlaceCards();
                };
                placeSp.Children.Add(dot); placeSp.Children.Add(combo);
                Grid.SetColumn(placeSp, 3); g.Children.Add(placeSp);
                var row = new Border { BorderBrush = B("#1B2431"), BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
                placeList.Children.Add(row);
                _placeCombos.Add(combo); _placeDots.Add(dot);
            }
            // Draws the cards for the targets each VM already has.
            RenderPlaceCards();
        }

        private static void PaintDot(Ellipse dot, string hex)
        {
            // Shared by rows and ApplyTargets; the zero-depth shadow in the same colour gives the
            // dot a glow.
            Color c = (Color)ColorConverter.ConvertFromString(hex);
            dot.Fill = new SolidColorBrush(c);
            dot.Effect = new DropShadowEffect { Color = c, BlurRadius = 7, ShadowDepth = 0, Opacity = 0.9 };
        }

        /// <summary>
        /// Rounds to whole gigabytes with group separators, for example 1234.6 gives "1,235 GB";
        /// the separator follows the current culture.
        /// </summary>
        private static string FmtGB(double gb) { return ((long)Math.Round(gb)).ToString("N0") + " GB"; }

        /// <summary>
        /// Bulk assignment: pick receives each VM and its index and returns a target id, which is
        /// written to the VM, its combo and its dot.
        /// </summary>
        private void ApplyTargets(Func<VmRow, int, string> pick)
        {
            // Suppresses the row SelectionChanged handlers during the loop, so the cards are
            // rendered once at the end instead of once per VM.
            _placeUpdating = true;
            for (int i = 0; i < _placeVms.Count; i++)
            {
                string id = pick(_placeVms[i], i);
                _placeVms[i].Target = id;
                _placeCombos[i].SelectedIndex = IndexOfTargetId(id);
                PaintDot(_placeDots[i], ColorForId(id));
            }
            _placeUpdating = false;
            RenderPlaceCards();
        }

        /// <summary>Spread evenly: every target starts EMPTY (planned used = 0) and each VM, heaviest first, goes
        /// to whichever target is currently LEAST full relative to its capacity. Comparing utilization
        /// (planned used / capacity) rather than a blind fill-up keeps the spread even when targets have unequal
        /// capacity. Each VM's weight is the memory it'd allocate (node mode) or its disk size (storage mode).</summary>
        private void SpreadEvenly()
        {
            bool byNode = _placeMode == "node";
            // Planned load per target id, starting at zero regardless of what the VMs currently
            // target.
            var used = _placeTargets.ToDictionary(t => t.Id, t => 0d);
            Func<VmRow, double> weight = byNode ? VmRamGB : VmSizeGB;
            // OrderByDescending is stable, so VMs of equal weight keep their list order.
            var ordered = _placeVms.Select((v, i) => new { v, i }).OrderByDescending(x => weight(x.v)).ToList();
            var choice = new Dictionary<VmRow, string>();
            foreach (var x in ordered)
            {
                // The first target is the fallback when every target scores double.MaxValue.
                string best = _placeTargets[0].Id; double bestUtil = double.MaxValue;
                foreach (var t in _placeTargets)
                {
                    // A target whose free capacity is unknown counts as 1000 GB; one with none free is
                    // full and is never picked while another target is.
                    double cap = byNode ? (t.MemFreeGB >= 0 ? t.MemFreeGB : 1000) : (t.FreeGB >= 0 ? t.FreeGB : 1000);
                    // Dividing by at least 1 stops a very small capacity from inflating the ratio.
                    // Example: A has 64 GB free and B 32 GB, with VMs of 16, 16 and 8 GB. The
                    // first VM ties at 0 and goes to A, since the test is strict less-than. The
                    // second goes to B (0 < 0.25), and the third to A (0.25 < 0.5).
                    double util = cap > 0 ? used[t.Id] / Math.Max(1, cap) : double.MaxValue;
                    if (util < bestUtil) { bestUtil = util; best = t.Id; }
                }
                choice[x.v] = best;
                used[best] += weight(x.v);
            }
            // The choice is keyed by VmRow, so the index argument is ignored.
            ApplyTargets((vm, i) => choice[vm]);
        }

        private void RenderPlaceCards()
        {
            // Rebuilt from scratch on every call: one card per target, plus one card for VMs left
            // on auto.
            placeCards.Items.Clear();
            bool byNode = _placeMode == "node";
            // Starts at 1 so the relative bars never divide by zero. It is the largest per-target
            // disk load and serves as the scale when no capacity is known.
            double maxLoad = 1;
            foreach (var t in _placeTargets) { double l = _placeVms.Where(v => v.Target == t.Id).Sum(v => VmSizeGB(v)); if (l > maxLoad) maxLoad = l; }
            foreach (var t in _placeTargets)
            {
                var list = _placeVms.Where(v => v.Target == t.Id).ToList();
                // Node-mode load is plain disk size. Storage mode uses VmWriteGB against the
                // storage whose name equals the target id.
                double load = byNode ? list.Sum(v => VmSizeGB(v)) : list.Sum(v => { var st = _pveStorages.FirstOrDefault(s => s.Name == t.Id); return VmWriteGB(st, v); });
                bool storageOver = t.HasCapacity && t.FreeGB >= 0 && load > t.FreeGB;
                // With known positive free space, the bar shows load as a percentage of it, capped
                // at 100; otherwise it shows load relative to the heaviest target. Example: 150 GB
                // on 200 GB free gives 75.
                double pct = t.HasCapacity && t.FreeGB > 0 ? Math.Min(100, load / Math.Max(1, t.FreeGB) * 100) : load / maxLoad * 100;
                string meta = t.HasCapacity && t.FreeGB >= 0
                    ? (storageOver ? "over by " + (int)(load - t.FreeGB) + " GB" : (int)(t.FreeGB - load) + " GB left")
                    : (byNode ? "shared storage" : "free space unknown");
                // Node mode: RAM is over when the assigned VMs' memory exceeds this node's free RAM.
                string ramLine = null; bool ramOver = false;
                // When the node's free RAM is known, the bar and the footer switch from disk to
                // RAM. Example: 16 GB free with 20 GB assigned gives a full bar and "over free RAM
                // by 4 GB".
                if (byNode)
                {
                    double alloc = list.Sum(v => VmRamGB(v));
                    if (t.MemFreeGB >= 0)
                    {
                        ramOver = alloc > t.MemFreeGB;
                        ramLine = string.Format("RAM  {0:0.#} of {1:0.#} GB free  ·  assigned {2:0.#} GB", t.MemFreeGB, t.MemTotalGB, alloc);
                        pct = Math.Min(100, alloc / Math.Max(0.1, t.MemFreeGB) * 100);
                        meta = ramOver ? string.Format("over free RAM by {0:0.#} GB", alloc - t.MemFreeGB) : string.Format("{0:0.#} GB RAM left", t.MemFreeGB - alloc);
                    }
                    else ramLine = "RAM  could not be read from this node";
                }
                // The card turns red when either disk or RAM is over.
                placeCards.Items.Add(BuildCard(t.ColorHex, t.Primary, byNode ? "" : t.Sub, list.Count, load, storageOver || ramOver, pct, meta, ramLine, ramOver));
            }
            // An empty Target is the auto choice, resolved outside this step.
            int unassigned = _placeVms.Count(v => string.IsNullOrEmpty(v.Target));
            if (unassigned > 0)
            {
                double unassignedLoad = _placeVms.Where(v => string.IsNullOrEmpty(v.Target)).Sum(v => VmSizeGB(v));
                // Scaled by maxLoad, which does not include auto VMs, so pct can exceed 100;
                // BuildCard clamps it.
                placeCards.Items.Add(BuildCard("#5B6980", byNode ? "auto — most free RAM" : (SelectedStorage()?.Name ?? "target-step storage"), "", unassigned, unassignedLoad, false, unassignedLoad / maxLoad * 100, byNode ? "chosen at migration" : "from the Target step"));
            }
        }

        /// <summary>
        /// Builds one summary card: a header with dot, name, optional sub text and VM count, an
        /// optional RAM line, a fill bar, and a footer with the rounded GB total and the meta text.
        /// When over is set, the border, bar and GB text turn red.
        /// </summary>
        private UIElement BuildCard(string colorHex, string primary, string sub, int count, double gb, bool over, double pct, string meta, string ramLine = null, bool ramOver = false)
        {
            Color c = (Color)ColorConverter.ConvertFromString(colorHex);
            var card = new Border { BorderBrush = B(over ? "#8A3A3A" : "#2A3648"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Background = B("#131A24"), Padding = new Thickness(13, 12, 14, 12), Margin = new Thickness(0, 0, 12, 0) };
            var col = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Fill = new SolidColorBrush(c) };
            head.Children.Add(dot);
            head.Children.Add(new TextBlock { Text = primary, Foreground = B("#E7EDF5"), FontFamily = new FontFamily("Consolas"), FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            if (!string.IsNullOrEmpty(sub)) head.Children.Add(new TextBlock { Text = "  " + sub, Foreground = B("#5B6980"), FontFamily = new FontFamily("Consolas"), FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(new TextBlock { Text = count + (count == 1 ? " VM" : " VMs"), Foreground = bDim, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            col.Children.Add(head);
            if (ramLine != null)
                col.Children.Add(new TextBlock { Text = ramLine, Foreground = ramOver ? B("#FF5A5A") : bDim, FontFamily = new FontFamily("Consolas"), FontSize = 11.5, FontWeight = ramOver ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 7, 0, 0) });
            var track = new Border { Height = 7, CornerRadius = new CornerRadius(4), Background = B("#0B0F17"), BorderBrush = bLine, BorderThickness = new Thickness(1), Margin = new Thickness(0, 9, 0, 8), ClipToBounds = true };
            var barGrid = new Grid();
            // pct is clamped to 0..100, and two star columns split the track in proportion. For
            // example, 75 gives 75* filled and 25* empty.
            double fill = Math.Max(0, Math.Min(100, pct));
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fill, GridUnitType.Star) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - fill, GridUnitType.Star) });
            var fillBar = new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(over ? (Color)ColorConverter.ConvertFromString("#FF5A5A") : c) };
            Grid.SetColumn(fillBar, 0); barGrid.Children.Add(fillBar);
            track.Child = barGrid; col.Children.Add(track);
            // With LastChildFill off, the meta text docks to the right edge instead of stretching
            // over the free space.
            var footer = new DockPanel { LastChildFill = false };
            var left = new TextBlock { Text = ((int)Math.Round(gb)) + " GB", Foreground = over ? B("#FF5A5A") : bDim, FontFamily = new FontFamily("Consolas"), FontSize = 11.5, FontWeight = over ? FontWeights.SemiBold : FontWeights.Normal };
            DockPanel.SetDock(left, Dock.Left); footer.Children.Add(left);
            var right = new TextBlock { Text = meta, Foreground = B("#5B6980"), FontFamily = new FontFamily("Consolas"), FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            DockPanel.SetDock(right, Dock.Right); footer.Children.Add(right);
            col.Children.Add(footer);
            card.Child = col;
            return card;
        }
    }
}

using System.ComponentModel;

namespace TorleRel
{
    // One source VM as the engine reports it, plus the user's choices (Sel, Target).
    public sealed class VmRow : INotifyPropertyChanged
    {
        private bool _sel;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Sel
        {
            get { return _sel; }
            set { if (_sel == value) return; _sel = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Sel))); }
        }
        public string Name { get; set; }
        public string Os { get; set; }
        public int Cpu { get; set; }
        public double MemGB { get; set; }
        public double DiskGb { get; set; }
        public string[] DiskFiles { get; set; } = new string[0];
        public string[] Networks { get; set; } = new string[0];
        // ready, prep, user or manual
        public string Status { get; set; }
        public string Reason { get; set; }
        public bool NeedsFix { get; set; }
        // placement id (node or storage name); "" = automatic
        public string Target { get; set; } = "";
    }
}

/*
 * Holds mouse emulation settings: an enable flag gated by CanEnable, and a choice from a list of
 * numbered options. User edits raise ConfigChanged. LoadSilently rebuilds the option list when the
 * count changes, then applies the enable flag and the selection. During that load the CanEnable
 * gate is bypassed and ConfigChanged is not raised. Active is a status flag for bindings only.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FenviFen
{
    public sealed class MouseFunkyOption
    {
        public string Name { get; set; }
        public byte Index { get; set; }
        /// <summary>
        /// ToString returns Name, so a list control with no template shows the option's display
        /// text.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public sealed class MouseEmuViewModel : INotifyPropertyChanged
    {
        private bool _suppress;
        private bool _canEnable = true;
        private string _blockedReason = "";

        public ObservableCollection<MouseFunkyOption> FunkyOptions { get; } = new ObservableCollection<MouseFunkyOption>();

        /// <summary>
        /// While false, Enabled cannot be switched on (except during a silent load).
        /// The current Enabled value is left as it is.
        /// </summary>
        public bool CanEnable
        {
            get { return _canEnable; }
            set
            {
                if (_canEnable != value)
                {
                    _canEnable = value;
                    OnChanged("CanEnable");
                    OnChanged("EnableBlockedVisible");
                }
            }
        }

        /// <summary>
        /// This is the inverse of CanEnable, which is why CanEnable's setter notifies it too.
        /// </summary>
        public bool EnableBlockedVisible { get { return !_canEnable; } }

        public string BlockedReason
        {
            get { return _blockedReason; }
            set { if (_blockedReason != value) { _blockedReason = value; OnChanged("BlockedReason"); } }
        }

        private bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // Hard gate: refuse to turn the toggle on while enabling is blocked.
                if (value && !_canEnable && !_suppress) return;
                // Turning the flag off always passes the gate, so it is stored and reported even
                // while CanEnable is false.
                if (_enabled != value) { _enabled = value; OnChanged("Enabled"); Raise(); }
            }
        }

        private MouseFunkyOption _selectedFunky;
        public MouseFunkyOption SelectedFunky
        {
            get { return _selectedFunky; }
            set
            {
                // This compares by reference, so the value should be an instance taken from
                // FunkyOptions.
                if (!ReferenceEquals(_selectedFunky, value))
                {
                    _selectedFunky = value;
                    OnChanged("SelectedFunky");
                    Raise();
                }
            }
        }

        // Index of the selected option, 0 when none is selected.
        public byte FunkyIndex { get { return _selectedFunky == null ? (byte)0 : _selectedFunky.Index; } }

        private bool _active;
        public bool Active
        {
            get { return _active; }
            set { if (_active != value) { _active = value; OnChanged("Active"); } }
        }

        public System.Action ConfigChanged { get; set; }

        private void Raise() { if (!_suppress && ConfigChanged != null) ConfigChanged(); }

        public void LoadSilently(bool enabled, byte funkyIndex, byte funkyCount)
        {
            _suppress = true;
            // A count of 0 leaves the list as it is. A matching count keeps the existing
            // instances, so the current selection reference stays valid.
            if (funkyCount > 0 && FunkyOptions.Count != funkyCount)
            {
                FunkyOptions.Clear();
                for (byte i = 0; i < funkyCount; i++)
                {
                    // Names are one-based and indexes zero-based; a count of 3 gives "Funky 1" to
                    // "Funky 3" with indexes 0 to 2.
                    FunkyOptions.Add(new MouseFunkyOption { Name = "Funky " + (i + 1).ToString(), Index = i });
                }
            }

            // _suppress is set here, so a loaded true value is stored even when CanEnable is
            // false.
            Enabled = enabled;
            MouseFunkyOption match = null;
            foreach (MouseFunkyOption o in FunkyOptions)
            {
                if (o.Index == funkyIndex) { match = o; break; }
            }
            // An index with no match falls back to the first option, so index 5 with 3 options
            // selects "Funky 1". An empty list gives null.
            SelectedFunky = match ?? (FunkyOptions.Count > 0 ? FunkyOptions[0] : null);
            _suppress = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

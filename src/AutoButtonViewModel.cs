/*
 * Holds an enable flag and a speed setting in whole km/h for an automatic button feature. Each
 * edit notifies bindings and, outside LoadSilently, the owner through ConfigChanged. Active is a
 * status flag that only updates bindings.
 */
using System;
using System.ComponentModel;

namespace FenviFen
{
    public sealed class AutoButtonViewModel : INotifyPropertyChanged
    {
        private bool _suppress;
        private bool _enabled;
        private int _speedKmh = 50;

        public Action ConfigChanged { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set { if (_enabled != value) { _enabled = value; OnChanged("Enabled"); Raise(); } }
        }

        public int SpeedKmh
        {
            get { return _speedKmh; }
            // SpeedText is derived from the speed, so both properties are notified; 50 shows as
            // "50 km/h".
            set { if (_speedKmh != value) { _speedKmh = value; OnChanged("SpeedKmh"); OnChanged("SpeedText"); Raise(); } }
        }
        public string SpeedText { get { return _speedKmh.ToString() + " km/h"; } }

        private bool _active;
        public bool Active
        {
            get { return _active; }
            // Active never calls Raise, so status updates are not reported as config edits.
            set { if (_active != value) { _active = value; OnChanged("Active"); } }
        }

        private void Raise() { if (!_suppress && ConfigChanged != null) ConfigChanged(); }

        /// <summary>WHEEL/PRESET load only — never Raise.</summary>
        public void LoadSilently(bool enabled, int speedKmh)
        {
            _suppress = true;
            Enabled = enabled;
            SpeedKmh = speedKmh;
            _suppress = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

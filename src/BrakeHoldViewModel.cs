/*
 * Holds brake-hold settings: an enable flag, a level in hundredths of a percent, and a speed in
 * whole km/h. It also holds a status Active flag and an assign-mode toggle driven by two commands.
 * Setting edits raise ConfigChanged, while assign-mode changes raise the separate
 * AssignModeChanged. Both are suppressed during LoadSilently, which never touches AssignMode.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace FenviFen
{
    public sealed class BrakeHoldViewModel : INotifyPropertyChanged
    {
        private bool _suppress;
        private int _level = 6000;   // hundredths of %
        private int _speedKmh = 5;   // whole km/h
        private bool _enabled;

        public Action ConfigChanged { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set { if (_enabled != value) { _enabled = value; OnChanged("Enabled"); Raise(); } }
        }

        public int Level
        {
            get { return _level; }
            set { if (_level != value) { _level = value; OnChanged("Level"); OnChanged("LevelText"); Raise(); } }
        }
        /// <summary>
        /// The level is divided by 100 and formatted with no decimals, so 6000 shows "60%" and 1234
        /// shows "12%".
        /// </summary>
        public string LevelText { get { return (_level / 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%"; } }

        public int SpeedKmh
        {
            get { return _speedKmh; }
            set { if (_speedKmh != value) { _speedKmh = value; OnChanged("SpeedKmh"); OnChanged("SpeedText"); Raise(); } }
        }
        public string SpeedText { get { return _speedKmh.ToString() + " km/h"; } }

        private bool _active;
        public bool Active
        {
            get { return _active; }
            set { if (_active != value) { _active = value; OnChanged("Active"); } }
        }

        // Assign mode toggle; AssignModeChanged fires on every change outside a silent load.
        public Action AssignModeChanged { get; set; }
        public ICommand ActivateAssignCommand { get; }
        public ICommand StopAssignCommand { get; }
        private bool _assignMode;
        public bool AssignMode
        {
            get { return _assignMode; }
            set
            {
                // Toggling assign mode never calls Raise, so it is not reported as a config edit.
                if (_assignMode != value)
                {
                    _assignMode = value;
                    OnChanged("AssignMode");
                    if (!_suppress && AssignModeChanged != null) AssignModeChanged();
                }
            }
        }

        public BrakeHoldViewModel()
        {
            // The command parameter is ignored; each command just sets AssignMode, and the setter
            // does the notifying.
            ActivateAssignCommand = new RelayCommand(_ => AssignMode = true);
            StopAssignCommand = new RelayCommand(_ => AssignMode = false);
        }

        private void Raise() { if (!_suppress && ConfigChanged != null) ConfigChanged(); }

        /// <summary>WHEEL/PRESET load — never Raise. AssignMode deliberately not loaded (always starts off).</summary>
        public void LoadSilently(bool enabled, int level, int speedKmh)
        {
            // _suppress keeps each setter's Raise quiet while still notifying bindings.
            _suppress = true;
            Enabled = enabled;
            Level = level;
            SpeedKmh = speedKmh;
            _suppress = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

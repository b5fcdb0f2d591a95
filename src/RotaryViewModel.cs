/*
 * Defines the entries for the Rotary editor's combos and a per-rotary view model whose mode combo
 * reports user changes. Setting SelectedMode raises PropertyChanged. Unless suppressed, it also
 * calls ModeChanged with the rotary's Index and the chosen PositionMode. SetModeSilently sets that
 * suppression, so a mode loaded from the device updates the view without being sent back.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace FenviFen
{
    /// <summary>Entry of the Rotary tab's combo: an encoder or an analog position rotary.</summary>
    public sealed class RotaryOption
    {
        public byte Index { get; set; }
        public string Name { get; set; }
        public int PositionCount { get; set; }   // > 0 for an analog (absolute) rotary
        public override string ToString() { return Name; }
    }

    public sealed class CombiModeOption
    {
        public string Name { get; set; }
        public byte Value { get; set; }
        public override string ToString() { return Name; }
    }

    public sealed class RotaryModeOption
    {
        public string Name { get; set; }
        public bool PositionMode { get; set; }
        public override string ToString() { return Name; }
    }

    /// <summary>
    /// View model behind the Input-tab Rotary editor: encoder or position mode.
    /// Mode changes notify the tab.
    /// </summary>
    public sealed class RotaryViewModel : INotifyPropertyChanged
    {
        public int Index { get; set; }                  // rotary index on the device
        public string DisplayName { get; set; }
        public string FeaturesText { get; set; }
        public List<RotaryModeOption> ModeOptions { get; } = new List<RotaryModeOption>
        {
            new RotaryModeOption{ Name = "Encoder", PositionMode = false },
            new RotaryModeOption{ Name = "Position", PositionMode = true },
        };

        bool _suppress;
        RotaryModeOption _selectedMode;
        public RotaryModeOption SelectedMode
        {
            get { return _selectedMode; }
            // ModeChanged runs only when the value differs from the current one, is not null, and
            // _suppress is off.
            set { if (_selectedMode != value) { _selectedMode = value; OnChanged("SelectedMode"); if (!_suppress && value != null && ModeChanged != null) ModeChanged(Index, value.PositionMode); } }
        }
        /// <summary>
        /// Selects the first option whose PositionMode matches. With the two fixed options, false
        /// picks "Encoder" and true picks "Position". If that option is already selected, nothing
        /// is raised.
        /// </summary>
        public void SetModeSilently(bool positionMode)
        {
            _suppress = true;
            foreach (RotaryModeOption o in ModeOptions)
                if (o.PositionMode == positionMode) { SelectedMode = o; break; }
            // Cleared again so that later user selections are reported.
            _suppress = false;
        }
        /// <summary>
        /// Takes the rotary Index first so that one handler can serve several rotaries.
        /// </summary>
        public System.Action<int, bool> ModeChanged { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }
}

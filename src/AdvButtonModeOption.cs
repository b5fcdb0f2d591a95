/*
 * Holds the advanced button settings for one input: a mode picked from a fixed option list, a
 * pulse count from 1 to 12, and a target input slot. User edits reach the owner through
 * ConfigChanged. The target slot's assign request goes to the row's AssignRequested together with
 * a callback that stores the chosen index and then raises the change. LoadSilently applies stored
 * values with _suppress set, so bindings still get PropertyChanged but ConfigChanged stays quiet.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace FenviFen
{
    public sealed class AdvButtonModeOption
    {
        public string Name { get; set; }
        public byte Mode { get; set; }
        /// <summary>
        /// ToString returns Name, so a list control with no item template shows the display text.
        /// </summary>
        public override string ToString() { return Name; }
    }

    /// <summary>
    /// One row per calibrated wheel input: press state and button-mode settings.
    /// </summary>
    public sealed class AdvButtonRowViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isPressed;
        private bool _suppress;
        private AdvButtonModeOption _mode;
        private int _pulse = 1;

        public int BitIndex { get; set; }
        /// <summary>
        /// The label is one-based, so BitIndex 0 shows "Input 1".
        /// </summary>
        public string Label { get { return "Input " + (BitIndex + 1).ToString(); } }
        public bool IsPressed
        {
            get { return _isPressed; }
            // This only notifies bindings and never calls Raise, so live press updates do not
            // count as a settings edit.
            set { if (_isPressed != value) { _isPressed = value; OnChanged("IsPressed"); } }
        }

        /// <summary>
        /// Each row builds its own option instances, and SelectedMode compares by reference, so any
        /// value assigned to it must come from this row's ModeOptions.
        /// </summary>
        public List<AdvButtonModeOption> ModeOptions { get; } = new List<AdvButtonModeOption>
        {
            new AdvButtonModeOption { Name = "Normal", Mode = FenviFenHidClient.AdvModeNormal },
            new AdvButtonModeOption { Name = "Toggle", Mode = FenviFenHidClient.AdvModeToggle },
            new AdvButtonModeOption { Name = "Double latch", Mode = FenviFenHidClient.AdvModeDoubleLatch },
            new AdvButtonModeOption { Name = "Multi-pulse", Mode = FenviFenHidClient.AdvModeMultiPulse },
            new AdvButtonModeOption { Name = "Linked multi-pulse", Mode = FenviFenHidClient.AdvModeLinkedPulse },
            new AdvButtonModeOption { Name = "Double-shift protection", Mode = FenviFenHidClient.AdvModeDblShift },
        };

        public List<int> PulseOptions { get; } = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };

        /// <summary>Multi-pulse and linked multi-pulse show Pulse count,
        /// Linked multi-pulse also shows the target — all other modes hide both.</summary>
        public AssignSlotViewModel Target { get; }

        public Action<AssignSlotViewModel, Action<byte>> AssignRequested { get; set; }
        public Action<AdvButtonRowViewModel> ConfigChanged { get; set; }

        public AdvButtonRowViewModel()
        {
            Target = new AssignSlotViewModel
            {
                Caption = "Target:",
                AssignRequested = delegate(AssignSlotViewModel s)
                {
                    // The slot only changes when the owner invokes the callback with the chosen
                    // index, and that invocation raises ConfigChanged; with no handler set, the
                    // request does nothing.
                    if (AssignRequested != null)
                        AssignRequested(s, delegate(byte idx) { s.Index = idx; Raise(); });
                },
                ClearRequested = delegate(AssignSlotViewModel s)
                {
                    // Clearing stores 255 and counts as a user edit.
                    s.Index = 255;
                    Raise();
                },
            };
        }
        public AdvButtonModeOption SelectedMode
        {
            get { return _mode; }
            set
            {
                // Reassigning the same instance does nothing; a new mode also notifies
                // PulseVisible and TargetVisible because both are derived from _mode.
                if (!ReferenceEquals(_mode, value))
                {
                    _mode = value;
                    OnChanged("SelectedMode");
                    OnChanged("PulseVisible");
                    OnChanged("TargetVisible");
                    Raise();
                }
            }
        }

        /// <summary>
        /// For example, Multi-pulse gives true, Normal gives false, and no selection gives false.
        /// </summary>
        public bool PulseVisible { get { return _mode != null && (_mode.Mode == FenviFenHidClient.AdvModeMultiPulse || _mode.Mode == FenviFenHidClient.AdvModeLinkedPulse); } }
        /// <summary>Linked multi-pulse only — multi-pulse has no target input.</summary>
        public bool TargetVisible { get { return _mode != null && _mode.Mode == FenviFenHidClient.AdvModeLinkedPulse; } }

        /// <summary>
        /// Falls back to AdvModeNormal when nothing is selected, so callers always get a byte.
        /// </summary>
        public byte ModeValue { get { return _mode == null ? FenviFenHidClient.AdvModeNormal : _mode.Mode; } }
        public byte TargetValue { get { return Target.Index; } }

        public int PulseCount
        {
            get { return _pulse; }
            set { if (_pulse != value) { _pulse = value; OnChanged("PulseCount"); Raise(); } }
        }

        private void Raise()
        {
            // _suppress is true only inside LoadSilently, which keeps loaded values from being
            // reported as edits.
            if (!_suppress && ConfigChanged != null) ConfigChanged(this);
        }

        public void LoadSilently(byte mode, int pulse, byte target)
        {
            _suppress = true;
            // If no option matches the mode byte, SelectedMode keeps its previous value.
            foreach (AdvButtonModeOption o in ModeOptions)
            {
                if (o.Mode == mode) { SelectedMode = o; break; }
            }
            // An out-of-range pulse becomes 1, so 0 or 13 load as 1 and 7 stays 7.
            PulseCount = pulse >= 1 && pulse <= 12 ? pulse : 1;
            Target.Index = target;
            _suppress = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

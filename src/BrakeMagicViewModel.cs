/*
 * Holds brake settings: an enable flag, a brake-button slot, a level in hundredths of a percent,
 * and +5% and −5% adjust slots with their own enable flag. Active and Output are status values
 * that only update bindings. User edits raise ConfigChanged. SetLevelSilently updates only the
 * level, while LoadSilently applies every setting; neither reports an edit. All three slots share
 * one assign and clear pair, which routes through the owner's AssignRequested callback.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace FenviFen
{
    public sealed class BrakeMagicViewModel : INotifyPropertyChanged
    {
        private bool _suppress;
        private int _level = 5000;   // hundredths of %
        private bool _enabled;
        private bool _adjustEnabled;  // +/-5% button enable

        public AssignSlotViewModel Button { get; }
        public AssignSlotViewModel Inc { get; }
        public AssignSlotViewModel Dec { get; }
        public Action<AssignSlotViewModel, Action<byte>> AssignRequested { get; set; }
        public Action ConfigChanged { get; set; }
        public Action<string> DuplicateWarning { get; set; }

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
        /// For example, 5000 is divided by 100 and shown as "50%".
        /// </summary>
        public string LevelText { get { return (_level / 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%"; } }

        /// <summary>Shared-preset load only — never Raise.</summary>
        public void SetLevelSilently(int level)
        {
            // This writes the field directly, so no Raise can happen even outside LoadSilently,
            // but bindings still see Level and LevelText change.
            if (_level != level) { _level = level; OnChanged("Level"); OnChanged("LevelText"); }
        }

        // Enables the +/-5% buttons; the brake button itself is unaffected.
        public bool AdjustEnabled
        {
            get { return _adjustEnabled; }
            set { if (_adjustEnabled != value) { _adjustEnabled = value; OnChanged("AdjustEnabled"); Raise(); } }
        }

        private bool _active;
        public bool Active
        {
            get { return _active; }
            set { if (_active != value) { _active = value; OnChanged("Active"); } }
        }

        private int _output;
        public int Output
        {
            get { return _output; }
            // Output is a status value and never calls Raise; 7500 shows as "75%" in OutputText.
            set { if (_output != value) { _output = value; OnChanged("Output"); OnChanged("OutputText"); } }
        }
        public string OutputText { get { return (_output / 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%"; } }

        public BrakeMagicViewModel()
        {
            Button = new AssignSlotViewModel { Caption = "Brake button:" };
            Inc = new AssignSlotViewModel { Caption = "+5%" };
            Dec = new AssignSlotViewModel { Caption = "−5%" };
            // The same handlers serve all three slots, and each handler gets the slot it acts on
            // as its argument.
            foreach (AssignSlotViewModel s in new[] { Button, Inc, Dec })
            {
                s.AssignRequested = RequestAssign;
                s.ClearRequested = RequestClear;
            }
        }

        private void RequestAssign(AssignSlotViewModel slot)
        {
            // The slot keeps its old index until the owner invokes the callback; that invocation
            // stores the index and reports the edit.
            if (AssignRequested != null)
                AssignRequested(slot, delegate(byte idx) { slot.Index = idx; Raise(); });
        }

        private void RequestClear(AssignSlotViewModel slot)
        {
            // 255 is stored for an empty slot.
            slot.Index = 255;
            Raise();
        }

        private void Raise()
        {
            if (!_suppress && ConfigChanged != null) ConfigChanged();
        }

        /// <summary>WHEEL/PRESET load only — never Raise.</summary>
        public void LoadSilently(bool enabled, byte buttonIdx, int level, bool adjustEnabled, byte incIdx, byte decIdx)
        {
            // Slot indices are written directly, and the setters' Raise calls are blocked by
            // _suppress, so the whole load produces no ConfigChanged.
            _suppress = true;
            Enabled = enabled;
            Button.Index = buttonIdx;
            Level = level;
            AdjustEnabled = adjustEnabled;
            Inc.Index = incIdx;
            Dec.Index = decIdx;
            _suppress = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

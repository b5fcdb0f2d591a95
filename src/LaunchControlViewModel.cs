/*
 * Holds launch-control settings: an enable flag, a launch-button slot, a bite point in hundredths
 * of a percent, and a release time in milliseconds. It also holds eight adjust slots with their
 * own enable flag, plus the status values Active, Preparing and Output. User edits raise
 * ConfigChanged, while SetLiveAdjustSilently and LoadSilently change values without reporting an
 * edit. AdjustSlots fixes the order used by both AdjustInputIndices and LoadSilently. The launch
 * button is handled apart from that list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace FenviFen
{
    public sealed class LaunchControlViewModel : INotifyPropertyChanged
    {
        private bool _suppress;
        private bool _enabled;
        private int _bitePoint = 5000;   // hundredths of %
        private int _releaseMs = 2000;   // ms
        private bool _active;
        private bool _preparing;
        private int _output;             // hundredths of %
        private bool _adjustEnabled;

        /// <summary>
        /// The launch button is not part of AdjustSlots, so it is saved and loaded through its own
        /// buttonIdx value.
        /// </summary>
        public AssignSlotViewModel Button { get; }
        public Action<AssignSlotViewModel, Action<byte>> AssignRequested { get; set; }
        public Action ConfigChanged { get; set; }

        // Bite-point adjust assigns — each is its own AssignSlot.
        public AssignSlotViewModel BiteUp10 { get; }
        public AssignSlotViewModel BiteDn10 { get; }
        public AssignSlotViewModel BiteUp1 { get; }
        public AssignSlotViewModel BiteDn1 { get; }
        public AssignSlotViewModel BiteUp01 { get; }
        public AssignSlotViewModel BiteDn01 { get; }
        // Release-time adjust assigns.
        public AssignSlotViewModel TimeUp { get; }
        public AssignSlotViewModel TimeDn { get; }
        // Every adjust-button slot, in AdjustInputIndices order.
        public List<AssignSlotViewModel> AdjustSlots { get; }

        public bool AdjustEnabled
        {
            get { return _adjustEnabled; }
            set { if (_adjustEnabled != value) { _adjustEnabled = value; OnChanged("AdjustEnabled"); Raise(); } }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { if (_enabled != value) { _enabled = value; OnChanged("Enabled"); Raise(); } }
        }

        public int BitePoint
        {
            get { return _bitePoint; }
            set
            {
                // BitePointText is derived from the bite point, so it is notified as well.
                if (_bitePoint != value) { _bitePoint = value; OnChanged("BitePoint"); OnChanged("BitePointText"); Raise(); }
            }
        }
        /// <summary>
        /// For example, 5000 is divided by 100 and shown as "50%".
        /// </summary>
        public string BitePointText { get { return (_bitePoint / 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%"; } }

        public int ReleaseMs
        {
            get { return _releaseMs; }
            set
            {
                // ReleaseText is derived from the release time, so it is notified too.
                if (_releaseMs != value) { _releaseMs = value; OnChanged("ReleaseMs"); OnChanged("ReleaseText"); Raise(); }
            }
        }
        /// <summary>
        /// The milliseconds are divided by 1000 and shown with one decimal, so 2000 shows "2.0 s"
        /// and 1500 shows "1.5 s".
        /// </summary>
        public string ReleaseText { get { return (_releaseMs / 1000.0).ToString("F1", CultureInfo.InvariantCulture) + " s"; } }

        /// <summary>Shared-preset load only — never Raise (loading doesn't send config).</summary>
        public void SetLiveAdjustSilently(int bitePoint, int releaseMs)
        {
            // Both fields are written directly with no Raise, so this never reports an edit,
            // whether or not _suppress is set; bindings still update.
            if (_bitePoint != bitePoint) { _bitePoint = bitePoint; OnChanged("BitePoint"); OnChanged("BitePointText"); }
            if (_releaseMs != releaseMs) { _releaseMs = releaseMs; OnChanged("ReleaseMs"); OnChanged("ReleaseText"); }
        }

        public bool Active
        {
            get { return _active; }
            set { if (_active != value) { _active = value; OnChanged("Active"); } }
        }

        /// <summary>
        /// A status flag like Active; it only notifies bindings.
        /// </summary>
        public bool Preparing
        {
            get { return _preparing; }
            set { if (_preparing != value) { _preparing = value; OnChanged("Preparing"); } }
        }

        public int Output
        {
            get { return _output; }
            set { if (_output != value) { _output = value; OnChanged("Output"); OnChanged("OutputText"); } }
        }
        public string OutputText { get { return (_output / 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%"; } }

        public LaunchControlViewModel()
        {
            Button = new AssignSlotViewModel { Caption = "Launch button:" };
            BiteUp10 = new AssignSlotViewModel { Caption = "Bite-point +10%" };
            BiteDn10 = new AssignSlotViewModel { Caption = "Bite-point −10%" };
            BiteUp1 = new AssignSlotViewModel { Caption = "Bite-point +1%" };
            BiteDn1 = new AssignSlotViewModel { Caption = "Bite-point −1%" };
            BiteUp01 = new AssignSlotViewModel { Caption = "Bite-point +0.1%" };
            BiteDn01 = new AssignSlotViewModel { Caption = "Bite-point −0.1%" };
            TimeUp = new AssignSlotViewModel { Caption = "Time +0.1s" };
            TimeDn = new AssignSlotViewModel { Caption = "Time −0.1s" };
            // This order matches the byte positions in AdjustInputIndices and the loop in
            // LoadSilently.
            AdjustSlots = new List<AssignSlotViewModel>
                { BiteUp10, BiteDn10, BiteUp1, BiteDn1, BiteUp01, BiteDn01, TimeUp, TimeDn };
            foreach (AssignSlotViewModel s in AdjustSlots)
            {
                s.AssignRequested = RequestAssign;
                s.ClearRequested = RequestClear;
            }
            // The launch button gets the same handlers as the adjust slots, but separately,
            // because it is not in AdjustSlots.
            Button.AssignRequested = RequestAssign;
            Button.ClearRequested = RequestClear;
        }

        private void RequestAssign(AssignSlotViewModel slot)
        {
            // With no owner handler, the request does nothing; otherwise the slot changes only
            // when the callback is invoked.
            if (AssignRequested != null)
                AssignRequested(slot, delegate(byte idx) { slot.Index = idx; Raise(); });
        }

        private void RequestClear(AssignSlotViewModel slot)
        {
            // Clearing stores 255 and reports the edit.
            slot.Index = 255;
            Raise();
        }

        private void Raise()
        {
            if (!_suppress && ConfigChanged != null) ConfigChanged();
        }

        /// <summary>Ordered input index bytes: BITE_P10, BITE_M10, BITE_P1, BITE_M1, P01, M01, TIME_P01, TIME_M01.</summary>
        public byte[] AdjustInputIndices()
        {
            // Byte i is AdjustSlots[i].Index, for all eight positions.
            return new byte[] {
                BiteUp10.Index, BiteDn10.Index,
                BiteUp1.Index, BiteDn1.Index,
                BiteUp01.Index, BiteDn01.Index,
                TimeUp.Index, TimeDn.Index
            };
        }

        /// <summary>WHEEL/PRESET load only — never Raise (loading doesn't send config).</summary>
        public void LoadSilently(bool enabled, byte buttonIdx, int bitePoint, int releaseMs, bool adjustEnabled, byte[] adjustInputs)
        {
            // With _suppress set, every setter below still notifies bindings, but none raises
            // ConfigChanged.
            _suppress = true;
            Enabled = enabled;
            Button.Index = buttonIdx;
            BitePoint = bitePoint;
            ReleaseMs = releaseMs;
            AdjustEnabled = adjustEnabled;
            // A null array leaves every adjust slot untouched. A short array updates only its
            // leading slots; for example, 3 bytes set BiteUp10, BiteDn10 and BiteUp1. Extra bytes
            // are ignored.
            if (adjustInputs != null)
            {
                for (int i = 0; i < AdjustSlots.Count && i < adjustInputs.Length; i++)
                    AdjustSlots[i].Index = adjustInputs[i];
            }
            _suppress = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

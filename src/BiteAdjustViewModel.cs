/*
 * Holds the enable flag and eight input slots for bite-point adjustment: previous and next preset,
 * plus up and down steps of 0.1, 1 and 10 percent. Every slot shares one assign handler and one
 * clear handler. Assigning goes through the owner's AssignRequested with a callback that stores
 * the index and raises ConfigChanged. InputIndices and LoadSilently use the same fixed slot order,
 * so an array read from one loads back correctly through the other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenviFen
{
    public sealed class BiteAdjustViewModel : INotifyPropertyChanged
    {
        private bool _suppress;
        private bool _enabled;
        private bool _active;

        public Action ConfigChanged { get; set; }
        public Action<AssignSlotViewModel, Action<byte>> AssignRequested { get; set; }
        public Action<string> DuplicateWarning { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set { if (_enabled != value) { _enabled = value; OnChanged("Enabled"); Raise(); } }
        }

        /// <summary>
        /// A status flag only; it never raises ConfigChanged.
        /// </summary>
        public bool Active
        {
            get { return _active; }
            set { if (_active != value) { _active = value; OnChanged("Active"); } }
        }

        public AssignSlotViewModel PrevPreset { get; }
        public AssignSlotViewModel NextPreset { get; }
        public AssignSlotViewModel Up01 { get; }
        public AssignSlotViewModel Dn01 { get; }
        public AssignSlotViewModel Up1 { get; }
        public AssignSlotViewModel Dn1 { get; }
        public AssignSlotViewModel Up10 { get; }
        public AssignSlotViewModel Dn10 { get; }
        public List<AssignSlotViewModel> Slots { get; }

        public BiteAdjustViewModel()
        {
            PrevPreset = new AssignSlotViewModel { Caption = "Prev preset" };
            NextPreset = new AssignSlotViewModel { Caption = "Next preset" };
            Up01 = new AssignSlotViewModel { Caption = "+0.1%" };
            Dn01 = new AssignSlotViewModel { Caption = "−0.1%" };
            Up1 = new AssignSlotViewModel { Caption = "+1%" };
            Dn1 = new AssignSlotViewModel { Caption = "−1%" };
            Up10 = new AssignSlotViewModel { Caption = "+10%" };
            Dn10 = new AssignSlotViewModel { Caption = "−10%" };
            // This order matches InputIndices and the array positions in LoadSilently; all three
            // must change together.
            Slots = new List<AssignSlotViewModel> { PrevPreset, NextPreset, Up01, Dn01, Up1, Dn1, Up10, Dn10 };
            foreach (AssignSlotViewModel s in Slots)
            {
                s.AssignRequested = RequestAssign;
                s.ClearRequested = RequestClear;
            }
        }

        private void RequestAssign(AssignSlotViewModel slot)
        {
            // The slot is unchanged until the owner invokes the callback; with no handler set, the
            // request is ignored.
            if (AssignRequested != null)
                AssignRequested(slot, delegate(byte idx) { slot.Index = idx; Raise(); });
        }

        private void RequestClear(AssignSlotViewModel slot)
        {
            // 255 is the value stored for an empty slot, and clearing is reported as an edit.
            slot.Index = 255;
            Raise();
        }

        private void Raise() { if (!_suppress && ConfigChanged != null) ConfigChanged(); }

        /// <summary>Inputs in (PrevP, NextP, Up01, Dn01, Up1, Dn1, Up10, Dn10) order.</summary>
        public byte[] InputIndices()
        {
            // Positions 0 to 7 are fixed here, and LoadSilently reads them back by the same
            // positions.
            return new byte[]
            {
                PrevPreset.Index,
                NextPreset.Index,
                Up01.Index,
                Dn01.Index,
                Up1.Index,
                Dn1.Index,
                Up10.Index,
                Dn10.Index,
            };
        }

        public void LoadSilently(bool enabled, byte[] inputs)
        {
            _suppress = true;
            Enabled = enabled;
            // A null array or one shorter than 8 leaves every slot index untouched while Enabled
            // is still applied; entries past index 7 are ignored.
            if (inputs != null && inputs.Length >= 8)
            {
                PrevPreset.Index = inputs[0];
                NextPreset.Index = inputs[1];
                Up01.Index = inputs[2];
                Dn01.Index = inputs[3];
                Up1.Index = inputs[4];
                Dn1.Index = inputs[5];
                Up10.Index = inputs[6];
                Dn10.Index = inputs[7];
            }
            _suppress = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

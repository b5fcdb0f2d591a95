/*
 * Holds the display state of one assignment slot and hands its three commands to callbacks set by
 * the owner. Index 0xFF means no assignment. A change to Index also raises notifications for Label
 * and HasAssignment, because both are derived from it. Clearing Index to 0xFF resets IsPressed.
 * Listening switches the button caption. Each command passes the slot itself to its callback, so
 * one handler can serve many slots.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace FenviFen
{
    /// <summary>
    /// ViewModel behind one slot of the Input-tab "Assign new buttons" section:
    /// press state, assignment/Assign button, clear and remove commands.
    /// </summary>
    public sealed class AssignSlotViewModel : INotifyPropertyChanged
    {
        string _caption;
        public string Caption { get { return _caption; } set { if (_caption != value) { _caption = value; OnChanged("Caption"); } } }

        bool _visible = true;
        public bool Visible { get { return _visible; } set { if (_visible != value) { _visible = value; OnChanged("Visible"); } } }

        byte _index = 0xFF;   // 0..N-1, 0xFF = unassigned
        public byte Index
        {
            get { return _index; }
            set
            {
                // Equal values return early, so setting the current index raises nothing and
                // leaves IsPressed alone.
                if (_index != value)
                {
                    _index = value;
                    OnChanged("Index");
                    OnChanged("Label");
                    OnChanged("HasAssignment");
                    if (value == 0xFF) IsPressed = false;   // drop a stale held state
                }
            }
        }
        /// <summary>
        /// The label is 1-based. Index 0 shows "1", Index 4 shows "5", and 0xFF shows "None".
        /// </summary>
        public string Label { get { return _index == 0xFF ? "None" : (_index + 1).ToString(); } }
        public bool HasAssignment { get { return _index != 0xFF; } }

        bool _pressed;
        public bool IsPressed { get { return _pressed; } set { if (_pressed != value) { _pressed = value; OnChanged("IsPressed"); } } }

        bool _listening;
        // While enabled the slot waits for the next input to capture as its assignment.
        public bool Listening
        {
            get { return _listening; }
            // ButtonText is raised as well because it is computed from _listening.
            set { if (_listening != value) { _listening = value; OnChanged("Listening"); OnChanged("ButtonText"); } }
        }
        public string ButtonText { get { return _listening ? "Waiting for input…" : "Assign"; } }

        bool _canRemove;   // gates the "Remove slot" item
        public bool CanRemove { get { return _canRemove; } set { if (_canRemove != value) { _canRemove = value; OnChanged("CanRemove"); } } }

        public ICommand AssignCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand RemoveCommand { get; }
        public System.Action<AssignSlotViewModel> AssignRequested { get; set; }
        public System.Action<AssignSlotViewModel> ClearRequested { get; set; }
        public System.Action<AssignSlotViewModel> RemoveRequested { get; set; }

        public AssignSlotViewModel()
        {
            // The callbacks are read when the command runs, so they can be set after construction.
            // If a callback is unset, its command does nothing.
            AssignCommand = new RelayCommand(delegate (object _) { if (AssignRequested != null) AssignRequested(this); });
            ClearCommand = new RelayCommand(delegate (object _) { if (ClearRequested != null) ClearRequested(this); });
            RemoveCommand = new RelayCommand(delegate (object _) { if (RemoveRequested != null) RemoveRequested(this); });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }
}

using System;
using System.ComponentModel;

namespace FenviFen
{
    /// <summary>
    /// One panel tile in the dash's add/remove list. Toggling IsSelected fires Toggled.
    /// </summary>
    public sealed class DashItemViewModel : INotifyPropertyChanged
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public Action<DashItemViewModel> Toggled { get; set; }

        private bool _selected;
        public bool IsSelected
        {
            get { return _selected; }
            set
            {
                // Toggled fires only on a real change and after PropertyChanged, so the handler
                // sees the new value already applied.
                if (_selected != value)
                {
                    _selected = value;
                    OnChanged("IsSelected");
                    if (Toggled != null) Toggled(this);
                }
            }
        }

        // When false the tile cannot be selected.
        private bool _canSelect = true;
        /// <summary>
        /// CanSelect is not checked by IsSelected itself; only bindings that read it enforce the
        /// gate.
        /// </summary>
        public bool CanSelect
        {
            get { return _canSelect; }
            set { if (_canSelect != value) { _canSelect = value; OnChanged("CanSelect"); } }
        }

        /// <summary>Sets the selection without firing Toggled.</summary>
        public void SetSelectedSilently(bool v)
        {
            // Used for programmatic syncing, where firing Toggled would feed back into whatever
            // listens for user toggles.
            if (_selected != v) { _selected = v; OnChanged("IsSelected"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

using System;
using System.ComponentModel;

namespace FenviFen
{
    // One row of a rotary's position-name list: "Pos 1" … "Pos N", each with an editable position name.
    public sealed class PositionNameViewModel : INotifyPropertyChanged
    {
        string _name;
        public int Position { get; set; }                    // index into the rotary's name list
        /// <summary>
        /// One-based display header. Example: Position 2 shows "Pos 3".
        /// </summary>
        public string Header { get { return "Pos " + (Position + 1); } }
        /// <summary>
        /// Changed fires on every differing assignment, including one made in code, so a tab that
        /// fills names programmatically should attach Changed afterward.
        /// </summary>
        public string Name { get { return _name; } set { if (_name != value) { _name = value; OnChanged("Name"); if (Changed != null) Changed(); } } }   // user edit → store + push

        bool _active;                 // highlights the row
        public bool IsActive { get { return _active; } set { if (_active != value) { _active = value; OnChanged("IsActive"); } } }

        bool _canRemove;              // gates the "Remove position" item
        public bool CanRemove { get { return _canRemove; } set { if (_canRemove != value) { _canRemove = value; OnChanged("CanRemove"); } } }

        public Action Changed { get; set; }   // fires on a name edit so the tab can store + push
        public Action RemoveRequested { get; set; }
        public System.Windows.Input.ICommand RemoveCommand { get; }
        public PositionNameViewModel()
        {
            // The command stays executable even when CanRemove is false; the binding has to rely
            // on CanRemove to disable it.
            RemoveCommand = new RelayCommand(delegate (object _) { if (RemoveRequested != null) RemoveRequested(); });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    // A minimal command for the rows' buttons and menus. CanExecute always allows.
    public sealed class RelayCommand : System.Windows.Input.ICommand
    {
        readonly Action<object> _exec;
        public RelayCommand(Action<object> exec) { _exec = exec; }
        /// <summary>
        /// Always true, so a command's availability must come from separate bindings.
        /// </summary>
        public bool CanExecute(object p) { return true; }
        public void Execute(object p) { _exec(p); }
        public event EventHandler CanExecuteChanged
        {
            // Forwarding to RequerySuggested means WPF holds these handlers weakly, so subscribers
            // are not kept alive by this command.
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }
    }
}

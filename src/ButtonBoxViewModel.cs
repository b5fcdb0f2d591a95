using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FenviFen
{
    // One button box: a label (the button's number) and an "IsPressed" state.
    public sealed class ButtonBoxViewModel : INotifyPropertyChanged
    {
        public int Button { get; set; }
        /// <summary>
        /// Derived from Button on every read; Button raises no change notification, so the number
        /// should be set before the box is bound.
        /// </summary>
        public string Label { get { return Button.ToString(); } }

        bool _pressed;
        /// <summary>
        /// The equality guard keeps repeated identical live states from raising redundant
        /// PropertyChanged events.
        /// </summary>
        public bool IsPressed { get { return _pressed; } set { if (_pressed != value) { _pressed = value; OnChanged("IsPressed"); } } }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    // One row of button boxes, optionally with a caption.
    public sealed class InputRowViewModel
    {
        public ObservableCollection<ButtonBoxViewModel> Boxes { get; } = new ObservableCollection<ButtonBoxViewModel>();
        public string Caption { get; set; }                    // null/empty → no caption shown
        /// <summary>
        /// Derived from Caption; Caption itself raises no notification, so set it before binding.
        /// </summary>
        public bool HasCaption { get { return !string.IsNullOrEmpty(Caption); } }
    }

    // One labeled group of rows.
    public sealed class InputGroupViewModel
    {
        public string Title { get; set; }
        public ObservableCollection<InputRowViewModel> Rows { get; } = new ObservableCollection<InputRowViewModel>();
    }
}

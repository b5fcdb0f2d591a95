using System.ComponentModel;

namespace FenviFen
{
    // One analog axis: a label and a 0…Max raw value.
    public sealed class AnalogAxisViewModel : INotifyPropertyChanged
    {
        public string Name { get; set; }
        /// <summary>
        /// Upper bound for Value; Value itself is not clamped to 0…Max.
        /// </summary>
        public int Max { get; set; } = 10000;              // raw ceiling

        int _value;
        /// <summary>
        /// Raises PropertyChanged only when the raw reading actually changes, which limits UI
        /// updates on a steady axis.
        /// </summary>
        public int Value { get { return _value; } set { if (_value != value) { _value = value; OnChanged("Value"); } } }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }
}

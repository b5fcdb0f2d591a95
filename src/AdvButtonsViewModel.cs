using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FenviFen
{
    // Feeds the "Advanced" tab's button section: the button rows and the enabled flag.
    public sealed class AdvButtonsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Source list for the two column halves; these are not kept in step automatically, so any
        /// edit here must be followed by RebuildHalves().
        /// </summary>
        public ObservableCollection<AdvButtonRowViewModel> Rows { get; } = new ObservableCollection<AdvButtonRowViewModel>();

        // The rows split into two halves for side-by-side columns. Call RebuildHalves() after altering Rows.
        public ObservableCollection<AdvButtonRowViewModel> RowsFirstHalf { get; } = new ObservableCollection<AdvButtonRowViewModel>();
        public ObservableCollection<AdvButtonRowViewModel> RowsSecondHalf { get; } = new ObservableCollection<AdvButtonRowViewModel>();

        /// <summary>
        /// Clears both halves before refilling, so repeated calls never duplicate rows. Example: 7
        /// rows give first = 4, so rows 0–3 go left and rows 4–6 go right; 0 rows leave both halves
        /// empty.
        /// </summary>
        public void RebuildHalves()
        {
            RowsFirstHalf.Clear();
            RowsSecondHalf.Clear();
            // The first half takes the larger share when the count is odd.
            int first = (Rows.Count + 1) / 2;
            for (int i = 0; i < Rows.Count; i++)
            {
                if (i < first) RowsFirstHalf.Add(Rows[i]);
                else RowsSecondHalf.Add(Rows[i]);
            }
        }

        bool _enabled;
        /// <summary>
        /// True only inside SetEnabledSilently, so the EnabledChanged callback is skipped while the
        /// value is set from the device.
        /// </summary>
        bool _suppress;
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                OnChanged("Enabled");
                // Notify only on a user toggle (not during device sync).
                if (!_suppress && EnabledChanged != null) EnabledChanged();
            }
        }
        public System.Action EnabledChanged { get; set; }
        /// <summary>
        /// Sets the flag and still raises PropertyChanged for the binding, but never invokes
        /// EnabledChanged. If the value is unchanged, nothing fires at all.
        /// </summary>
        public void SetEnabledSilently(bool enabled) { _suppress = true; Enabled = enabled; _suppress = false; }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }
}

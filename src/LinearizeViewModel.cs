/*
 * Holds what the view shows during a paddle calibration run: a running flag, a status message, a
 * completion flag, per-channel pull text, and whether a second channel exists. No calibration runs
 * here. StartCommand and ResetCommand only forward to the owner's delegates, and the owner is
 * expected to drive these properties.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace FenviFen
{
    public sealed class LinearizeViewModel : INotifyPropertyChanged
    {
        public const int Target = 10;
        /// <summary>
        /// Target is joined into the message, so the idle text asks for 10 pulls.
        /// </summary>
        public static readonly string IdleStatus = "Click Start, then pull & release each paddle fully " + Target + " times. Move the paddles at a constant speed, about 1–3 s per pull.";

        private bool _isRunning;
        private string _status = IdleStatus;
        private bool _isComplete;
        private string _ch1PullText = "";
        private string _ch2PullText = "";
        private bool _hasCh2;

        public bool IsRunning
        {
            get { return _isRunning; }
            // StartButtonText follows IsRunning, so it is notified on each change: "Cancel" while
            // running and "Start calibration" otherwise.
            set { if (_isRunning != value) { _isRunning = value; OnChanged("IsRunning"); OnChanged("StartButtonText"); } }
        }
        public string StartButtonText { get { return _isRunning ? "Cancel" : "Start calibration"; } }

        public string Status
        {
            get { return _status; }
            set { if (_status != value) { _status = value; OnChanged("Status"); } }
        }

        /// <summary>
        /// Returns the display to its idle state; HasCh2 is left as it was.
        /// </summary>
        public void Clear()
        {
            IsRunning = false;
            IsComplete = false;
            Status = IdleStatus;
            Ch1PullText = "";
            Ch2PullText = "";
        }
        public bool IsComplete
        {
            get { return _isComplete; }
            set { if (_isComplete != value) { _isComplete = value; OnChanged("IsComplete"); } }
        }

        public string Ch1PullText
        {
            get { return _ch1PullText; }
            set { if (_ch1PullText != value) { _ch1PullText = value; OnChanged("Ch1PullText"); } }
        }
        public string Ch2PullText
        {
            get { return _ch2PullText; }
            set { if (_ch2PullText != value) { _ch2PullText = value; OnChanged("Ch2PullText"); } }
        }

        public bool HasCh2
        {
            get { return _hasCh2; }
            set { if (_hasCh2 != value) { _hasCh2 = value; OnChanged("HasCh2"); } }
        }

        public ICommand StartCommand { get; }
        public ICommand ResetCommand { get; }

        public Action StartToggleRequested { get; set; }
        public Action ResetRequested { get; set; }

        public LinearizeViewModel()
        {
            // One command serves as both start and cancel. Which one it means is left to the
            // owner's StartToggleRequested, and with no delegate set the command does nothing.
            StartCommand = new RelayCommand(_ => { if (StartToggleRequested != null) StartToggleRequested(); });
            ResetCommand = new RelayCommand(_ => { if (ResetRequested != null) ResetRequested(); });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

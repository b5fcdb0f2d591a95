using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace FenviFen
{
    public sealed class AnalogModeOption
    {
        public string Name { get; set; }
        /// <summary>
        /// Must match the mode types handled in UpdateEnables and the ones the device reports to
        /// LoadSilently.
        /// </summary>
        public byte Type { get; set; }   // 0 master-slave, 1 combi, 2 button, 3 throttle & brake
        public override string ToString() { return Name; }
    }
    public sealed class AnalogChannelOption
    {
        public byte Index { get; set; }  // channel index
        public string Name { get; set; }
        public override string ToString() { return Name; }
    }

    // One preset button: selected state + a renameable name. Selecting fires SelectRequested;
    // renaming fires NameChanged.
    public sealed class PresetButtonViewModel : INotifyPropertyChanged
    {
        bool _selected; public bool IsSelected { get { return _selected; } set { if (_selected != value) { _selected = value; OnChanged("IsSelected"); } } }
        string _name; public string Name { get { return _name; } set { if (_name != value) { _name = value; OnChanged("Name"); if (NameChanged != null) NameChanged(); } } }
        public int Index { get; set; }
        /// <summary>
        /// One-based display label. Example: Index 0 shows "Preset 1".
        /// </summary>
        public string Label { get { return "Preset " + (Index + 1); } }
        public ICommand SelectCommand { get; }
        public Action<int> SelectRequested { get; set; }
        public Action NameChanged { get; set; }   // let the tab persist / forward the new name
        public PresetButtonViewModel()
        {
            // Sends the preset's own Index rather than a captured loop value, so it stays correct
            // if Index is reassigned.
            SelectCommand = new RelayCommand(delegate (object _) { if (SelectRequested != null) SelectRequested(Index); });
        }
        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    // ViewModel behind the Input-tab "Analog settings" panel: the analog mode combo, the master-channel
    // combo (enabled only for the two modes where it matters), and the preset buttons. The mode/master
    // combos' user edits notify the device via callbacks.
    public sealed class AnalogSettingsViewModel : INotifyPropertyChanged
    {
        public List<AnalogModeOption> ModeOptions { get; } = new List<AnalogModeOption>
        {
            new AnalogModeOption{ Name = "Master-slave dual clutch", Type = FenviFenHidClient.AnalogTypeMasterSlave },
            new AnalogModeOption{ Name = "Combined dual-clutch", Type = FenviFenHidClient.AnalogTypeCombined },
            new AnalogModeOption{ Name = "Button", Type = FenviFenHidClient.AnalogTypeButton },
            new AnalogModeOption{ Name = "Throttle & Brake", Type = FenviFenHidClient.AnalogTypeSeparate },
        };
        public ObservableCollection<AnalogChannelOption> MasterChannelOptions { get; } = new ObservableCollection<AnalogChannelOption>();
        public ObservableCollection<PresetButtonViewModel> Presets { get; } = new ObservableCollection<PresetButtonViewModel>();

        /// <summary>
        /// Set for the whole of LoadSilently, so the mode, master and preset callbacks do not echo
        /// device values back to the device.
        /// </summary>
        bool _suppress;
        AnalogModeOption _mode;
        AnalogChannelOption _master;
        bool _masterEnabled;
        string _channelSelectLabel = "Master channel";
        public Action<byte> ModeTypeChanged { get; set; }
        public Action<byte> MasterChannelChanged { get; set; }
        public Action<int> PresetSelected { get; set; }
        public Action<int, string> PresetNameEdited { get; set; }

        public AnalogModeOption SelectedMode
        {
            get { return _mode; }
            // UpdateEnables runs even while suppressed, so visibility and the slider range always
            // follow the selected mode. A null value refreshes the state as if type 0 were
            // selected but sends nothing.
            set { if (_mode != value) { _mode = value; OnChanged("SelectedMode"); UpdateEnables(); if (!_suppress && value != null && ModeTypeChanged != null) ModeTypeChanged(value.Type); } }
        }
        public AnalogChannelOption SelectedMasterChannel
        {
            get { return _master; }
            // A null value, such as one produced by clearing the options list, is not forwarded to
            // the device.
            set { if (_master != value) { _master = value; OnChanged("SelectedMasterChannel"); if (!_suppress && value != null && MasterChannelChanged != null) MasterChannelChanged(value.Index); } }
        }
        public bool MasterChannelEnabled { get { return _masterEnabled; } set { if (_masterEnabled != value) { _masterEnabled = value; OnChanged("MasterChannelEnabled"); } } }
        public string ChannelSelectLabel { get { return _channelSelectLabel; } set { if (_channelSelectLabel != value) { _channelSelectLabel = value; OnChanged("ChannelSelectLabel"); } } }

        // Throttle & Brake uses a raw channel rather than a bite/ratio value, so the value slider is hidden;
        // presets apply only to the two dual-clutch modes. These two drive that visibility.
        bool _sliderVisible;
        public bool ValueSliderVisible { get { return _sliderVisible; } set { if (_sliderVisible != value) { _sliderVisible = value; OnChanged("ValueSliderVisible"); } } }
        bool _presetsVisible;
        public bool PresetsVisible { get { return _presetsVisible; } set { if (_presetsVisible != value) { _presetsVisible = value; OnChanged("PresetsVisible"); } } }

        // "Activation point" (button mode) or "Bite point" (other modes), shown above the slider.
        string _valueLabel = "Bite point";
        public string ValueLabel { get { return _valueLabel; } set { if (_valueLabel != value) { _valueLabel = value; OnChanged("ValueLabel"); } } }
        // The value slider's range depends on the mode: the activation point spans 1000…9000,
        // while the bite point is a ratio 0…10000 means 0…100%.
        int _sliderMin;
        int _sliderMax = 10000;
        int _valueDecimals = 1;
        /// <summary>
        /// Last raw value passed to UpdateValueText, kept so a mode change can reformat it with the
        /// new decimal count.
        /// </summary>
        int _lastRaw;
        public int SliderMin { get { return _sliderMin; } set { if (_sliderMin != value) { _sliderMin = value; OnChanged("SliderMin"); } } }
        public int SliderMax { get { return _sliderMax; } set { if (_sliderMax != value) { _sliderMax = value; OnChanged("SliderMax"); } } }
        public int ValueDecimals { get { return _valueDecimals; } set { if (_valueDecimals != value) { _valueDecimals = value; OnChanged("ValueDecimals"); } } }

        // The slider's numeric readout, recomputed on every raw change or mode change.
        string _valueText = "";
        public string ValueText { get { return _valueText; } set { if (_valueText != value) { _valueText = value; OnChanged("ValueText"); } } }
        public void UpdateValueText(int raw)
        {
            // Raw value in hundredths of a percent.
            _lastRaw = raw;
            // Invariant culture makes the decimal separator a dot everywhere. Example: raw 4550
            // with 1 decimal shows "45.5%"; in button mode, with 0 decimals, raw 5000 shows "50%".
            ValueText = (raw / 100.0).ToString("F" + _valueDecimals, CultureInfo.InvariantCulture) + "%";
        }

        // A one-liner describing the selected mode.
        string _modeDescription = "";
        public string ModeDescription { get { return _modeDescription; } set { if (_modeDescription != value) { _modeDescription = value; OnChanged("ModeDescription"); } } }

        // Button mode uses an activation point 1000…9000; the other modes a 0–100% bite point; the
        // Throttle & Brake axes have no value at all, so their slider hides. The description follows the selected mode.
        void UpdateEnables()
        {
            // With no selected mode this falls back to type 0, the master-slave layout.
            byte type = _mode != null ? _mode.Type : FenviFenHidClient.AnalogTypeMasterSlave;
            bool thb = (type == FenviFenHidClient.AnalogTypeSeparate);
            MasterChannelEnabled = (type == FenviFenHidClient.AnalogTypeMasterSlave || thb);                   // T&B uses it to pick which channel is the throttle
            ChannelSelectLabel = thb ? "Throttle channel" : "Master channel";
            ValueSliderVisible = !thb;                                   // no bite/ratio for T&B
            PresetsVisible = (type == FenviFenHidClient.AnalogTypeMasterSlave || type == FenviFenHidClient.AnalogTypeCombined);                   // no ratio presets in button / T&B
            // The range changes here, but the raw value is not clamped to it.
            if (type == FenviFenHidClient.AnalogTypeButton) { ValueLabel = "Activation point"; SliderMin = 1000; SliderMax = 9000; ValueDecimals = 0; }
            else { ValueLabel = "Bite point"; SliderMin = 0; SliderMax = 10000; ValueDecimals = 1; }
            switch (type)
            {
                case FenviFenHidClient.AnalogTypeMasterSlave: ModeDescription = "Master-slave dual clutch — the master paddle controls the clutch; the slave paddle blends in, scaled up to the bite point."; break;
                case FenviFenHidClient.AnalogTypeCombined: ModeDescription = "Combined dual-clutch — each paddle on its own reaches the bite point; pulling both together reaches 100%."; break;
                case FenviFenHidClient.AnalogTypeButton: ModeDescription = "Button — each paddle is an on/off input that triggers once it is pushed past the activation point."; break;
                case FenviFenHidClient.AnalogTypeSeparate: ModeDescription = "Throttle & Brake — each paddle is reported as its own independent analog axis (throttle / brake). Pick which channel is the throttle to swap them."; break;
            }
            // Must run after ValueDecimals is set so the readout uses the new precision.
            UpdateValueText(_lastRaw);
        }

        // Rebuild to match the device.
        public void LoadSilently(byte modeType, int preset, byte masterCh, int chCount, int presetCount, string[] presetNames)
        {
            _suppress = true;
            if (MasterChannelOptions.Count != chCount)
            {
                MasterChannelOptions.Clear();
                for (int i = 0; i < chCount; i++) MasterChannelOptions.Add(new AnalogChannelOption { Index = (byte)i, Name = "Channel " + (i + 1) });
            }
            if (Presets.Count != presetCount)
            {
                Presets.Clear();
                for (int p = 0; p < presetCount; p++)
                {
                    // The lambda below captures its own copy of the index; capturing p would give
                    // every button the final loop value.
                    int idx = p;
                    PresetButtonViewModel vm = new PresetButtonViewModel { Index = p };
                    vm.Name = (presetNames != null && p < presetNames.Length) ? presetNames[p] : ("CAR " + (p + 1));
                    vm.SelectRequested = OnPresetClick;
                    // A name assigned during construction fires before this delegate is attached,
                    // and names loaded later run suppressed, so only user edits are reported.
                    vm.NameChanged = delegate() { if (!_suppress && PresetNameEdited != null) PresetNameEdited(idx, vm.Name); };
                    Presets.Add(vm);
                }
            }
            else for (int p = 0; p < Presets.Count; p++) if (presetNames != null && p < presetNames.Length) Presets[p].Name = presetNames[p];
            // If no option matches modeType or masterCh, the previous selection stays in place.
            // The preset selection is cleared when preset is out of range.
            foreach (AnalogModeOption o in ModeOptions) if (o.Type == modeType) { SelectedMode = o; break; }
            foreach (AnalogChannelOption c in MasterChannelOptions) if (c.Index == masterCh) { SelectedMasterChannel = c; break; }
            for (int p = 0; p < Presets.Count; p++) Presets[p].IsSelected = (p == preset);
            // Called explicitly because SelectedMode only updates the enables when the mode
            // actually changes.
            UpdateEnables();
            _suppress = false;
        }

        // User clicked a preset button: highlight it and forward.
        void OnPresetClick(int index)
        {
            for (int p = 0; p < Presets.Count; p++) Presets[p].IsSelected = (p == index);
            // The highlight always updates; the device is notified only outside LoadSilently.
            if (!_suppress && PresetSelected != null) PresetSelected(index);
        }
        /// <summary>
        /// Only moves the highlight; PresetSelected is never raised.
        /// </summary>
        public void SetActivePresetSilently(int index) { for (int p = 0; p < Presets.Count; p++) Presets[p].IsSelected = (p == index); }

        public LinearizeViewModel Linearize { get; } = new LinearizeViewModel();

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }
}

/*
 * Holds the plugin's settings and its live UI state as one bindable object. Properties without
 * [JsonIgnore] are what Newtonsoft reads and writes: the three manifest URLs, the multi-link names
 * and titles, the analog preset names, the dash control toggle, the dash item selection, and the
 * dash theme and lower-slot choices. All other properties exist only at runtime. Nearly every
 * setter compares against the stored field and raises PropertyChanged only on a real change, then
 * also raises each computed property that reads that field. Commands go out through Action
 * properties that other code assigns; this class only stores them, and they stay null until
 * assigned.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace FenviFen
{
    public class FenviFenSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for LastUpdated; its setter skips the equality check used elsewhere.
        /// </summary>
        private DateTime? _lastUpdated;
        private bool _isUpdating;
        private int _updateProgress;
        /// <summary>
        /// "Unknown" is what bindings show until FirmwareVersion is assigned.
        /// </summary>
        private string _firmwareVersion = "Unknown";
        private string _bootloaderVersion = "Unknown";
        /// <summary>
        /// Created once with a mouse-click press type and never replaced, because the property has
        /// no setter.
        /// </summary>
        public SimHub.Plugins.DynamicButtonAction RefreshFirmwareAction { get; } =
            new SimHub.Plugins.DynamicButtonAction("RefreshFirmwareVersion",
                SimHub.Plugins.PressType.MouseClick, false);

        // Updater UI state (not persisted — these reflect the running process)
        private string _updateStatus = string.Empty;
        /// <summary>
        /// Starts empty rather than null, so string comparisons and bindings never meet a null
        /// before the first write.
        /// </summary>
        private string _updateLog    = string.Empty;
        private string _dashVersion = "";
        private bool _firmwareTooOld;
        private bool _deviceConnected;
        /// <summary>
        /// The capability flags start true, so every feature section counts as present until a
        /// setter clears its flag.
        /// </summary>
        private bool _hasRotaryConfig = true;
        private bool _hasMultiLink = true;
        private bool _hasBrakeMagic = true;
        private bool _hasBrakeHold = true;

        [JsonIgnore]
        public bool IsUpdating
        {
            get { return _isUpdating; }
            // CanUpdate is derived from this same field, so it is raised as well; without that,
            // anything bound to CanUpdate would keep its old state after an update starts or ends.
            set { if (_isUpdating != value) { _isUpdating = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanUpdate)); } }
        }
        /// <summary>
        /// Inverse of IsUpdating, with no field of its own; it changes only through the IsUpdating
        /// setter.
        /// </summary>
        [JsonIgnore] public bool CanUpdate => !_isUpdating;

        [JsonIgnore]
        public int UpdateProgress
        {
            get { return _updateProgress; }
            set { if (_updateProgress != value) { _updateProgress = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Default text shown before any connection state is reported.
        /// </summary>
        private string _connectionStatus = "Not connected";
        [JsonIgnore]
        public string UpdateStatus
        {
            get { return _updateStatus; }
            set { if (_updateStatus != value) { _updateStatus = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public string UpdateLog
        {
            get { return _updateLog; }
            set { if (_updateLog != value) { _updateLog = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set { if (_firmwareVersion != value) { _firmwareVersion = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public string BootloaderVersion
        {
            get { return _bootloaderVersion; }
            set { if (_bootloaderVersion != value) { _bootloaderVersion = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public string PluginVersion
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "?" : v.ToString(3);
            }
        }

        [JsonIgnore]
        public string DashVersion
        {
            get { return _dashVersion; }
            set { if (_dashVersion != value) { _dashVersion = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public bool FirmwareTooOld
        {
            get { return _firmwareTooOld; }
            // FirmwareSupported and ConfigVisible both read _firmwareTooOld, so both are raised
            // along with this property.
            set { if (_firmwareTooOld != value) { _firmwareTooOld = value; OnPropertyChanged(); OnPropertyChanged(nameof(FirmwareSupported)); OnPropertyChanged(nameof(ConfigVisible)); } }
        }

        [JsonIgnore]
        public bool FirmwareSupported => !_firmwareTooOld;

        [JsonIgnore]
        public bool DeviceConnected
        {
            get { return _deviceConnected; }
            set
            {
                // The equality guard means setting the same connection state again raises nothing,
                // including the two derived visibility flags.
                if (_deviceConnected != value)
                {
                    _deviceConnected = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ConfigVisible));
                    OnPropertyChanged(nameof(NotConnectedVisible));
                }
            }
        }

        [JsonIgnore] public bool NotConnectedVisible => !_deviceConnected;
        /// <summary>
        /// True only when both conditions hold. For example, connected with firmware too old gives
        /// false, disconnected with current firmware gives false, and connected with current
        /// firmware gives true.
        /// </summary>
        [JsonIgnore] public bool ConfigVisible => _deviceConnected && !_firmwareTooOld;

        [JsonIgnore]
        public bool HasRotaryConfig
        {
            get { return _hasRotaryConfig; }
            set { if (_hasRotaryConfig != value) { _hasRotaryConfig = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public bool HasMultiLink
        {
            get { return _hasMultiLink; }
            set { if (_hasMultiLink != value) { _hasMultiLink = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Not part of HasAdvancedSection, so changing it raises only its own name.
        /// </summary>
        private bool _hasAnalog = true;
        [JsonIgnore]
        public bool HasAnalog
        {
            get { return _hasAnalog; }
            set { if (_hasAnalog != value) { _hasAnalog = value; OnPropertyChanged(); } }
        }

        private bool _hasLaunchControl = true;
        private bool _hasAdvInput = true;
        private bool _hasMouseEmu = true;

        [JsonIgnore]
        public bool HasLaunchControl
        {
            get { return _hasLaunchControl; }
            // HasLaunchControl, HasBrakeMagic, HasBrakeHold, HasAdvInput and HasMouseEmu each also
            // raise HasAdvancedSection, because that flag ORs these five fields.
            set { if (_hasLaunchControl != value) { _hasLaunchControl = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAdvancedSection)); } }
        }

        [JsonIgnore]
        public bool HasBrakeMagic
        {
            get { return _hasBrakeMagic; }
            set { if (_hasBrakeMagic != value) { _hasBrakeMagic = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAdvancedSection)); } }
        }

        [JsonIgnore]
        public bool HasBrakeHold
        {
            get { return _hasBrakeHold; }
            set { if (_hasBrakeHold != value) { _hasBrakeHold = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAdvancedSection)); } }
        }

        [JsonIgnore]
        public bool HasAdvInput
        {
            get { return _hasAdvInput; }
            set { if (_hasAdvInput != value) { _hasAdvInput = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAdvancedSection)); } }
        }

        [JsonIgnore]
        public bool HasMouseEmu
        {
            get { return _hasMouseEmu; }
            set { if (_hasMouseEmu != value) { _hasMouseEmu = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAdvancedSection)); } }
        }

        /// <summary>
        /// True while any of the five flags is true. For example, clearing four of them leaves it
        /// true, and only clearing the fifth turns it false. HasRotaryConfig, HasMultiLink and
        /// HasAnalog play no part in it.
        /// </summary>
        [JsonIgnore]
        public bool HasAdvancedSection =>
            _hasLaunchControl || _hasBrakeMagic || _hasBrakeHold || _hasAdvInput || _hasMouseEmu;

        [JsonIgnore]
        public string ConnectionStatus
        {
            get { return _connectionStatus; }
            set { if (_connectionStatus != value) { _connectionStatus = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Persisted, so a value loaded from saved settings replaces this default.
        /// </summary>
        private string _firmwareManifestUrl = "https://updates.simdevice.example/manifest.json";
        public string FirmwareManifestUrl
        {
            get { return _firmwareManifestUrl; }
            set { if (_firmwareManifestUrl != value) { _firmwareManifestUrl = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Runtime only; it always starts at this built-in resource path on each run.
        /// </summary>
        private string _deviceThumbnailSource = "pack://application:,,,/IxveZa;component/Assets/fenvifen_thumbnail.png";
        [JsonIgnore]
        public string DeviceThumbnailSource
        {
            get { return _deviceThumbnailSource; }
            set { if (_deviceThumbnailSource != value) { _deviceThumbnailSource = value; OnPropertyChanged(); } }
        }

        private string _latestVersion = string.Empty;
        [JsonIgnore]
        public string LatestVersion
        {
            get { return _latestVersion; }
            set { if (_latestVersion != value) { _latestVersion = value; OnPropertyChanged(); } }
        }

        private bool _updateAvailable;
        [JsonIgnore]
        public bool UpdateAvailable
        {
            get { return _updateAvailable; }
            set { if (_updateAvailable != value) { _updateAvailable = value; OnPropertyChanged(); } }
        }

        private string _updateNotes = string.Empty;
        [JsonIgnore]
        public string UpdateNotes
        {
            get { return _updateNotes; }
            set { if (_updateNotes != value) { _updateNotes = value; OnPropertyChanged(); } }
        }

        private string _updateCheckStatus = string.Empty;
        [JsonIgnore]
        public string UpdateCheckStatus
        {
            get { return _updateCheckStatus; }
            set { if (_updateCheckStatus != value) { _updateCheckStatus = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// A null hook means nothing is wired; this class never invokes any of these Actions
        /// itself.
        /// </summary>
        [JsonIgnore]
        public Action UpdateRequested { get; set; }
        [JsonIgnore]
        public Action CheckUpdatesRequested { get; set; }

        private string _dashManifestUrl = "https://updates.simdevice.example/dash-manifest.json";
        public string DashManifestUrl
        {
            get { return _dashManifestUrl; }
            set { if (_dashManifestUrl != value) { _dashManifestUrl = value; OnPropertyChanged(); } }
        }

        private string _pluginManifestUrl = "https://updates.simdevice.example/plugin-manifest.json";
        public string PluginManifestUrl
        {
            get { return _pluginManifestUrl; }
            set { if (_pluginManifestUrl != value) { _pluginManifestUrl = value; OnPropertyChanged(); } }
        }

        private string _latestDashVersion = string.Empty;
        [JsonIgnore]
        public string LatestDashVersion
        {
            get { return _latestDashVersion; }
            set { if (_latestDashVersion != value) { _latestDashVersion = value; OnPropertyChanged(); } }
        }

        private bool _dashUpdateAvailable;
        [JsonIgnore]
        public bool DashUpdateAvailable
        {
            get { return _dashUpdateAvailable; }
            set { if (_dashUpdateAvailable != value) { _dashUpdateAvailable = value; OnPropertyChanged(); } }
        }

        private string _latestPluginVersion = string.Empty;
        [JsonIgnore]
        public string LatestPluginVersion
        {
            get { return _latestPluginVersion; }
            set { if (_latestPluginVersion != value) { _latestPluginVersion = value; OnPropertyChanged(); } }
        }

        private bool _pluginUpdateAvailable;
        [JsonIgnore]
        public bool PluginUpdateAvailable
        {
            get { return _pluginUpdateAvailable; }
            // Also raises PluginUpdateButtonVisible, although that flag is computed from
            // _pluginUpdateUrl alone.
            set { if (_pluginUpdateAvailable != value) { _pluginUpdateAvailable = value; OnPropertyChanged(); OnPropertyChanged(nameof(PluginUpdateButtonVisible)); } }
        }

        private string _dashUpdateUrl = string.Empty;
        [JsonIgnore]
        public string DashUpdateUrl
        {
            get { return _dashUpdateUrl; }
            set { if (_dashUpdateUrl != value) { _dashUpdateUrl = value; OnPropertyChanged(); OnPropertyChanged(nameof(DashDownloadButtonVisible)); } }
        }

        /// <summary>
        /// A null or empty URL hides the download; any non-empty string shows it, and no check is
        /// made that it is a valid URL.
        /// </summary>
        [JsonIgnore]
        public bool DashDownloadButtonVisible => !string.IsNullOrEmpty(_dashUpdateUrl);

        [JsonIgnore]
        public Action InstallDashRequested { get; set; }

        private string _dashInstallStatus = string.Empty;
        [JsonIgnore]
        public string DashInstallStatus
        {
            get { return _dashInstallStatus; }
            set { if (_dashInstallStatus != value) { _dashInstallStatus = value; OnPropertyChanged(); } }
        }

        private bool _dashInstalling;
        [JsonIgnore]
        public bool DashInstalling
        {
            get { return _dashInstalling; }
            // DashNotInstalling is the exact inverse of this field, so it is raised together with
            // it.
            set { if (_dashInstalling != value) { _dashInstalling = value; OnPropertyChanged(); OnPropertyChanged(nameof(DashNotInstalling)); } }
        }

        [JsonIgnore]
        public bool DashNotInstalling => !_dashInstalling;

        private string _pluginUpdateUrl = string.Empty;
        [JsonIgnore]
        public string PluginUpdateUrl
        {
            get { return _pluginUpdateUrl; }
            set { if (_pluginUpdateUrl != value) { _pluginUpdateUrl = value; OnPropertyChanged(); OnPropertyChanged(nameof(PluginUpdateButtonVisible)); } }
        }

        /// <summary>
        /// Depends only on the URL: an update flagged as available with an empty URL still gives
        /// false.
        /// </summary>
        [JsonIgnore]
        public bool PluginUpdateButtonVisible => !string.IsNullOrEmpty(_pluginUpdateUrl);

        [JsonIgnore]
        public Action InstallPluginRequested { get; set; }

        private string _pluginInstallStatus = string.Empty;
        [JsonIgnore]
        public string PluginInstallStatus
        {
            get { return _pluginInstallStatus; }
            set { if (_pluginInstallStatus != value) { _pluginInstallStatus = value; OnPropertyChanged(); } }
        }

        private bool _pluginInstalling;
        [JsonIgnore]
        public bool PluginInstalling
        {
            get { return _pluginInstalling; }
            set { if (_pluginInstalling != value) { _pluginInstalling = value; OnPropertyChanged(); OnPropertyChanged(nameof(PluginNotInstalling)); } }
        }

        [JsonIgnore]
        public bool PluginNotInstalling => !_pluginInstalling;

        [JsonIgnore]
        public DateTime? LastUpdated
        {
            get { return _lastUpdated; }
            // Raises PropertyChanged on every assignment, even when the same value is set again.
            set { _lastUpdated = value; OnPropertyChanged(); }
        }

        [JsonIgnore]
        public ObservableCollection<MultiLinkViewModel> MultiLinks { get; } = new ObservableCollection<MultiLinkViewModel>();

        [JsonIgnore]
        public Action AddMultiLinkRequested { get; set; }
        /// <summary>
        /// Takes an int argument, which is passed straight through to whatever handler is assigned.
        /// </summary>
        [JsonIgnore]
        public Action<int> RemoveMultiLinkRequested { get; set; }

        private bool _canAddMultiLink;
        [JsonIgnore]
        public bool CanAddMultiLink
        {
            get { return _canAddMultiLink; }
            set { if (_canAddMultiLink != value) { _canAddMultiLink = value; OnPropertyChanged(); } }
        }

        [JsonIgnore]
        public ObservableCollection<RotaryViewModel> Rotaries { get; } = new ObservableCollection<RotaryViewModel>();

        /// <summary>
        /// Persisted and keyed by int. Neither dictionary raises change notification, so bindings
        /// see neither in-place edits nor a replaced instance.
        /// </summary>
        public Dictionary<int, string[]> MultiLinkPositionNames { get; set; } = new Dictionary<int, string[]>();
        public Dictionary<int, string> MultiLinkTitles { get; set; } = new Dictionary<int, string>();

        private string _rotaryStatus = "Not read yet.";
        [JsonIgnore]
        public string RotaryStatus
        {
            get { return _rotaryStatus; }
            set { if (_rotaryStatus != value) { _rotaryStatus = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// The four groups start null until assigned, so bindings see nothing for them until then.
        /// </summary>
        private InputGroupViewModel _standardGroup;
        private InputGroupViewModel _analogGroup;
        private InputGroupViewModel _incrementalGroup;
        private InputGroupViewModel _absoluteGroup;

        [JsonIgnore]
        public InputGroupViewModel StandardGroup
        {
            get { return _standardGroup; }
            // Compares by reference, so assigning a new instance with equal contents still raises,
            // while changing the contents of the current instance raises nothing here.
            set { if (!ReferenceEquals(_standardGroup, value)) { _standardGroup = value; OnPropertyChanged(); } }
        }
        [JsonIgnore]
        public InputGroupViewModel AnalogGroup
        {
            get { return _analogGroup; }
            set { if (!ReferenceEquals(_analogGroup, value)) { _analogGroup = value; OnPropertyChanged(); } }
        }
        [JsonIgnore]
        public InputGroupViewModel IncrementalGroup
        {
            get { return _incrementalGroup; }
            set { if (!ReferenceEquals(_incrementalGroup, value)) { _incrementalGroup = value; OnPropertyChanged(); } }
        }
        [JsonIgnore]
        public InputGroupViewModel AbsoluteGroup
        {
            get { return _absoluteGroup; }
            set { if (!ReferenceEquals(_absoluteGroup, value)) { _absoluteGroup = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Readonly, so the same collection instance stays bound for the object's whole lifetime.
        /// </summary>
        private readonly ObservableCollection<InputGroupViewModel> _deviceStatusRest = new ObservableCollection<InputGroupViewModel>();
        [JsonIgnore]
        public ObservableCollection<InputGroupViewModel> DeviceStatusRest => _deviceStatusRest;

        [JsonIgnore]
        public ObservableCollection<AnalogAxisViewModel> AnalogAxes { get; }
            = new ObservableCollection<AnalogAxisViewModel>();
        [JsonIgnore]
        public AnalogSettingsViewModel AnalogSettings { get; } = new AnalogSettingsViewModel();
        /// <summary>
        /// Persisted but has no initializer, so it stays null unless something assigns it or a
        /// saved value is loaded.
        /// </summary>
        public string[] AnalogPresetNames { get; set; }

        [JsonIgnore]
        public LaunchControlViewModel LaunchControl { get; } = new LaunchControlViewModel();
        [JsonIgnore]
        public BrakeMagicViewModel BrakeMagic { get; } = new BrakeMagicViewModel();
        [JsonIgnore]
        public AdvButtonsViewModel AdvButtons { get; } = new AdvButtonsViewModel();
        [JsonIgnore]
        public MouseEmuViewModel MouseEmu { get; } = new MouseEmuViewModel();
        [JsonIgnore]
        public BrakeHoldViewModel BrakeHold { get; } = new BrakeHoldViewModel();
        [JsonIgnore]
        public BiteAdjustViewModel BiteAdjust { get; } = new BiteAdjustViewModel();

        [JsonIgnore]
        public AutoButtonViewModel AutoButton { get; } = new AutoButtonViewModel();

        /// <summary>
        /// Persisted; defaults to enabled.
        /// </summary>
        private bool _dashControlEnabled = true;

        public bool DashControlEnabled
        {
            get { return _dashControlEnabled; }
            set
            {
                // DashWarningActive and DashWarningVisible both read this field, so both are
                // raised with it.
                if (_dashControlEnabled != value)
                {
                    _dashControlEnabled = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DashWarningActive));
                    OnPropertyChanged(nameof(DashWarningVisible));
                }
            }
        }

        [JsonIgnore]
        public Action<string> ExportPresetRequested { get; set; }

        [JsonIgnore]
        public Action<string> ImportPresetRequested { get; set; }

        [JsonIgnore]
        public Action FactoryResetRequested { get; set; }

        [JsonIgnore]
        public ObservableCollection<DashSourceOption> DashSources { get; } = new ObservableCollection<DashSourceOption>();

        /// <summary>
        /// Persisted as a plain List, which reports no changes; adding or removing entries notifies
        /// nobody.
        /// </summary>
        public List<string> DashSelectedItems { get; set; } = new List<string>();
        [JsonIgnore]
        public ObservableCollection<DashItemViewModel> DashItems { get; } = new ObservableCollection<DashItemViewModel>();

        private bool _dashLoaded;
        private bool _dashWarningDismissed;
        private bool _hasUnsavedChanges;

        [JsonIgnore]
        public bool DashLoaded
        {
            get { return _dashLoaded; }
            set
            {
                if (_dashLoaded != value)
                {
                    _dashLoaded = value;
                    // A successful load clears any earlier dismissal. For example, a user
                    // dismisses the warning, the dash then loads, and later it drops again
                    // (DashLoaded false): the warning shows again because the dismissal was
                    // cleared. The field is written directly, so the change reaches bindings
                    // through DashWarningVisible rather than DashWarningDismissed.
                    if (value)
                        _dashWarningDismissed = false;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DashWarningActive));
                    OnPropertyChanged(nameof(DashWarningVisible));
                }
            }
        }

        [JsonIgnore]
        public bool DashWarningDismissed
        {
            get { return _dashWarningDismissed; }
            // Only DashWarningVisible reads this field, so DashWarningActive is not raised.
            set { if (_dashWarningDismissed != value) { _dashWarningDismissed = value; OnPropertyChanged(); OnPropertyChanged(nameof(DashWarningVisible)); } }
        }

        /// <summary>
        /// Ignores dismissal, unlike DashWarningVisible. For example, enabled, not loaded and
        /// dismissed gives Active true but Visible false.
        /// </summary>
        [JsonIgnore]
        public bool DashWarningActive => _dashControlEnabled && !_dashLoaded;

        /// <summary>
        /// For example, enabled, not loaded and not dismissed gives true. Disabling dash control,
        /// or a successful load, makes it false whatever the dismissal state.
        /// </summary>
        [JsonIgnore]
        public bool DashWarningVisible => _dashControlEnabled && !_dashLoaded && !_dashWarningDismissed;

        [JsonIgnore]
        public bool HasUnsavedChanges
        {
            get { return _hasUnsavedChanges; }
            // No other setter in this class changes this flag, so whoever edits settings must set
            // and clear it.
            set { if (_hasUnsavedChanges != value) { _hasUnsavedChanges = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Persisted and defaults to "Blue". The setter accepts any string, not only the entries in
        /// DashThemes.
        /// </summary>
        private string _dashTheme = "Blue";
        public string DashTheme
        {
            get { return _dashTheme; }
            set { if (_dashTheme != value) { _dashTheme = value; OnPropertyChanged(); } }
        }
        [JsonIgnore]
        public string[] DashThemes => new[] { "Blue", "Red", "Green", "Yellow", "Sam Rivers" };

        /// <summary>
        /// The three lower-slot choices are persisted and default to empty.
        /// </summary>
        private string _dashLowerLeft   = string.Empty;
        private string _dashLowerMiddle = string.Empty;
        private string _dashLowerRight  = string.Empty;

        public string DashLowerLeft
        {
            get { return _dashLowerLeft; }
            set { if (_dashLowerLeft != value) { _dashLowerLeft = value; OnPropertyChanged(); } }
        }

        public string DashLowerMiddle
        {
            get { return _dashLowerMiddle; }
            set { if (_dashLowerMiddle != value) { _dashLowerMiddle = value; OnPropertyChanged(); } }
        }

        public string DashLowerRight
        {
            get { return _dashLowerRight; }
            set { if (_dashLowerRight != value) { _dashLowerRight = value; OnPropertyChanged(); } }
        }

        private string _tailOverflowMessage = string.Empty;
        [JsonIgnore]
        public string TailOverflowMessage
        {
            get { return _tailOverflowMessage; }
            set { if (_tailOverflowMessage != value) { _tailOverflowMessage = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Starts true, so the calibration warning stays hidden until this is set to false.
        /// </summary>
        private bool _clutchCalibrated = true;
        [JsonIgnore]
        public bool ClutchCalibrated
        {
            get { return _clutchCalibrated; }
            set
            {
                if (_clutchCalibrated != value)
                {
                    _clutchCalibrated = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ClutchCalibrationWarningVisible));
                }
            }
        }
        [JsonIgnore]
        public bool ClutchCalibrationWarningVisible => !_clutchCalibrated;

        private string _mcuLoadText = string.Empty;
        [JsonIgnore]
        public string McuLoadText
        {
            get { return _mcuLoadText; }
            set { if (_mcuLoadText != value) { _mcuLoadText = value; OnPropertyChanged(); } }
        }

        private string _multiLinkStatus = string.Empty;
        [JsonIgnore]
        public string MultiLinkStatus
        {
            get { return _multiLinkStatus; }
            set { if (_multiLinkStatus != value) { _multiLinkStatus = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Stored as given, with no range check in this class.
        /// </summary>
        private int _bitePoint;
        [JsonIgnore]
        public int BitePoint
        {
            get { return _bitePoint; }
            set { if (_bitePoint != value) { _bitePoint = value; OnPropertyChanged(); } }
        }

        private string _bitePointStatus = string.Empty;
        [JsonIgnore]
        public string BitePointStatus
        {
            get { return _bitePointStatus; }
            set { if (_bitePointStatus != value) { _bitePointStatus = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Same hook pattern as the other Actions: null until assigned, and only stored here.
        /// </summary>
        [JsonIgnore] public Action SaveSettingsRequested { get; set; }

        [JsonIgnore] public Action ResetInputRequested { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this with no
        /// argument. Computed properties pass nameof explicitly. With no subscribers, the
        /// null-conditional makes the call do nothing.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Plain data with no change notification. Once an item is in DashSources, edits to its Key,
    /// Label or IsHeader are not reported; only adds and removes are.
    /// </summary>
    public sealed class DashSourceOption
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public bool IsHeader { get; set; }
    }
}

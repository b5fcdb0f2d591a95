/*
 * Connects one linked device to a HID client, mirrors its configuration into a settings object
 * shown in the settings tab, and publishes device and dashboard properties to SimHub. Init wires
 * each settings callback to a handler, registers the shared dashboard feed, reads the firmware and
 * starts three timers: presence and update checks every second, bite-point sends every 75 ms, and
 * pending feature-config sends every 200 ms. It also starts a background reader thread that hands
 * every incoming report to OnStatusReport. Handlers run mostly on timer or worker threads and
 * touch the UI only through UpdateUi, RunOnUi or NotifyUser, which post to the WPF dispatcher when
 * called off it. End stops the reader, releases the serial claim, disposes the timers and detaches
 * properties; the shared dashboard properties are removed only when the last instance ends.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GameReaderCommon;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub;
using SimHub.Plugins;
using SimHub.Plugins.Styles;
using SimHub.Plugins.Devices;
using SimHub.Plugins.Devices.DeviceExtensions;

namespace FenviFen
{
    internal partial class IxveZa : DeviceExtension
    {
        /// <summary>
        /// Replaced as a whole by LoadDefaultSettings or SetSettings; handlers copy it into a local
        /// first so that one call works on a single object even if it is swapped meanwhile.
        /// </summary>
        private FenviFenSettings settings;
        /// <summary>
        /// A device whose firmware is older than this sets FirmwareTooOld. That clears the rotary
        /// and multi-link cards and stops MarkDirty from raising the unsaved-changes flag.
        /// </summary>
        private const string MinFirmware = "3.0.1";
        /// <summary>
        /// Shared by every instance in the process and guarded by claimLock: it maps a product id
        /// to the serials already claimed, so two instances linked to units of the same product end
        /// up on different units.
        /// </summary>
        private static readonly object claimLock = new object();
        private static readonly Dictionary<int, List<string>> claimedByPid = new Dictionary<int, List<string>>();
        /// <summary>
        /// Serial this instance holds. ClaimSerial keeps returning it while that unit stays
        /// connected; ReleaseClaim removes it from every product's list.
        /// </summary>
        private string claimedSerial;
        /// <summary>
        /// Set once a flashed device is seen again. The next successful firmware read reports the
        /// new version to the user and clears it.
        /// </summary>
        private volatile bool pendingRestartSuccess;

        /// <summary>
        /// Device bite point in hundredths of a percent (5000 shows as 50.0% on the dash). Property
        /// getters read it from other threads, hence volatile.
        /// </summary>
        private volatile int bitePoint;
        private volatile int brakeLevel;

        /// <summary>
        /// Interlocked 0/1 flag that is 1 while a firmware update runs. Nearly every send, poll and
        /// UI handler returns early while it is non-zero, so no other HID traffic mixes with the
        /// flash.
        /// </summary>
        private int updateRunning;
        /// <summary>
        /// Interlocked 0/1 gate shared by RefreshFirmwareVersion, SendBitePointLive and
        /// SaveSettings. Whoever sets it to 1 owns the device exchange and resets it in a finally
        /// block.
        /// </summary>
        private int refreshing;
        private System.Threading.Timer presenceTimer;
        /// <summary>
        /// Connection state at the previous presence poll; a change from false to true triggers a
        /// full firmware and configuration re-read.
        /// </summary>
        private bool lastPresent;
        private System.Threading.Timer biteSendTimer;
        /// <summary>
        /// TickCount of the latest local bite-point send. Device echoes arriving within 300 ms of
        /// it are not pushed back into the slider, so a drag is not overwritten by a value that is
        /// already stale.
        /// </summary>
        private volatile int lastBiteSendMs;
        /// <summary>
        /// TickCount of the latest brake-magic edit; brake level echoes within 300 ms of it are
        /// kept out of the UI.
        /// </summary>
        private volatile int lastBrakeSendMs;
        // rotary idx -> position count (0 for encoder-mode/disabled rotaries). Re-read with
        // ReadRotaryList on each device refresh.
        private int[] rotaryPositionCounts;
        // largest position count among absolute rotaries — the box-count fallback for combi
        // rows (the combi config itself doesn't carry position counts).
        private int defaultPositionCount;

        /// <summary>
        /// Throttle stamp for axis UI updates, limiting them to about one every 33 ms.
        /// </summary>
        private volatile int lastAxisUiMs;
        /// <summary>
        /// Device's active bite-point preset index, taken from config reads and from the status
        /// echo; it indexes AnalogPresetNames.
        /// </summary>
        private volatile int analogActivePreset;

        /// <summary>
        /// Analog mode from the last config read. It decides whether the slider sends a bite point
        /// or an activation point, and whether device bite echoes reach the slider.
        /// </summary>
        private volatile byte analogModeType;
        /// <summary>
        /// A new linearizer is created for each calibration run. It is used only under linLock,
        /// because samples arrive on the reader thread while FinishCalibration reads results on a
        /// worker.
        /// </summary>
        private AnalogLinearizer linearizer;
        /// <summary>
        /// True while a calibration run collects raw samples from status reports.
        /// </summary>
        private volatile bool capturing;
        private volatile int lastLinUiMs;

        private volatile int launchActive;      // 0=standby, 1=prepare (hold), 2=active
        /// <summary>
        /// Launch output value decoded from the status report and published as a dashboard
        /// property.
        /// </summary>
        private volatile int launchOutput;
        private volatile int lastLaunchSendMs;
        /// <summary>
        /// Counter that makes RefreshLaunchLive read the device on every second 200 ms tick, i.e.
        /// about every 400 ms.
        /// </summary>
        private int launchPollTick;
        /// <summary>
        /// The pending flags of the features are set by their ConfigChanged handlers and consumed
        /// by the next launchTimer tick, which sends the current settings in one write. Many edits
        /// between ticks therefore collapse into a single send.
        /// </summary>
        private volatile bool launchPending;
        private System.Threading.Timer launchTimer;

        // ----- Brake magic -----
        private volatile int brakeActive;
        /// <summary>
        /// Set when the brake-magic card changes; SendBrakeConfigLive sends and clears it.
        /// </summary>
        private volatile bool brakePending;

        // ----- Mouse emulation -----
        private volatile int mouseActive;
        /// <summary>
        /// Set when the mouse-emulation card changes; SendMouseConfigLive sends and clears it.
        /// </summary>
        private volatile bool mousePending;

        // ----- Brake hold -----
        private volatile int brakeHoldActive;
        /// <summary>
        /// Set by card edits, by assign-mode changes and by DataUpdate when the speed crosses the
        /// hold threshold.
        /// </summary>
        private volatile bool brakeHoldPending;
        private volatile bool brakeHoldSpeedBelow; // updated only while enabled
        /// <summary>
        /// One-shot timer that turns the UI assign flag off 60 s after brake-hold assign mode
        /// starts, if it is still on.
        /// </summary>
        private System.Threading.Timer brakeHoldAssignTimer;

        // ----- Bite adjust -----
        private volatile int biteAdjustActive;

        // ----- Auto button -----
        private volatile int autoButtonActive;
        /// <summary>
        /// Set when the auto-button card changes or when DataUpdate flips the speed state.
        /// </summary>
        private volatile bool autoButtonPending;
        /// <summary>
        /// Speed state with 2 km/h hysteresis, computed in DataUpdate and sent with the auto-button
        /// config.
        /// </summary>
        private volatile bool autoButtonSpeedAbove;

        // ----- MCU load (main-loop rate) -----
        private volatile int mcuLoopHz;
        /// <summary>
        /// Example: a value of 537 shows as 53.7 %.
        /// </summary>
        private volatile int mcuLoadPermille;            // 0.1 % units
        private int lastMcuUiMs;

        /// <summary>
        /// Top value of the identity LUT that ResetToPassthrough writes; the LUT spreads 0..11332
        /// evenly over lutSize points.
        /// </summary>
        private const int AnalogFullScale = 11332;
        private const int RawAdcMax = 33000;             // capture the full ADC range, never clipped

        private AssignSlotViewModel assignSlot;          // non-null while Assign mode is active
        /// <summary>
        /// Callback that stores the captured bit in the slot's owner. It is read and cleared under
        /// assignLock together with assignSlot.
        /// </summary>
        private Action<byte> assignApply;
        /// <summary>
        /// False until the first game report after Assign starts. That report becomes the baseline,
        /// so bits already held down are not captured as presses.
        /// </summary>
        private bool assignPrimed;
        private bool[] assignPrev;                       // bit level at the previous packet
        /// <summary>
        /// Cancels Assign when no new press arrives within 15 s.
        /// </summary>
        private System.Threading.Timer assignTimeout;

        // Which assign surface the active Assign targets: the box input grid (false) or a
        // multi-link rotary grid (true, captured as a rotary index).
        private bool assignIsRotary;

        // Latest input-report structure (region -> report bit mapping), read from the device.
        private volatile List<FenviFenHidClient.ReportRegion> reportRegions;
        /// <summary>
        /// One-shot debounce timer behind RequestStatusRefresh, created lazily under
        /// statusRefreshLock.
        /// </summary>
        private System.Threading.Timer statusRefreshTimer;
        private PluginManager pluginMgr;

        // Lower display-bar flash window: how long a bar stays flashed after its source changes.
        private const int LowerBarFlashMs = 500;

        /// <summary>
        /// Device properties are attached once per instance; later changes in rotary or multi-link
        /// count do not add more properties.
        /// </summary>
        private bool propsRegistered;

        /// <summary>
        /// The one instance in the process whose state feeds the shared dashboard properties; null
        /// when no instance has dash control enabled.
        /// </summary>
        private static volatile IxveZa dashFeeder;
        /// <summary>
        /// True once the shared dashboard properties are attached; guarded by dashFeedLock.
        /// </summary>
        private static bool dashPropsRegistered;

        private Thread statusReaderThread;
        /// <summary>
        /// Loop condition polled by the reader thread; End clears it so the thread can stop.
        /// </summary>
        private volatile bool statusReaderRun;

        // Last dashboard read. Ticks: 0 = never, else Environment.TickCount.
        private volatile int lastDashReadTick;

        /// <summary>
        /// At most this many dash items can be selected; OnDashItemToggled reverts any toggle
        /// beyond the limit.
        /// </summary>
        private const int MaxDashItems = 6;
        /// <summary>
        /// Prevents the revert in OnDashItemToggled from running the toggle handler again.
        /// </summary>
        private bool suppressDashItemUpdate;
        private const string ThumbBase = "pack://application:,,,/IxveZa;component/Assets/";
        /// <summary>
        /// HID usages of the axes currently shown; a different list rebuilds the axis rows.
        /// </summary>
        private uint[] axisUsageSig;
        private volatile bool suppressDirty;
        private System.Threading.Timer dirtyReleaseTimer;
        private int updateChecking;
        /// <summary>
        /// Firmware download URL from the latest successful update check, or null.
        /// RunFirmwareUpdate flashes only from this URL.
        /// </summary>
        private volatile string latestBinUrl;
        private int dashUpdateChecking;
        private int pluginUpdateChecking;
        private volatile bool restartPromptShowing;

        /// <summary>
        /// "Unknown" also marks the not-connected state: PollPresence and ForceRefreshAfterReboot
        /// test for it to decide whether another read is needed.
        /// </summary>
        private volatile string firmwareVersion = "Unknown";
        private readonly FenviFenHidClient hid = new FenviFenHidClient();
        private volatile string bootloaderVersion = "Unknown";
        /// <summary>
        /// -1 until a value is read or sent, so the first slider value always differs and is sent.
        /// </summary>
        private volatile int lastSentBitePoint = -1;
        private volatile int lastSentBrakeLevel = -1;
        /// <summary>
        /// Read once from the device. Until it is known (-1), OnButtonReport ignores Assign
        /// captures for non-rotary slots.
        /// </summary>
        private int reportBitCount = -1;
        /// <summary>
        /// Maps each report bit to its status box and is swapped as a whole on rebuild. boxLast
        /// holds the last drawn state of each bit, so only changes reach the UI; 128 matches the
        /// report's button limit.
        /// </summary>
        private volatile ButtonBoxViewModel[] boxByBit = new ButtonBoxViewModel[128];
        private readonly bool[] boxLast = new bool[128];
        /// <summary>
        /// Same scheme for advanced-button rows, whose pressed dots are driven from the game
        /// report.
        /// </summary>
        private volatile AdvButtonRowViewModel[] advRowByBit = new AdvButtonRowViewModel[128];
        private readonly bool[] advLast = new bool[128];
        /// <summary>
        /// Button slots whose pressed state is echoed from raw-input reports; replaced as a whole
        /// by RefreshRotaries.
        /// </summary>
        private volatile List<AssignSlotViewModel> liveAssignSlots = new List<AssignSlotViewModel>();
        private readonly object linLock = new object();
        /// <summary>
        /// Stays at 2 until a config read reports a positive channel count.
        /// </summary>
        private int analogChannelCount = 2;
        /// <summary>
        /// LUT point count; refreshed from channel 0's LUT when a calibration starts.
        /// </summary>
        private int lutSize = 17;
        private volatile int launchBitePoint = -1;
        private volatile int launchReleaseMs = -1;
        /// <summary>
        /// Report bit indices of the standard-input region, in report order; advanced-button rows
        /// are bound to these by position.
        /// </summary>
        private volatile List<int> standardBits = new List<int>();
        private readonly object assignLock = new object();
        private readonly object statusRefreshLock = new object();
        /// <summary>
        /// Live positions per slot from the status report, where -1 means no position.
        /// prevMultiLinkPos starts at -2, a value no position can take, so the first status report
        /// always repaints the highlights.
        /// </summary>
        private readonly int[] rotaryPositions = new int[FenviFenHidClient.StatusRotSlots];
        private readonly int[] multiLinkPositions = new int[FenviFenHidClient.StatusMultiSlots];
        private readonly int[] prevMultiLinkPos = new int[FenviFenHidClient.StatusMultiSlots];
        private readonly bool[] lowerBarPulseLast = new bool[8];
        /// <summary>
        /// Per lower bar (left, middle, right): the last shown value, the TickCount of its last
        /// change, and whether its multi-link outputs were active in the previous report. Start
        /// ticks of -100000 lie far in the past, so no bar flashes at start.
        /// </summary>
        private readonly string[] lowerBarLastVal = new string[3];
        private readonly int[] lowerBarChangeTick = new int[] { -100000, -100000, -100000 };
        private readonly bool[] lowerBarInputActiveLast = new bool[3];
        private string dashVersion = "";
        /// <summary>
        /// Names of this instance's device properties, detached again in End.
        /// </summary>
        private readonly List<string> registeredPropNames = new List<string>();
        private readonly object combiWriteLock = new object();
        /// <summary>
        /// Tail of the task chain that serializes multi-link writes; replaced under combiWriteLock.
        /// </summary>
        private Task combiWriteChain = Task.CompletedTask;
        /// <summary>
        /// Time of the last firmware, dash and plugin update checks; automatic checks are throttled
        /// against these.
        /// </summary>
        private DateTime lastUpdateCheck = DateTime.MinValue;
        private DateTime lastDashUpdateCheck = DateTime.MinValue;
        private DateTime lastPluginUpdateCheck = DateTime.MinValue;

        private static readonly object dashFeedLock = new object();
        /// <summary>
        /// Every live instance, used to pick the single dash feeder and to detach the shared
        /// properties when the last one ends.
        /// </summary>
        private static readonly List<IxveZa> allInstances = new List<IxveZa>();
        private static readonly List<string> dashPropNames = new List<string>();
        private static volatile string dashVersionStatic = "";
        /// <summary>
        /// Key and label of each selectable dash item. The key is what DashSelectedItems stores and
        /// what the DashItems property joins with commas.
        /// </summary>
        private static readonly string[][] DashItemDefs = new string[][]
        {
            new[] { "tc", "TC" },
            new[] { "tc2", "TC2" },
            new[] { "tcSlip", "TC Slip" },
            new[] { "abs", "ABS" },
            new[] { "map", "Map" },
            new[] { "eb", "Engine Brake" },
            new[] { "bbMig", "BB Migration" },
            new[] { "bbTarget", "BB Target (GTP)" },
            new[] { "mapRegen", "Map Regen" },
            new[] { "mix", "Mixture" },
            new[] { "shape", "Throttle Shape" },
            new[] { "turbo", "Turbo" },
            new[] { "boost", "Boost" },
            new[] { "mguk", "MGU-K" },
            new[] { "ers", "ERS" },
            new[] { "soc", "State of Charge" },
            new[] { "farb", "Front ARB" },
            new[] { "rarb", "Rear ARB" },
            new[] { "diff", "Diff" },
            new[] { "diffEntry", "Diff Entry" },
            new[] { "diffMid", "Diff Mid" },
            new[] { "diffExit", "Diff Exit" },
            new[] { "oilPress", "Oil Pressure" },
            new[] { "oilTemp", "Oil Temp" },
        };
        /// <summary>
        /// Mouse emulation can be enabled only when the installed SimHub version is at least this.
        /// </summary>
        private static readonly Version MouseEmuMinSimHubVersion = new Version(9, 11, 22, 0);

        // Property name prefix: the device's product name (letters, digits and '-', spaces as '_').
        private string DevicePrefix()
        {
            string name;
            // When the HID client has no product name, the linked device descriptor's name is
            // used; a descriptor that throws counts as no name.
            if (!hid.TryGetProductName(out name) || string.IsNullOrEmpty(name))
            {
                try { name = LinkedDevice != null ? LinkedDevice.DeviceDescriptor.Name : null; }
                catch { name = null; }
            }
            if (string.IsNullOrEmpty(name)) return "Device";
            // Example: "Box Pro 2.0" becomes "Box_Pro_20", because the '.' is dropped. A name with
            // nothing usable left falls back to "Device".
            var b = new System.Text.StringBuilder();
            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c) || c == '-') b.Append(c);
                else if (c == ' ') b.Append('_');
            }
            return b.Length > 0 ? b.ToString() : "Device";
        }

        public override string ExtentionTabTitle => "FenviFen Configuration";

        /// <summary>
        /// Runs on every SimHub data frame. It only works out speed flags and marks them pending;
        /// the launchTimer tick sends them. Outside a running game both flags are false.
        /// </summary>
        public override void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            var s = settings;
            if (s == null) return;
            bool inCar = data != null && data.GameRunning && data.NewData != null;
            var speed = inCar ? data.NewData.SpeedKmh : 0.0;
            if (s.BrakeHold.Enabled)
            {
                bool below = inCar && speed < s.BrakeHold.SpeedKmh;
                if (below != brakeHoldSpeedBelow) { brakeHoldSpeedBelow = below; brakeHoldPending = true; }
            }
            if (s.AutoButton.Enabled)
            {
                int thr = s.AutoButton.SpeedKmh;
                // Hysteresis with threshold 60: the flag turns on at 60 km/h and stays on until
                // the speed drops below 58, so the value does not flicker near the threshold.
                bool above = autoButtonSpeedAbove
                    ? (inCar && speed >= thr - 2)
                    : (inCar && speed >= thr);
                if (above != autoButtonSpeedAbove) { autoButtonSpeedAbove = above; autoButtonPending = true; }
            }
        }

        public override void LoadDefaultSettings()
        {
            settings = new FenviFenSettings();
        }

        public override JToken GetSettings()
        {
            return JToken.FromObject(settings);
        }

        public override void SetSettings(JToken settings, bool isDefault)
        {
            this.settings = settings.ToObject<FenviFenSettings>();
        }

        public override Control CreateSettingControl()
        {
            return new FenviFenControl { Settings = settings };
        }

        /// <summary>
        /// The firmware refresh is the only dynamic action offered.
        /// </summary>
        public override IEnumerable<DynamicButtonAction> GetDynamicButtonActions()
        {
            yield return settings.RefreshFirmwareAction;
        }

        /// <summary>
        /// Order matters here. Callbacks are wired before any refresh can fire them, the dash feed
        /// is registered before OnDashControlEnabledChanged chooses a feeder, and the HID target is
        /// resolved before the status reader starts.
        /// </summary>
        public override void Init(PluginManager pluginManager)
        {
            settings.RefreshFirmwareAction.SetActionStartDelegate((pm, inputName) => RefreshFirmwareVersion());
            settings.UpdateRequested = RunFirmwareUpdate;
            settings.CheckUpdatesRequested = () => { CheckForUpdate(true); CheckForDashUpdate(true); CheckForPluginUpdate(true); };
            settings.InstallDashRequested = () => RunDashUpdateAsync();
            settings.InstallPluginRequested = () => RunPluginUpdateAsync();
            settings.SaveSettingsRequested = SaveSettings;
            settings.ExportPresetRequested = ExportPreset;
            settings.ImportPresetRequested = ImportPreset;
            settings.FactoryResetRequested = FactoryReset;
            settings.ResetInputRequested = ResetInputConfig;
            settings.AddMultiLinkRequested = AddMultiLink;
            settings.RemoveMultiLinkRequested = RemoveMultiLink;

            settings.AnalogSettings.ModeTypeChanged = OnAnalogModeTypeChanged;
            settings.AnalogSettings.MasterChannelChanged = OnAnalogMasterChannelChanged;
            settings.AnalogSettings.PresetSelected = OnAnalogPresetSelected;
            settings.AnalogSettings.PresetNameEdited = OnPresetNameEdited;
            settings.AnalogSettings.Linearize.StartToggleRequested = OnCalibStartToggle;
            settings.AnalogSettings.Linearize.ResetRequested = OnLinearizeReset;
            settings.LaunchControl.AssignRequested = StartAssign;
            settings.LaunchControl.ConfigChanged = OnLaunchConfigChanged;
            settings.BrakeMagic.AssignRequested = StartAssign;
            settings.BrakeMagic.ConfigChanged = OnBrakeConfigChanged;
            settings.BrakeMagic.DuplicateWarning = WarnDuplicateInput;

            // Mouse emulation.
            settings.MouseEmu.ConfigChanged = OnMouseConfigChanged;
            // Decides from the installed SimHub version whether the mouse-emulation card may be
            // enabled.
            ApplyMouseEmuVersionGate();

            settings.BrakeHold.ConfigChanged = OnBrakeHoldConfigChanged;
            settings.BrakeHold.AssignModeChanged = OnBrakeHoldAssignChanged;
            settings.BiteAdjust.ConfigChanged = OnBiteAdjustConfigChanged;
            settings.BiteAdjust.AssignRequested = StartAssign;
            settings.BiteAdjust.DuplicateWarning = WarnDuplicateInput;
            settings.AutoButton.ConfigChanged = OnAutoButtonConfigChanged;
            settings.AdvButtons.EnabledChanged = OnAdvEnabledChanged;

            settings.PropertyChanged += (snd, ev) =>
            {
                if (ev.PropertyName == nameof(FenviFenSettings.BitePoint))
                {
                    // Any bite-point change (wheel, slider drag, preset, reset) refreshes the value text.
                    var s = settings;
                    if (s != null) s.AnalogSettings.UpdateValueText(s.BitePoint);
                }
                else if (ev.PropertyName == nameof(FenviFenSettings.DashControlEnabled))
                {
                    OnDashControlEnabledChanged();
                }
            };

            pluginMgr = pluginManager;
            ResetPositions();
            BuildDashItems();
            // Registers this instance so dash-control exclusivity and the shared-property teardown
            // in End can see it.
            lock (dashFeedLock) { if (!allInstances.Contains(this)) allInstances.Add(this); }
            EnsureDashFeedProperties();
            dashVersion = ReadDashVersion();
            dashVersionStatic = dashVersion;
            settings.DashVersion = string.IsNullOrEmpty(dashVersion) ? "not installed" : dashVersion;
            // Automatic checks (manual false) are subject to their time throttles.
            CheckForDashUpdate(false);
            CheckForPluginUpdate(false);
            OnDashControlEnabledChanged();

            // Placeholder rows until the first report lists the real axis usages.
            if (settings.AnalogAxes.Count == 0)
            {
                settings.AnalogAxes.Add(new AnalogAxisViewModel { Name = "Analog 1" });
                settings.AnalogAxes.Add(new AnalogAxisViewModel { Name = "Analog 2" });
                settings.AnalogAxes.Add(new AnalogAxisViewModel { Name = "Bite point" });
            }
            // Starting as present means the first PollPresence takes the steady path instead of a
            // second full re-read, unless the first read leaves the version Unknown.
            lastPresent = true;
            RefreshFirmwareVersion();
            // Presence, heartbeat and update checks every second; each update check throttles
            // itself.
            presenceTimer = new System.Threading.Timer(_ => { PollPresence(); PollDashHeartbeat(); CheckForDashUpdate(false); CheckForPluginUpdate(false); }, null,
                                                       1000, 1000);
            // Bite-point sends start after 200 ms and then run every 75 ms, but only values that
            // differ from the last sent one are sent.
            biteSendTimer = new System.Threading.Timer(_ => SendBitePointLive(), null, 200, 75);
            // Every 200 ms each pending feature config is sent, and the launch values are polled
            // on every other tick.
            launchTimer = new System.Threading.Timer(_ => { SendLaunchConfigLive(); RefreshLaunchLive(); SendBrakeConfigLive(); SendMouseConfigLive(); SendBrakeHoldConfigLive(); SendAutoButtonConfigLive(); }, null, 250, 200);

            ResolveTarget();
            statusReaderRun = true;
            statusReaderThread = new Thread(() => hid.RunStatusReader(() => statusReaderRun, OnStatusReport))
            { IsBackground = true, Name = "IxveZaStatusReader" };
            statusReaderThread.Start();
        }

        public override void End(PluginManager pluginManager)
        {
            // Clearing the flag lets the reader loop end on its next check; End does not wait for
            // the thread.
            statusReaderRun = false;
            ReleaseClaim();
            if (presenceTimer != null) { presenceTimer.Dispose(); presenceTimer = null; }
            if (biteSendTimer != null) { biteSendTimer.Dispose(); biteSendTimer = null; }
            if (launchTimer != null) { launchTimer.Dispose(); launchTimer = null; }
            // Detaches the per-device properties registered under this instance's type.
            foreach (string name in registeredPropNames)
                pluginManager.DetachDelegate(name, GetType());
            lock (dashFeedLock)
            {
                allInstances.Remove(this);
                if (ReferenceEquals(dashFeeder, this)) dashFeeder = null;
                // Shared dashboard properties are detached only when no instance is left, because
                // the other instances still serve them.
                if (allInstances.Count == 0 && dashPropsRegistered)
                {
                    foreach (string name in dashPropNames)
                        pluginManager.DetachDelegate(name, typeof(IxveZa));
                    dashPropNames.Clear();
                    dashPropsRegistered = false;
                }
            }
        }

        /// <summary>
        /// Runs inline on the UI thread or when there is no WPF application; otherwise it posts
        /// asynchronously, so callers cannot assume the action has run when this returns.
        /// </summary>
        private void RunOnUi(Action action)
        {
            var app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(action);
                return;
            }
            action();
        }

        private void UpdateUi(Action<FenviFenSettings> update)
        {
            // Captures settings at call time, so a posted update writes to the object that was
            // current when it was queued. With no settings, nothing runs.
            var s = settings;
            if (s == null) return;
            var app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => update(s)));
                return;
            }
            update(s);
        }

        /// <summary>
        /// Shows an information box on success and a warning box otherwise; from worker threads it
        /// posts and returns at once.
        /// </summary>
        private void NotifyUser(string message, bool success)
        {
            Action show = () => SHMessageBox.Show(message, "FenviFen Plugin", MessageBoxButton.OK,
                                                  success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            var app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(show);
                return;
            }
            show();
        }

        /// <summary>
        /// SHMessageBox.Show is awaited on the UI thread. The returned task completes with the
        /// pressed button or faults with the dialog's exception, so worker threads can continue
        /// with ContinueWith.
        /// </summary>
        private Task<System.Windows.Forms.DialogResult> ShowMessageBoxAsync(string message, MessageBoxButton buttons, MessageBoxImage icon)
        {
            var tcs = new TaskCompletionSource<System.Windows.Forms.DialogResult>();
            Action show = async () =>
            {
                try
                {
                    System.Windows.Forms.DialogResult result = await SHMessageBox.Show(message, "FenviFen Plugin", buttons, icon);
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            };
            var app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
                app.Dispatcher.BeginInvoke(show);
            else
                show();
            return tcs.Task;
        }

        // Suppresses the unsaved-changes flag while a device configuration is being loaded.
        private void BeginConfigLoad()
        {
            suppressDirty = true;
            if (dirtyReleaseTimer == null)
                dirtyReleaseTimer = new System.Threading.Timer(_ => EndConfigLoad(), null,
                                                               Timeout.Infinite, Timeout.Infinite);
            // Each call restarts the 1200 ms window, so a chain of config reads keeps the
            // suppression on until 1.2 s after the last one; EndConfigLoad then clears any flag
            // the loads raised.
            dirtyReleaseTimer.Change(1200, Timeout.Infinite);
        }

        private void EndConfigLoad()
        {
            suppressDirty = false;
            UpdateUi(s => s.HasUnsavedChanges = false);
        }

        private void MarkDirty()
        {
            // Edits are not flagged while a config load is running or while the firmware is below
            // the minimum.
            if (suppressDirty) return;
            var cur = settings;
            if (cur != null && cur.FirmwareTooOld) return;
            UpdateUi(s => s.HasUnsavedChanges = true);
        }

        /// <summary>
        /// One assignable slot as the conflict checks see it: Feature groups the slots of one
        /// feature, LiveAdjust marks +/- adjust inputs and Combi marks multi-link inputs.
        /// FindConflictingSlot uses these to decide which duplicate inputs are allowed.
        /// </summary>
        private sealed class AssignEntry
        {
            public AssignSlotViewModel Slot;
            public string Label;
            public object Feature;
            public bool LiveAdjust;
            public bool Combi;
        }
    }
}

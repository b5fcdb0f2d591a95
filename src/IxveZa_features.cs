/*
 * Implements the device-facing side of the extension: per-feature config reads and deferred
 * writes, device matching and serial claiming, firmware and rotary refresh, the live report
 * decoder, dashboard lower-bar values and input capture for Assign. A refresh starts in
 * RefreshFirmwareVersion; after a good firmware read it calls RefreshRotaries, which reads
 * features, rotaries, multi-links and the report structure, then each feature's config. From then
 * on OnStatusReport handles each report from the reader thread: game reports drive live boxes,
 * axes, bar flashes and Assign edge detection, while status reports update positions, feature
 * states, MCU load and calibration samples. UI edits either set pending flags for the timer or
 * write to the device on a worker task; multi-link writes run in order on one task chain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ComponentModel;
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
    internal partial class IxveZa
    {
        // ---------- Launch control live match ----------
        private void RefreshLaunch()
        {
            FenviFenHidClient.LaunchConfig cfg;
            string error;
            if (!hid.TryReadLaunchConfig(out cfg, out error) || cfg == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Launch config read failed: " + error);
                return;
            }
            launchBitePoint = cfg.BitePoint;
            launchReleaseMs = cfg.ReleaseMs;
            UpdateUi(s => s.LaunchControl.LoadSilently(cfg.Enabled, cfg.ButtonIndex, cfg.BitePoint, cfg.ReleaseMs,
                                                      cfg.AdjustEnabled, cfg.AdjustInputs));
        }
        void OnLaunchConfigChanged()
        {
            // Only marks the change; the next 200 ms launchTimer tick sends it.
            launchPending = true;
            MarkDirty();
        }
        void SendLaunchConfigLive()
        {
            // Clearing the flag before sending means an edit made during the write sets it again
            // and goes out on the next tick. A failed write is logged and not retried.
            if (!launchPending || updateRunning != 0) return;
            launchPending = false;
            var s = settings;
            if (s == null) return;
            var ls = s.LaunchControl;
            launchBitePoint = ls.BitePoint;   // local echo: the first adjust tick must step from what's on screen
            launchReleaseMs = ls.ReleaseMs;
            lastLaunchSendMs = Environment.TickCount;
            string error;
            if (!hid.TrySetLaunchConfig(ls.Enabled, ls.Button.Index, ls.BitePoint, ls.ReleaseMs, ls.AdjustEnabled, ls.AdjustInputIndices(), out error))
                SimHub.Logging.Current.Info("[FenviFen Plugin] Set launch config failed: " + error);
        }
        /// <summary>
        /// Polls the device's launch bite point and release time about every 400 ms while launch
        /// control is enabled and nothing is pending. The UI takes them only if the last local send
        /// is over 600 ms old, so the echo does not fight an edit in progress.
        /// </summary>
        void RefreshLaunchLive()
        {
            var s = settings;
            if (s == null || hid == null) return;
            if (!s.LaunchControl.Enabled) return;
            if (launchPending || updateRunning != 0) return;
            // Tick 1 skips, tick 2 reads, tick 3 skips, so reads happen on even ticks only.
            if ((++launchPollTick & 1) != 0) return;
            FenviFenHidClient.LaunchConfig cfg;
            string error;
            if (!hid.TryReadLaunchConfig(out cfg, out error) || cfg == null) return;
            launchBitePoint = cfg.BitePoint;
            launchReleaseMs = cfg.ReleaseMs;
            if (Environment.TickCount - lastLaunchSendMs > 600)
                UpdateUi(x => x.LaunchControl.SetLiveAdjustSilently(cfg.BitePoint, cfg.ReleaseMs));
        }

        // ---------- Brake magic live match ----------
        private void RefreshBrake()
        {
            FenviFenHidClient.BrakeConfig cfg;
            string error;
            if (!hid.TryReadBrakeConfig(out cfg, out error) || cfg == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Brake config read failed: " + error);
                return;
            }
            // Both mirrors take the device level, so later status echoes equal to it are not
            // pushed to the UI.
            lastSentBrakeLevel = cfg.Level;
            brakeLevel = cfg.Level;
            UpdateUi(s => s.BrakeMagic.LoadSilently(cfg.Enabled, cfg.ButtonIndex, cfg.Level, cfg.AdjustEnabled,
                                                    cfg.IncIndex, cfg.DecIndex));
        }
        void OnBrakeConfigChanged()
        {
            brakePending = true;
            // Stamped when the edit happens rather than when it is sent, so brake-level echoes are
            // ignored for 300 ms after each UI change.
            lastBrakeSendMs = Environment.TickCount;
            MarkDirty();
        }
        void SendBrakeConfigLive()
        {
            if (!brakePending || updateRunning != 0) return;
            brakePending = false;
            var s = settings;
            if (s == null) return;
            var bm = s.BrakeMagic;
            // Recorded before the write so the status echo of this level is not treated as a
            // device-side change.
            lastSentBrakeLevel = bm.Level; // local echo
            string error;
            if (!hid.TrySetBrakeConfig(bm.Enabled, bm.Button.Index, bm.Level, bm.AdjustEnabled,
                                       bm.Inc.Index, bm.Dec.Index, out error))
                SimHub.Logging.Current.Info("[FenviFen Plugin] Set brake config failed: " + error);
        }
        // ---------- Mouse emulation ----------
        // The settings node is gated at RUNTIME on the SimHub app version. Returns the
        // detected version (possibly null = unknown).
        private static bool SimHubSupportsMouseEmu(out Version simhubVersion)
        {
            // An unknown version (null) counts as unsupported.
            simhubVersion = ReadSimHubVersion();
            return simhubVersion != null && simhubVersion >= MouseEmuMinSimHubVersion;
        }

        // Installed SimHub version from the Windows uninstall registry; null if not found.
        private static Version ReadSimHubVersion()
        {
            // Tries the 64-bit registry view, then the 32-bit one. The first uninstall entry whose
            // DisplayName starts with "SimHub version" and yields a parseable version wins; a read
            // error in one view falls through to the next.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey un = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (un == null) continue;
                        foreach (string name in un.GetSubKeyNames())
                            using (RegistryKey k = un.OpenSubKey(name))
                            {
                                if (k == null) continue;
                                var display = k.GetValue("DisplayName") as string;
                                if (display == null || !display.StartsWith("SimHub version",
                                                                           StringComparison.OrdinalIgnoreCase))
                                    continue;
                                // Prefers DisplayVersion and falls back to the version embedded in
                                // the display name.
                                Version v = ParseLeadingVersion(k.GetValue("DisplayVersion") as string)
                                            ?? ParseLeadingVersion(display);
                                if (v != null) return v;
                            }
                    }
                }
                catch { }
            }
            return null;
        }

        // First dotted numeric run in the string, as a Version (null if none). Missing parts become 0.
        private static Version ParseLeadingVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(s, @"(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?");
            if (!m.Success) return null;
            try
            {
                return new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                    m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0,
                    m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0);
            }
            catch { return null; }
        }

        // Grey out the setting with a short banner when this SimHub is too old to have the
        // mouse-simulation game-controller type.
        private void ApplyMouseEmuVersionGate()
        {
            Version shv;
            // Checked once, from Init; the banner text includes the detected version when there is
            // one.
            bool ok = SimHubSupportsMouseEmu(out shv);
            string reason = ok ? ""
                : "Requires a newer SimHub release than the one you're running" +
                  (shv != null ? " (" + shv.ToString(3) + ")" : "") +
                  ". It will unlock automatically once the updated SimHub is installed.";
            UpdateUi(s => { s.MouseEmu.CanEnable = ok; s.MouseEmu.BlockedReason = reason; });
        }

        private void RefreshMouse()
        {
            FenviFenHidClient.MouseConfig cfg;
            string error;
            if (!hid.TryReadMouseConfig(out cfg, out error) || cfg == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Mouse config read failed: " + error);
                return;
            }
            // Loads the mouse-emulation card from the device; a failed read is only logged.
            UpdateUi(s => s.MouseEmu.LoadSilently(cfg.Enabled, cfg.FunkyIndex, cfg.FunkyCount));
        }
        void OnMouseConfigChanged()
        {
            mousePending = true;
            MarkDirty();
        }
        /// <summary>
        /// Sent from the launchTimer tick like the other pending configs; a failure is logged and
        /// not retried.
        /// </summary>
        void SendMouseConfigLive()
        {
            if (!mousePending || updateRunning != 0) return;
            mousePending = false;
            var s = settings;
            if (s == null) return;
            var ms = s.MouseEmu;
            string error;
            if (!hid.TrySetMouseConfig(ms.Enabled, ms.FunkyIndex, out error))
                SimHub.Logging.Current.Info("[FenviFen Plugin] Set mouse config failed: " + error);
        }
        // ---------- Bite adjust ----------
        void RefreshBiteAdjust()
        {
            FenviFenHidClient.BiteAdjustConfig cfg;
            string error;
            if (!hid.TryReadBiteAdjustConfig(out cfg, out error) || cfg == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Bite-adjust config read failed: " + error);
                return;
            }
            // Loads the bite-adjust card from the device; a failed read is only logged.
            UpdateUi(s => s.BiteAdjust.LoadSilently(cfg.Enabled, cfg.Inputs));
        }
        void OnBiteAdjustConfigChanged()
        {
            // Values are copied on the calling thread before the task starts, so the write sends
            // what the user set at that moment; afterwards the report structure is read again and
            // the change is flagged unsaved.
            if (updateRunning != 0) return;
            var s = settings;
            if (s == null) return;
            bool en = s.BiteAdjust.Enabled;
            byte[] inputs = s.BiteAdjust.InputIndices();
            // Off-thread: TrySetBiteAdjustConfig is a blocking HID exchange — running it on the
            // UI click thread froze the settings window.
            Task.Run(() =>
            {
                string error;
                if (!hid.TrySetBiteAdjustConfig(en, inputs, out error))
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Set bite-adjust failed: " + error);
                RefreshDeviceStatus();
                MarkDirty();
            });
        }

        // ---------- Brake hold ----------

        private void RefreshBrakeHold()
        {
            FenviFenHidClient.BrakeHoldConfig cfg;
            string error;
            if (!hid.TryReadBrakeHoldConfig(out cfg, out error) || cfg == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Brake-hold config read failed: " + error);
                return;
            }
            // Loads the brake-hold card from the device; a failed read is only logged.
            UpdateUi(s => s.BrakeHold.LoadSilently(cfg.Enabled, cfg.Level, cfg.SpeedKmh));
        }

        void OnBrakeHoldConfigChanged() { brakeHoldPending = true; MarkDirty(); }

        void OnBrakeHoldAssignChanged()
        {
            // Both entering and leaving assign mode are sent on the next tick along with the rest
            // of the brake-hold config.
            brakeHoldPending = true;
            // Assign mode self-times-out device-side; mirror it in the UI with a safety timer.
            var s = settings;
            if (s != null && s.BrakeHold.AssignMode)
            {
                if (brakeHoldAssignTimer == null)
                    brakeHoldAssignTimer = new System.Threading.Timer(_ =>
                        UpdateUi(ss => { if (ss.BrakeHold.AssignMode) ss.BrakeHold.AssignMode = false; }),
                        null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                // Each entry restarts the 60 s timer; leaving assign mode does not stop it, but
                // then the callback finds the flag already off and does nothing.
                brakeHoldAssignTimer.Change(60000, System.Threading.Timeout.Infinite);
            }
        }

        void SendBrakeHoldConfigLive()
        {
            if (!brakeHoldPending || updateRunning != 0) return;
            brakeHoldPending = false;
            var s = settings;
            if (s == null) return;
            var bh = s.BrakeHold;
            string error;
            // The speed state from DataUpdate and the assign flag travel with the config, so speed
            // crossings reach the device through this same write.
            if (!hid.TrySetBrakeHoldConfig(bh.Enabled, bh.Level, bh.SpeedKmh, brakeHoldSpeedBelow, bh.AssignMode, out error))
                SimHub.Logging.Current.Info("[FenviFen Plugin] Set brake-hold config failed: " + error);
        }
        // ---------- Auto button ----------
        private void RefreshAutoButton()
        {
            FenviFenHidClient.AutoButtonConfig cfg;
            string error;
            if (!hid.TryReadAutoButtonConfig(out cfg, out error) || cfg == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Auto-button config read failed: " + error);
                return;
            }
            // Loads the auto-button card from the device; a failed read is only logged.
            UpdateUi(s => s.AutoButton.LoadSilently(cfg.Enabled, cfg.SpeedKmh));
        }

        void OnAutoButtonConfigChanged() { autoButtonPending = true; MarkDirty(); }

        void SendAutoButtonConfigLive()
        {
            if (!autoButtonPending || updateRunning != 0) return;
            autoButtonPending = false;
            var s = settings;
            if (s == null) return;
            var ab = s.AutoButton;
            string error;
            // The speed flag computed in DataUpdate is sent with the config, so speed crossings
            // reach the device through this write.
            if (!hid.TrySetAutoButtonConfig(ab.Enabled, ab.SpeedKmh, autoButtonSpeedAbove, out error))
                SimHub.Logging.Current.Info("[FenviFen Plugin] Set auto-button config failed: " + error);
        }

        // ---------- Advanced / pulse / cross bindings ----------
        private void RefreshAdv()
        {
            FenviFenHidClient.AdvConfig cfg;
            string error;
            if (!hid.TryReadAdvConfig(out cfg, out error) || cfg == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Adv config read failed: " + error);
                return;
            }
            // Bind rows to input bits by position in the standardBits mirror.
            var bits = standardBits;
            // Rows are rebuilt only when their count differs from the standard bit count;
            // otherwise the existing rows and their handlers are kept and only reloaded.
            UpdateUi(s =>
            {
                var adv = s.AdvButtons;
                adv.SetEnabledSilently(cfg.Enabled);
                if (adv.Rows.Count != bits.Count)
                {
                    adv.Rows.Clear();
                    foreach (int bit in bits)
                    {
                        var row = new AdvButtonRowViewModel { BitIndex = bit };
                        row.ConfigChanged = OnAdvBitChanged;
                        row.AssignRequested = StartAssign;
                        adv.Rows.Add(row);
                    }
                    adv.RebuildHalves();
                }
                // Lookup from report bit to row, rebuilt on each read. Bits outside 0..127 get no
                // lookup entry and so no live dot.
                AdvButtonRowViewModel[] byBit = new AdvButtonRowViewModel[advRowByBit.Length];
                foreach (var row in adv.Rows)
                    if (row.BitIndex >= 0 && row.BitIndex < byBit.Length) byBit[row.BitIndex] = row;
                advRowByBit = byBit;
                System.Array.Clear(advLast, 0, advLast.Length); // rows were rebuilt: force a dot repaint
                foreach (var row in adv.Rows)
                {
                    // Bits beyond the arrays the device returned fall back to mode 0, pulse 1 and
                    // target 0xFF.
                    byte mode = row.BitIndex < cfg.Mode.Length ? cfg.Mode[row.BitIndex] : (byte)0;
                    int pulse = row.BitIndex < cfg.Pulse.Length ? cfg.Pulse[row.BitIndex] : 1;
                    byte target = row.BitIndex < cfg.Target.Length ? cfg.Target[row.BitIndex] : (byte)0xFF;
                    row.LoadSilently(mode, pulse, target);
                }
            });
        }

        void OnAdvEnabledChanged()
        {
            // The enabled state is copied before the task starts; the HID write then runs off the
            // calling thread.
            if (updateRunning != 0) return;
            var s = settings;
            bool en = s != null && s.AdvButtons.Enabled;
            Task.Run(() =>
            {
                string error;
                if (!hid.TrySetAdvEnabled(en, out error))
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Set adv enable failed: " + error);
                MarkDirty();
            });
        }

        void OnAdvBitChanged(AdvButtonRowViewModel row)
        {
            // Row values are copied before the task starts, so a later edit cannot change what
            // this write sends.
            if (updateRunning != 0 || row == null) return;
            int idx = row.BitIndex;
            byte mode = row.ModeValue;
            int pulse = row.PulseCount;
            byte target = row.TargetValue;
            Task.Run(() =>
            {
                string error;
                if (!hid.TrySetAdvBit(idx, mode, pulse, target, out error))
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Set adv bit failed: " + error);
                MarkDirty();
            });
        }

        // ---------- Analog / bite point ----------
        private void RefreshAnalog()
        {
            FenviFenHidClient.AnalogConfig cfg;
            bool calibrated;
            string error;
            if (!hid.TryReadAnalogConfig(out cfg, out error) || cfg == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Analog config read failed: " + error);
                return;
            }
            // These mirrors drive TrySendBitePoint's choice of command and the status-echo filter.
            analogActivePreset = cfg.Preset;
            analogModeType = cfg.ModeType;
            if (cfg.ChannelCount > 0) analogChannelCount = cfg.ChannelCount;
            // A failed calibration read leaves ClutchCalibrated unchanged.
            bool haveCal = hid.TryReadClutchCalibrated(out calibrated, out error);
            // Activation-point mode: clamp the activation point to 10-90 % and show it on the slider.
            int sliderValue;
            if (cfg.ModeType == FenviFenHidClient.AnalogTypeButton)
            {
                // Example: 500 becomes 1000 and 9500 becomes 9000. A clamped value is written back
                // to the device, and a successful write marks the settings unsaved.
                int act = cfg.ActivationPoint;
                if (act < 1000) act = 1000;
                if (act > 9000) act = 9000;
                string err;
                if (act != cfg.ActivationPoint && hid.TrySetAnalogActivation(act, out err))
                    MarkDirty();
                sliderValue = act;
            }
            else
            {
                sliderValue = cfg.BitePoint;
            }
            UpdateUi(s =>
            {
                string[] names = EnsurePresetNames(s, cfg.PresetCount);
                s.AnalogSettings.LoadSilently(cfg.ModeType, cfg.Preset, cfg.MasterChannel, cfg.ChannelCount, cfg.PresetCount, names);
                if (haveCal) s.ClutchCalibrated = calibrated;
                bitePoint = sliderValue;
                // Skipped within 300 ms of a local send, so a value read during a slider drag does
                // not snap the slider back; bitePoint still takes the device value.
                if (Environment.TickCount - lastBiteSendMs > 300)
                {
                    lastSentBitePoint = sliderValue;
                    s.BitePoint = sliderValue;
                }
                s.AnalogSettings.UpdateValueText(s.BitePoint);
            });
        }

        // Keep one user-editable name per input-mapping preset ("CAR n" by default).
        private static string[] EnsurePresetNames(FenviFenSettings s, int count)
        {
            // Example: count 4 with stored names ["Rain"] gives ["Rain", "CAR 2", "CAR 3", "CAR
            // 4"]. The array is replaced only when its length differs; a matching array is
            // returned as is.
            string[] names = s.AnalogPresetNames;
            if (names == null || names.Length != count)
            {
                var fresh = new string[count];
                for (int i = 0; i < count; i++)
                    fresh[i] = names != null && i < names.Length && !string.IsNullOrEmpty(names[i]) ? names[i] : ("CAR " + (i + 1));
                s.AnalogPresetNames = fresh;
                names = fresh;
            }
            return names;
        }

        private void OnPresetNameEdited(int index, string name)
        {
            var s = settings;
            if (s == null) return;
            string[] names = EnsurePresetNames(s, s.AnalogSettings.Presets.Count); // lazy init — the FIRST label edit can arrive before RefreshAnalog ran
            if (index >= 0 && index < names.Length)
                names[index] = name;
        }

        // Name of the live preset; empty while unknown.
        private string GetActivePresetName()
        {
            var s = settings;
            string[] names = s != null ? s.AnalogPresetNames : null;
            int p = analogActivePreset;
            // Returns "" when the preset index is out of range or no names are stored yet.
            return names != null && p >= 0 && p < names.Length ? (names[p] ?? "") : "";
        }

        /// <summary>
        /// Index 0 is the left bar, 1 the middle, and anything else the right.
        /// </summary>
        string LowerKey(int index)
        {
            var s = settings;
            if (s == null) return "";
            switch (index)
            {
                case 0: return s.DashLowerLeft;
                case 1: return s.DashLowerMiddle;
                default: return s.DashLowerRight;
            }
        }

        /// <summary>
        /// Attaches the shared dashboard properties once per process under typeof(IxveZa). Each
        /// getter reads dashFeeder when it is called, so switching feeders needs no
        /// re-registration, and a null feeder gives the placeholder values. Reading DashTheme also
        /// refreshes the heartbeat tick used by PollDashHeartbeat.
        /// </summary>
        void EnsureDashFeedProperties()
        {
            if (pluginMgr == null) return;
            lock (dashFeedLock)
            {
                if (dashPropsRegistered) return;
                dashPropsRegistered = true;
                AttachDashProp("LowerLeftBarTitle", () => { var f = dashFeeder; return f == null ? "Unassigned" : f.DashBarTitle(f.LowerKey(0)); });
                AttachDashProp("LowerLeftBarValue", () => { var f = dashFeeder; return f == null ? "N/A" : f.DashBarValue(f.LowerKey(0)); });
                AttachDashProp("LowerLeftBarChanged", () => { var f = dashFeeder; return f != null && f.LowerBarChanged(0); });
                AttachDashProp("LowerMiddleBarTitle", () => { var f = dashFeeder; return f == null ? "Unassigned" : f.DashBarTitle(f.LowerKey(1)); });
                AttachDashProp("LowerMiddleBarValue", () => { var f = dashFeeder; return f == null ? "N/A" : f.DashBarValue(f.LowerKey(1)); });
                AttachDashProp("LowerMiddleBarChanged", () => { var f = dashFeeder; return f != null && f.LowerBarChanged(1); });
                AttachDashProp("LowerRightBarTitle", () => { var f = dashFeeder; return f == null ? "Unassigned" : f.DashBarTitle(f.LowerKey(2)); });
                AttachDashProp("LowerRightBarValue", () => { var f = dashFeeder; return f == null ? "N/A" : f.DashBarValue(f.LowerKey(2)); });
                AttachDashProp("LowerRightBarChanged", () => { var f = dashFeeder; return f != null && f.LowerBarChanged(2); });
                AttachDashProp("DashItems", () => { var f = dashFeeder; var s = f?.settings; return s == null ? "" : string.Join(",", s.DashSelectedItems); });
                AttachDashProp("DashTheme", () => { var f = dashFeeder; if (f != null) f.lastDashReadTick = Environment.TickCount; var s = f?.settings; return s == null ? "Blue" : s.DashTheme; });
                AttachDashProp("DashVersion", () => dashVersionStatic);
                AttachDashProp("Dash.ClutchBitePoint", () => { var f = dashFeeder; return f == null ? 0 : f.bitePoint; });
                AttachDashProp("Dash.BitePointPresetName", () => { var f = dashFeeder; return f == null ? "" : f.GetActivePresetName(); });
                AttachDashProp("Dash.LiveAdjustmentActive", () => { var f = dashFeeder; return f != null && f.biteAdjustActive != 0; });
                AttachDashProp("Dash.BrakeMagicLevel", () => { var f = dashFeeder; return f == null ? 0 : f.brakeLevel; });
                AttachDashProp("Dash.BrakeMagicActive", () => { var f = dashFeeder; return f != null && f.brakeActive != 0; });
                AttachDashProp("Dash.LaunchControlState", () => { var f = dashFeeder; return f == null ? 0 : f.launchActive; });
                AttachDashProp("Dash.LaunchControlOutput", () => { var f = dashFeeder; return f == null ? 0 : f.launchOutput; });
                AttachDashProp("Dash.LaunchControlBitePoint", () => { var f = dashFeeder; return f == null ? 0 : f.launchBitePoint; });
                AttachDashProp("Dash.LaunchControlReleaseMs", () => { var f = dashFeeder; return f == null ? 0 : f.launchReleaseMs; });
            }
        }

        /// <summary>
        /// Records the name so End can detach it once no instance is left.
        /// </summary>
        private void AttachDashProp<T>(string name, Func<T> getter)
        {
            dashPropNames.Add(name);
            pluginMgr.AttachDelegate<T>(name, typeof(IxveZa), getter);
        }
        /// <summary>
        /// Called every second by the presence timer. While present, a reconnect or a version still
        /// Unknown triggers a full re-read; otherwise only the throttled firmware check runs. On a
        /// change from present to absent it resets versions, positions and all device-derived UI
        /// state once.
        /// </summary>
        private void PollPresence()
        {
            if (updateRunning != 0) return;
            bool present;
            try { present = IsThisDeviceConnected(); }
            catch { present = false; }
            if (present)
            {
                if (!lastPresent || firmwareVersion == "Unknown")
                {
                    lastPresent = true; RefreshFirmwareVersion();
                }
                else
                {
                    CheckForUpdate(false);
                }
                return;
            }
            if (lastPresent)
            {
                lastPresent = false;
                firmwareVersion = "Unknown";
                bootloaderVersion = "Unknown";
                ResetPositions();
                UpdateUi(s =>
                {
                    s.FirmwareVersion = "Unknown";
                    s.BootloaderVersion = "Unknown";
                    s.ConnectionStatus = "Disconnected";
                    s.RotaryStatus = "Not connected.";
                    s.FirmwareTooOld = false;
                    s.DeviceConnected = false;
                    s.AnalogSettings.Linearize.Clear();
                    s.MultiLinkStatus = string.Empty;
                    s.Rotaries.Clear();
                    s.MultiLinks.Clear();
                });
            }
        }
        private void PollDashHeartbeat()
        {
            int t = lastDashReadTick;
            // The unchecked subtraction keeps the age correct across a TickCount wrap. A tick of 0
            // means never read; a dashboard counts as loaded only if it read DashTheme within the
            // last 2.5 s.
            bool loaded = t != 0 && unchecked(Environment.TickCount - t) < 2500;
            UpdateUi(s => s.DashLoaded = loaded);
        }

        // Product name from the linked device's descriptor, else its automatic name.
        private string DeviceLinkedName()
        {
            // Any exception while reading the linked device gives null, which NameKey turns into
            // an empty key.
            try
            {
                var inst = LinkedDevice;
                var desc = inst != null ? inst.DeviceDescriptor : null;
                if (desc != null && !string.IsNullOrEmpty(desc.Name)) return desc.Name;
                if (inst != null && !string.IsNullOrEmpty(inst.AutomaticName)) return inst.AutomaticName;
            }
            catch { }
            return null;
        }

        // Device-family key for name matching: letters/digits only, uppercased, with the
        // vendor prefix stripped.
        private static string NameKey(string s)
        {
            // Example: "pe Box-7 Pro" becomes "PEBOX7PRO", then "BOX7PRO". The longer 19-character
            // prefix is checked first, so only one prefix is removed.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var b = new System.Text.StringBuilder();
            foreach (char c in s) if (char.IsLetterOrDigit(c)) b.Append(char.ToUpperInvariant(c));
            var key = b.ToString();
            if (key.StartsWith("MELVOZOIENGINEERING")) key = key.Substring(19);
            else if (key.StartsWith("PE")) key = key.Substring(2);
            return key;
        }

        // Pick the HID product id from the connected units matching the linked device name,
        // then the serial ONLY when several units of that product are connected. The chosen
        // serial is claimed across all plugin instances — see ClaimSerial.
        private void ResolveTarget()
        {
            // Name matching goes through NameKey on both sides, so case, spaces and punctuation in
            // product names do not matter.
            string linkedName = NameKey(DeviceLinkedName());
            var units = FenviFenHidClient.GetUnits();
            int device = 0;
            var serials = new List<string>();
            if (linkedName.Length > 0)
            {
                foreach (var u in units)
                {
                    if (NameKey(u.ProductName) != linkedName) continue;
                    device = u.ProductId;
                    if (!string.IsNullOrEmpty(u.Serial)) serials.Add(u.Serial);
                }
            }
            // No matching unit: the target becomes -1 when a linked name exists but nothing
            // matched, and 0 when there is no linked name at all.
            if (device == 0)
            {
                hid.SetTarget(linkedName.Length > 0 ? -1 : 0, null);
                return;
            }
            // Sorting gives every instance the same order, so claims are assigned consistently.
            serials.Sort(StringComparer.OrdinalIgnoreCase);
            // A serial goes to the HID client only to tell several units of one product apart.
            // With exactly one unit its serial is used, and with none the value is null.
            string serial = serials.Count > 1 ? ClaimSerial(device, serials)
                          : serials.Count == 1 ? serials[0] : null;
            hid.SetTarget(device, serial);
        }

        // Distinct serial per plugin instance on one device family. Sticky: keep ours while it is
        // present.
        private string ClaimSerial(int pid, List<string> available)
        {
            // Example with serials A and B connected: the first instance claims A and the second
            // claims B. A third instance finds both taken and gets A without claiming it, sharing
            // that unit.
            lock (claimLock)
            {
                if (!claimedByPid.TryGetValue(pid, out var claimed))
                {
                    claimed = new List<string>();
                    claimedByPid[pid] = claimed;
                }
                // Sticky claim: the unit already held is kept while it is still listed, even if a
                // lower serial has become free.
                if (claimedSerial != null && available.Contains(claimedSerial))
                    return claimedSerial;
                foreach (string s in available)
                {
                    if (claimed.Contains(s)) continue;
                    claimed.Add(s);
                    claimedSerial = s;
                    return s;
                }
                // More instances on this device family than connected units.
                return available[0];
            }
        }

        /// <summary>
        /// Called from End; removes the serial from every product's list and frees it for other
        /// instances.
        /// </summary>
        private void ReleaseClaim()
        {
            lock (claimLock)
            {
                if (claimedSerial == null) return;
                foreach (var kv in claimedByPid)
                    kv.Value.Remove(claimedSerial);
                claimedSerial = null;
            }
        }

        private bool IsThisDeviceConnected()
        {
            string linkedName = NameKey(DeviceLinkedName());
            var units = FenviFenHidClient.GetUnits();
            // Without a linked name, any connected unit counts as present.
            if (linkedName.Length == 0) return units.Count > 0;
            foreach (var u in units)
                if (NameKey(u.ProductName) == linkedName) return true;
            return false;
        }

        private void RefreshFirmwareVersion()
        {
            // Only one refresh runs at a time; a call made while another is in progress returns at
            // once without queuing.
            if (System.Threading.Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) return;
            ResolveTarget();
            UpdateUi(s => s.ConnectionStatus = "Reading…");
            Task.Run(() =>
            {
                try
                {
                    string version, error;
                    if (hid.TryReadFirmwareVersion(out version, out error))
                    {
                        firmwareVersion = version;
                        // The device counts as too old when IsNewer reports MinFirmware as newer
                        // than the version it returned.
                        bool tooOld = FirmwareCatalog.IsNewer(MinFirmware, version);
                        // Device thumbnail resolved by the connected report PID and pushed as a URI.
                        string thumb = DeviceThumbnailUri(hid.GetConnectedPid());
                        UpdateUi(s =>
                        {
                            s.FirmwareVersion = version;
                            s.ConnectionStatus = "Connected";
                            s.LastUpdated = DateTime.Now;
                            s.FirmwareTooOld = tooOld;
                            s.DeviceThumbnailSource = thumb;
                            s.DeviceConnected = true;
                        });
                        SimHub.Logging.Current.Info("[FenviFen Plugin] Firmware version: " + version);
                        // Set by a flash that ended with the device back, so the success message
                        // appears only after the new version has actually been read.
                        if (pendingRestartSuccess)
                        {
                            pendingRestartSuccess = false;
                            UpdateUi(s => s.UpdateStatus = "Updated. Device restarted (now on " + version + ").");
                            NotifyUser("Firmware updated successfully!\n\nThe device restarted and reconnected — now on firmware " + version + ".", true);
                        }
                        string blVersion;
                        string blError;
                        if (hid.TryReadBootloaderVersion(out blVersion, out blError))
                        {
                            // Blank or "unknown" in any case is normalized to "Unknown".
                            if (string.IsNullOrWhiteSpace(blVersion) ||
                                string.Equals(blVersion.Trim(), "unknown", StringComparison.OrdinalIgnoreCase))
                                blVersion = "Unknown";
                            bootloaderVersion = blVersion;
                            UpdateUi(s => s.BootloaderVersion = blVersion);
                            SimHub.Logging.Current.Info("[FenviFen Plugin] Bootloader version: " + blVersion);
                        }
                        else
                        {
                            bootloaderVersion = "Unknown";
                            UpdateUi(s => s.BootloaderVersion = "Unknown");
                            SimHub.Logging.Current.Info("[FenviFen Plugin] Bootloader version read failed: " + blError);
                        }
                        // Checks after the version is known, so the comparison uses the fresh
                        // value.
                        CheckForUpdate(false);
                        int bp;
                        string bpError;
                        if (hid.TryReadBitePoint(out bp, out bpError))
                        {
                            bitePoint = bp;
                            lastSentBitePoint = bp;
                            UpdateUi(s => s.BitePoint = bp);
                        }
                        else
                        {
                            SimHub.Logging.Current.Info("[FenviFen Plugin] Bite point read failed: " + bpError);
                        }
                        // Below the minimum firmware, configuration is not loaded and the input
                        // cards are emptied.
                        if (tooOld)
                        {
                            SimHub.Logging.Current.Info("[FenviFen Plugin] Firmware " + version +
                                                        " below minimum " + MinFirmware + " — input configuration gated.");
                            UpdateUi(s => { s.Rotaries.Clear(); s.MultiLinks.Clear(); s.HasUnsavedChanges = false; });
                            return;
                        }
                        // Suppresses the unsaved flag while RefreshRotaries and the per-feature
                        // reads load the settings.
                        BeginConfigLoad();
                        RefreshRotaries();
                        return;
                    }
                    // Explicit unknown state: do NOT serve a stale Connected with prior readings.
                    firmwareVersion = "Unknown";
                    bootloaderVersion = "Unknown";
                    UpdateUi(s =>
                    {
                        s.FirmwareVersion = "Unknown";
                        s.BootloaderVersion = "Unknown";
                        s.ConnectionStatus = error;
                        s.RotaryStatus = "Not connected.";
                        s.FirmwareTooOld = false;
                        s.DeviceConnected = false;
                        s.AnalogSettings.Linearize.Clear();
                        s.Rotaries.Clear();
                    });
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Firmware read failed: " + error);
                }
                finally
                {
                    // Releases the single-refresh gate on every path, including exceptions.
                    System.Threading.Interlocked.Exchange(ref refreshing, 0);
                }
            });
        }

        private void RefreshFeatures()
        {
            int bits; string error;
            // A failed read leaves the bitmask at 0, so every optional card stays hidden.
            int f = hid.TryReadFeatures(out bits, out error) ? bits : 0;
            UpdateUi(s =>
            {
                s.HasRotaryConfig = (f & FenviFenHidClient.FeatRotaryConfig) != 0;
                s.HasMultiLink = (f & FenviFenHidClient.FeatMultiLink) != 0;
                s.HasAnalog = (f & FenviFenHidClient.FeatAnalog) != 0;
                s.HasLaunchControl = (f & FenviFenHidClient.FeatLaunch) != 0;
                s.HasBrakeMagic = (f & FenviFenHidClient.FeatBrakeMagic) != 0;
                s.HasBrakeHold = (f & FenviFenHidClient.FeatBrakeHold) != 0;
                s.HasAdvInput = (f & FenviFenHidClient.FeatAdvButtons) != 0;
                s.HasMouseEmu = (f & FenviFenHidClient.FeatMouseEmu) != 0;
            });
        }
        /// <summary>
        /// Runs on the refresh worker after a good firmware read. Order: feature flags, rotary
        /// list, report bit count (read once), rotary options and position counts, axis reader,
        /// rotary modes, multi-link configs, property registration, UI rebuild, then the report
        /// structure and each feature's config.
        /// </summary>
        private void RefreshRotaries()
        {
            List<FenviFenHidClient.RotaryInfo> rotaries;
            string error;
            // Reads the feature flags first so each section's card is shown before its config
            // loads.
            RefreshFeatures(); // ungate the per-section settings cards before their configs load
            if (!hid.TryReadRotaryList(out rotaries, out error))
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Rotary list read failed: " + error);
                return;
            }
            // Read only the first time; later refreshes keep the earlier value.
            if (reportBitCount < 0)
            {
                int bitCount;
                if (hid.TryReadReportBitCount(out bitCount, out error))
                    reportBitCount = bitCount;
                else
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Report bit count read failed: " + error);
            }
            var rotaryOptions = new List<RotaryOption>();
            // Index 0xFF is the "no rotary" choice in each multi-link's rotary list.
            rotaryOptions.Add(new RotaryOption { Index = 0xFF, Name = "None", PositionCount = 0 });
            int maxIndex = 0;
            bool hasAbsoluteRotary = false;
            foreach (var r in rotaries)
            {
                if (r.Index > maxIndex) maxIndex = r.Index;
                if (r.HasPosition)
                {
                    // Only rotaries that report positions are offered; e.g. index 2 with 12
                    // positions is listed as "Rotary 3 (12 pos)".
                    rotaryOptions.Add(new RotaryOption
                    {
                        Index = (byte)r.Index,
                        Name = "Rotary " + (r.Index + 1) + " (" + r.PositionCount + " pos)",
                        PositionCount = r.PositionCount
                    });
                    hasAbsoluteRotary = true;
                }
            }
            // Sized by the highest index, so any index can be looked up directly; indices not in
            // the list stay 0.
            rotaryPositionCounts = new int[maxIndex + 1];
            defaultPositionCount = 0;
            foreach (var r in rotaries)
            {
                rotaryPositionCounts[r.Index] = r.PositionCount;
                // The largest count among position rotaries becomes the fallback box count for
                // multi-links without a known rotary.
                if (r.HasPosition && r.PositionCount > defaultPositionCount) defaultPositionCount = r.PositionCount;
            }
            hid.SetupAxisReader();
            byte[] rotModes;
            // A failed mode read leaves rotModes null, which shows every rotary in position mode.
            if (!hid.TryReadRotaryModes(out rotModes, out error)) rotModes = null;
            int combiCount;
            // A failed count read leaves the multi-link list empty.
            if (!hid.TryReadCombiCount(out combiCount, out error)) combiCount = 0;
            var combis = new List<FenviFenHidClient.CombiConfig>(combiCount);
            for (int i = 0; i < combiCount; i++)
            {
                FenviFenHidClient.CombiConfig cfg;
                if (hid.TryReadCombi(i, out cfg, out error) && cfg != null) combis.Add(cfg);
                else combis.Add(new FenviFenHidClient.CombiConfig { Index = i }); // disabled placeholder keeps instance→vm mapping aligned
            }
            // Properties are attached only on the first call, so these counts fix how many rotary
            // and multi-link properties exist.
            EnsureProperties(rotaries, combis.Count);
            UpdateUi(s =>
            {
                if (s.MultiLinkPositionNames == null) s.MultiLinkPositionNames = new Dictionary<int, string[]>();
                s.RotaryStatus = "";
                s.Rotaries.Clear();
                foreach (var r in rotaries)
                {
                    if (r.HasPosition)
                    {
                        var rvm = new RotaryViewModel
                        {
                            Index = r.Index,
                            DisplayName = "Rotary " + (r.Index + 1),
                            FeaturesText = r.FeaturesText,
                            ModeChanged = OnRotaryModeChanged
                        };
                        // Position mode is shown when the modes could not be read, when the index
                        // is past the returned list, or when the device reports position mode.
                        rvm.SetModeSilently(rotModes == null || r.Index >= rotModes.Length || rotModes[r.Index] == FenviFenHidClient.RotModePosition);
                        s.Rotaries.Add(rvm);
                    }
                }
                // Cards are recreated only when the count changes; otherwise the existing cards
                // are refreshed in place and keep their callbacks.
                if (s.MultiLinks.Count != combis.Count)
                {
                    s.MultiLinks.Clear();
                    foreach (var combi in combis)
                    {
                        int inst = combi.Index;
                        var vm = new MultiLinkViewModel { Index = combi.Index, DisplayName = "Multi-link " + (combi.Index + 1), RotaryOptions = rotaryOptions, HasAbsoluteRotary = hasAbsoluteRotary, Changed = OnCombiConfigChanged, AssignRequested = StartAssign,
                        RotaryAssignRequested = StartRotaryAssign, DuplicateWarning = WarnDuplicateInput };
                        // The index is captured per card, so label edits go to that card's entry
                        // in the name map.
                        vm.PositionNameEdited = (pos, name) => { var cs = settings; if (cs != null) OnNameEdited(cs.MultiLinkPositionNames, inst, pos, name); };
                        vm.TitleEdited = name => { var cs = settings; if (cs != null) { OnTitleEdited(cs.MultiLinkTitles, inst, name); RebuildDashSources(cs); } };
                        s.MultiLinks.Add(vm);
                    }
                }
                // Instance i is bound to card i by position, which is why failed reads add a
                // placeholder instead of leaving a gap.
                for (int i = 0; i < s.MultiLinks.Count && i < combis.Count; i++)
                {
                    s.MultiLinks[i].HasAbsoluteRotary = hasAbsoluteRotary;
                    s.MultiLinks[i].SetSilently(combis[i]);
                    s.MultiLinks[i].SetPositionNames(EnsureNames(s.MultiLinkPositionNames, i, s.MultiLinks[i].EffectiveSlotCount));
                    s.MultiLinks[i].SetTitleSilently(GetTitle(s.MultiLinkTitles, i));
                }
                RecomputeCanAdd(s);
                RebuildDashSources(s);
                // Live assign targets (button slots only).
                var live = new List<AssignSlotViewModel>();
                if (s.LaunchControl != null) { live.Add(s.LaunchControl.Button); live.AddRange(s.LaunchControl.AdjustSlots); }
                if (s.BrakeMagic != null) { live.Add(s.BrakeMagic.Button); live.Add(s.BrakeMagic.Inc); live.Add(s.BrakeMagic.Dec); }
                live.AddRange(s.BiteAdjust.Slots);
                foreach (var m in s.MultiLinks) live.AddRange(m.Slots);
                // The list is replaced as a whole, so the reader thread sees either the old or the
                // new list, never one half built.
                liveAssignSlots = live;
                ApplyPositionHighlights(s);
            });
            // Reads that follow the UI rebuild; each one loads one card or mirror.
            RefreshDeviceStatus();
            RefreshAnalog();
            RefreshLaunch();
            RefreshBrake();
            RefreshAdv();
            RefreshMouse();
            RefreshBrakeHold();
            RefreshBiteAdjust();
            RefreshAutoButton();
            SimHub.Logging.Current.Info("[FenviFen Plugin] Rotaries: " + rotaries.Count
                                        + ", combi instances: " + combis.Count);
        }

        // Lower-bar source list: rebuilt from the current multi-links; the selected keys are preserved.
        static void RebuildDashSources(FenviFenSettings s)
        {
            // Each list has None, a Device header, one entry per multi-link, the device values, an
            // In-game header and the game values. Multi-link keys have the form "link:<index>".
            var list = new List<DashSourceOption>();
            list.Add(new DashSourceOption { Key = "", Label = "None" });
            list.Add(new DashSourceOption { Key = "__hdr_device", Label = "Device", IsHeader = true });
            foreach (var m in s.MultiLinks)
            {
                string nm = m.Title; // sub-title is appended to the generic "Multi-link N"
                string label = string.IsNullOrWhiteSpace(nm) ? m.DisplayName : m.DisplayName + " - " + nm.Trim();
                list.Add(new DashSourceOption { Key = "link:" + m.Index, Label = label });
            }
            list.Add(new DashSourceOption { Key = "bite", Label = "Bite point (active preset)" });
            list.Add(new DashSourceOption { Key = "preset", Label = "Bite-point preset name" });
            list.Add(new DashSourceOption { Key = "bmlevel", Label = "Brake magic level" });
            list.Add(new DashSourceOption { Key = "__hdr_ingame", Label = "In-game", IsHeader = true });
            list.Add(new DashSourceOption { Key = "bbias", Label = "Brake bias (in-game)" });
            list.Add(new DashSourceOption { Key = "soc", Label = "State of charge / SoC (in-game)" });
            // An unchanged list is left alone, so the lower-bar selectors are not disturbed by
            // refreshes that change nothing.
            if (DashSourcesEqual(s.DashSources, list)) return;
            // The three selected keys are saved before the list is cleared and written back after
            // it is refilled.
            string keepL = s.DashLowerLeft, keepM = s.DashLowerMiddle, keepR = s.DashLowerRight;
            s.DashSources.Clear();
            foreach (var o in list) s.DashSources.Add(o);
            s.DashLowerLeft = keepL;
            s.DashLowerMiddle = keepM;
            s.DashLowerRight = keepR;
        }

        static bool DashSourcesEqual(IList<DashSourceOption> a, IList<DashSourceOption> b)
        {
            // Lists count as equal only when every entry matches in key, label and header flag, in
            // the same order.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Key != b[i].Key || a[i].Label != b[i].Label || a[i].IsHeader != b[i].IsHeader) return false;
            return true;
        }
        private void BuildDashItems()
        {
            var s = settings;
            // Builds the item list once; when it already has entries nothing is done.
            if (s == null || s.DashItems.Count > 0) return;
            foreach (var d in DashItemDefs)
            {
                var it = new DashItemViewModel { Key = d[0], Label = d[1], Toggled = OnDashItemToggled };
                // Selection comes from the saved DashSelectedItems, so a reload shows the saved
                // picks.
                it.SetSelectedSilently(s.DashSelectedItems != null && s.DashSelectedItems.Contains(d[0]));
                s.DashItems.Add(it);
            }
            UpdateDashItemStates();
        }

        void OnDashItemToggled(DashItemViewModel item)
        {
            if (suppressDashItemUpdate) return;
            var s = settings;
            if (s == null) return;
            var selected = new List<string>();
            foreach (var d in s.DashItems) if (d.IsSelected) selected.Add(d.Key);
            // Example: with six items already selected, a seventh toggle is unchecked again and
            // dropped from the saved list.
            if (selected.Count > MaxDashItems)
            {
                suppressDashItemUpdate = true;
                item.SetSelectedSilently(false); // revert the over-limit toggle
                suppressDashItemUpdate = false;
                selected.Remove(item.Key);
            }
            s.DashSelectedItems = selected;
            UpdateDashItemStates();
        }

        void UpdateDashItemStates()
        {
            var s = settings;
            if (s == null) return;
            int n = 0;
            foreach (var d in s.DashItems) if (d.IsSelected) n++;
            bool full = n >= MaxDashItems;
            // Once the limit is reached only selected items stay clickable; below it all are.
            foreach (var d in s.DashItems) d.CanSelect = d.IsSelected || !full;
        }

        // ---------- Rotary modes ----------
        private void OnRotaryModeChanged(int index, bool positionMode)
        {
            // Only a switch to position mode can invalidate assignments, because it removes the
            // rotary's encoder bits.
            if (positionMode)
            {
                List<AssignEntry> affected = AffectedByRotaryEncoder(index);
                if (affected.Count > 0)
                {
                    var labels = new List<string>();
                    foreach (var a in affected)
                        if (!labels.Contains(a.Label)) labels.Add(a.Label);
                    ShowMessageBoxAsync("Switching this rotary to position mode disables its encoder inputs, which are assigned to:\n\n  • " +
                                        string.Join("\n  • ", labels) + "\n\nThose assignments will be cleared. Continue?",
                                        MessageBoxButton.YesNo, MessageBoxImage.Exclamation)
                        .ContinueWith(t =>
                        {
                            // A dialog that faulted or was closed with anything other than Yes
                            // counts as No.
                            bool yes = t.Status == TaskStatus.RanToCompletion && t.Result == System.Windows.Forms.DialogResult.Yes;
                            RunOnUi(() =>
                            {
                                if (!yes)
                                {
                                    // On No the card goes back to encoder mode and nothing is sent
                                    // to the device.
                                    RevertRotaryModeUi(index, false);
                                    return;
                                }
                                // On Yes every assignment that uses those encoder bits is cleared
                                // first, then the mode is written.
                                foreach (var a in affected)
                                    if (a.Slot.ClearRequested != null) a.Slot.ClearRequested(a.Slot);
                                ApplyRotaryMode(index, true);
                            });
                        });
                    return;
                }
            }
            ApplyRotaryMode(index, positionMode);
        }

        private static string DeviceThumbnailUri(int pid)
        {
            string name = null;
            switch (pid)
            {
                case 0xCB01: name = "PDU5"; break;
                case 0xCB02: name = "PDU7"; break;
                case 0xCB03: name = "LEDBROWS"; break;
                case 0xCB10: name = "HYPR"; break;
                case 0xCB11: name = "GTBPRO"; break;
                case 0xCB12: name = "RALLY"; break;
                case 0xCB13: name = "LMPH"; break;
                case 0xCB14: name = "F499"; break;
                case 0xCB15: name = "FGT"; break;
                case 0xCB16: name = "HYPRPRO"; break;
                case 0xCB17: name = "LMPPROV2"; break;
                case 0xCB18: name = "GTEPROV3"; break;
                case 0xCB19: name = "TGRH"; break;
                case 0xCB40: name = "MCPBB"; break;
                case 0xCB41: name = "MCPEB"; break;
                case 0xCB42: name = "MCPIB"; break;
            }
            // Unknown product ids fall back to the generic thumbnail.
            if (name == null) return ThumbBase + "fenvifen_thumbnail.png";
            return ThumbBase + "device-thumbnails/" + name + "_thumbnail.png";
        }

        private void ApplyRotaryMode(int index, bool positionMode)
        {
            string error;
            if (!hid.TrySetRotaryMode(index, positionMode ? FenviFenHidClient.RotModePosition : FenviFenHidClient.RotModeIncremental, out error))
                SimHub.Logging.Current.Info("[FenviFen Plugin] Set rotary mode failed: " + error);
            // Re-reads the report structure, because the rotary's entries in the report depend on
            // its mode.
            RefreshDeviceStatus();
            MarkDirty();
        }

        /// <summary>
        /// Resets only the card's displayed mode; the device is not written.
        /// </summary>
        private void RevertRotaryModeUi(int index, bool positionMode)
        {
            var s = settings;
            if (s == null) return;
            foreach (var r in s.Rotaries)
            {
                if (r.Index == index)
                {
                    r.SetModeSilently(positionMode);
                    return;
                }
            }
        }

        // Assignments that use this rotary's encoder bits.
        private List<AssignEntry> AffectedByRotaryEncoder(int index)
        {
            var result = new List<AssignEntry>();
            var s = settings;
            if (s == null) return result;
            var bits = new HashSet<int>();
            // Collects the bits of this rotary's incremental regions; without any, no assignment
            // can depend on it.
            var regions = reportRegions;
            if (regions != null)
            {
                foreach (var reg in regions)
                    if (reg.Type == FenviFenHidClient.RegionIncremental && reg.Index == index)
                        for (int b = reg.BitOffset; b < reg.BitOffset + reg.BitCount; b++) bits.Add(b);
            }
            if (bits.Count == 0) return result;
            foreach (var e in EnumerateAssignSlots(s))
                if (e.Slot != null && e.Slot.HasAssignment && bits.Contains(e.Slot.Index)) result.Add(e);
            return result;
        }

        // ---------- Device status (input report structure) ----------
        private void RequestStatusRefresh()
        {
            // Trailing debounce: each call restarts the 180 ms timer, so a burst of multi-link
            // writes leads to one structure read 180 ms after the last write.
            lock (statusRefreshLock)
            {
                if (statusRefreshTimer == null)
                    statusRefreshTimer = new System.Threading.Timer(_ =>
                    {
                        try { RefreshDeviceStatus(); }
                        catch { }
                    }, null, Timeout.Infinite, Timeout.Infinite);
                statusRefreshTimer.Change(180, Timeout.Infinite);
            }
        }

        private void RefreshDeviceStatus()
        {
            List<FenviFenHidClient.ReportRegion> regions = null;
            string error = null;
            // Two tries 120 ms apart; if both fail, the previous regions and status groups stay in
            // place.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (hid.TryReadReportStructure(out regions, out error) && regions != null) break;
                regions = null;
                if (attempt == 0) Thread.Sleep(120);
            }
            if (regions == null)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Report structure read failed: " + error);
                return;
            }
            // Regions are shared with Assign, rotary-conflict checks and bar-pulse detection on
            // other threads; they are replaced as one list.
            reportRegions = regions;
            BuildStatusGroups(regions);
        }

        // Region types: 0 = standard, 1 = analog buttons, 2 = incremental rotary,
        // 3 = absolute rotary, 4 = multi-link output.
        private void BuildStatusGroups(List<FenviFenHidClient.ReportRegion> regions)
        {
            var newBoxByBit = new ButtonBoxViewModel[128];
            var standard = new InputGroupViewModel { Title = "Standard inputs" };
            var analog = new InputGroupViewModel { Title = "Analog channel button inputs" };
            var incremental = new InputGroupViewModel { Title = "Incremental encoder inputs" };
            var absolute = new InputGroupViewModel { Title = "Absolute position inputs" };
            var multiLink = new InputGroupViewModel { Title = "Multi-link outputs" };
            var standardRow = new InputRowViewModel();
            var analogRow = new InputRowViewModel();
            var stdBits = new List<int>();
            // Creates a status box and records it for its bit, so live updates can find it; boxes
            // are numbered from 1.
            Func<int, ButtonBoxViewModel> makeBox = bit =>
            {
                var box = new ButtonBoxViewModel { Button = bit + 1 };
                if (bit >= 0 && bit < newBoxByBit.Length) newBoxByBit[bit] = box;
                return box;
            };
            // Adds every bit of the region. addNew below skips bits already placed, so a rotary or
            // multi-link spread over several regions shares one row without duplicate boxes.
            Action<InputRowViewModel, FenviFenHidClient.ReportRegion> addAll = (row, reg) =>
            {
                for (int b = reg.BitOffset; b < reg.BitOffset + reg.BitCount; b++)
                    row.Boxes.Add(makeBox(b));
            };
            var incRows = new Dictionary<int, InputRowViewModel>();
            var absRows = new Dictionary<int, InputRowViewModel>();
            var linkRows = new Dictionary<int, InputRowViewModel>();
            var seenRegions = new HashSet<int>();
            var seenBits = new HashSet<int>();
            // Returns the row for the region's index in its group, creating and captioning it on
            // first use; e.g. index 0 gives the caption "Rotary 1".
            Func<Dictionary<int, InputRowViewModel>, InputGroupViewModel, string, FenviFenHidClient.ReportRegion, InputRowViewModel> rowFor =
                (map, group, prefix, reg) =>
                {
                    InputRowViewModel row;
                    if (!map.TryGetValue(reg.Index, out row))
                    {
                        row = new InputRowViewModel { Caption = prefix + " " + (reg.Index + 1) };
                        map[reg.Index] = row;
                        group.Rows.Add(row);
                    }
                    return row;
                };
            Action<InputRowViewModel, FenviFenHidClient.ReportRegion> addNew = (row, reg) =>
            {
                for (int b = reg.BitOffset; b < reg.BitOffset + reg.BitCount; b++)
                    if (seenBits.Add(b)) row.Boxes.Add(makeBox(b));
            };
            int maxBit = 0;
            foreach (var region in regions)
            {
                int end = region.BitOffset + region.BitCount;
                if (end > maxBit) maxBit = end;
                // Packs type, index, offset and count into one key to skip exact duplicate
                // regions. Example: type 2, index 1, offset 16, count 2 gives 0x02011002.
                int key = region.Type << 24 | region.Index << 16 | region.BitOffset << 8 | region.BitCount;
                if (!seenRegions.Add(key)) continue;
                switch (region.Type)
                {
                    case FenviFenHidClient.RegionStandard:
                        addAll(standardRow, region);
                        for (int b = region.BitOffset; b < region.BitOffset + region.BitCount; b++) stdBits.Add(b);
                        break;
                    case FenviFenHidClient.RegionAnalog:
                        addAll(analogRow, region);
                        break;
                    case FenviFenHidClient.RegionIncremental:
                        addNew(rowFor(incRows, incremental, "Rotary", region), region);
                        break;
                    case FenviFenHidClient.RegionAbsPosition:
                        addNew(rowFor(absRows, absolute, "Rotary", region), region);
                        break;
                    case FenviFenHidClient.RegionCombi:
                        addNew(rowFor(linkRows, multiLink, "Multi-link", region), region);
                        break;
                }
            }
            if (standardRow.Boxes.Count > 0) standard.Rows.Add(standardRow);
            if (analogRow.Boxes.Count > 0) analog.Rows.Add(analogRow);
            var rest = new List<InputGroupViewModel>();
            if (multiLink.Rows.Count > 0) rest.Add(multiLink);
            // Example: a last region ending at bit 136 shows "reaches Button 136".
            string overflow = maxBit > 128
                ? "⚠ The report reaches Button " + maxBit + ", past the 128-button limit — those inputs are dropped. Reduce a combination feature's outputs or switch some rotaries back to Encoder mode."
                : "";
            standardBits = stdBits;
            // Bar-pulse edge state is cleared because the bit layout may have changed.
            System.Array.Clear(lowerBarPulseLast, 0, lowerBarPulseLast.Length);
            UpdateUi(s =>
            {
                // The new lookup is swapped in on the UI thread together with the clearing of
                // boxLast, so the next report repaints every box.
                boxByBit = newBoxByBit;
                System.Array.Clear(boxLast, 0, boxLast.Length);
                s.StandardGroup = standard.Rows.Count > 0 ? standard : null;
                s.AnalogGroup = analog.Rows.Count > 0 ? analog : null;
                s.IncrementalGroup = incremental.Rows.Count > 0 ? incremental : null;
                s.AbsoluteGroup = absolute.Rows.Count > 0 ? absolute : null;
                s.DeviceStatusRest.Clear();
                foreach (var g in rest) s.DeviceStatusRest.Add(g);
                s.TailOverflowMessage = overflow;
            });
        }

        private void UpdatePositionHighlights()
        {
            bool changed = false;
            // Compares against the last painted positions, so the UI is posted to only when some
            // multi-link position moved.
            for (int i = 0; i < multiLinkPositions.Length; i++)
            {
                if (multiLinkPositions[i] != prevMultiLinkPos[i])
                {
                    prevMultiLinkPos[i] = multiLinkPositions[i];
                    changed = true;
                }
            }
            if (!changed) return;
            RunOnUi(() =>
            {
                var s = settings;
                if (s != null) ApplyPositionHighlights(s);
            });
        }

        private void ApplyPositionHighlights(FenviFenSettings s)
        {
            for (int i = 0; i < s.MultiLinks.Count && i < multiLinkPositions.Length; i++)
            {
                // Marks only the entry whose position equals the live one; a position of -1
                // matches no entry, so nothing is lit.
                int pos = multiLinkPositions[i];
                foreach (var p in s.MultiLinks[i].Positions)
                    p.IsActive = p.Position == pos;
            }
        }
        private void UpdateAnalogAxes(byte[] report)
        {
            uint[] usages; int[] values;
            int now = Environment.TickCount;
            // Reports arriving less than 33 ms after the last accepted one are dropped before
            // parsing.
            if (now - lastAxisUiMs < 33) return; // ~30 Hz cap
            if (!hid.TryReadAxes(report, out usages, out values)) return;
            lastAxisUiMs = now;
            RunOnUi(() =>
            {
                var s = settings;
                if (s == null) return;
                // The axis rows are rebuilt only when the set of usages changes; otherwise values
                // are written into the existing rows.
                if (!SameUsages(axisUsageSig, usages))
                {
                    s.AnalogAxes.Clear();
                    foreach (uint u in usages)
                        s.AnalogAxes.Add(new AnalogAxisViewModel { Name = AxisName(u, usages.Length) });
                    axisUsageSig = usages;
                }
                int n = Math.Min(values.Length, s.AnalogAxes.Count);
                for (int i = 0; i < n; i++)
                    if (values[i] >= 0) s.AnalogAxes[i].Value = values[i];
            });
        }

        private static bool SameUsages(uint[] a, uint[] b)
        {
            // A null on either side counts as different, which forces the first rebuild.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Axis names for the analog tap rows, by HID usage.
        private static string AxisName(uint usage, int axisCount)
        {
            // With exactly four axes the four usages get pedal names; otherwise the general names
            // apply. Example of the fallback: usage 0x10040 becomes "Axis 40".
            if (axisCount == 4)
                switch (usage)
                {
                    case 0x10033: return "Throttle";
                    case 0x10034: return "Brake";
                    case 0x10035: return "Clutch";
                    case 0x10036: return "Bite point";
                }
            switch (usage)
            {
                case 0x10033: return "Analog 1";
                case 0x10034: return "Analog 2";
                case 0x10035: return "Bite point";
                case 0x10036: return "Slider";
                case 0x10037: return "Dial";
                default:      return "Axis " + (usage & 0xFF).ToString("X2");
            }
        }

        private void UpdateRawFeedback(byte[] report)
        {
            // Uses the liveAssignSlots snapshot; slots with index 0xFF are unassigned and read as
            // released.
            var slots = liveAssignSlots;
            List<KeyValuePair<AssignSlotViewModel, bool>> slotChanges = null;
            foreach (var slot in slots)
            {
                byte idx = slot.Index;
                bool on = false;
                if (idx != 0xFF)
                {
                    // Bits start at RawInputDataOffset. Example: index 13 reads byte offset+1, bit
                    // 5.
                    int byteIdx = FenviFenHidClient.RawInputDataOffset + (idx >> 3);
                    on = byteIdx < report.Length && (report[byteIdx] >> (idx & 7) & 1) != 0;
                }
                // Only changed slots are collected, so an unchanged report posts nothing to the
                // UI.
                if (on != slot.IsPressed)
                    (slotChanges ?? (slotChanges = new List<KeyValuePair<AssignSlotViewModel, bool>>()))
                        .Add(new KeyValuePair<AssignSlotViewModel, bool>(slot, on));
            }
            if (slotChanges == null) return;
            RunOnUi(() =>
            {
                foreach (var kv in slotChanges) kv.Key.IsPressed = kv.Value;
            });
        }
        private void UpdateLiveBoxes(byte[] report)
        {
            ButtonBoxViewModel[] byBit = boxByBit;
            List<int> changed = null;
            for (int b = 0; b < byBit.Length; b++)
            {
                if (byBit[b] == null) continue;
                // Game-report bits start at byte 1. Example: bit 13 is byte 2, bit 5.
                int byteIdx = 1 + (b >> 3);
                // A report shorter than the mapped bits ends the box scan; the row scan below
                // instead treats missing bytes as released.
                if (byteIdx >= report.Length) break;
                bool on = (report[byteIdx] >> (b & 7) & 1) != 0;
                if (on == boxLast[b]) continue;
                // The state is stored before posting, and the UI action reads boxLast when it
                // runs, so it shows the latest value even if more reports came in meanwhile.
                boxLast[b] = on;
                (changed ?? (changed = new List<int>())).Add(b);
            }
            AdvButtonRowViewModel[] rowsByBit = advRowByBit;
            List<int> advChanged = null;
            for (int b = 0; b < rowsByBit.Length; b++)
            {
                if (rowsByBit[b] == null) continue;
                int byteIdx = 1 + (b >> 3);
                bool on = byteIdx < report.Length && (report[byteIdx] >> (b & 7) & 1) != 0;
                if (on == advLast[b]) continue;
                advLast[b] = on;
                (advChanged ?? (advChanged = new List<int>())).Add(b);
            }
            if (changed == null && advChanged == null) return;
            // The lookups are read again on the UI thread, because a rebuild may have replaced
            // them since the scan.
            RunOnUi(() =>
            {
                if (changed != null)
                {
                    ButtonBoxViewModel[] boxes = boxByBit;
                    foreach (int b in changed)
                        if (b < boxes.Length && boxes[b] != null) boxes[b].IsPressed = boxLast[b];
                }
                if (advChanged != null)
                {
                    AdvButtonRowViewModel[] rows = advRowByBit;
                    foreach (int b in advChanged)
                        if (b < rows.Length && rows[b] != null) rows[b].IsPressed = advLast[b];
                }
            });
        }

        // Report bit value for an absolute device bit index (byteIdx = 1 + (bit>>3)).
        private static bool ReadReportBit(byte[] report, int bit)
        {
            // Negative bits and bits past the end of the report read as released.
            if (bit < 0) return false;
            int byteIdx = 1 + (bit >> 3);
            return byteIdx < report.Length && (report[byteIdx] >> (bit & 7) & 1) != 0;
        }
        private static string ReadDashVersion()
        {
            // Reads version.txt from the dash template folder next to the plugin assembly; a
            // missing, empty or unreadable file gives "", which Init shows as not installed.
            try
            {
                string asmDir = Path.GetDirectoryName(typeof(IxveZa).Assembly.Location);
                string vf = Path.Combine(asmDir ?? ".", "DashTemplates", "PE FenviFen Dash", "version.txt");
                if (File.Exists(vf))
                {
                    string v = File.ReadAllText(vf).Trim();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }
            return "";
        }
        private void ResetPositions()
        {
            // -1 means no position; prevMultiLinkPos uses -2 so the next status report repaints
            // the highlights.
            for (int i = 0; i < rotaryPositions.Length; i++) rotaryPositions[i] = -1;
            for (int i = 0; i < multiLinkPositions.Length; i++) multiLinkPositions[i] = -1;
            for (int i = 0; i < prevMultiLinkPos.Length; i++) prevMultiLinkPos[i] = -2;
            System.Array.Clear(lowerBarPulseLast, 0, lowerBarPulseLast.Length); // fresh device = fresh edges
        }

        // Register the dashboard properties for every rotary + each combi instance.
        private void EnsureProperties(List<FenviFenHidClient.RotaryInfo> rotaries, int multiCount)
        {
            // Only the first call registers anything, and only with a plugin manager. Every name
            // is also added to registeredPropNames, so End can detach it.
            if (propsRegistered || pluginMgr == null) return;
            propsRegistered = true;
            string prefix = DevicePrefix();
            {
                string pn = prefix + ".FirmwareVersion";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<string>(pn, GetType(), () => firmwareVersion);
            }
            {
                string pn = prefix + ".BootloaderVersion";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<string>(pn, GetType(), () => bootloaderVersion);
            }
            {
                string pn = prefix + ".ClutchBitePoint";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<int>(pn, GetType(), () => bitePoint);
            }
            {
                string pn = prefix + ".BitePointPresetName";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<string>(pn, GetType(), () => GetActivePresetName());
            }
            {
                string pn = prefix + ".LaunchControlActive";
                registeredPropNames.Add(pn);
                // True only in the active state (2), not while preparing (1).
                pluginMgr.AttachDelegate<bool>(pn, GetType(), () => launchActive >= 2);
            }
            {
                string pn = prefix + ".LaunchControlState";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<int>(pn, GetType(), () => launchActive);
            }
            {
                string pn = prefix + ".LaunchControlOutput";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<int>(pn, GetType(), () => launchOutput);
            }
            {
                string pn = prefix + ".LaunchControlBitePoint";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<int>(pn, GetType(), () => launchBitePoint);
            }
            {
                string pn = prefix + ".LaunchControlReleaseMs";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<int>(pn, GetType(), () => launchReleaseMs);
            }
            {
                string pn = prefix + ".BrakeMagicActive";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<bool>(pn, GetType(), () => brakeActive != 0);
            }
            {
                string pn = prefix + ".BrakeMagicLevel";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<int>(pn, GetType(), () => brakeLevel);
            }
            {
                string pn = prefix + ".MouseEmulationActive";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<bool>(pn, GetType(), () => mouseActive != 0);
            }
            {
                string pn = prefix + ".BrakeHoldActive";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<bool>(pn, GetType(), () => brakeHoldActive != 0);
            }
            {
                string pn = prefix + ".LiveAdjustmentActive";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<bool>(pn, GetType(), () => biteAdjustActive != 0);
            }
            {
                string pn = prefix + ".AutoButtonActive";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<bool>(pn, GetType(), () => autoButtonActive != 0);
            }
            {
                string pn = prefix + ".MainLoopHz";
                registeredPropNames.Add(pn);
                pluginMgr.AttachDelegate<int>(pn, GetType(), () => mcuLoopHz);
            }
            {
                string pn = prefix + ".McuLoadPercent";
                registeredPropNames.Add(pn);
                // Converts permille to percent, e.g. 537 becomes 53.7.
                pluginMgr.AttachDelegate<double>(pn, GetType(), () => mcuLoadPermille / 10.0);
            }
            if (rotaries != null)
            {
                foreach (var r in rotaries)
                {
                    // Position rotaries only, and only those within the status report's rotary
                    // slots.
                    if (!r.HasPosition || r.Index >= rotaryPositions.Length) continue;
                    int idx = r.Index;
                    string pn = prefix + ".Rotary" + (r.Index + 1) + "Position";
                    registeredPropNames.Add(pn);
                    pluginMgr.AttachDelegate<int>(pn, GetType(), () => rotaryPositions[idx]);
                }
            }
            for (int i = 0; i < multiCount && i < multiLinkPositions.Length; i++)
            {
                int inst = i;
                string pn = prefix + ".MultiLink" + (i + 1) + "Position";
                registeredPropNames.Add(pn);
                // Published 1-based, or null when there is no position: device position 0 reads 1,
                // and -1 reads null.
                pluginMgr.AttachDelegate<int?>(pn, GetType(), () => multiLinkPositions[inst] >= 0 ? multiLinkPositions[inst] + 1 : (int?)null);
                string pnName = prefix + ".MultiLink" + (i + 1) + "PosName";
                registeredPropNames.Add(pnName);
                pluginMgr.AttachDelegate<string>(pnName, GetType(), () => GetActiveMultiLinkName(inst));
            }
        }

        private string GetActiveMultiLinkName(int inst)
        {
            // Returns the active position's label for one multi-link, or "" when there is no
            // position.
            var s = settings;
            if (s == null) return "";
            int p = inst >= 0 && inst < multiLinkPositions.Length ? multiLinkPositions[inst] : -1;
            if (p < 0) return "";
            // Prefer the live card's position labels; fall back to the stored names.
            if (s.MultiLinks != null)
                foreach (var vm in s.MultiLinks)
                    if (vm.Index == inst)
                    {
                        var coll = vm.Positions;
                        // The live card's labels take precedence; a position beyond the card's
                        // list gives "".
                        return coll == null || p >= coll.Count ? "" : coll[p].Name ?? "";
                    }
            return GetActiveName(s.MultiLinkPositionNames, multiLinkPositions, inst);
        }

        private void OnStatusReport(byte[] report)
        {
            // Runs on the reader thread. Reports shorter than two bytes are ignored, because the
            // first two bytes select the handling.
            if (report.Length < 2) return;

            // Game report: drives status boxes, bar flashes, axes and Assign capture, in that
            // order.
            if (report[0] == FenviFenHidClient.GameReportId) // live button state
            {
                UpdateLiveBoxes(report);
                UpdateLowerBarPulses(report);
                UpdateAnalogAxes(report);
                OnButtonReport(report);
                return;
            }
            // Raw-input report: only the pressed dots of the assign slots are updated.
            if (report[0] == FenviFenHidClient.ReportId && report[1] == FenviFenHidClient.RepRawInput)
            {
                UpdateRawFeedback(report);
                return;
            }
            if (report[0] != FenviFenHidClient.ReportId || report[1] != FenviFenHidClient.RepStatus)
                return;
            // Status reports shorter than the minimum are dropped whole; the optional fields below
            // are each bounds-checked.
            if (report.Length < FenviFenHidClient.StatusMinLength) return;
            CopyPositions(report, FenviFenHidClient.StatusRotOffset, rotaryPositions);
            CopyPositions(report, FenviFenHidClient.StatusMultiOffset, multiLinkPositions);
            UpdatePositionHighlights();
            UpdateLowerBarChanges();
            // Live preset echo.
            if (FenviFenHidClient.StatusAnalogOffset < report.Length)
            {
                int preset = report[FenviFenHidClient.StatusAnalogOffset];
                // Only preset indices 0..3 are accepted, and the UI is posted to only when the
                // preset changes.
                if (preset < 4 && preset != analogActivePreset)
                {
                    analogActivePreset = preset;
                    UpdateUi(s => s.AnalogSettings.SetActivePresetSilently(preset));
                }
            }
            // Live bite-point echo (bytes 34-35, little-endian).
            int bpAt = 34;
            if (bpAt + 1 < report.Length)
            {
                // Example: bytes 0x88, 0x13 give 5000, shown on the dash as 50.0%.
                int deviceBp = report[bpAt] | (report[bpAt + 1] << 8);
                bitePoint = deviceBp;
                // The echo reaches the slider only in master/slave or combined mode, only when it
                // differs from the last sent value, and only when no local send happened in the
                // last 300 ms.
                if ((analogModeType == FenviFenHidClient.AnalogTypeMasterSlave || analogModeType == FenviFenHidClient.AnalogTypeCombined) &&
                    deviceBp != lastSentBitePoint &&
                    Environment.TickCount - lastBiteSendMs > 300)
                {
                    lastSentBitePoint = deviceBp;
                    UpdateUi(s => s.BitePoint = deviceBp);
                }
            }

            // Launch control and brake magic state.
            if (FenviFenHidClient.StatusLaunchOffset < report.Length)
            {
                int la = report[FenviFenHidClient.StatusLaunchOffset];
                if (la != launchActive)
                {
                    launchActive = la;
                    // State 1 shows as preparing, 2 or higher as active.
                    UpdateUi(s => { s.LaunchControl.Active = la >= 2; s.LaunchControl.Preparing = la == 1; });
                }
            }
            if (FenviFenHidClient.StatusLaunchOutOffset + 1 < report.Length)
            {
                // 16-bit little-endian; unlike the states above it is pushed to the UI on every
                // status report.
                int lo = report[FenviFenHidClient.StatusLaunchOutOffset] | (report[FenviFenHidClient.StatusLaunchOutOffset + 1] << 8);
                launchOutput = lo;
                UpdateUi(s => s.LaunchControl.Output = lo);
            }
            if (FenviFenHidClient.StatusBrakeOffset < report.Length)
            {
                int ba = report[FenviFenHidClient.StatusBrakeOffset];
                if (ba != brakeActive)
                {
                    brakeActive = ba;
                    UpdateUi(s => s.BrakeMagic.Active = ba != 0);
                }
            }
            if (FenviFenHidClient.StatusBrakeOutOffset + 1 < report.Length)
            {
                int bo = report[FenviFenHidClient.StatusBrakeOutOffset] | (report[FenviFenHidClient.StatusBrakeOutOffset + 1] << 8);
                UpdateUi(s => s.BrakeMagic.Output = bo);
            }
            if (FenviFenHidClient.StatusBrakeLevelOffset + 1 < report.Length)
            {
                int bl = report[FenviFenHidClient.StatusBrakeLevelOffset] | (report[FenviFenHidClient.StatusBrakeLevelOffset + 1] << 8);
                brakeLevel = bl;
                // A differing level more than 300 ms after the last UI edit came from the device
                // (e.g. an adjust button) and is adopted as the new baseline.
                if (bl != lastSentBrakeLevel && Environment.TickCount - lastBrakeSendMs > 300)
                {
                    lastSentBrakeLevel = bl;   // firmware-side press took effect
                    UpdateUi(s => s.BrakeMagic.SetLevelSilently(bl));
                }
            }
            if (FenviFenHidClient.StatusMouseOffset < report.Length)
            {
                int ma = report[FenviFenHidClient.StatusMouseOffset];
                if (ma != mouseActive)
                {
                    mouseActive = ma;
                    UpdateUi(s => s.MouseEmu.Active = ma != 0);
                }
            }
            if (FenviFenHidClient.StatusBrakeHoldOffset < report.Length)
            {
                int bh = report[FenviFenHidClient.StatusBrakeHoldOffset];
                if (bh != brakeHoldActive)
                {
                    brakeHoldActive = bh;
                    UpdateUi(s => s.BrakeHold.Active = bh != 0);
                }
            }
            if (FenviFenHidClient.StatusBiteAdjustOffset < report.Length)
            {
                int ba = report[FenviFenHidClient.StatusBiteAdjustOffset];
                if (ba != biteAdjustActive)
                {
                    biteAdjustActive = ba;
                    UpdateUi(s => s.BiteAdjust.Active = ba != 0);
                }
            }
            if (FenviFenHidClient.StatusAutoButtonOffset < report.Length)
            {
                int ab = report[FenviFenHidClient.StatusAutoButtonOffset];
                if (ab != autoButtonActive)
                {
                    autoButtonActive = ab;
                    UpdateUi(s => s.AutoButton.Active = ab != 0);
                }
            }

            // MCU load — main-loop rate and total CPU load.
            if (FenviFenHidClient.StatusLoadOffset + 1 < report.Length)
            {
                int o = FenviFenHidClient.StatusLoopHzOffset;
                // Loop rate is 32-bit little-endian; load is 16-bit in 0.1 % steps, e.g. bytes
                // 0x19, 0x02 give 537, i.e. 53.7 %.
                int hz = report[o] | (report[o + 1] << 8) | (report[o + 2] << 16) | (report[o + 3] << 24);
                int permille = report[FenviFenHidClient.StatusLoadOffset] | (report[FenviFenHidClient.StatusLoadOffset + 1] << 8);
                mcuLoopHz = hz;
                mcuLoadPermille = permille;
                // The text is refreshed at most every 500 ms, reusing the flash interval; an empty
                // text hides the line when the rate is 0.
                if (Environment.TickCount - lastMcuUiMs > LowerBarFlashMs)
                {
                    lastMcuUiMs = Environment.TickCount;
                    string txt = hz > 0
                        ? "Main loop: " + hz.ToString("N0") + " Hz   (load " + (permille / 10.0).ToString("0.0") + "%)"
                        : "";
                    UpdateUi(s => s.McuLoadText = txt);
                }
            }
            // Calibration capture: raw channel words and the device timer feed the linearizer.
            if (capturing)
            {
                // Each channel contributes a 16-bit little-endian word at the capture offset; the
                // 32-bit device timer gives the sample its time.
                int analogAt = FenviFenHidClient.StatusRawCapOffset, timerAt = FenviFenHidClient.StatusRawTickOffset;
                if (timerAt + 3 < report.Length)
                {
                    int[] adc = new int[analogChannelCount];
                    for (int i = 0; i < analogChannelCount; i++)
                        adc[i] = report[analogAt + 2 * i] | (report[analogAt + 2 * i + 1] << 8);
                    uint ticks = (uint)(report[timerAt] | (report[timerAt + 1] << 8)
                                        | (report[timerAt + 2] << 16) | (report[timerAt + 3] << 24));
                    int p0, p1;
                    bool done;
                    // Samples are added and progress is read under linLock, so FinishCalibration
                    // never reads a half-updated linearizer.
                    lock (linLock)
                    {
                        if (linearizer != null) linearizer.AddSample(ticks, adc);
                        p0 = linearizer != null ? linearizer.PullCount(0) : 0;
                        p1 = linearizer != null && analogChannelCount > 1 ? linearizer.PullCount(1) : 0;
                        done = linearizer != null && linearizer.TargetReached(LinearizeViewModel.Target);
                    }
                    // Once the target count is reached, capture stops and the results are computed
                    // on a worker task.
                    if (done)
                    {
                        capturing = false;
                        FinishCalibration();
                        return;
                    }
                    // Pull counters are refreshed at most every 150 ms.
                    if (Environment.TickCount - lastLinUiMs > 150)
                    {
                        lastLinUiMs = Environment.TickCount;
                        string t0 = PullLine(1, p0), t1 = PullLine(2, p1);
                        UpdateUi(s =>
                        {
                            s.AnalogSettings.Linearize.Ch1PullText = t0;
                            s.AnalogSettings.Linearize.Ch2PullText = t1;
                        });
                    }
                }
            }
        }

        // 255 = no position / new setting → -1.
        private static void CopyPositions(byte[] report, int baseOffset, int[] dest)
        {
            // Copies until either the destination or the report runs out; slots past the report's
            // end keep their old values.
            for (int i = 0; i < dest.Length && baseOffset + i < report.Length; i++)
                dest[i] = report[baseOffset + i] == 0xFF ? -1 : report[baseOffset + i];
        }

        // Default position name: LAYER 1..n.
        private static string DefaultPositionName(int pos) { return "LAYER " + (pos + 1); }

        // Position count for a rotary from the device read (0 = encoder mode or unknown).
        private int PositionCountForRotary(byte rotaryIdx)
        {
            // 0xFF (no rotary) and indices outside the last read list give 0.
            if (rotaryPositionCounts != null && rotaryIdx != 0xFF && rotaryIdx < rotaryPositionCounts.Length)
                return rotaryPositionCounts[rotaryIdx];
            return 0;
        }

        // Box count for any surface — combi defaults apply when unknown.
        private int PositionBoxCount(byte rotaryIdx)
        {
            // Example: an unknown rotary with a largest rotary count of 8 gives 8 boxes.
            int n = PositionCountForRotary(rotaryIdx);
            return n <= 0 ? defaultPositionCount : n;
        }

        private static string[] EnsureNames(Dictionary<int, string[]> map, int inst, int count)
        {
            // Example: count 3 with stored ["Wet", ""] gives ["Wet", "LAYER 2", "LAYER 3"]. The
            // resized array is stored back, so the map always matches the card's slot count.
            if (map == null) return new string[0];
            string[] old;
            map.TryGetValue(inst, out old);
            if (old == null) old = new string[0];
            var names = new string[count];
            for (int i = 0; i < count; i++)
                names[i] = i < old.Length && !string.IsNullOrEmpty(old[i]) ? old[i] : DefaultPositionName(i);
            map[inst] = names;
            return names;
        }

        // Set one position label. Empty name resets to the default "LAYER n".
        private static void OnNameEdited(Dictionary<int, string[]> map, int inst, int pos, string name)
        {
            // Example: editing position 4 when only two names exist grows the array to five,
            // filling positions 2 and 3 with defaults.
            if (map == null || pos < 0) return;
            string[] names;
            map.TryGetValue(inst, out names);
            if (names == null || pos >= names.Length)
            {
                var grown = new string[pos + 1];
                int oldLen = names != null ? names.Length : 0;
                for (int i = 0; i < grown.Length; i++)
                    grown[i] = i < oldLen && !string.IsNullOrEmpty(names[i]) ? names[i] : DefaultPositionName(i);
                names = grown;
                map[inst] = names;
            }
            names[pos] = string.IsNullOrEmpty(name) ? DefaultPositionName(pos) : name;
        }

        private static void OnTitleEdited(Dictionary<int, string> map, int inst, string name)
        {
            if (map == null) return;
            // A blank title removes the entry, so GetTitle returns empty and the plain "Multi-link
            // N" label is shown.
            if (string.IsNullOrWhiteSpace(name))
            {
                map.Remove(inst);
                return;
            }
            map[inst] = name.Trim();
        }

        private static string GetTitle(Dictionary<int, string> map, int inst)
        {
            string title;
            if (map == null || !map.TryGetValue(inst, out title) || title == null) return string.Empty;
            return title;
        }

        // Active position name (empty = off / unconfigured).
        private static string GetActiveName(Dictionary<int, string[]> map, int[] positions, int inst)
        {
            if (map == null) return "";
            // Returns "" when there is no map, no position, or no stored name for that position.
            int p = inst >= 0 && inst < positions.Length ? positions[inst] : -1;
            string[] names;
            if (p >= 0 && map.TryGetValue(inst, out names) && names != null && p < names.Length)
                return names[p] ?? "";
            return "";
        }

        // ---------- Dash lower bars ----------
        // "link:<inst>" keys name a multi-link instance.
        private static bool TryParseDashKey(string key, out int index)
        {
            // Examples: "link:2" gives true and 2; "link:x" and ":3" give false; "foo:3" gives
            // false because only the "link" prefix counts.
            index = -1;
            if (string.IsNullOrEmpty(key)) return false;
            int colon = key.IndexOf(':');
            if (colon <= 0) return false;
            if (!int.TryParse(key.Substring(colon + 1), out index)) return false;
            return key.Substring(0, colon) == "link";
        }

        private string DashBarTitle(string key)
        {
            int inst;
            // Multi-link keys show the user's title when set, else "Multi-link N" with a 1-based
            // number.
            if (TryParseDashKey(key, out inst))
            {
                var s = settings;
                if (s != null)
                {
                    string title = GetTitle(s.MultiLinkTitles, inst);
                    if (!string.IsNullOrWhiteSpace(title)) return title;
                }
                return "Multi-link " + (inst + 1);
            }
            switch (key)
            {
                case "bite": return "Bite point";
                case "preset": return "Preset";
                case "bmlevel": return "Brake magic";
                case "bbias": return "Brake bias";
                case "soc": return "SoC";
                default: return "";
            }
        }

        private string DashBarValue(string key)
        {
            int inst;
            // Multi-link bars show the active position's label.
            if (TryParseDashKey(key, out inst)) return GetActiveMultiLinkName(inst);
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            double v;
            switch (key)
            {
                case "bite":
                    // Hundredths of a percent, e.g. 6250 shows "62.5%".
                    return (bitePoint / 100.0).ToString("0.0", ci) + "%";
                case "preset":
                    return GetActivePresetName();
                case "bmlevel":
                    return brakeLevel.ToString(ci);
                case "bbias":
                    if (!TryGameNum("DataCorePlugin.GameData.BrakeBias", out v)) return "";
                    return v.ToString("0.0", ci) + "%";
                case "soc":
                {
                    object game = null;
                    try { game = pluginMgr != null ? pluginMgr.GetPropertyValue("DataCorePlugin.CurrentGame") : null; }
                    catch { }
                    // For the "IRacing" game the battery value is a fraction and is scaled, e.g.
                    // 0.456 shows "46%". Two percentage sources follow as fallbacks; negative
                    // values are skipped and "" means no source had data.
                    if (game != null && game.ToString() == "IRacing" &&
                        TryGameNum("DataCorePlugin.GameRawData.Telemetry.EnergyERSBatteryPct", out v) && v >= 0)
                        return Math.Round(v * 100).ToString(ci) + "%";
                    if (TryGameNum("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mSoC", out v) && v >= 0)
                        return Math.Round(v).ToString(ci) + "%";
                    if (TryGameNum("DataCorePlugin.GameData.ERSPercent", out v) && v >= 0)
                        return Math.Round(v).ToString(ci) + "%";
                    return "";
                }
                default:
                    return "";
            }
        }

        private bool TryGameNum(string path, out double val)
        {
            // Returns false when there is no plugin manager, the property read throws, the value
            // is null, or it is not convertible to a number.
            val = 0;
            var pm = pluginMgr;
            if (pm == null) return false;
            object raw;
            try { raw = pm.GetPropertyValue(path); }
            catch { return false; }
            if (raw == null) return false;
            try
            {
                val = Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        // In-game sources (bias, SoC) move continuously and never flash.
        private static bool IsDiscreteBarKey(string key)
        {
            // Empty keys never flash either; only device-side values flash when they change.
            return !string.IsNullOrEmpty(key) && key != "bbias" && key != "soc";
        }

        private string LowerBarKey(int i)
        {
            var s = settings;
            if (s == null) return "";
            if (i == 0) return s.DashLowerLeft;
            if (i == 1) return s.DashLowerMiddle;
            return s.DashLowerRight;
        }

        private void UpdateLowerBarChanges()
        {
            // Called on each status report. A bar flashes when its value text changes, except on
            // the first value and for in-game sources.
            for (int i = 0; i < 3; i++)
            {
                string key = LowerBarKey(i);
                string val = DashBarValue(key);
                if (val != lowerBarLastVal[i])
                {
                    if (lowerBarLastVal[i] != null && IsDiscreteBarKey(key))
                        lowerBarChangeTick[i] = Environment.TickCount;
                    lowerBarLastVal[i] = val;
                }
            }
        }

        private bool LowerBarChanged(int i)
        {
            // True for 500 ms after the last change tick.
            return Environment.TickCount - lowerBarChangeTick[i] < LowerBarFlashMs;
        }

        // Flash a bar when any output bit of its multi-link goes active.
        private void UpdateLowerBarPulses(byte[] report)
        {
            // Runs on each game report. A bar flashes on the rising edge of any output bit of its
            // multi-link: the first report with a bit set starts the flash, and holding the bit
            // does not restart it.
            var regions = reportRegions;
            for (int bar = 0; bar < 3; bar++)
            {
                int inst;
                bool active = false;
                if (regions != null && TryParseDashKey(LowerBarKey(bar), out inst))
                {
                    foreach (var reg in regions)
                    {
                        if (reg.Type != FenviFenHidClient.RegionCombi || reg.Index != inst) continue;
                        for (int b = reg.BitOffset; b < reg.BitOffset + reg.BitCount; b++)
                        {
                            if (ReadReportBit(report, b))
                            {
                                active = true;
                                break;
                            }
                        }
                        if (active) break;
                    }
                }
                if (active && !lowerBarInputActiveLast[bar]) lowerBarChangeTick[bar] = Environment.TickCount;
                lowerBarInputActiveLast[bar] = active;
            }
        }

        // ---------- Assign (capture an input from the device) ----------
        private void StartAssign(AssignSlotViewModel slot, Action<byte> apply)
        {
            StartAssignCore(slot, apply, false);
        }

        private void StartAssignCore(AssignSlotViewModel slot, Action<byte> apply, bool isRotary)
        {
            // Runs on the UI thread. Clicking the slot that is already listening cancels; clicking
            // another slot moves listening to it.
            if (updateRunning != 0) return;
            AssignSlotViewModel previous;
            bool toggleOff;
            lock (assignLock)
            {
                previous = assignSlot;
                toggleOff = ReferenceEquals(previous, slot);
                assignSlot = toggleOff ? null : slot;
                assignApply = toggleOff ? null : apply;
                assignIsRotary = !toggleOff && isRotary;
                assignPrimed = false;
                assignPrev = null;
            }
            string error;
            // The device's assign mode is switched on or off to match; errors are ignored.
            hid.TrySetAssignMode(!toggleOff, out error);
            if (previous != null && !ReferenceEquals(previous, slot))
                RunOnUi(() => previous.Listening = false);
            RunOnUi(() => slot.Listening = !toggleOff);
            // Any earlier timeout is dropped; a new 15 s timeout starts only when listening.
            if (assignTimeout != null) { assignTimeout.Dispose(); assignTimeout = null; }
            if (!toggleOff)
                assignTimeout = new System.Threading.Timer(_ => CancelAssign(), null, 15000, Timeout.Infinite);
        }

        private void StartRotaryAssign(MultiLinkViewModel vm)
        {
            if (vm == null) return;
            // The captured bit is mapped to the rotary that owns it; a bit that maps to no rotary,
            // or a rotary the card rejects, shows a warning instead.
            StartAssignCore(vm.RotaryAssign, idx =>
            {
                byte rotary = RotaryForBit(idx);
                if (rotary == 0xFF || !vm.SetRotaryByIndex(rotary))
                    ShowMessageBoxAsync("The input received is not an absolute rotary.\n\nClick Assign and turn (or step) a rotary switch that reports absolute positions.",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }, true);
        }

        private byte RotaryForBit(int bit)
        {
            // Searches both incremental and absolute-position regions; 0xFF means the bit belongs
            // to no rotary.
            var regions = reportRegions;
            if (regions == null) return 0xFF;
            foreach (var reg in regions)
            {
                if ((reg.Type == FenviFenHidClient.RegionIncremental || reg.Type == FenviFenHidClient.RegionAbsPosition) && bit >= reg.BitOffset && bit < reg.BitOffset + reg.BitCount)
                    return reg.Index;
            }
            return 0xFF;
        }

        private bool IsPositionModeBit(int bit)
        {
            // Used to reject captures that came from a rotary in position mode.
            var regions = reportRegions;
            if (regions == null) return false;
            foreach (var reg in regions)
                if (reg.Type == FenviFenHidClient.RegionAbsPosition && bit >= reg.BitOffset && bit < reg.BitOffset + reg.BitCount) return true;
            return false;
        }

        private void CancelAssign()
        {
            AssignSlotViewModel slot;
            // Slot and callback are cleared together under the lock, so a report arriving at the
            // same moment cannot still complete the capture.
            lock (assignLock)
            {
                slot = assignSlot;
                assignSlot = null;
                assignApply = null;
            }
            if (assignTimeout != null) { assignTimeout.Dispose(); assignTimeout = null; }
            string error;
            hid.TrySetAssignMode(false, out error);
            if (slot != null) RunOnUi(() => slot.Listening = false);
        }

        private void CompleteAssign(AssignSlotViewModel slot, Action<byte> apply, byte idx)
        {
            string error;
            // Assign mode is switched off before any conflict prompt, so the device is not left
            // listening while the dialog is open.
            hid.TrySetAssignMode(false, out error);
            RunOnUi(() =>
            {
                slot.Listening = false;
                AssignEntry conflict = FindConflictingSlot(idx, slot);
                // No conflict: the input is applied at once. Otherwise the user chooses, and Yes
                // clears the other slot before applying.
                if (conflict == null)
                {
                    apply(idx);
                    return;
                }
                ShowMessageBoxAsync("Button " + (idx + 1) + " is already assigned to \"" + conflict.Label +
                                    "\".\n\nMove it to this control? The other assignment will be cleared.",
                                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation)
                    .ContinueWith(t =>
                    {
                        bool yes = t.Status == TaskStatus.RanToCompletion && t.Result == System.Windows.Forms.DialogResult.Yes;
                        RunOnUi(() =>
                        {
                            if (!yes) return;
                            var other = conflict.Slot;
                            if (other.ClearRequested != null) other.ClearRequested(other);
                            apply(idx);
                        });
                    });
            });
        }

        private static string CleanCaption(string c)
        {
            // Example: "  Increase: " becomes "Increase".
            return (c ?? string.Empty).Trim().TrimEnd(':').Trim();
        }

        /// <summary>
        /// Lists slots in a fixed order: launch, brake magic, bite adjust, multi-links. Hidden
        /// multi-link slots are left out.
        /// </summary>
        private IEnumerable<AssignEntry> EnumerateAssignSlots(FenviFenSettings s)
        {
            if (s == null) yield break;
            if (s.LaunchControl != null)
            {
                yield return new AssignEntry { Slot = s.LaunchControl.Button, Label = "Launch control", Feature = s.LaunchControl };
                foreach (var slot in s.LaunchControl.AdjustSlots)
                    yield return new AssignEntry { Slot = slot, Label = "Launch adjust (" + CleanCaption(slot.Caption) + ")", Feature = s.LaunchControl, LiveAdjust = true };
            }
            if (s.BrakeMagic != null)
            {
                yield return new AssignEntry { Slot = s.BrakeMagic.Button, Label = "Brake magic", Feature = s.BrakeMagic };
                yield return new AssignEntry { Slot = s.BrakeMagic.Inc, Label = "Brake magic (+5%)", Feature = s.BrakeMagic, LiveAdjust = true };
                yield return new AssignEntry { Slot = s.BrakeMagic.Dec, Label = "Brake magic (−5%)", Feature = s.BrakeMagic, LiveAdjust = true };
            }
            if (s.BiteAdjust != null)
            {
                foreach (var slot in s.BiteAdjust.Slots)
                    yield return new AssignEntry { Slot = slot, Label = "Bite adjust (" + CleanCaption(slot.Caption) + ")", Feature = s.BiteAdjust, LiveAdjust = true };
            }
            if (s.MultiLinks != null)
            {
                foreach (var ml in s.MultiLinks)
                {
                    string nm = string.IsNullOrEmpty(ml.DisplayName) ? "Multi-link" : ml.DisplayName;
                    foreach (var slot in ml.Slots)
                        if (slot.Visible)
                            yield return new AssignEntry { Slot = slot, Label = nm + " (" + CleanCaption(slot.Caption) + ")", Feature = ml, Combi = true };
                }
            }
        }

        // Another visible slot already holding this input. Live-adjust inputs may be shared
        // with other features' live-adjust and multi-link inputs.
        private AssignEntry FindConflictingSlot(byte idx, AssignSlotViewModel target)
        {
            // 0xFF (unassigned) never conflicts.
            if (idx == 0xFF) return null;
            var s = settings;
            if (s == null) return null;
            var all = new List<AssignEntry>(EnumerateAssignSlots(s));
            AssignEntry self = null;
            foreach (var e in all)
            {
                if (ReferenceEquals(e.Slot, target))
                {
                    self = e;
                    break;
                }
            }
            object feature = self != null ? self.Feature : null;
            bool live = self != null && self.LiveAdjust;
            bool combi = self != null && self.Combi;
            foreach (var e in all)
            {
                if (ReferenceEquals(e.Slot, target) || !e.Slot.Visible || e.Slot.Index != idx) continue;
                // Duplicates are allowed across features when a live-adjust input meets another
                // live-adjust or multi-link input. Example: a bite-adjust input may also be a
                // brake-magic +5% input, but two multi-link inputs or any main feature button
                // still conflict.
                if (e.Feature != feature &&
                    ((live && (e.LiveAdjust || e.Combi)) || (e.LiveAdjust && (live || combi))))
                    continue;
                return e;
            }
            return null;
        }

        // Edge detection on the live button report while Assign mode is active: the first
        // report is the baseline, the first newly set bit is the captured input.
        private void OnButtonReport(byte[] report)
        {
            AssignSlotViewModel slot;
            Action<byte> apply;
            bool isRotary;
            lock (assignLock)
            {
                slot = assignSlot;
                apply = assignApply;
                isRotary = assignIsRotary;
            }
            if (slot == null || apply == null) return;
            // Rotary captures scan the whole report up to 128 bits, e.g. a 17-byte report gives
            // 128; other captures scan only the device's reported bit count.
            int bitCount = isRotary ? Math.Min(128, (report.Length - 1) * 8) : (reportBitCount > 0 ? reportBitCount : 0);
            if (bitCount <= 0) return;
            var bits = new bool[bitCount];
            for (int b = 0; b < bitCount; b++)
            {
                int byteIdx = 1 + (b >> 3);
                if (byteIdx < report.Length) bits[b] = (report[byteIdx] >> (b & 7) & 1) != 0;
            }
            // The first report after Assign starts is only stored as the baseline.
            if (!assignPrimed || assignPrev == null)
            {
                assignPrev = bits;
                assignPrimed = true;
                return;
            }
            // The lowest bit that changed from released to pressed wins; releases are ignored.
            int pressed = -1;
            for (int b = 0; b < bitCount; b++)
            {
                if (bits[b] && !assignPrev[b])
                {
                    pressed = b;
                    break;
                }
            }
            assignPrev = bits;
            if (pressed < 0) return;
            byte idx = (byte)pressed;
            lock (assignLock)
            {
                // If Assign was cancelled or retargeted meanwhile, the capture is dropped.
                if (!ReferenceEquals(assignSlot, slot)) return;
                assignSlot = null;
                assignApply = null;
            }
            if (assignTimeout != null) { assignTimeout.Dispose(); assignTimeout = null; }
            // Bits of rotaries in position mode change as the position changes, so they are
            // refused for button slots.
            if (!isRotary && IsPositionModeBit(idx))
            {
                string error;
                hid.TrySetAssignMode(false, out error);
                RunOnUi(() => slot.Listening = false);
                ShowMessageBoxAsync("That rotary is in position mode.\n\nIts position was captured instead of an input. Switch the rotary to encoder mode, or pick a different input.",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            CompleteAssign(slot, apply, idx);
            SimHub.Logging.Current.Info("[FenviFen Plugin] Captured report bit " + idx + " (Button " + (idx + 1) + ") for " + slot.Caption);
        }

        // ---------- Multi-link instances ----------
        private void AddMultiLink()
        {
            // Enables the first disabled multi-link after resetting it; with none free nothing
            // changes.
            var s = settings;
            if (s == null) return;
            foreach (var m in s.MultiLinks)
            {
                if (!m.Enabled)
                {
                    m.ResetForNew();
                    m.Enabled = true;
                    break;
                }
            }
            RecomputeCanAdd(s);
        }

        private void RemoveMultiLink(int inst)
        {
            var s = settings;
            if (s == null) return;
            foreach (var m in s.MultiLinks)
            {
                if (m.Index == inst)
                {
                    m.Remove();
                    break;
                }
            }
            // The labels and title of the removed multi-link are dropped so a re-added one starts
            // with defaults.
            if (s.MultiLinkPositionNames != null) s.MultiLinkPositionNames.Remove(inst);
            if (s.MultiLinkTitles != null) s.MultiLinkTitles.Remove(inst);
            RecomputeCanAdd(s);
        }

        private void RecomputeCanAdd(FenviFenSettings s)
        {
            // Adding is allowed while at least one multi-link is disabled.
            bool canAdd = false;
            foreach (var m in s.MultiLinks)
            {
                if (!m.Enabled)
                {
                    canAdd = true;
                    break;
                }
            }
            s.CanAddMultiLink = canAdd;
        }

        // Combi writes are serialized in order on a task chain.
        private void OnCombiConfigChanged(MultiLinkViewModel vm)
        {
            // Card values are copied before queuing, so each queued write sends the state at the
            // time of its edit.
            if (updateRunning != 0 || vm == null) return;
            int inst = vm.Index;
            byte enabled = vm.Enabled ? (byte)1 : (byte)0;
            byte mode = vm.Mode;
            byte rot = vm.RotaryIndexOrNone;
            byte slots = vm.EffectiveLayerCount;
            byte inputCount = vm.EffectiveInputCount;
            byte[] inputs = vm.InputIndices();
            byte lcw = vm.LayerCw.Index;
            byte lccw = vm.LayerCcw.Index;
            byte fn = vm.Fn.Index;
            // Forces the highlights of this multi-link to repaint at the next status report.
            if (inst < prevMultiLinkPos.Length) prevMultiLinkPos[inst] = -2;
            lock (combiWriteLock)
            {
                // Each write continues after the previous one regardless of its outcome, so writes
                // reach the device in edit order; afterwards a structure refresh is requested and
                // the change is flagged.
                combiWriteChain = combiWriteChain.ContinueWith(_ =>
                {
                    string error;
                    if (hid.TrySetCombi(inst, enabled, mode, rot, slots, inputCount, inputs, lcw, lccw, fn, out error))
                        SimHub.Logging.Current.Info("[FenviFen Plugin] Combi " + inst + " -> en " + enabled + " mode " + mode +
                                                    " slots " + slots + " N " + inputCount);
                    else
                        SimHub.Logging.Current.Info("[FenviFen Plugin] Set combi failed: " + error);
                    RequestStatusRefresh();
                    MarkDirty();
                }, TaskScheduler.Default);
            }
        }
    }
}

/*
 * Holds the longer operations: choosing the dash feeder, sending and saving the bite point,
 * firmware flashing, update checks for firmware, dash and plugin, installing dash and plugin,
 * device presets, resets, and clutch calibration. Device writes that must not overlap share the
 * refreshing gate (AcquireDevice waits for it), and a firmware update sets updateRunning so the
 * other handlers stand down until it ends. Each update check runs on a worker task behind its own
 * Interlocked flag and time throttle; results reach the install actions through latestBinUrl or
 * the settings' DashUpdateUrl and PluginUpdateUrl. Calibration starts here, collects samples in
 * OnStatusReport and ends in FinishCalibration, which uploads and saves the results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    internal partial class IxveZa
    {
        private void OnDashControlEnabledChanged()
        {
            var s = settings;
            if (s == null) return;
            // Enabling dash control here makes this instance the feeder and switches the setting
            // off on every other instance. Disabling it clears the feeder only if this instance
            // held it.
            lock (dashFeedLock)
            {
                if (s.DashControlEnabled)
                {
                    dashFeeder = this;
                    foreach (var p in allInstances)
                        if (!ReferenceEquals(p, this) && p.settings != null && p.settings.DashControlEnabled)
                            p.UpdateUi(x => x.DashControlEnabled = false);
                }
                else if (ReferenceEquals(dashFeeder, this))
                    dashFeeder = null;
            }
        }

        // ---------- Bite point ----------
        private void SendBitePointLive()
        {
            // Runs every 75 ms on the bite timer; it sends only when the slider differs from the
            // last sent value.
            if (updateRunning != 0) return;
            var s = settings;
            if (s == null) return;
            int bp = s.BitePoint;
            if (bp == lastSentBitePoint) return;
            // Stamped before the gate check, so even a send skipped because of a busy refresh
            // still holds back device echoes for 300 ms.
            lastBiteSendMs = Environment.TickCount;
            // If a refresh holds the device, this tick is skipped; the next tick tries again,
            // because lastSentBitePoint is unchanged.
            if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) return;
            try
            {
                string error;
                // Only a successful send updates the mirrors, so a failed one is retried on the
                // next tick.
                if (TrySendBitePoint(bp, out error))
                {
                    lastSentBitePoint = bp;
                    bitePoint = bp;
                    MarkDirty();
                }
            }
            finally
            {
                Interlocked.Exchange(ref refreshing, 0);
            }
        }

        // In button mode (analog mode 2) the bite-point slider holds the activation point.
        private bool TrySendBitePoint(int bp, out string error)
        {
            return analogModeType == FenviFenHidClient.AnalogTypeButton
                ? hid.TrySetAnalogActivation(bp, out error)
                : hid.TrySetBitePoint(bp, out error);
        }

        private void SaveSettings()
        {
            // Runs on a worker. It first writes the current bite point, then asks the device to
            // save, and reports each step in BitePointStatus.
            if (updateRunning != 0) return;
            Task.Run(() =>
            {
                // Waits up to 500 ms for the device gate and gives up with "Busy" if another
                // exchange still holds it.
                if (!AcquireDevice(500))
                {
                    UpdateUi(s => s.BitePointStatus = "Busy — try again.");
                    return;
                }
                try
                {
                    var cur = settings;
                    // Without settings, it resends the last sent value.
                    int bp = cur != null ? cur.BitePoint : lastSentBitePoint;
                    string error;
                    if (!TrySendBitePoint(bp, out error))
                    {
                        UpdateUi(s => s.BitePointStatus = "Save failed: " + error);
                        return;
                    }
                    lastSentBitePoint = bp;
                    bitePoint = bp;
                    // The unsaved flag is cleared only when the device confirms the save.
                    if (hid.TrySaveSettings(out error))
                    {
                        UpdateUi(s => { s.BitePointStatus = "Saved to device."; s.HasUnsavedChanges = false; });
                        SimHub.Logging.Current.Info("[FenviFen Plugin] Settings saved (bite point " + bp + ").");
                        return;
                    }
                    UpdateUi(s => s.BitePointStatus = "Save failed: " + error);
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Save failed: " + error);
                }
                finally
                {
                    Interlocked.Exchange(ref refreshing, 0);
                }
            });
        }

        private bool AcquireDevice(int timeoutMs)
        {
            // Polls every 10 ms; with 500 ms it makes about 51 attempts before returning false. A
            // true return leaves the caller owning the gate.
            int waited = 0;
            while (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0)
            {
                if (waited >= timeoutMs) return false;
                Thread.Sleep(10);
                waited += 10;
            }
            return true;
        }

        private async Task<bool> WaitForDeviceAsync(TimeSpan timeout)
        {
            // Polls every 500 ms until the deadline, then checks once more so a device that
            // appears at the last moment still counts.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                if (hid.IsDevicePresent()) return true;
                await Task.Delay(500);
            }
            return hid.IsDevicePresent();
        }

        // ---------- Firmware update ----------
        private void RunFirmwareUpdate()
        {
            // Only one update at a time. While updateRunning is 1, the timers, handlers and Assign
            // stand down; the finally block resets it on every path.
            if (Interlocked.CompareExchange(ref updateRunning, 1, 0) != 0) return;
            Task.Run(async () =>
            {
                string tempPath = null;
                try
                {
                    UpdateUi(s =>
                    {
                        s.IsUpdating = true;
                        s.UpdateProgress = 0;
                        s.UpdateLog = string.Empty;
                        s.UpdateStatus = "Preparing…";
                    });
                    string binPath = null;
                    string binUrl = latestBinUrl;
                    // Firmware comes only from the URL found by the last update check; without
                    // one, the "no firmware available" path below is taken.
                    if (!string.IsNullOrEmpty(binUrl))
                    {
                        UpdateUi(s => s.UpdateStatus = "Downloading firmware…");
                        SimHub.Logging.Current.Info("[FenviFen Plugin] Downloading firmware: " + binUrl);
                        byte[] image;
                        try
                        {
                            image = await FirmwareCatalog.DownloadBinAsync(new Uri(binUrl));
                        }
                        catch (Exception dex)
                        {
                            UpdateUi(s => s.UpdateStatus = "Download failed: " + dex.Message);
                            NotifyUser("Could not download the firmware:\n\n" + dex.Message, false);
                            return;
                        }
                        // The CRC is checked only for images that look like they carry one; a
                        // failed check stops before the bootloader is entered.
                        if (FirmwareCatalog.LooksLikeCrcImage(image) && !FirmwareCatalog.VerifyCrc(image))
                        {
                            UpdateUi(s => s.UpdateStatus = "Downloaded firmware failed integrity (CRC) check.");
                            NotifyUser("The downloaded firmware failed its integrity (CRC) check and was not flashed.\n\nThe download may be corrupt — try again.", false);
                            return;
                        }
                        int devicePid = hid.GetConnectedPid();
                        int imagePid;
                        string imageName;
                        // The flash is refused only when both the image and the device report a
                        // product id and the two differ; an unknown id on either side lets it
                        // proceed.
                        if (FirmwareCatalog.TryReadIdentity(image, out imagePid, out imageName) && devicePid != 0 && imagePid != 0 && imagePid != devicePid)
                        {
                            UpdateUi(s => s.UpdateStatus = "Firmware does not match this device — not flashed.");
                            NotifyUser("The downloaded firmware is built for a different device" +
                                       (string.IsNullOrEmpty(imageName) ? "" : " (" + imageName + ")") +
                                       " — PID 0x" + imagePid.ToString("X4") + ", but this device is PID 0x" + devicePid.ToString("X4") +
                                       ".\n\nNothing was flashed.", false);
                            SimHub.Logging.Current.Info("[FenviFen Plugin] Firmware identity mismatch: image PID 0x" + imagePid.ToString("X4") +
                                                        " (" + imageName + ") vs device PID 0x" + devicePid.ToString("X4"));
                            return;
                        }
                        // Unique temp file per run, deleted in the finally block.
                        tempPath = Path.Combine(Path.GetTempPath(), "IxveZa_fw_" + Guid.NewGuid().ToString("N") + ".bin");
                        File.WriteAllBytes(tempPath, image);
                        binPath = tempPath;
                    }
                    if (string.IsNullOrEmpty(binPath))
                    {
                        UpdateUi(s => s.UpdateStatus = "No firmware available for this device.");
                        NotifyUser("No firmware is available for this device on the update server, so nothing was flashed.", false);
                        return;
                    }
                    UpdateUi(s => s.UpdateStatus = "Entering bootloader…");
                    string error;
                    // A failed bootloader command is not fatal; the updater can fall back to
                    // PromptManualDfuAsync.
                    if (!hid.TryEnterBootloader(out error))
                    {
                        SimHub.Logging.Current.Info("[FenviFen Plugin] Enter-bootloader command failed (will offer manual entry): " + error);
                        UpdateUi(s => s.UpdateStatus = "Waiting for bootloader…");
                    }
                    firmwareVersion = "Unknown";
                    UpdateUi(s => s.FirmwareVersion = "Unknown");
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Sent enter-bootloader (0x88).");
                    // Updater callbacks for status, progress and log lines each post to the UI;
                    // log lines are also written to the SimHub log.
                    var updater = new FirmwareUpdater(
                        msg => UpdateUi(s => s.UpdateStatus = msg),
                        pct => UpdateUi(s => s.UpdateProgress = pct),
                        line =>
                        {
                            SimHub.Logging.Current.Info("[FenviFen Plugin][dfu] " + line);
                            UpdateUi(s => s.UpdateLog = s.UpdateLog + line + Environment.NewLine);
                        },
                        binPath,
                        PromptManualDfuAsync);
                    FirmwareUpdateResult result = await updater.RunAsync();
                    if (result.Success)
                    {
                        UpdateUi(s =>
                        {
                            s.UpdateAvailable = false;
                            s.UpdateCheckStatus = "Updated to " + s.LatestVersion + ".";
                        });
                        UpdateUi(s => s.UpdateStatus = "Flash complete — waiting for the device to restart…");
                        bool cameBack = false;
                        DateTime start = DateTime.UtcNow;
                        // Waits up to 10 s for the device to re-enumerate normally. After 5 s, a
                        // device still showing in DFU mode ends the wait early.
                        while (true)
                        {
                            if (IsThisDeviceConnected()) { cameBack = true; break; }
                            double elapsed = (DateTime.UtcNow - start).TotalSeconds;
                            if (elapsed >= 10) break;
                            if (elapsed >= 5 && await updater.IsDfuDevicePresentAsync()) break;
                            await Task.Delay(500);
                        }
                        if (cameBack)
                        {
                            // The success message is left for the next firmware read, triggered by
                            // PollPresence noticing the reconnect.
                            pendingRestartSuccess = true;
                            return;
                        }
                        UpdateUi(s => s.UpdateStatus = "Flashed — unplug and replug the device, then click Done.");
                        // Otherwise the user is asked to replug; the prompt loops until the device
                        // is seen.
                        ShowRestartPrompt();
                        return;
                    }
                    UpdateUi(s => s.UpdateStatus = result.Message);
                    NotifyUser("Firmware update failed:\n\n" + result.Message, false);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Update error: " + ex);
                    UpdateUi(s => s.UpdateStatus = "Update error: " + ex.Message);
                }
                finally
                {
                    // The temp image is deleted whether the flash succeeded, failed or threw.
                    if (tempPath != null)
                    {
                        try { File.Delete(tempPath); }
                        catch { }
                    }
                    UpdateUi(s => s.IsUpdating = false);
                    Interlocked.Exchange(ref updateRunning, 0);
                }
            });
        }

        private void CheckForUpdate(bool manual)
        {
            // Automatic checks need a manifest URL; manual checks say so when it is missing.
            string url = settings.FirmwareManifestUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                if (manual) UpdateUi(s => s.UpdateCheckStatus = "Set the firmware manifest URL first.");
                return;
            }
            // Automatic checks run at most every 10 s; manual ones bypass the throttle but not the
            // single-check flag.
            if (!manual && DateTime.UtcNow - lastUpdateCheck < TimeSpan.FromSeconds(10)) return;
            if (Interlocked.CompareExchange(ref updateChecking, 1, 0) != 0) return;
            lastUpdateCheck = DateTime.UtcNow;
            Task.Run(async () =>
            {
                try
                {
                    if (manual) UpdateUi(s => s.UpdateCheckStatus = "Checking for updates…");
                    var catalog = await FirmwareCatalog.FetchAsync(url);
                    string product;
                    hid.TryGetProductName(out product);
                    FirmwareEntry entry = null;
                    // The catalog is looked up by the device's product name; no name or no entry
                    // clears the update state.
                    if (!string.IsNullOrEmpty(product)) catalog.TryGetValue(product, out entry);
                    if (entry == null || string.IsNullOrEmpty(entry.Version))
                    {
                        latestBinUrl = null;
                        UpdateUi(s =>
                        {
                            s.UpdateAvailable = false;
                            s.LatestVersion = string.Empty;
                            s.UpdateNotes = string.Empty;
                            s.UpdateCheckStatus = "No firmware published for this device (" + (product ?? "unknown") + ").";
                        });
                        return;
                    }
                    // Compares the catalog version with the firmware last read; an update is
                    // offered only when a bin URL also resolves.
                    bool newer = FirmwareCatalog.IsNewer(entry.Version, firmwareVersion);
                    Uri binUri = FirmwareCatalog.ResolveBinUrl(url, entry.Bin);
                    latestBinUrl = binUri != null ? binUri.ToString() : null;
                    string curVersion = firmwareVersion;
                    UpdateUi(s =>
                    {
                        s.LatestVersion = entry.Version;
                        s.UpdateNotes = entry.Notes ?? string.Empty;
                        s.UpdateAvailable = newer && latestBinUrl != null;
                        s.UpdateCheckStatus = newer ? "Update available: " + entry.Version : "Up to date (" + curVersion + ").";
                    });
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Update check: device=" + curVersion + " latest=" + entry.Version + " newer=" + newer);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Update check failed: " + ex.Message);
                    UpdateUi(s => s.UpdateCheckStatus = "Couldn't check for updates (offline?).");
                }
                finally
                {
                    Interlocked.Exchange(ref updateChecking, 0);
                }
            });
        }

        private void CheckForDashUpdate(bool manual)
        {
            var cur = settings;
            string url = cur != null ? cur.DashManifestUrl : null;
            if (string.IsNullOrWhiteSpace(url)) return;
            // Automatic dash checks run at most once a minute.
            if (!manual && DateTime.UtcNow - lastDashUpdateCheck < TimeSpan.FromSeconds(60)) return;
            if (Interlocked.CompareExchange(ref dashUpdateChecking, 1, 0) != 0) return;
            lastDashUpdateCheck = DateTime.UtcNow;
            string localVersion = dashVersion;
            Task.Run(async () =>
            {
                try
                {
                    FirmwareCatalog.FlatRelease rel = await FirmwareCatalog.FetchManifestAsync(url);
                    if (rel == null || string.IsNullOrEmpty(rel.Version))
                    {
                        UpdateUi(s =>
                        {
                            s.DashUpdateAvailable = false;
                            s.LatestDashVersion = string.Empty;
                            s.DashUpdateUrl = string.Empty;
                        });
                        return;
                    }
                    // No installed dash (empty local version) never counts as outdated, so no
                    // update is offered for it.
                    bool newer = !string.IsNullOrEmpty(localVersion) && FirmwareCatalog.IsNewer(rel.Version, localVersion);
                    UpdateUi(s =>
                    {
                        s.LatestDashVersion = rel.Version;
                        s.DashUpdateUrl = rel.Url ?? string.Empty;
                        s.DashUpdateAvailable = newer;
                    });
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Dash update check: installed=" +
                                                (string.IsNullOrEmpty(localVersion) ? "(none)" : localVersion) +
                                                " latest=" + rel.Version + " newer=" + newer);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Dash update check failed: " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref dashUpdateChecking, 0);
                }
            });
        }

        private void CheckForPluginUpdate(bool manual)
        {
            var cur = settings;
            string url = cur != null ? cur.PluginManifestUrl : null;
            if (string.IsNullOrWhiteSpace(url)) return;
            // Automatic plugin checks run at most once a minute.
            if (!manual && DateTime.UtcNow - lastPluginUpdateCheck < TimeSpan.FromSeconds(60)) return;
            if (Interlocked.CompareExchange(ref pluginUpdateChecking, 1, 0) != 0) return;
            lastPluginUpdateCheck = DateTime.UtcNow;
            string localPlugin = cur.PluginVersion;
            Task.Run(async () =>
            {
                try
                {
                    FirmwareCatalog.FlatRelease rel = await FirmwareCatalog.FetchManifestAsync(url);
                    if (rel == null || string.IsNullOrEmpty(rel.Version))
                    {
                        UpdateUi(s =>
                        {
                            s.PluginUpdateAvailable = false;
                            s.LatestPluginVersion = string.Empty;
                            s.PluginUpdateUrl = string.Empty;
                        });
                        return;
                    }
                    // An empty local plugin version never counts as outdated.
                    bool newer = !string.IsNullOrEmpty(localPlugin) && FirmwareCatalog.IsNewer(rel.Version, localPlugin);
                    UpdateUi(s =>
                    {
                        s.LatestPluginVersion = rel.Version;
                        s.PluginUpdateUrl = rel.Url ?? string.Empty;
                        s.PluginUpdateAvailable = newer;
                    });
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Plugin update check: installed=" +
                                                (string.IsNullOrEmpty(localPlugin) ? "(none)" : localPlugin) +
                                                " latest=" + rel.Version + " newer=" + newer);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Plugin update check failed: " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref pluginUpdateChecking, 0);
                }
            });
        }

        private async Task RunDashUpdateAsync()
        {
            var cur = settings;
            // Runs until its first await on the caller's thread; a second call while installing
            // returns at once.
            if (cur == null || cur.DashInstalling) return;
            string relUrl = cur.DashUpdateUrl;
            if (string.IsNullOrEmpty(relUrl))
            {
                NotifyUser("No dash download is available. Use “Check for updates” first.", false);
                return;
            }
            Uri uri = null;
            // A relative release URL is resolved against the manifest URL; a resolve failure is
            // reported as an invalid URL.
            try { uri = FirmwareCatalog.ResolveBinUrl(cur.DashManifestUrl, relUrl); }
            catch { }
            if (uri == null)
            {
                NotifyUser("The dash download URL is invalid.", false);
                return;
            }
            UpdateUi(s => { s.DashInstalling = true; s.DashInstallStatus = "Downloading…"; });
            try
            {
                byte[] zip = await FirmwareCatalog.DownloadBinAsync(uri);
                UpdateUi(s => s.DashInstallStatus = "Installing…");
                // Installs into the same folder ReadDashVersion reads, so the version shown
                // afterwards is the one just installed.
                string dest = Path.Combine(Path.GetDirectoryName(typeof(IxveZa).Assembly.Location) ?? ".",
                                           "DashTemplates", "PE FenviFen Dash");
                InstallDashFromZip(zip, dest);
                dashVersion = ReadDashVersion();
                dashVersionStatic = dashVersion;
                string installed = dashVersion ?? "";
                UpdateUi(s =>
                {
                    s.DashVersion = string.IsNullOrEmpty(dashVersion) ? "not installed" : dashVersion;
                    s.DashUpdateAvailable = false;
                    s.DashInstallStatus = "Installed" + (installed != "" ? " " + installed : "") + ".";
                });
                SimHub.Logging.Current.Info("[FenviFen Plugin] Dash updated to " + (installed != "" ? installed : "(unknown)"));
                NotifyUser("The FenviFen Dash was updated" + (installed != "" ? " to " + installed : "") +
                           ".\n\nReload the dashboard in SimHub to see the changes.", true);
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Dash update failed: " + ex);
                UpdateUi(s => s.DashInstallStatus = "Update failed.");
                NotifyUser("Could not update the dash:\n\n" + ex.Message, false);
            }
            finally
            {
                UpdateUi(s => s.DashInstalling = false);
            }
        }

        private async Task RunPluginUpdateAsync()
        {
            var cur = settings;
            // A second call while installing returns at once.
            if (cur == null || cur.PluginInstalling) return;
            string relUrl = cur.PluginUpdateUrl;
            if (string.IsNullOrEmpty(relUrl))
            {
                NotifyUser("No plugin installer is available. Use “Check for updates” first.", false);
                return;
            }
            Uri uri = null;
            try { uri = FirmwareCatalog.ResolveBinUrl(cur.PluginManifestUrl, relUrl); }
            catch { }
            if (uri == null)
            {
                NotifyUser("The plugin download URL is invalid.", false);
                return;
            }
            UpdateUi(s => { s.PluginInstalling = true; s.PluginInstallStatus = "Downloading installer…"; });
            try
            {
                byte[] data = await FirmwareCatalog.DownloadBinAsync(uri);
                // Fixed temp file name; each download overwrites the previous installer.
                string setupPath = Path.Combine(Path.GetTempPath(), "FenviFenSetup.exe");
                File.WriteAllBytes(setupPath, data);
                UpdateUi(s => s.PluginInstallStatus = "Launching installer…");
                SimHub.Logging.Current.Info("[FenviFen Plugin] Launching plugin installer: " + setupPath);
                // Launched through the shell and not awaited; the installer then runs on its own.
                Process.Start(new ProcessStartInfo { FileName = setupPath, UseShellExecute = true });
                NotifyUser("The plugin installer has started.\n\nIt will ask to close SimHub, install the update, then reopen SimHub.", true);
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Info("[FenviFen Plugin] Plugin update failed: " + ex);
                UpdateUi(s => s.PluginInstallStatus = "Update failed.");
                NotifyUser("Could not download the plugin installer:\n\n" + ex.Message, false);
            }
            finally
            {
                UpdateUi(s => s.PluginInstalling = false);
            }
        }

        private static void InstallDashFromZip(byte[] zipBytes, string destDir)
        {
            // Unpacks into a fresh temp folder first, so a failed download or archive leaves the
            // installed dash untouched; the temp folder is removed in every case.
            string temp = Path.Combine(Path.GetTempPath(), "PEFenviFenDash_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                using (var ms = new MemoryStream(zipBytes))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    // Entries that would land outside the temporary folder are skipped.
                    string inside = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(temp, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        if (!target.StartsWith(inside, StringComparison.OrdinalIgnoreCase)) continue;
                        // Entries with an empty name are directory entries.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream src = entry.Open())
                        using (FileStream dst = File.Create(target))
                            src.CopyTo(dst);
                    }
                }
                // The dash root inside the archive is copied when found, else the whole unpack
                // folder; existing files are overwritten and extra files in the destination stay.
                CopyDirectory(FindDashRoot(temp) ?? temp, destDir);
            }
            finally
            {
                try { Directory.Delete(temp, true); }
                catch { }
            }
        }

        // First directory (depth-first) holding version.txt or a .djson file.
        private static string FindDashRoot(string dir)
        {
            try
            {
                if (File.Exists(Path.Combine(dir, "version.txt")) || Directory.GetFiles(dir, "*.djson").Length != 0)
                    return dir;
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    string found = FindDashRoot(sub);
                    if (found != null) return found;
                }
            }
            catch { }
            return null;
        }

        private static void CopyDirectory(string src, string dst)
        {
            // Recursive copy that overwrites files with the same name.
            Directory.CreateDirectory(dst);
            foreach (string file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(src))
                CopyDirectory(dir, Path.Combine(dst, Path.GetFileName(dir)));
        }

        // ---------- Presets ----------
        private DevicePreset BuildPresetFromDevice()
        {
            // Each section is filled only when its read succeeds; a failed read leaves that
            // section null, and import then skips it.
            string error;
            var preset = new DevicePreset { ExportedUtc = DateTime.UtcNow.ToString("o"), FirmwareVersion = firmwareVersion };
            string deviceName;
            if (hid.TryReadDeviceName(out deviceName, out error)) preset.DeviceName = deviceName;

            FenviFenHidClient.AnalogConfig analog;
            if (hid.TryReadAnalogConfig(out analog, out error) && analog != null)
            {
                var section = new DevicePreset.AnalogSection
                {
                    ModeType = analog.ModeType,
                    ActivePreset = analog.Preset,
                    MasterChannel = analog.MasterChannel,
                    Activation = analog.ActivationPoint
                };
                int[] bites;
                if (hid.TryReadBitePresets(out bites, out error)) section.PresetBites = bites;
                preset.Analog = section;
            }
            FenviFenHidClient.LaunchConfig launch;
            if (hid.TryReadLaunchConfig(out launch, out error) && launch != null)
                preset.Launch = new DevicePreset.LaunchSection
                {
                    Enabled = launch.Enabled, ButtonIdx = launch.ButtonIndex, BitePoint = launch.BitePoint,
                    ReleaseMs = launch.ReleaseMs, AdjustEnabled = launch.AdjustEnabled, AdjustInputs = launch.AdjustInputs
                };
            FenviFenHidClient.BrakeConfig brake;
            if (hid.TryReadBrakeConfig(out brake, out error) && brake != null)
                preset.BrakeMagic = new DevicePreset.BrakeSection
                {
                    Enabled = brake.Enabled, ButtonIdx = brake.ButtonIndex, Level = brake.Level,
                    AdjustEnabled = brake.AdjustEnabled, IncIdx = brake.IncIndex, DecIdx = brake.DecIndex
                };
            FenviFenHidClient.BrakeHoldConfig hold;
            if (hid.TryReadBrakeHoldConfig(out hold, out error) && hold != null)
                preset.BrakeHold = new DevicePreset.BrakeHoldSection { Enabled = hold.Enabled, Level = hold.Level, SpeedKmh = hold.SpeedKmh };
            FenviFenHidClient.BiteAdjustConfig biteAdj;
            if (hid.TryReadBiteAdjustConfig(out biteAdj, out error) && biteAdj != null)
                preset.BiteAdjust = new DevicePreset.BiteAdjustSection { Enabled = biteAdj.Enabled, Inputs = biteAdj.Inputs };
            FenviFenHidClient.AutoButtonConfig auto;
            if (hid.TryReadAutoButtonConfig(out auto, out error) && auto != null)
                preset.AutoButton = new DevicePreset.AutoButtonSection { Enabled = auto.Enabled, SpeedKmh = auto.SpeedKmh };
            FenviFenHidClient.MouseConfig mouse;
            if (hid.TryReadMouseConfig(out mouse, out error) && mouse != null)
                preset.Mouse = new DevicePreset.MouseSection { Enabled = mouse.Enabled, FunkyIndex = mouse.FunkyIndex };
            byte[] modes;
            if (hid.TryReadRotaryModes(out modes, out error)) preset.RotaryModes = modes;
            int combiCount;
            if (hid.TryReadCombiCount(out combiCount, out error))
            {
                preset.Combi = new List<DevicePreset.CombiSection>();
                for (int i = 0; i < combiCount; i++)
                {
                    FenviFenHidClient.CombiConfig c;
                    if (hid.TryReadCombi(i, out c, out error) && c != null)
                        preset.Combi.Add(new DevicePreset.CombiSection
                        {
                            Inst = c.Index, Enabled = c.Enabled != 0, Mode = c.Mode, RotaryIdx = c.RotaryIndex,
                            Slots = c.Slots, InputCount = c.InputCount, Inputs = c.Inputs,
                            LayerCw = c.LayerCwIndex, LayerCcw = c.LayerCcwIndex, Fn = c.FnIndex
                        });
                }
            }
            FenviFenHidClient.AdvConfig adv;
            if (hid.TryReadAdvConfig(out adv, out error) && adv != null)
            {
                var section = new DevicePreset.AdvSection { Enabled = adv.Enabled, Bits = new List<DevicePreset.AdvBit>() };
                // Advanced settings are exported only for bits in the current standard-input
                // region; missing pulse and target fall back to 1 and 0xFF.
                foreach (int bit in standardBits)
                {
                    if (bit < 0 || adv.Mode == null || bit >= adv.Mode.Length) continue;
                    section.Bits.Add(new DevicePreset.AdvBit
                    {
                        Idx = bit,
                        Mode = adv.Mode[bit],
                        Pulse = adv.Pulse == null || bit >= adv.Pulse.Length ? 1 : adv.Pulse[bit],
                        Target = adv.Target == null || bit >= adv.Target.Length ? 0xFF : adv.Target[bit]
                    });
                }
                preset.Adv = section;
            }
            var cur = settings;
            // Labels stored on the PC travel with the preset.
            if (cur != null)
                preset.Names = new DevicePreset.NamesSection { Presets = cur.AnalogPresetNames, MultiLink = cur.MultiLinkPositionNames };
            return preset;
        }

        private void ApplyPresetToDevice(DevicePreset p)
        {
            // Writes each non-null section; failures are ignored and the remaining sections are
            // still written. Saving is up to the caller.
            string error;
            if (p.Analog != null)
            {
                // Mode and master channel are set before the activation point and bite presets,
                // and the active preset is selected last.
                hid.TrySetAnalogModeType((byte)p.Analog.ModeType, out error);
                hid.TrySetAnalogMasterChannel(p.Analog.MasterChannel, out error);
                // An activation point of 0 or less is not written.
                if (p.Analog.Activation > 0) hid.TrySetAnalogActivation(p.Analog.Activation, out error);
                if (p.Analog.PresetBites != null) hid.TrySetBitePresets(p.Analog.PresetBites, out error);
                hid.TrySetAnalogPreset(p.Analog.ActivePreset, out error);
            }
            if (p.Launch != null)
                hid.TrySetLaunchConfig(p.Launch.Enabled, p.Launch.ButtonIdx, p.Launch.BitePoint, p.Launch.ReleaseMs,
                                       p.Launch.AdjustEnabled, p.Launch.AdjustInputs, out error);
            if (p.BrakeMagic != null)
                hid.TrySetBrakeConfig(p.BrakeMagic.Enabled, p.BrakeMagic.ButtonIdx, p.BrakeMagic.Level, p.BrakeMagic.AdjustEnabled,
                                      p.BrakeMagic.IncIdx, p.BrakeMagic.DecIdx, out error);
            if (p.BrakeHold != null)
                hid.TrySetBrakeHoldConfig(p.BrakeHold.Enabled, p.BrakeHold.Level, p.BrakeHold.SpeedKmh, false, false, out error);
            if (p.BiteAdjust != null)
                hid.TrySetBiteAdjustConfig(p.BiteAdjust.Enabled, p.BiteAdjust.Inputs, out error);
            if (p.AutoButton != null)
                hid.TrySetAutoButtonConfig(p.AutoButton.Enabled, p.AutoButton.SpeedKmh, false, out error);
            if (p.Mouse != null)
                hid.TrySetMouseConfig(p.Mouse.Enabled, p.Mouse.FunkyIndex, out error);
            if (p.RotaryModes != null)
                for (int i = 0; i < p.RotaryModes.Length; i++)
                    hid.TrySetRotaryMode(i, p.RotaryModes[i], out error);
            if (p.Combi != null)
                foreach (var c in p.Combi)
                    hid.TrySetCombi(c.Inst, (byte)(c.Enabled ? 1 : 0), c.Mode, c.RotaryIdx, c.Slots, c.InputCount, c.Inputs,
                                    c.LayerCw, c.LayerCcw, c.Fn, out error);
            if (p.Adv != null)
            {
                hid.TrySetAdvEnabled(p.Adv.Enabled, out error);
                if (p.Adv.Bits != null)
                    foreach (var bit in p.Adv.Bits)
                        hid.TrySetAdvBit(bit.Idx, (byte)bit.Mode, bit.Pulse, bit.Target, out error);
            }
            if (p.Names != null)
            {
                UpdateUi(s =>
                {
                    if (p.Names.Presets != null) s.AnalogPresetNames = p.Names.Presets;
                    if (p.Names.MultiLink != null) s.MultiLinkPositionNames = p.Names.MultiLink;
                });
            }
        }

        private void ExportPreset(string path)
        {
            // Runs on a worker, since the export reads every config over HID.
            Task.Run(() =>
            {
                try
                {
                    if (!hid.IsDevicePresent())
                    {
                        NotifyUser("Connect the device before exporting a preset.", false);
                        return;
                    }
                    string json = JsonConvert.SerializeObject(BuildPresetFromDevice(), Formatting.Indented);
                    File.WriteAllText(path, json);
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Preset exported to " + path);
                    NotifyUser("Preset exported to:\n\n" + path, true);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Preset export failed: " + ex);
                    NotifyUser("Export failed:\n\n" + ex.Message, false);
                }
            });
        }

        private void ImportPreset(string path)
        {
            Task.Run(() =>
            {
                try
                {
                    if (!hid.IsDevicePresent())
                    {
                        NotifyUser("Connect the device before importing a preset.", false);
                        return;
                    }
                    var preset = JsonConvert.DeserializeObject<DevicePreset>(File.ReadAllText(path));
                    // Both the current and the older format tag are accepted.
                    if (preset == null || (preset.Format != DevicePreset.ExpectedFormat && preset.Format != DevicePreset.LegacyFormat))
                    {
                        NotifyUser("That file is not a FenviFen Plugin preset.", false);
                        return;
                    }
                    // Suppresses the unsaved flag while the applied settings are read back.
                    BeginConfigLoad();
                    ApplyPresetToDevice(preset);
                    string error;
                    bool saved = hid.TrySaveSettings(out error);
                    // The settings are read back even if the save failed, so the UI matches what
                    // is now on the device.
                    RefreshAnalog();
                    RefreshRotaries();
                    if (!saved)
                    {
                        NotifyUser("Import failed:\n\n" + error, false);
                        return;
                    }
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Preset imported from " + path);
                    NotifyUser("Preset imported and saved to the device.", true);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Preset import failed: " + ex);
                    NotifyUser("Import failed:\n\n" + ex.Message, false);
                }
            });
        }

        private void FactoryReset()
        {
            // Runs on a worker, because after the reset command it blocks while waiting for the
            // device to reconnect.
            Task.Run(() =>
            {
                try
                {
                    if (!hid.IsDevicePresent())
                    {
                        NotifyUser("Connect the device before resetting it.", false);
                        return;
                    }
                    string error;
                    if (!hid.TryFactoryReset(out error))
                    {
                        NotifyUser("Factory reset failed:\n\n" + error, false);
                        return;
                    }
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Factory reset requested.");
                    NotifyUser("The device is resetting to factory defaults and will reconnect in a few seconds.", true);
                    // Labels stored on the PC are cleared too, since the device's multi-link
                    // layout is reset.
                    ClearMultiLinkLabels();
                    ForceRefreshAfterReboot();
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Factory reset failed: " + ex);
                    NotifyUser("Factory reset failed:\n\n" + ex.Message, false);
                }
            });
        }

        private void ResetInputConfig()
        {
            Task.Run(() =>
            {
                try
                {
                    if (!hid.IsDevicePresent())
                    {
                        NotifyUser("Connect the device before resetting it.", false);
                        return;
                    }
                    string error;
                    if (!hid.TryResetInputConfig(out error))
                    {
                        NotifyUser("Input reset failed:\n\n" + error, false);
                        return;
                    }
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Input-configuration reset requested.");
                    NotifyUser("The device is resetting its input configuration (calibration kept) and will reconnect in a few seconds.", true);
                    ClearMultiLinkLabels();
                    ForceRefreshAfterReboot();
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Input reset failed: " + ex);
                    NotifyUser("Input reset failed:\n\n" + ex.Message, false);
                }
            });
        }

        private void ClearMultiLinkLabels()
        {
            // Clears titles and position labels of every multi-link; the cards get empty titles.
            UpdateUi(s =>
            {
                if (s == null) return;
                if (s.MultiLinkPositionNames != null) s.MultiLinkPositionNames.Clear();
                if (s.MultiLinkTitles != null) s.MultiLinkTitles.Clear();
                if (s.MultiLinks != null)
                    foreach (var m in s.MultiLinks) m.SetTitleSilently(string.Empty);
            });
        }

        private void ForceRefreshAfterReboot()
        {
            // Marks the device as unknown so the loop below keeps trying until a firmware read
            // succeeds.
            firmwareVersion = "Unknown";
            lastPresent = false;
            UpdateUi(s =>
            {
                s.DeviceConnected = false;
                s.AnalogSettings.Linearize.Clear();
            });
            ResetPositions();
            // Waits 1.2 s for the reboot to begin, then tries a firmware read every 1.5 s for up
            // to 20 s.
            Thread.Sleep(1200);
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline && firmwareVersion == "Unknown")
            {
                RefreshFirmwareVersion();
                Thread.Sleep(1500);
            }
            // If the device is still unknown, presence stays false, so PollPresence re-reads when
            // it reappears.
            lastPresent = firmwareVersion != "Unknown";
        }

        private void WarnDuplicateInput(string conflictCaption)
        {
            // Example: "  Decrease: " becomes "Decrease".
            string caption = (conflictCaption ?? string.Empty).Trim().TrimEnd(':').Trim();
            NotifyUser("That input is already assigned to \"" + caption + "\" here.\n\nEach control in this feature needs its own input.", false);
        }

        private async void ShowRestartPrompt()
        {
            // Only one prompt loop at a time; the flag is reset on every exit.
            if (restartPromptShowing) return;
            restartPromptShowing = true;
            try
            {
                string message = "Firmware flashing complete.\n\nUnplug and replug the device, then click OK.";
                while (true)
                {
                    await ShowMessageBoxAsync(message, MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateUi(s => s.UpdateStatus = "Checking for the device…");
                    // After each OK, looks for the device for up to 10 s, every 300 ms, on a
                    // worker thread.
                    bool back = await Task.Run(() =>
                    {
                        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                        bool found = IsThisDeviceConnected();
                        while (!found && DateTime.UtcNow < deadline)
                        {
                            Thread.Sleep(300);
                            found = IsThisDeviceConnected();
                        }
                        return found;
                    });
                    // Found: the success message is deferred to the firmware read, which confirms
                    // the new version.
                    if (back)
                    {
                        pendingRestartSuccess = true;
                        lastPresent = true;
                        RefreshFirmwareVersion();
                        return;
                    }
                    message = "The device isn't detected yet.\n\nUnplug and replug it, then click OK again.";
                }
            }
            finally
            {
                restartPromptShowing = false;
            }
        }

        private async Task<bool> PromptManualDfuAsync()
        {
            // OK continues the flash and anything else cancels it.
            return await ShowMessageBoxAsync(
                "The device did not switch into firmware-update (bootloader) mode on its own.\n\nTo enter it manually:\n  1.  Unplug the device.\n  2.  Press and hold the top-left two buttons (button 1 and button 2).\n  3.  While still holding them, plug the device back in, then release the buttons.\n\nClick OK once it is reconnected in bootloader mode, or Cancel to stop.",
                MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == System.Windows.Forms.DialogResult.OK;
        }

        // ---------- Calibration / linearization ----------
        private void OnCalibStartToggle()
        {
            // Toggle: the first call starts a capture, the next cancels it. Cancelling discards
            // the samples and leaves the passthrough calibration on the device.
            if (updateRunning != 0) return;
            if (!capturing)
            {
                ushort[] lut;
                string error;
                // The LUT size is taken from channel 0; a failed or too-short read keeps the
                // previous size.
                if (hid.TryReadChannelLut(0, out lut, out error) && lut != null && lut.Length >= 2)
                    lutSize = lut.Length;
                // A fresh linearizer per run, created under the lock the reader thread uses to add
                // samples.
                lock (linLock) { linearizer = new AnalogLinearizer(analogChannelCount); }
                capturing = true;
                UpdateUi(s =>
                {
                    var lin = s.AnalogSettings.Linearize;
                    lin.IsRunning = true;
                    lin.IsComplete = false;
                    lin.HasCh2 = analogChannelCount > 1;
                    lin.Ch1PullText = PullLine(1, 0);
                    lin.Ch2PullText = PullLine(2, 0);
                    lin.Status = "Calibration running — pull & release each paddle fully 10 times. Move the paddles at a constant speed, about 1–3 s per pull.";
                });
                // The raw passthrough is set on a worker so the capture sees unprocessed values.
                Task.Run(() => ResetToPassthrough());
                return;
            }
            capturing = false;
            UpdateUi(s =>
            {
                var lin = s.AnalogSettings.Linearize;
                lin.IsRunning = false;
                lin.Ch1PullText = "";
                lin.Ch2PullText = "";
                lin.Status = "Cancelled. Click Start to try again.";
            });
        }

        // Pull counter while capturing: completed out-and-back pulls of the 10 required.
        private static string PullLine(int channel, int count)
        {
            return string.Format("{0} / {1}", count, LinearizeViewModel.Target);
        }

        // Identity LUT and full raw range, so the capture sees the unprocessed signal.
        private void ResetToPassthrough()
        {
            // Example with 17 points: lut[i] = round(i × 11332 / 16), so lut[1] is 708 and lut[16]
            // is 11332.
            int n = lutSize;
            var lut = new ushort[n];
            for (int i = 0; i < n; i++)
                lut[i] = (ushort)Math.Round(i * (double)AnalogFullScale / (n - 1));
            for (int ch = 0; ch < analogChannelCount; ch++)
            {
                string error;
                // The calibration range is set to 0..RawAdcMax, not inverted, on every channel
                // before the identity LUT is uploaded.
                hid.TrySetChannelCalibration(ch, 0, RawAdcMax, false, out error);
                hid.TryUploadChannelLut(ch, lut, out error);
            }
        }

        private void FinishCalibration()
        {
            // Clears capturing again, since this can be entered directly from the reader thread.
            capturing = false;
            Task.Run(() =>
            {
                int n = analogChannelCount;
                var notes = new List<string>();
                var luts = new ushort[n][];
                var mins = new int[n];
                var maxs = new int[n];
                var inverted = new bool[n];
                var haveCal = new bool[n];
                bool anyLut = false;
                lock (linLock)
                {
                    // Results are read under the lock; a channel without calibration or LUT leaves
                    // its slot unset, and its note explains why.
                    if (linearizer == null) return;
                    for (int ch = 0; ch < n; ch++)
                    {
                        int min, max;
                        bool inv;
                        if (linearizer.TryGetCalibration(ch, out min, out max, out inv))
                        {
                            mins[ch] = min;
                            maxs[ch] = max;
                            inverted[ch] = inv;
                            haveCal[ch] = true;
                        }
                        ushort[] lut;
                        string note;
                        if (linearizer.TryComputeLut(ch, lutSize, out lut, out note))
                        {
                            luts[ch] = lut;
                            anyLut = true;
                        }
                        notes.Add(note);
                    }
                }
                // With no usable LUT on any channel nothing is uploaded and the notes are shown.
                if (!anyLut)
                {
                    UpdateUi(s =>
                    {
                        var lin = s.AnalogSettings.Linearize;
                        lin.IsRunning = false;
                        lin.Ch1PullText = "";
                        lin.Ch2PullText = "";
                        lin.Status = "Calibration failed — " + string.Join(" ", notes.ToArray()) + " Try again.";
                    });
                    return;
                }
                // Per channel, only what was computed is uploaded; a failed upload is logged and
                // the rest still proceeds.
                for (int ch = 0; ch < n; ch++)
                {
                    string error;
                    if (haveCal[ch] && !hid.TrySetChannelCalibration(ch, mins[ch], maxs[ch], inverted[ch], out error))
                        SimHub.Logging.Current.Info("[FenviFen Plugin] Calibration upload ch" + ch + " failed: " + error);
                    if (luts[ch] != null && !hid.TryUploadChannelLut(ch, luts[ch], out error))
                        SimHub.Logging.Current.Info("[FenviFen Plugin] LUT upload ch" + ch + " failed: " + error);
                }
                string calError, serr;
                // The device is marked calibrated and saved; the UI is marked saved only when the
                // device confirms the save.
                hid.TrySetClutchCalibrated(true, out calError);
                bool saved = hid.TrySaveSettings(out serr);
                UpdateUi(s =>
                {
                    var lin = s.AnalogSettings.Linearize;
                    lin.IsRunning = false;
                    lin.Ch1PullText = "";
                    lin.Ch2PullText = "";
                    lin.IsComplete = true;
                    lin.Status = saved ? "Calibration complete — saved to the device." : "Calibration applied, but save failed: " + serr;
                    if (saved)
                    {
                        s.HasUnsavedChanges = false;
                        s.ClutchCalibrated = true;
                    }
                });
            });
        }

        private void OnLinearizeReset()
        {
            // Stops any running capture, writes the raw passthrough, marks the device uncalibrated
            // and saves.
            if (updateRunning != 0) return;
            capturing = false;
            Task.Run(() =>
            {
                ResetToPassthrough();
                string calError, serr;
                hid.TrySetClutchCalibrated(false, out calError);
                bool saved = hid.TrySaveSettings(out serr);
                UpdateUi(s =>
                {
                    var lin = s.AnalogSettings.Linearize;
                    lin.IsComplete = false;
                    lin.IsRunning = false;
                    lin.Ch1PullText = "";
                    lin.Ch2PullText = "";
                    lin.Status = saved ? "Reset — calibration cleared to raw." : "Reset applied, but save failed: " + serr;
                    if (saved)
                    {
                        s.HasUnsavedChanges = false;
                        s.ClutchCalibrated = false;
                    }
                });
            });
        }

        private void OnAnalogModeTypeChanged(byte type)
        {
            // After the mode write the analog config is read again, so the slider's meaning and
            // any activation clamp follow the new mode.
            if (updateRunning != 0) return;
            Task.Run(() =>
            {
                string error;
                if (!hid.TrySetAnalogModeType(type, out error))
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Set analog mode failed: " + error);
                RefreshAnalog();
                MarkDirty();
            });
        }

        private void OnAnalogMasterChannelChanged(byte ch)
        {
            if (updateRunning != 0) return;
            // The master channel is written off the UI thread and the change is flagged unsaved.
            Task.Run(() =>
            {
                string error;
                if (!hid.TrySetAnalogMasterChannel(ch, out error))
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Set master channel failed: " + error);
                MarkDirty();
            });
        }

        private void OnAnalogPresetSelected(int preset)
        {
            if (updateRunning != 0) return;
            // After selecting the preset the config is read again, so the slider shows that
            // preset's bite point.
            Task.Run(() =>
            {
                string error;
                if (!hid.TrySetAnalogPreset(preset, out error))
                    SimHub.Logging.Current.Info("[FenviFen Plugin] Set preset failed: " + error);
                RefreshAnalog();
                MarkDirty();
            });
        }
    }
}

/*
 * Flashing runs in a fixed order. It polls the dfu-util listing every half second for up to 10 s,
 * asks the caller's prompt once for a manual switch and polls again, then runs a single dfu-util
 * download. Status, progress and log reach the caller only through the constructor's callbacks.
 * After the first await these may run on thread-pool threads, because every await uses
 * ConfigureAwait(false) and output lines arrive through Process events. The checked failures come
 * back as a FirmwareUpdateResult with a message.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FenviFen
{
    public sealed class FirmwareUpdateResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Flashes a firmware image over USB DFU with dfu-util (on the PATH) once the device shows up
    /// in its bootloader (0483:df11).
    /// </summary>
    public sealed class FirmwareUpdater
    {
        private const string DfuId = "0483:df11";
        private static readonly TimeSpan BootloaderWait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Takes the first one-to-three-digit number before a % sign, so a line ending in "47%"
        /// reports 47; larger values such as 999 are capped at 100 when passed on.
        /// </summary>
        private static readonly Regex Percent = new Regex(@"(\d{1,3})%");

        private readonly Action<string> status;
        private readonly Action<int> progress;
        private readonly Action<string> log;
        private readonly string binPath;
        private readonly Func<Task<bool>> promptManualDfu;

        public FirmwareUpdater(Action<string> status, Action<int> progress, Action<string> log, string binPath,
                               Func<Task<bool>> promptManualDfu)
        {
            this.status = status;
            this.progress = progress;
            this.log = log;
            this.binPath = binPath;
            this.promptManualDfu = promptManualDfu;
        }

        /// <summary>True when dfu-util lists the bootloader; false when it doesn't or can't run.</summary>
        public async Task<bool> IsDfuDevicePresentAsync()
        {
            var output = new System.Text.StringBuilder();
            int? exit = await RunDfuUtilAsync("-l", line => output.AppendLine(line)).ConfigureAwait(false);
            // A null exit means dfu-util never started. Any exit code otherwise counts, because
            // only the listing text is searched for the ID, ignoring case.
            return exit != null && output.ToString().IndexOf(DfuId, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public async Task<FirmwareUpdateResult> RunAsync()
        {
            status("Waiting for bootloader…");
            if (!await WaitForDfuAsync().ConfigureAwait(false))
            {
                // The prompt is awaited only once; when it returns true, the full 10 s wait runs
                // one more time.
                if (!await promptManualDfu().ConfigureAwait(false))
                    return new FirmwareUpdateResult { Success = false, Message = "Firmware update cancelled." };
                status("Waiting for bootloader…");
                if (!await WaitForDfuAsync().ConfigureAwait(false))
                    return new FirmwareUpdateResult { Success = false, Message = "The device was not found in bootloader mode." };
            }
            status("Flashing firmware…");
            // -a 0 picks alternate setting 0, -s 0x08000000:leave writes at that address and makes
            // the device leave DFU afterwards, and -D downloads binPath; the quotes keep a path
            // with spaces as one argument.
            int? exit = await RunDfuUtilAsync("-d " + DfuId + " -a 0 -s 0x08000000:leave -D \"" + binPath + "\"", line =>
            {
                log(line);
                Match m = Percent.Match(line);
                if (m.Success) progress(Math.Min(100, int.Parse(m.Groups[1].Value)));
            }).ConfigureAwait(false);
            if (exit == null)
                return new FirmwareUpdateResult { Success = false, Message = "dfu-util could not be started." };
            if (exit != 0)
                return new FirmwareUpdateResult { Success = false, Message = "dfu-util failed (exit code " + exit + ")." };
            progress(100);
            return new FirmwareUpdateResult { Success = true, Message = "Firmware flashed." };
        }

        private async Task<bool> WaitForDfuAsync()
        {
            // The deadline is checked only after a failed poll, so one poll always runs, and the
            // last one can start just before 10 s and finish later.
            DateTime deadline = DateTime.UtcNow + BootloaderWait;
            while (true)
            {
                if (await IsDfuDevicePresentAsync().ConfigureAwait(false)) return true;
                if (DateTime.UtcNow >= deadline) return false;
                await Task.Delay(500).ConfigureAwait(false);
            }
        }

        /// <summary>Runs dfu-util, passing each output line on; its exit code, or null when it can't run.</summary>
        private static Task<int?> RunDfuUtilAsync(string arguments, Action<string> onLine)
        {
            return Task.Run(() =>
            {
                var startInfo = new ProcessStartInfo("dfu-util", arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var process = new Process { StartInfo = startInfo })
                {
                    var sync = new object();
                    // Stdout and stderr events can arrive on different threads, so the lock keeps
                    // onLine calls one at a time. Empty lines and the null that ends each stream
                    // are dropped.
                    DataReceivedEventHandler forward = (s, e) => { if (!string.IsNullOrEmpty(e.Data)) lock (sync) onLine(e.Data); };
                    process.OutputDataReceived += forward;
                    process.ErrorDataReceived += forward;
                    try
                    {
                        process.Start();
                    }
                    catch (Exception)
                    {
                        return (int?)null;
                    }
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Without a timeout, WaitForExit also waits for both redirected streams to
                    // reach end of file, so every line has been passed on before ExitCode is read.
                    process.WaitForExit();
                    return process.ExitCode;
                }
            });
        }
    }
}

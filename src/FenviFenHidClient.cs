/*
 * Finds one USB HID device within a vendor ID and product-ID range, optionally narrowed to one PID
 * and serial, and exchanges small vendor command frames with it through HidSharp. Reads go through
 * TryReadPayload, which writes a request frame and scans incoming reports for a response carrying
 * a matching header. Writes go through TrySetDevInfo or direct command frames, and neither waits
 * for a reply. Each command call looks the device up again through GetComDevice and opens and
 * closes its own stream; RunStatusReader instead keeps one stream for as long as it runs. Axis
 * decoding needs SetupAxisReader before TryReadAxes, and the parser state the two share is guarded
 * by AxisLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;
using SimHub.Logging;

namespace FenviFen
{
    /// <summary>Synchronous HID client for the FenviFen numpad (VID 0x0483, PID 0xCB19).</summary>
    public class FenviFenHidClient
    {
        /// <summary>
        /// The vendor ID is the only filter passed to HidSharp's enumeration. Both GetUnits and
        /// GetComDevice narrow the result further by product ID.
        /// </summary>
        public const int VendorId = 0x0483;
        // Any FenviFen device with PID 0xCB01..0xCB4F.
        // The plugin addresses the currently selected one (targetPid).
        public const int ProductId = 0xCB19;          // latest device (numpad) — default
        /// <summary>
        /// These are inclusive bounds. MatchesTarget and GetUnits drop any device whose PID falls
        /// outside 0xCB01..0xCB4F, whatever target has been selected.
        /// </summary>
        public const int FenviFenPidMin = 0xCB01;
        public const int FenviFenPidMax = 0xCB4F;
        /// <summary>
        /// SetTarget writes this field and every device lookup reads it. It is volatile so that a
        /// lookup on another thread sees the latest value without locking.
        /// </summary>
        private volatile int targetPid;               // 0 = any FenviFen PID
        private volatile string targetSerial;         // null/empty = any serial

        /// <summary>
        /// Only stores the selection and opens nothing. The next command's GetComDevice applies it.
        /// Calling SetTarget(0, null) accepts the first suitable device anywhere in the PID range.
        /// </summary>
        public void SetTarget(int pid, string serial)
        {
            targetPid = pid;
            targetSerial = serial;
        }

        /// <summary>
        /// Applies three filters in order: the PID range, then the exact PID if targetPid is
        /// non-zero, then a case-insensitive serial match if a serial is set. For example, with
        /// target 0xCB19 and serial "ab12", a device reporting 0xCB19 with serial "AB12" matches,
        /// while 0xCB20 is rejected before its serial is read.
        /// </summary>
        private bool MatchesTarget(HidDevice d)
        {
            int pid = d.ProductID;
            if (pid < FenviFenPidMin || pid > FenviFenPidMax) return false;
            if (targetPid != 0 && pid != targetPid) return false;
            if (!string.IsNullOrEmpty(targetSerial))
            {
                string sn = null;
                // If the serial read fails, sn stays null. string.Equals(null, nonEmpty) is false,
                // so a device whose serial cannot be read does not match when a serial target is
                // set.
                try { sn = d.GetSerialNumber(); } catch { }
                if (!string.Equals(sn, targetSerial, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        public sealed class UnitInfo
        {
            public string ProductName;   // iProduct
            public int ProductId;
            public string Serial;        // iSerialNumber (null if missing)
        }

        /// <summary>
        /// Static, so it ignores the current target. It lists every device in the PID range, so a
        /// picker can offer the choices that SetTarget then narrows to one.
        /// </summary>
        public static List<UnitInfo> GetUnits()
        {
            var list = new List<UnitInfo>();
            var seen = new HashSet<string>();
            try
            {
                foreach (var d in DeviceList.Local.GetHidDevices(VendorId))
                {
                    int pid = d.ProductID;
                    if (pid < FenviFenPidMin || pid > FenviFenPidMax) continue;
                    string sn = null;
                    try { sn = d.GetSerialNumber(); } catch { }
                    // The dedup key is the serial, or the device path when there is no serial,
                    // joined with the PID. Two HID interfaces of one unit that report the same
                    // serial and PID collapse into one entry. Interfaces with no serial are keyed
                    // by their paths, so each distinct path gets its own entry.
                    string key = (!string.IsNullOrEmpty(sn) ? sn : d.DevicePath) + ":" + pid;
                    if (!seen.Add(key)) continue;
                    string name = null;
                    try { name = d.GetProductName(); } catch { }
                    // A missing product name becomes an empty string, while a missing serial stays
                    // null. Callers can therefore pass Serial straight to SetTarget, where null
                    // means any serial.
                    list.Add(new UnitInfo { ProductName = name ?? string.Empty, ProductId = pid, Serial = sn });
                }
            }
            catch { }
            // Enumeration errors are swallowed. An empty list can therefore mean either that no
            // device is attached or that the query failed.
            return list;
        }

        /// <summary>INFO 03: firmware version.</summary>
        public bool TryReadFirmwareVersion(out string version, out string error)
        {
            // Firmware and hardware versions share the three-byte "a.b.c" decoding in
            // TryReadVersion, with only the param byte differing.
            return TryReadVersion(ParamFwVersion, out version, out error);
        }

        /// <summary>Matching device with the largest output report (the command interface).</summary>
        public HidDevice GetComDevice()
        {
            // Among the devices that pass MatchesTarget, keeps the one that declares the longest
            // output report, which is treated as the interface that accepts command frames.
            HidDevice best = null;
            int bestLen = 0;
            try
            {
                foreach (var d in DeviceList.Local.GetHidDevices(VendorId))
                {
                    if (!MatchesTarget(d)) continue;
                    int len = 0;
                    // A failed length query counts as 0, which can never beat bestLen.
                    try { len = d.GetMaxOutputReportLength(); } catch { }
                    // The comparison is strictly greater, so a tie keeps the device enumerated
                    // first. A matching device whose output length is 0 is never chosen, and if
                    // every match reports 0 the result is null.
                    if (len > bestLen)
                    {
                        bestLen = len;
                        best = d;
                    }
                }
            }
            catch { }
            // Returns null when nothing matches or enumeration threw. Every caller checks for null
            // before opening.
            return best;
        }

        /// <summary>
        /// Returns 0 when no device is found, which lets callers treat 0 as "not connected".
        /// </summary>
        public int GetConnectedPid()
        {
            try
            {
                var dev = GetComDevice();
                return dev != null ? dev.ProductID : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Only enumerates the devices and does not open one, so a device held open elsewhere still
        /// counts as present.
        /// </summary>
        public bool IsDevicePresent()
        {
            return GetComDevice() != null;
        }

        /// <summary>
        /// Byte 0 of every frame this class writes. FindHeader and TryReadStatusReport also require
        /// it at the start of any reply they accept.
        /// </summary>
        public const byte ReportId = 0x5A;
        /// <summary>
        /// Command byte of a read request. The device answers with CmdDevInfoResponse followed by
        /// the same param byte.
        /// </summary>
        public const byte CmdDevInfo = 0x01;
        public const byte CmdSetDevInfo = 0x02;
        /// <summary>
        /// Response code that FindHeader looks for right after ReportId when matching a read reply.
        /// </summary>
        public const byte CmdDevInfoResponse = 0x81;

        /// <summary>
        /// Param bytes fill the third frame byte for both reads and writes. TryReadPayload accepts
        /// a reply only if it echoes the same param.
        /// </summary>
        public const byte ParamDeviceName = 0x01;
        public const byte ParamHwVersion = 0x02;
        public const byte ParamFwVersion = 0x03;
        public const byte ParamDisplayHwId = 0x04;
        // Bootloader version (empty reply = unknown display).
        public const byte ParamBootloaderVersion = 0x1C;
        // Bite-point preset markers (one 0..10000 per analog mode).
        public const byte ParamBitePresets = 0x1D;

        // numpad: bite point 0..10000 = 0.00%..100.00%
        public const byte ParamBitePoint = 0x05;
        // 1 = clutch pedal calibrated; 0 = waiting.
        public const byte ParamClutchCalibrated = 0x1E;
        /// <summary>
        /// Command codes such as save and reset take the place of CmdDevInfo or CmdSetDevInfo in
        /// the second frame byte and carry no param.
        /// </summary>
        public const byte CmdSaveSettings = 0x03;
        // Clear all input mappings (combi + analog + buttons) and RAM-reset.
        public const byte CmdFactoryReset = 0x04;
        // Reset the input configuration.
        public const byte CmdResetInput = 0x05;

        // Assign mode: 1 = on.
        public const byte ParamAssignMode = 0x1F;
        public const byte ParamEncoders = 0x06;

        // Input buffer tunables + per-profile feature mask.
        public const byte ParamReportBitCount = 0x0A;
        /// <summary>
        /// TryReadFeatures returns a 16-bit mask built from the Feat* bits below. For example,
        /// 0x0118 has FeatAnalog, FeatLaunch and FeatMouseEmu set.
        /// </summary>
        public const byte ParamFeatures = 0x0F;
        public const int FeatRotaryConfig = 0x0001; // rotary type + PPR config UI
        public const int FeatMultiLink = 0x0002;    // multi link group
        public const int FeatAnalog    = 0x0008;    // analog bar display
        public const int FeatLaunch    = 0x0010;    // launch button
        public const int FeatBrakeMagic = 0x0020;   // magic brake button
        public const int FeatBrakeHold  = 0x0040;   // brake hold
        public const int FeatAdvButtons = 0x0080;   // advanced buttons
        public const int FeatMouseEmu   = 0x0100;   // mouse emulation

        public const byte ParamCombi = 0x0B;
        public const byte ParamRotaryMode = 0x0D;
        public const byte ParamReportStructure = 0x0E;

        // Analog HAL.
        public const byte ParamAnalog = 0x11;
        public const byte AnalogTypeMasterSlave = 0;
        public const byte AnalogTypeCombined = 1;
        public const byte AnalogTypeButton = 2;
        public const byte AnalogTypeSeparate = 3;
        /// <summary>
        /// The first data byte of a ParamAnalog write selects which single field the following byte
        /// or bytes change, so each analog setting is written on its own.
        /// </summary>
        public const byte AnalogFieldModeType = 1;
        public const byte AnalogFieldPreset = 2;
        public const byte AnalogFieldMasterChannel = 3;
        public const byte AnalogFieldActivation = 4;
        /// <summary>
        /// Fill value for unassigned input slots. Readers use it for slots the reply does not
        /// cover, and writers use it to pad slots the caller did not supply.
        /// </summary>
        public const byte InputNone = 0xFF;
        /// <summary>
        /// RotFeat* are bit flags combined in RotaryInfo.Features, while RotMode* are plain values
        /// written by TrySetRotaryMode.
        /// </summary>
        public const byte RotFeatIncremental = 0x01;
        public const byte RotFeatPosition = 0x02;
        public const byte RotModeIncremental = 0;
        public const byte RotModePosition = 1;
        // Region types (ReportStructure).
        public const byte RegionStandard = 0;
        /// <summary>
        /// These are the values ReportRegion.Type can take in TryReadReportStructure results.
        /// </summary>
        public const byte RegionAnalog = 1;
        public const byte RegionIncremental = 2;
        public const byte RegionAbsPosition = 3;
        public const byte RegionCombi = 4;

        /// <summary>
        /// Bite point, activation and preset values are carried as 16-bit hundredths of a percent.
        /// For example, 2500 means 25.00%.
        /// </summary>
        public const int BitePointMin = 0;
        public const int BitePointMax = 10000;

        // Generic-Desktop axis usages delivered in the raw-input report.
        public const uint UsageRotationX = 0x00010033;
        /// <summary>
        /// Like UsageRotationX, the usage page sits in the upper 16 bits and the usage ID in the
        /// lower 16. These are the keys TryReadAxes returns.
        /// </summary>
        public const uint UsageRotationY = 0x00010034;
        public const uint UsageRotationZ = 0x00010035;

        // Descriptor-driven parser for the raw-input report (built once).
        private readonly object AxisLock = new object();
        private DeviceItemInputParser axisParser;
        private Report axisReport;
        /// <summary>
        /// Upper half of a 32-bit usage value. TryReadAxes keeps only values whose usage carries
        /// this page.
        /// </summary>
        private const uint GenericDesktopPage = 0x00010000;

        /// <summary>Build the axis parser from the device's HID descriptor.</summary>
        public bool SetupAxisReader()
        {
            // Holding the lock for the whole rebuild stops TryReadAxes from seeing a parser paired
            // with a report from another device.
            lock (AxisLock)
            {
                // Cleared first so that any failure below leaves TryReadAxes returning false
                // rather than using a stale parser.
                axisParser = null;
                axisReport = null;
                try
                {
                    var dev = GetComDevice();
                    if (dev == null) return false;
                    // The layout comes from the device's own report descriptor, so axis positions
                    // do not have to be hard-coded.
                    var desc = dev.GetReportDescriptor();
                    foreach (var du in desc.DeviceItems)
                        foreach (var rep in du.InputReports)
                            if (rep.ReportID == GameReportId)
                            {
                                // The first device item that has an input report with GameReportId
                                // wins. Its parser is created once here and reused by every later
                                // parse.
                                axisReport = rep;
                                axisParser = du.CreateDeviceItemInputParser();
                                return axisParser != null;
                            }
                }
                catch { }
                // Reached when no device item declares a GameReportId input report or the
                // descriptor could not be read.
                return false;
            }
        }

        /// <summary>Parses the captured input report; usages/values are the
        /// Generic-Desktop axes.</summary>
        public bool TryReadAxes(byte[] report, out uint[] usages, out int[] values)
        {
            // Needs a successful SetupAxisReader first. The result arrays are parallel, so
            // usages[i] names the axis whose logical value is values[i].
            usages = null;
            values = null;
            lock (AxisLock)
            {
                // Returns false until setup has succeeded, and again after a setup attempt has
                // failed.
                if (axisParser == null || axisReport == null) return false;
                try
                {
                    // A buffer the parser rejects for the cached report yields false. Callers can
                    // therefore hand over every captured report and keep only those that parse.
                    if (!axisParser.TryParseReport(report, 0, axisReport)) return false;
                    int n = axisParser.ValueCount;
                    var us = new List<uint>(n);
                    var vs = new List<int>(n);
                    for (int i = 0; i < n; i++)
                    {
                        var dv = axisParser.GetValue(i);
                        uint u = 0;
                        // Only the first usage of each data value is used, and u stays 0 if the
                        // value has none.
                        foreach (var x in dv.Usages) { u = x; break; }
                        // Keeps Generic Desktop values only. For example, 0x00010033 passes, while
                        // a button usage on page 0x0009 and a u of 0 are both skipped.
                        if ((u & 0xFFFF0000u) != GenericDesktopPage) continue;
                        us.Add(u);
                        // The logical value is used, as reported by the device before any
                        // physical-unit scaling.
                        vs.Add(dv.GetLogicalValue());
                    }
                    usages = us.ToArray();
                    values = vs.ToArray();
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>HID iProduct string.</summary>
        public bool TryGetProductName(out string name)
        {
            // A readable but empty iProduct string also returns false, so true means a non-empty
            // name.
            name = null;
            try
            {
                var dev = GetComDevice();
                if (dev == null) return false;
                name = dev.GetProductName();
                return !string.IsNullOrEmpty(name);
            }
            catch { return false; }
        }

        /// <summary>
        /// Decoded from one two-byte entry of the INFO 06 reply. Index is the entry's position in
        /// the list, not a value sent by the device.
        /// </summary>
        public sealed class RotaryInfo
        {
            public int Index;
            public byte Features;     // RotFeat* bit mask
            public int PositionCount; // > 0 only when HasPosition

            public bool IsIncremental => (Features & RotFeatIncremental) != 0;
            public bool HasPosition => (Features & RotFeatPosition) != 0;

            /// <summary>
            /// For example, Features 3 with PositionCount 12 gives "encoder + position (12)",
            /// Features 2 gives "position (12)", and Features 0 gives "none".
            /// </summary>
            public string FeaturesText
            {
                get
                {
                    string s = IsIncremental ? "encoder" : "";
                    if (HasPosition)
                        s += (s.Length > 0 ? " + position (" : "position (") + PositionCount + ")";
                    return s.Length > 0 ? s : "none";
                }
            }
        }

        /// <summary>INFO 06: rotary index -> capabilities, layout order.</summary>
        public bool TryReadRotaryList(out List<RotaryInfo> rotaries, out string error)
        {
            // The layout is one count byte followed by two bytes per rotary: the feature mask,
            // then the position count.
            rotaries = null;
            if (!TryReadPayload(ParamEncoders, out byte[] payload, out int length, out error))
                return false;
            if (length < 1)
            {
                error = "Rotary list response was too short (" + length + " bytes).";
                return false;
            }
            int count = payload[0];
            // The count is clamped to the entries actually present. For example, a 61-byte payload
            // holds at most (61 - 1) / 2 = 30 entries even if payload[0] claims more.
            int max = (length - 1) / 2;
            if (count > max) count = max;
            var list = new List<RotaryInfo>(count);
            for (int i = 0; i < count; i++)
            {
                int o = 1 + i * 2;
                list.Add(new RotaryInfo { Index = i, Features = payload[o], PositionCount = payload[o + 1] });
            }
            rotaries = list;
            return true;
        }

        /// <summary>INFO A: tunable input-buffer size.</summary>
        public bool TryReadReportBitCount(out int count, out string error)
        {
            // Only the first payload byte is used, so the value is limited to 0..255.
            count = 0;
            if (!TryReadPayload(ParamReportBitCount, out byte[] payload, out int length, out error))
                return false;
            if (length < 1) { error = "Report bit count response too short."; return false; }
            count = payload[0];
            return true;
        }

        /// <summary>INFO F: per-profile feature mask (Feat* bits).</summary>
        public bool TryReadFeatures(out int mask, out string error)
        {
            mask = 0;
            if (!TryReadPayload(ParamFeatures, out byte[] payload, out int length, out error))
                return false;
            if (length < 2) { error = "Features response too short."; return false; }
            // Little-endian. For example, bytes 0x18, 0x01 give 0x0118.
            mask = payload[0] | (payload[1] << 8);
            return true;
        }

        /// <summary>
        /// Writes the frame ReportId, CmdSetDevInfo, param, then data. It does not read a reply, so
        /// true only means the write did not throw, not that the device applied the change.
        /// </summary>
        private bool TrySetDevInfo(byte param, byte[] data, out string error)
        {
            error = null;
            try
            {
                var device = GetComDevice();
                if (device == null) { error = "Device not found."; return false; }
                if (!device.TryOpen(out var stream))
                { error = "Device could not be opened."; return false; }
                using (stream)
                {
                    int maxLen = device.GetMaxOutputReportLength();
                    // If the declared output length is too short for the frame, 64 is used
                    // instead. The rest of the buffer stays zero, which pads every write to a full
                    // report.
                    if (maxLen < 3 + (data != null ? data.Length : 0)) maxLen = 64;
                    var buffer = new byte[maxLen];
                    buffer[0] = ReportId;
                    buffer[1] = CmdSetDevInfo;
                    buffer[2] = param;
                    if (data != null) Array.Copy(data, 0, buffer, 3, data.Length);
                    stream.Write(buffer);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // Combination config
        public const byte CombiModeAbsolute = 0;
        /// <summary>
        /// Mode values for CombiConfig.Mode and TrySetCombi.
        /// </summary>
        public const byte CombiModeDual = 1;
        public const byte CombiModeSingle = 2;
        public const byte CombiModeFn = 3;
        /// <summary>
        /// Upper bound on input slots for both reading and writing a combination. Larger counts are
        /// cut to 20.
        /// </summary>
        public const int CombiMaxInputs = 20;
        // INFO 0B request payloads: 0xFF = count, N = config instance N.
        public bool TryReadCombiCount(out int count, out string error)
        {
            // Sending arg 0xFF instead of an instance number asks for the number of combination
            // configs.
            count = 0;
            if (!TryReadPayload(ParamCombi, 0xFF, out byte[] payload, out int length, out error))
                return false;
            if (length < 2) { error = "Combi count response too short."; return false; }
            // The count is taken from the second payload byte. The first byte is not used here.
            count = payload[1];
            return true;
        }

        /// <summary>
        /// Mirrors the INFO 0B reply for one instance. Inputs is allocated with CombiMaxInputs
        /// entries so that readers can index it without checking InputCount.
        /// </summary>
        public sealed class CombiConfig
        {
            public int Index;
            public byte Enabled;
            public byte Mode;
            public byte RotaryIndex;
            public byte Slots;
            public byte SlotsMax;
            public byte InputCount;
            public byte LayerCwIndex;
            public byte LayerCcwIndex;
            public byte FnIndex;
            public byte[] Inputs = new byte[CombiMaxInputs];
        }

        private const int RotaryStride = 2;

        /// <summary>
        /// The reply layout skips payload byte 0, then holds nine one-byte fields in p[1]..p[9] and
        /// the input list from p[10].
        /// </summary>
        public bool TryReadCombi(int inst, out CombiConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamCombi, (byte)inst, out byte[] p, out int len, out error)) return false;
            // Ten bytes covers byte 0 plus the nine fields. The input bytes themselves are
            // optional.
            if (len < 10) { error = "Combi config response too short."; return false; }
            var c = new CombiConfig
            {
                Index = inst,
                Enabled = p[1], Mode = p[2], RotaryIndex = p[3],
                Slots = p[4], SlotsMax = p[5], InputCount = p[6],
                LayerCwIndex = p[7], LayerCcwIndex = p[8], FnIndex = p[9],
            };
            int inCount = c.InputCount; if (inCount > CombiMaxInputs) inCount = CombiMaxInputs;
            for (int i = 0; i < CombiMaxInputs; i++)
                c.Inputs[i] = (i < inCount && 10 + i < len) ? p[10 + i] : InputNone;
            cfg = c;
            return true;
        }

        /// <summary>
        /// The write layout differs from the read layout: the instance goes in byte 0, there is no
        /// SlotsMax byte, the count goes in byte 5, and inputs start at byte 9.
        /// </summary>
        public bool TrySetCombi(int inst, byte enabled, byte mode, byte rotaryIdx, byte slots,
                                byte inputCount, byte[] inputs, byte layerCw, byte layerCcw,
                                byte fn, out string error)
        {
            // For example, inputCount 25 is cut to 20, making data 29 bytes and the frame 32 bytes
            // once the three header bytes are added.
            int n = inputCount; if (n > CombiMaxInputs) n = CombiMaxInputs;
            var data = new byte[9 + n];
            data[0] = (byte)inst;
            data[1] = enabled; data[2] = mode; data[3] = rotaryIdx;
            data[4] = slots; data[5] = (byte)n;
            data[6] = layerCw; data[7] = layerCcw; data[8] = fn;
            // Missing or short caller arrays are padded with InputNone, so the device receives
            // exactly n input bytes.
            for (int i = 0; i < n; i++) data[9 + i] = (inputs != null && i < inputs.Length) ? inputs[i] : InputNone;
            return TrySetDevInfo(ParamCombi, data, out error);
        }

        /// <summary>Read the per-rotary mode bytes (INFO 0D).</summary>
        public bool TryReadRotaryModes(out byte[] modes, out string error)
        {
            // The layout is one count byte followed by one mode byte per rotary. The count is
            // trusted only up to the bytes that actually arrived.
            modes = null;
            if (!TryReadPayload(ParamRotaryMode, out byte[] payload, out int length, out error))
                return false;
            if (length < 1)
            {
                error = "Rotary-mode response too short.";
                return false;
            }
            int count = payload[0];
            // For example, a count of 100 in a 61-byte payload yields 60 modes.
            if (count > length - 1) count = length - 1;
            var result = new byte[count];
            Array.Copy(payload, 1, result, 0, count);
            modes = result;
            return true;
        }

        /// <summary>
        /// Changes one rotary at a time: the frame data is the index followed by the new mode.
        /// </summary>
        public bool TrySetRotaryMode(int index, byte mode, out string error)
        {
            return TrySetDevInfo(ParamRotaryMode, new[] { (byte)index, mode }, out error);
        }

        /// <summary>Analog HAL configuration (payload 17).</summary>
        public sealed class AnalogConfig
        {
            public byte ModeType;      // AnalogType*
            public byte Preset;
            public byte MasterChannel;
            public byte ChannelCount;
            public byte PresetCount;
            public int BitePoint;      // 0..10000
            public int ActivationPoint; // 0..10000, 5000 when not reported
        }

        /// <summary>
        /// Reads the full analog state in one request. Writes, by contrast, change one field per
        /// call through the AnalogField* selectors.
        /// </summary>
        public bool TryReadAnalogConfig(out AnalogConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamAnalog, out byte[] p, out int len, out error))
                return false;
            if (len < 7)
            {
                error = "Analog config response too short.";
                return false;
            }
            // Single-byte fields come first, then the bite point as little-endian bytes 5..6. The
            // activation point follows at 7..8 when present, and defaults to 5000 (50.00%) when
            // the payload is shorter.
            cfg = new AnalogConfig
            {
                ModeType = p[0],
                Preset = p[1],
                MasterChannel = p[2],
                ChannelCount = p[3],
                PresetCount = p[4],
                BitePoint = p[5] | (p[6] << 8),
                ActivationPoint = len >= 9 ? (p[7] | (p[8] << 8)) : 5000,
            };
            return true;
        }

        /// <summary>
        /// Each analog setter sends [field selector, value...] under ParamAnalog, leaving the other
        /// analog fields untouched.
        /// </summary>
        public bool TrySetAnalogModeType(byte type, out string error)
        {
            return TrySetDevInfo(ParamAnalog, new[] { AnalogFieldModeType, type }, out error);
        }

        public bool TrySetAnalogPreset(int preset, out string error)
        {
            // Preset and master channel are cast to a byte, so only the low 8 bits of the argument
            // are sent.
            return TrySetDevInfo(ParamAnalog, new[] { AnalogFieldPreset, (byte)preset }, out error);
        }

        public bool TrySetAnalogMasterChannel(int ch, out string error)
        {
            return TrySetDevInfo(ParamAnalog, new[] { AnalogFieldMasterChannel, (byte)ch }, out error);
        }

        /// <summary>
        /// Clamped to 0..10000 and sent little-endian. For example, 12000 becomes 10000 and is sent
        /// as 0x10, 0x27, while 7500 is sent as 0x4C, 0x1D.
        /// </summary>
        public bool TrySetAnalogActivation(int value, out string error)
        {
            if (value < 0) value = 0;
            if (value > BitePointMax) value = BitePointMax;
            return TrySetDevInfo(ParamAnalog, new[] { AnalogFieldActivation,
                (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF) }, out error);
        }

        // Analog lookup table, raw samples and channel calibration.
        public const byte ParamAnalogLut = 0x12;
        public const byte ParamAnalogRaw = 0x13;
        public const byte ParamAnalogCalib = 0x14;

        /// <summary>Launch-button configuration (payload 21, features bit 0x10).</summary>
        public sealed class LaunchConfig
        {
            public bool Enabled;
            public byte ButtonIndex;  // 0-based button
            public int BitePoint;     // 0..10000
            public int ReleaseMs;     // auto-release delay, ms
            // Launch-speed adjust buttons.
            public bool AdjustEnabled;
            /// <summary>
            /// Eight adjust slots, matching LaunchAdjustInputCount. TryReadLaunchConfig fills any
            /// slot the reply lacks with InputNone.
            /// </summary>
            public byte[] AdjustInputs = new byte[LaunchAdjustInputCount];
        }

        /// <summary>Brake-magic button configuration (payload 22, features bit 0x20).</summary>
        public sealed class BrakeConfig
        {
            public bool Enabled;
            public byte ButtonIndex;   // 0-based button
            public int Level;
            // Brake-level adjust buttons.
            public bool AdjustEnabled;
            /// <summary>
            /// Start as InputNone so that an unread or unassigned adjust button is distinguishable
            /// from button 0.
            /// </summary>
            public byte IncIndex = InputNone;
            public byte DecIndex = InputNone;
        }

        /// <summary>Mouse-emulation config (payload 24, features bit 0x100).</summary>
        public sealed class MouseConfig
        {
            public bool Enabled;
            public byte FunkyIndex;
            public byte FunkyCount;
            public bool Active;
        }

        /// <summary>Brake-hold configuration (payload 25, features bit 0x40).</summary>
        public sealed class BrakeHoldConfig
        {
            public bool Enabled;
            public int Level;
            public int SpeedKmh;  // speed threshold km/h
            public bool Active;   // read-only
        }

        /// <summary>
        /// The launch and bite adjust lists are both fixed at eight slots in each direction, and
        /// writes pad unused slots with InputNone.
        /// </summary>
        public const int LaunchAdjustInputCount = 8;
        public const byte ParamLaunch = 0x15;
        public const byte ParamBrake = 0x16;
        public const byte ParamMouse = 0x18;
        public const byte ParamBrakeHold = 0x19;
        public const byte ParamBiteAdjust = 0x1A;
        public const int BiteAdjustInputCount = 8;
        public const byte ParamAutoButton = 0x1B;
        public const byte ParamAdv = 0x17;

        /// <summary>
        /// Per-button mode values stored in AdvConfig.Mode and sent by TrySetAdvBit.
        /// </summary>
        public const byte AdvModeNormal = 0;
        public const byte AdvModeToggle = 1;
        public const byte AdvModeDoubleLatch = 2;
        public const byte AdvModeMultiPulse = 3;
        public const byte AdvModeLinkedPulse = 4;
        public const byte AdvModeDblShift = 5;

        /// <summary>Auto-Button configuration (payload 27).</summary>
        public sealed class AutoButtonConfig
        {
            public bool Enabled;
            public int SpeedKmh;
            public bool Active;   // read-only
        }

        /// <summary>
        /// All three arrays have the length total that the device reports. Entries the chunked read
        /// never reached keep mode and pulse at 0 and target at InputNone.
        /// </summary>
        public sealed class AdvConfig
        {
            public bool Enabled;
            public byte[] Mode;    // per-button AdvMode, length = total
            public byte[] Pulse;   // pulse count
            public byte[] Target;  // 0-based target button index
        }

        /// <summary>
        /// Six bytes are required for enabled, button and the two 16-bit values. The adjust flag
        /// and adjust inputs are optional trailing bytes.
        /// </summary>
        public bool TryReadLaunchConfig(out LaunchConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamLaunch, out byte[] p, out int len, out error))
                return false;
            if (len < 6)
            {
                error = "Launch config response too short.";
                return false;
            }
            cfg = new LaunchConfig
            {
                Enabled = p[0] != 0,
                ButtonIndex = p[1],
                BitePoint = p[2] | (p[3] << 8),
                ReleaseMs = p[4] | (p[5] << 8),
            };
            // A missing flag byte reads as disabled rather than as an error.
            cfg.AdjustEnabled = len > 6 && p[6] != 0;
            for (int i = 0; i < LaunchAdjustInputCount; i++)
                cfg.AdjustInputs[i] = len > 7 + i ? p[7 + i] : InputNone;
            return true;
        }

        /// <summary>
        /// Always sends 15 bytes: flag, button, bite point and release time as little-endian 16-bit
        /// values, the adjust flag, then eight adjust inputs.
        /// </summary>
        public bool TrySetLaunchConfig(bool enabled, int buttonIdx, int bitePoint, int releaseMs,
                                       bool adjustEnabled, byte[] adjustInputs, out string error)
        {
            var data = new byte[7 + LaunchAdjustInputCount];
            data[0] = (byte)(enabled ? 1 : 0);
            data[1] = (byte)buttonIdx;
            // Only the low 16 bits of bitePoint and releaseMs are sent. For example, a release of
            // 1500 ms is sent as 0xDC, 0x05.
            data[2] = (byte)(bitePoint & 0xFF);
            data[3] = (byte)((bitePoint >> 8) & 0xFF);
            data[4] = (byte)(releaseMs & 0xFF);
            data[5] = (byte)((releaseMs >> 8) & 0xFF);
            data[6] = (byte)(adjustEnabled ? 1 : 0);
            for (int i = 0; i < LaunchAdjustInputCount; i++)
                data[7 + i] = (adjustInputs != null && i < adjustInputs.Length) ? adjustInputs[i] : InputNone;
            return TrySetDevInfo(ParamLaunch, data, out error);
        }

        /// <summary>
        /// Four bytes are required for enabled, button and level. The adjust flag and the increment
        /// and decrement indices default to off and InputNone when the reply is shorter.
        /// </summary>
        public bool TryReadBrakeConfig(out BrakeConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamBrake, out byte[] p, out int len, out error))
                return false;
            if (len < 4)
            {
                error = "Brake config response too short.";
                return false;
            }
            cfg = new BrakeConfig
            {
                Enabled = p[0] != 0,
                ButtonIndex = p[1],
                Level = p[2] | (p[3] << 8),
                AdjustEnabled = len > 4 && p[4] != 0,
                IncIndex = len > 5 ? p[5] : InputNone,
                DecIndex = len > 6 ? p[6] : InputNone,
            };
            return true;
        }

        /// <summary>
        /// Sends seven bytes mirroring the read layout. Each index is cast to a byte, so passing
        /// InputNone (255) leaves that adjust button unassigned.
        /// </summary>
        public bool TrySetBrakeConfig(bool enabled, int buttonIdx, int level,
                                      bool adjustEnabled, int incIdx, int decIdx, out string error)
        {
            var data = new byte[7];
            data[0] = (byte)(enabled ? 1 : 0);
            data[1] = (byte)buttonIdx;
            data[2] = (byte)(level & 0xFF);
            data[3] = (byte)((level >> 8) & 0xFF);
            data[4] = (byte)(adjustEnabled ? 1 : 0);
            data[5] = (byte)incIdx;
            data[6] = (byte)decIdx;
            return TrySetDevInfo(ParamBrake, data, out error);
        }

        /// <summary>
        /// FunkyCount and Active are only read. The setter below sends just the enabled flag and
        /// FunkyIndex.
        /// </summary>
        public bool TryReadMouseConfig(out MouseConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamMouse, out byte[] p, out int len, out error))
                return false;
            if (len < 3)
            {
                error = "Mouse config response too short.";
                return false;
            }
            cfg = new MouseConfig { Enabled = p[0] != 0, FunkyIndex = p[1], FunkyCount = p[2],
                                    Active = len > 3 && p[3] != 0 };
            return true;
        }

        /// <summary>
        /// Writes only two bytes, so FunkyCount cannot be changed from here.
        /// </summary>
        public bool TrySetMouseConfig(bool enabled, int funkyIndex, out string error)
        {
            return TrySetDevInfo(ParamMouse, new[] { (byte)(enabled ? 1 : 0), (byte)funkyIndex }, out error);
        }

        /// <summary>
        /// Level and speed are little-endian 16-bit values at bytes 1..2 and 3..4. Byte 5, when
        /// present, is read as the Active flag.
        /// </summary>
        public bool TryReadBrakeHoldConfig(out BrakeHoldConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamBrakeHold, out byte[] p, out int len, out error))
                return false;
            if (len < 5)
            {
                error = "Brake-hold config response too short.";
                return false;
            }
            cfg = new BrakeHoldConfig
            {
                Enabled = p[0] != 0,
                Level = p[1] | (p[2] << 8),
                SpeedKmh = p[3] | (p[4] << 8),
                Active = len > 5 && p[5] != 0,
            };
            return true;
        }

        /// <summary>
        /// The write layout reuses bytes 5 and 6 for the speed-direction and assign flags. Those
        /// flags have no counterpart in BrakeHoldConfig, while Active from the read side is not
        /// written.
        /// </summary>
        public bool TrySetBrakeHoldConfig(bool enabled, int level, int speedKmh, bool speedBelow,
                                          bool assignMode, out string error)
        {
            var data = new byte[7];
            data[0] = (byte)(enabled ? 1 : 0);
            data[1] = (byte)(level & 0xFF);
            data[2] = (byte)((level >> 8) & 0xFF);
            data[3] = (byte)(speedKmh & 0xFF);
            data[4] = (byte)((speedKmh >> 8) & 0xFF);
            data[5] = (byte)(speedBelow ? 1 : 0);
            data[6] = (byte)(assignMode ? 1 : 0);
            return TrySetDevInfo(ParamBrakeHold, data, out error);
        }

        // Bite-point adjust buttons.
        public sealed class BiteAdjustConfig
        {
            public bool Enabled;
            public byte[] Inputs;
            public bool Active;
        }

        /// <summary>
        /// Nine bytes are required: the enabled flag plus all eight input slots. The Active flag at
        /// byte 9 is optional.
        /// </summary>
        public bool TryReadBiteAdjustConfig(out BiteAdjustConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamBiteAdjust, out byte[] p, out int len, out error))
                return false;
            if (len < 9)
            {
                error = "Bite-adjust config response too short.";
                return false;
            }
            var inputs = new byte[BiteAdjustInputCount];
            for (int i = 0; i < BiteAdjustInputCount; i++) inputs[i] = p[1 + i];
            cfg = new BiteAdjustConfig { Enabled = p[0] != 0, Inputs = inputs, Active = len > 9 && p[9] != 0 };
            return true;
        }

        /// <summary>
        /// Sends nine bytes: the flag followed by eight inputs, with InputNone filling slots the
        /// caller left out.
        /// </summary>
        public bool TrySetBiteAdjustConfig(bool enabled, byte[] inputs, out string error)
        {
            var data = new byte[9];
            data[0] = (byte)(enabled ? 1 : 0);
            for (int i = 0; i < BiteAdjustInputCount; i++)
                data[1 + i] = (inputs != null && i < inputs.Length) ? inputs[i] : InputNone;
            return TrySetDevInfo(ParamBiteAdjust, data, out error);
        }

        /// <summary>
        /// Reads the speed threshold as little-endian bytes 1..2. When byte 3 is present it is read
        /// as the Active flag.
        /// </summary>
        public bool TryReadAutoButtonConfig(out AutoButtonConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamAutoButton, out byte[] p, out int len, out error))
                return false;
            if (len < 3)
            {
                error = "Auto-button config response too short.";
                return false;
            }
            cfg = new AutoButtonConfig
            {
                Enabled = p[0] != 0,
                SpeedKmh = p[1] | (p[2] << 8),
                Active = len > 3 && p[3] != 0,
            };
            return true;
        }

        /// <summary>
        /// Byte 3 of the write carries the speed-direction flag, whereas the read side treats byte
        /// 3 as Active.
        /// </summary>
        public bool TrySetAutoButtonConfig(bool enabled, int speedKmh, bool speedAbove, out string error)
        {
            var data = new byte[4];
            data[0] = (byte)(enabled ? 1 : 0);
            data[1] = (byte)(speedKmh & 0xFF);
            data[2] = (byte)((speedKmh >> 8) & 0xFF);
            data[3] = (byte)(speedAbove ? 1 : 0);
            return TrySetDevInfo(ParamAutoButton, data, out error);
        }

        /// <summary>
        /// The per-button table may not fit in one reply. The first request (arg 0) returns
        /// enabled, total, start and count, followed by three-byte records (mode, pulse, target)
        /// for buttons start..start+count-1.
        /// </summary>
        public bool TryReadAdvConfig(out AdvConfig cfg, out string error)
        {
            cfg = null;
            if (!TryReadPayload(ParamAdv, 0x00, out byte[] p, out int len, out error))
                return false;
            if (len < 4)
            {
                error = "Adv config response too short.";
                return false;
            }
            bool enabled = p[0] != 0;
            // total sizes all three arrays, so it is range-checked before any allocation.
            int total = p[1];
            // total comes from one byte; any total above the report's 128 buttons is rejected.
            if (total < 0 || total > 128)
            {
                error = "Adv config total out of range.";
                return false;
            }
            var mode = new byte[total];
            var pulse = new byte[total];
            var target = new byte[total];
            // Targets default to InputNone so that buttons not covered by any chunk look
            // unassigned.
            for (int i = 0; i < total; i++) target[i] = InputNone;

            // Shared by the first reply and every follow-up. Each record k lands at button start +
            // k.
            void Parse(byte[] pp)
            {
                int start = pp[2], count = pp[3];
                for (int k = 0; k < count; k++)
                {
                    int idx = start + k;
                    int o = 4 + k * 3;
                    // Records are skipped if they point past total or would run off the payload.
                    // For example, a 61-byte payload fits records with o ≤ 58, which is 19
                    // records.
                    if (idx >= total || o + 2 >= pp.Length) continue;
                    mode[idx] = pp[o];
                    pulse[idx] = pp[o + 1];
                    target[idx] = pp[o + 2];
                }
            }

            Parse(p);
            // Fetch remaining chunks until all total indices are covered.
            int next = p[2] + p[3];
            // After the first chunk, the request arg is the next uncovered index. For example,
            // with total 40 and 19 records per chunk, requests go out with args 19 and 38. guard
            // limits this to 16 follow-up requests.
            int guard = 0;
            while (next < total && guard++ < 16)
            {
                if (!TryReadPayload(ParamAdv, (byte)next, out byte[] pp, out int ppLen, out error))
                    return false;
                // A short reply or a chunk of zero records would request the same index forever,
                // so the loop stops and keeps what it has.
                if (ppLen < 4 || pp[3] == 0) break; // no progress
                Parse(pp);
                next = pp[2] + pp[3];
            }
            // Succeeds even if the loop stopped early. In that case uncovered buttons keep their
            // defaults.
            cfg = new AdvConfig { Enabled = enabled, Mode = mode, Pulse = pulse, Target = target };
            return true;
        }

        /// <summary>
        /// Sub-command 0 followed by one flag byte toggles advanced buttons globally.
        /// </summary>
        public bool TrySetAdvEnabled(bool enabled, out string error)
        {
            return TrySetDevInfo(ParamAdv, new[] { (byte)0x00, (byte)(enabled ? 1 : 0) }, out error);
        }

        /// <summary>
        /// Sub-command 1 writes one button's record: index, mode, pulse count and target, each cut
        /// to a byte.
        /// </summary>
        public bool TrySetAdvBit(int idx, byte mode, int pulseCount, int target, out string error)
        {
            return TrySetDevInfo(ParamAdv, new[] { (byte)0x01, (byte)idx, mode,
                (byte)pulseCount, (byte)target }, out error);
        }

        /// <summary>SET 14: per-channel calibration (min, max, inverted).</summary>
        public bool TrySetChannelCalibration(int ch, int min, int max, bool inverted, out string error)
        {
            // Sends the channel, min and max as little-endian 16-bit values, and the inverted
            // flag, six bytes in all.
            var data = new byte[6];
            data[0] = (byte)ch;
            data[1] = (byte)(min & 0xFF);
            data[2] = (byte)((min >> 8) & 0xFF);
            data[3] = (byte)(max & 0xFF);
            data[4] = (byte)((max >> 8) & 0xFF);
            data[5] = (byte)(inverted ? 1 : 0);
            return TrySetDevInfo(ParamAnalogCalib, data, out error);
        }

        /// <summary>INFO 13: per-channel raw averages + device tick.</summary>
        public bool TryReadAnalogRaw(out int[] channelAvg, out uint deviceTick, out string error)
        {
            // Layout: channel count n, then n little-endian 16-bit averages, then a 32-bit
            // little-endian device tick.
            channelAvg = null;
            deviceTick = 0;
            if (!TryReadPayload(ParamAnalogRaw, out byte[] p, out int len, out error))
                return false;
            if (len < 1)
            {
                error = "Analog raw response too short.";
                return false;
            }
            int n = p[0];
            // At most eight channels are accepted, and all averages plus the tick must be present.
            // For example, n = 4 needs 1 + 8 + 4 = 13 payload bytes.
            if (n < 0 || n > 8 || len < 1 + 2 * n + 4)
            {
                error = "Analog raw response malformed.";
                return false;
            }
            channelAvg = new int[n];
            for (int i = 0; i < n; i++)
                channelAvg[i] = p[1 + 2 * i] | (p[2 + 2 * i] << 8);
            int o = 1 + 2 * n;
            // The four bytes are assembled as unsigned values, so a high top byte yields a large
            // uint rather than a negative number.
            deviceTick = p[o] | ((uint)p[o + 1] << 8) | ((uint)p[o + 2] << 16) | ((uint)p[o + 3] << 24);
            return true;
        }

        /// <summary>INFO 12: lookup table of one analog channel.</summary>
        public bool TryReadChannelLut(int ch, out ushort[] values, out string error)
        {
            // The channel goes in the request arg. In the reply, byte 0 is not used, byte 1 is the
            // entry count, and 16-bit little-endian entries follow.
            values = null;
            if (!TryReadPayload(ParamAnalogLut, (byte)ch, out byte[] p, out int len, out error))
                return false;
            if (len < 2)
            {
                error = "LUT response too short.";
                return false;
            }
            int n = p[1];
            // Between 1 and 64 entries are accepted, and all of them must be present. For example,
            // 64 entries need 130 payload bytes.
            if (n <= 0 || n > 64 || len < 2 + 2 * n)
            {
                error = "LUT response malformed.";
                return false;
            }
            values = new ushort[n];
            for (int i = 0; i < n; i++)
                values[i] = (ushort)(p[2 + 2 * i] | (p[3 + 2 * i] << 8));
            return true;
        }

        /// <summary>SET 12: upload the lookup table of one analog channel.</summary>
        public bool TryUploadChannelLut(int ch, ushort[] values, out string error)
        {
            // Upload layout: channel, a zero byte, the entry count, then each value as
            // little-endian 16 bits. The count is cut to a byte.
            int n = values.Length;
            var data = new byte[3 + 2 * n];
            data[0] = (byte)ch;
            data[1] = 0;
            data[2] = (byte)n;
            for (int i = 0; i < n; i++)
            {
                data[3 + 2 * i] = (byte)(values[i] & 0xFF);
                data[4 + 2 * i] = (byte)((values[i] >> 8) & 0xFF);
            }
            return TrySetDevInfo(ParamAnalogLut, data, out error);
        }

        /// <summary>
        /// One entry of the input report layout. BitOffset and BitCount locate a region's bits, and
        /// Type uses the Region* values.
        /// </summary>
        public sealed class ReportRegion
        {
            public byte Type;       // Region*
            public byte Index;
            public byte BitOffset;
            public byte BitCount;
        }

        /// <summary>INFO 0E: input report layout, read in chunks by start index.</summary>
        public bool TryReadReportStructure(out List<ReportRegion> regions, out string error)
        {
            // Each reply gives the total region count in byte 0, the number of regions in this
            // chunk in byte 2, and four bytes per region. The next request starts where this one
            // ended.
            regions = new List<ReportRegion>();
            error = null;
            int start = 0;
            for (int chunk = 0; chunk < 32; chunk++)
            {
                if (!TryReadPayload(ParamReportStructure, (byte)start, out byte[] p, out int len, out error))
                    return false;
                if (len < 3)
                {
                    error = "Report-structure response too short.";
                    return false;
                }
                int total = p[0];
                int count = p[2];
                // Clamped to whole records in the reply. For example, a 61-byte payload carries at
                // most (61 - 3) / 4 = 14 regions.
                if (count > (len - 3) / 4) count = (len - 3) / 4;
                for (int i = 0; i < count; i++)
                {
                    int o = 3 + i * 4;
                    regions.Add(new ReportRegion { Type = p[o], Index = p[o + 1], BitOffset = p[o + 2], BitCount = p[o + 3] });
                }
                start += count;
                // Stops on an empty chunk or once total regions are collected. If neither happens,
                // the loop stops after 32 chunks and returns what it has as success.
                if (count == 0 || regions.Count >= total) break;
            }
            return true;
        }

        // Return Reports: status reportId 0x85, minimum 36 bytes.
        public const byte RepStatus = 0x85;
        /// <summary>
        /// RepStatus and RepRawInput occupy the second byte of reports that start with ReportId,
        /// which is how TryReadStatusReport tells them apart from other traffic.
        /// </summary>
        public const byte RepRawInput = 0x86;
        // id(1) + subcmd(1) + count(1) + data from index 3.
        public const int RawInputCountOffset = 2;
        public const int RawInputDataOffset = 3;
        // Raw-input report id.
        public const byte GameReportId = 0x03;
        /// <summary>
        /// Offsets into a status report, counted from the ReportId byte. For example, the rotary
        /// layer count is at byte 2 followed by 16 slots, and the multi layer count is at byte 19
        /// followed by eight slots at 20..27.
        /// </summary>
        public const int StatusRotCountOffset = 2;  // UINT8 rotary layer count
        public const int StatusRotOffset = 3;
        public const int StatusRotSlots = 16;
        public const int StatusMultiCountOffset = 19;   // UINT8 multi layer count
        public const int StatusMultiOffset = 20;
        public const int StatusMultiSlots = 8;
        public const int StatusMultiLayerCountOffset = 28;
        public const int StatusMultiLayerOffset = 29;
        public const int StatusMultiLayerSlots = 4;
        /// <summary>
        /// TryReadStatusReport accepts only reads of at least 36 bytes. Offsets from
        /// StatusRawCapOffset onward lie beyond that minimum, so readers of those fields must check
        /// the length themselves.
        /// </summary>
        public const int StatusMinLength = 0x24; // 36
        public const int StatusAnalogOffset = 33;
        public const int StatusRawCapOffset = 36;
        public const int StatusRawTickOffset = 40;
        public const int StatusLaunchOffset = 44;
        public const int StatusBrakeOffset = 45;
        public const int StatusLoopHzOffset = 46;
        public const int StatusLoadOffset = 50;
        public const int StatusMouseOffset = 52;
        public const int StatusBrakeHoldOffset = 53;
        public const int StatusBiteAdjustOffset = 54;
        public const int StatusAutoButtonOffset = 55;
        public const int StatusLaunchOutOffset = 56;
        public const int StatusBrakeOutOffset = 58;
        public const int StatusBrakeLevelOffset = 60;

        /// <summary>Waits up to 500 ms for one status report (0x85) and returns
        /// the 8 bytes from StatusMultiOffset.</summary>
        public bool TryReadStatusReport(out byte[] multiLayers, out string error)
        {
            // Opens its own stream, apart from any RunStatusReader stream, and returns after the
            // first qualifying status report.
            multiLayers = null;
            error = null;
            try
            {
                var device = GetComDevice();
                if (device == null) { error = "Device not found."; return false; }
                if (!device.TryOpen(out var stream))
                { error = "Device could not be opened."; return false; }
                using (stream)
                {
                    // Each read waits at most 300 ms, while the loop as a whole is bounded by the
                    // 500 ms deadline.
                    stream.ReadTimeout = 300;
                    int inLen = device.GetMaxInputReportLength();
                    // A declared input length too short for a status report is replaced with 64.
                    if (inLen < StatusMinLength) inLen = 64;
                    var deadline = DateTime.UtcNow.AddMilliseconds(500);
                    while (DateTime.UtcNow < deadline)
                    {
                        var buf = new byte[inLen];
                        int read;
                        try { read = stream.Read(buf); }
                        catch (TimeoutException) { break; }
                        // Game reports, command replies and short reads are skipped, so only a
                        // ReportId-plus-RepStatus frame of at least 36 bytes ends the wait.
                        if (read < StatusMinLength || buf[0] != ReportId || buf[1] != RepStatus) continue;
                        var ml = new byte[StatusMultiSlots];
                        // Copies bytes 20..27, the eight multi-layer slots, into a fresh array.
                        Array.Copy(buf, StatusMultiOffset, ml, 0, ml.Length);
                        multiLayers = ml;
                        return true;
                    }
                    error = "No status report received (timeout).";
                    return false;
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Long-running background report reader.
        /// Owns one HidStream; calls onReport for each report; re-opens
        /// on loss until keepRunning() returns false.</summary>
        public void RunStatusReader(Func<bool> keepRunning, Action<byte[]> onReport)
        {
            // Runs until keepRunning returns false, reconnecting as needed. Each stream is opened
            // and closed inside one outer pass, so the caller owns no HID resources.
            while (keepRunning())
            {
                HidDevice device = null;
                try { device = GetComDevice(); } catch { }
                // While no device is present, it polls every 300 ms.
                if (device == null) { Thread.Sleep(300); continue; }
                HidStream stream = null;
                try
                {
                    if (!device.TryOpen(out stream)) { Thread.Sleep(300); continue; }
                    // The 500 ms read timeout keeps keepRunning checked at least that often even
                    // when the device sends nothing.
                    stream.ReadTimeout = 500;
                    int inLen = device.GetMaxInputReportLength();
                    if (inLen < StatusMinLength) inLen = 64;
                    while (keepRunning())
                    {
                        var buf = new byte[inLen];
                        int read;
                        try { read = stream.Read(buf); }
                        catch (TimeoutException) { continue; }
                        catch { break; } // device gone -> re-open
                        // Empty reads are ignored, while a non-timeout exception from Read ends
                        // the inner loop so the stream is reopened.
                        if (read <= 0) continue;
                        // Each callback receives its own array trimmed to the bytes read, so it
                        // may keep the array after returning.
                        var copy = new byte[read];
                        Array.Copy(buf, copy, read);
                        // An exception from onReport is caught by the outer catch. The stream is
                        // then closed and reopened on the next pass.
                        onReport(copy);
                    }
                }
                catch { }
                finally { try { stream?.Close(); } catch { } }
                // The short pause before reconnecting avoids a tight loop while a device drops
                // out.
                Thread.Sleep(100);
            }
        }

        /// <summary>INFO 05: stored bite point (0..10000).</summary>
        public bool TryReadBitePoint(out int value, out string error)
        {
            // The stored bite point is little-endian in the first two payload bytes. For example,
            // 0x88, 0x13 gives 5000, which is 50.00%.
            value = 0;
            if (!TryReadPayload(ParamBitePoint, out byte[] payload, out int length, out error))
                return false;
            if (length < 2)
            {
                error = "Bite point response was too short (" + length + " bytes).";
                return false;
            }
            value = payload[0] | (payload[1] << 8);
            return true;
        }

        /// <summary>SET 03: persist settings to flash.</summary>
        public bool TrySaveSettings(out string error)
        {
            // Sends a bare command frame with ReportId and CmdSaveSettings and zero padding. No
            // param byte is sent and no reply is read.
            error = null;
            try
            {
                var device = GetComDevice();
                if (device == null) { error = $"Device not found (VID 0x{VendorId:X4} / PID 0x{ProductId:X4})."; return false; }
                if (!device.TryOpen(out var stream))
                { error = "Device found but could not be opened (already in use?)."; return false; }
                using (stream)
                {
                    int maxLen = device.GetMaxOutputReportLength();
                    if (maxLen < 2) maxLen = 64;
                    var buffer = new byte[maxLen];
                    buffer[0] = ReportId;
                    buffer[1] = CmdSaveSettings;
                    stream.Write(buffer);
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; SimHub.Logging.Current.Info("[FenviFen Plugin] Save settings failed: " + ex); return false; }
        }

        /// <summary>SET 02 05: set bite point (clamped 0..BitePointMax).</summary>
        public bool TrySetBitePoint(int value, out string error)
        {
            // Clamps before encoding. For example, 12000 becomes 10000, which is sent as 0x10,
            // 0x27, and -5 becomes 0. Unlike TrySetDevInfo, it builds the five-byte frame itself.
            error = null;
            if (value < 0) value = 0;
            if (value > BitePointMax) value = BitePointMax;
            try
            {
                var device = GetComDevice();
                if (device == null) { error = $"Device not found (VID 0x{VendorId:X4} / PID 0x{ProductId:X4})."; return false; }
                if (!device.TryOpen(out var stream))
                { error = "Device found but could not be opened (already in use?)."; return false; }
                using (stream)
                {
                    int maxLen = device.GetMaxOutputReportLength();
                    // Five bytes are the minimum frame. If the declared output length is shorter,
                    // 64 is used instead.
                    if (maxLen < 5) maxLen = 64;
                    var buffer = new byte[maxLen];
                    buffer[0] = ReportId;
                    buffer[1] = CmdSetDevInfo;
                    buffer[2] = ParamBitePoint;
                    buffer[3] = (byte)(value & 0xFF);
                    buffer[4] = (byte)((value >> 8) & 0xFF);
                    stream.Write(buffer);
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; SimHub.Logging.Current.Info("[FenviFen Plugin] Set bite point failed: " + ex); return false; }
        }

        // ---- firmware update ----
        public const byte CmdEnterBootloader = 0x88;

        /// <summary>SET 88: reboot into the bootloader.</summary>
        public bool TryEnterBootloader(out string error)
        {
            // Sends ReportId and CmdEnterBootloader and closes the stream at once. Success means
            // only that the write completed, not that the device restarted.
            error = null;
            try
            {
                var device = GetComDevice();
                if (device == null) { error = $"Device not found (VID 0x{VendorId:X4} / PID 0x{ProductId:X4})."; return false; }
                if (!device.TryOpen(out var stream))
                { error = "Device found but could not be opened (already in use?)."; return false; }
                using (stream)
                {
                    int maxLen = device.GetMaxOutputReportLength();
                    if (maxLen < 2) maxLen = 64;
                    var buffer = new byte[maxLen];
                    buffer[0] = ReportId;
                    buffer[1] = CmdEnterBootloader;
                    stream.Write(buffer);
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; SimHub.Logging.Current.Info("[FenviFen Plugin] Enter-bootloader failed: " + ex); return false; }
        }

        /// <summary>INFO 02: hardware version "a.b.c".</summary>
        public bool TryReadHardwareVersion(out string version, out string error)
        {
            return TryReadVersion(ParamHwVersion, out version, out error);
        }

        /// <summary>INFO 1C: bootloader version, or "unknown" when the device
        /// reports none.</summary>
        public bool TryReadBootloaderVersion(out string version, out string error)
        {
            // Needs four payload bytes. A first byte of 0 yields "unknown" with success. Otherwise
            // bytes 1..3 form the version, so 1, 2, 0, 5 gives "2.0.5".
            version = null;
            if (!TryReadPayload(ParamBootloaderVersion, out byte[] payload, out int length, out error))
                return false;
            if (length < 4)
            {
                error = "Bootloader version response was too short (" + length + " bytes).";
                return false;
            }
            if (payload[0] == 0)
            {
                version = "unknown";
                return true;
            }
            version = $"{payload[1]}.{payload[2]}.{payload[3]}";
            return true;
        }

        /// <summary>INFO 1D: per-analog-mode bite-point preset markers (0..10000).</summary>
        public bool TryReadBitePresets(out int[] values, out string error)
        {
            // Layout: count n, then n little-endian 16-bit markers. The call fails if any
            // announced marker is missing.
            values = null;
            if (!TryReadPayload(ParamBitePresets, out byte[] payload, out int length, out error))
                return false;
            if (length < 1)
            {
                error = "Bite-presets response too short.";
                return false;
            }
            int n = payload[0];
            if (length < 1 + 2 * n)
            {
                error = "Bite-presets response truncated.";
                return false;
            }
            var v = new int[n];
            for (int i = 0; i < n; i++)
                v[i] = payload[1 + 2 * i] | (payload[1 + 2 * i + 1] << 8);
            values = v;
            return true;
        }

        /// <summary>SET 1D: set the preset markers (clamped 0..BitePointMax).</summary>
        public bool TrySetBitePresets(int[] values, out string error)
        {
            // A null array is sent as a count of 0 with no markers. The count byte holds only the
            // low 8 bits of the array length.
            if (values == null) values = new int[0];
            int n = values.Length;
            var data = new byte[1 + 2 * n];
            data[0] = (byte)n;
            for (int i = 0; i < n; i++)
            {
                // Each marker is clamped to 0..10000 independently. For example, {-5, 4000, 20000}
                // is sent as 0, 4000, 10000.
                int v = values[i] < BitePointMin ? BitePointMin : (values[i] > BitePointMax ? BitePointMax : values[i]);
                data[1 + 2 * i] = (byte)(v & 0xFF);
                data[1 + 2 * i + 1] = (byte)((v >> 8) & 0xFF);
            }
            return TrySetDevInfo(ParamBitePresets, data, out error);
        }

        /// <summary>SET 04: clear all mappings (combi + analog + buttons) + RAM reset.</summary>
        public bool TryFactoryReset(out string error)
        {
            // Like the other bare commands, it sends a two-byte command in a zero-padded frame and
            // reads no reply.
            error = null;
            try
            {
                var device = GetComDevice();
                if (device == null) { error = "Device not found."; return false; }
                if (!device.TryOpen(out var stream))
                { error = "Device could not be opened."; return false; }
                using (stream)
                {
                    int maxLen = device.GetMaxOutputReportLength();
                    if (maxLen < 2) maxLen = 64;
                    var buffer = new byte[maxLen];
                    buffer[0] = ReportId;
                    buffer[1] = CmdFactoryReset;
                    stream.Write(buffer);
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>SET 05: reset the input configuration.</summary>
        public bool TryResetInputConfig(out string error)
        {
            // This is the same frame pattern as TryFactoryReset, carrying the CmdResetInput code
            // instead.
            error = null;
            try
            {
                var device = GetComDevice();
                if (device == null) { error = "Device not found."; return false; }
                if (!device.TryOpen(out var stream))
                { error = "Device could not be opened."; return false; }
                using (stream)
                {
                    int maxLen = device.GetMaxOutputReportLength();
                    if (maxLen < 2) maxLen = 64;
                    var buffer = new byte[maxLen];
                    buffer[0] = ReportId;
                    buffer[1] = CmdResetInput;
                    stream.Write(buffer);
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>INFO 1E: 1 = clutch pedal calibrated.</summary>
        public bool TryReadClutchCalibrated(out bool calibrated, out string error)
        {
            // Any non-zero first byte counts as calibrated.
            calibrated = false;
            if (!TryReadPayload(ParamClutchCalibrated, out byte[] payload, out int length, out error))
                return false;
            if (length < 1)
            {
                error = "Clutch-calibrated response too short.";
                return false;
            }
            calibrated = payload[0] != 0;
            return true;
        }

        /// <summary>SET 02 1E: signal the device the calibration is done.</summary>
        public bool TrySetClutchCalibrated(bool calibrated, out string error)
        {
            // Sends a single flag byte, so calibrated = false writes 0.
            return TrySetDevInfo(ParamClutchCalibrated, new[] { (byte)(calibrated ? 1 : 0) }, out error);
        }

        /// <summary>SET 02 1F: assign mode on/off.</summary>
        public bool TrySetAssignMode(bool on, out string error)
        {
            return TrySetDevInfo(ParamAssignMode, new[] { (byte)(on ? 1 : 0) }, out error);
        }

        /// <summary>INFO 01: length-prefixed device name.</summary>
        public bool TryReadDeviceName(out string name, out string error)
        {
            // The first payload byte is the name length. It is trusted only up to the bytes
            // actually received.
            if (!TryReadPayload(ParamDeviceName, out byte[] payload, out int length, out error))
            {
                name = null;
                return false;
            }
            // For example, a length byte of 200 in a 61-byte payload takes 60 characters.
            int nameLen = length > 0 ? Math.Min(payload[0], length - 1) : 0;
            // Decoded as ASCII, then trimmed of NUL and space at both ends. The zero padding of
            // the report therefore does not end up in the name.
            name = Encoding.ASCII.GetString(payload, 1, nameLen).Trim('\0', ' ');
            if (string.IsNullOrEmpty(name))
            {
                // A reply that trims to nothing counts as failure, with a message that tells it
                // apart from a timeout.
                error = "Device responded but the name was empty.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns the first three payload bytes into "a.b.c". For example, 1, 4, 2 gives "1.4.2".
        /// </summary>
        private bool TryReadVersion(byte param, out string version, out string error)
        {
            version = null;
            if (!TryReadPayload(param, out byte[] payload, out int length, out error))
                return false;
            if (length < 3)
            {
                error = "Version response was too short (" + length + " bytes).";
                return false;
            }
            version = $"{payload[0]}.{payload[1]}.{payload[2]}";
            return true;
        }

        /// <summary>Sends a request and returns the response payload (bytes after the param echo).</summary>
        private bool TryReadPayload(byte param, out byte[] payload, out int payloadLength, out string error)
        {
            // Reads that take no argument send 0 in the arg byte.
            return TryReadPayload(param, 0, out payload, out payloadLength, out error);
        }

        /// <summary>
        /// Shared by every read. It writes ReportId, CmdDevInfo, param and arg in a zero-padded
        /// frame, then reads reports until one contains the matching three-byte header or the time
        /// runs out.
        /// </summary>
        private bool TryReadPayload(byte param, byte arg, out byte[] payload, out int payloadLength, out string error)
        {
            payload = null;
            payloadLength = 0;
            error = null;
            try
            {
                var device = GetComDevice();
                if (device == null) { error = $"Device not found (VID 0x{VendorId:X4} / PID 0x{ProductId:X4})."; return false; }
                if (!device.TryOpen(out var stream))
                { error = "Device found but could not be opened (already in use?)."; return false; }
                using (stream)
                {
                    // Each read blocks for at most one second. A TimeoutException from a read ends
                    // the search at once, even if the 1.5-second deadline has not passed.
                    stream.ReadTimeout = 1000;
                    int outLen = device.GetMaxOutputReportLength();
                    if (outLen < 4) outLen = 64;
                    var request = new byte[outLen];
                    request[0] = ReportId;
                    request[1] = CmdDevInfo;
                    request[2] = param;
                    request[3] = arg;
                    stream.Write(request);

                    int inLen = device.GetMaxInputReportLength();
                    if (inLen < 4) inLen = 64;
                    // The deadline bounds the case where the device keeps sending unrelated
                    // reports, such as game or status reports, that never match.
                    var deadline = DateTime.UtcNow.AddMilliseconds(1500);
                    while (DateTime.UtcNow < deadline)
                    {
                        var buf = new byte[inLen];
                        int read;
                        try { read = stream.Read(buf); }
                        catch (TimeoutException) { break; }
                        if (read <= 0) continue;
                        // Every received report is logged in hex, including ones that turn out not
                        // to match.
                        SimHub.Logging.Current.Info("[FenviFen Plugin] HID response: " + BitConverter.ToString(buf, 0, read));
                        // The header may sit at any offset in the read, not only at byte 0.
                        int offset = FindHeader(buf, read, param);
                        if (offset >= 0)
                        {
                            int payloadStart = offset + 3;
                            // The payload runs to the end of the read, so it includes the report's
                            // zero padding. Length checks in callers are therefore minimums, and
                            // optional trailing fields often read as 0 rather than missing.
                            payloadLength = Math.Max(0, read - payloadStart);
                            payload = new byte[payloadLength];
                            Array.Copy(buf, payloadStart, payload, 0, payloadLength);
                            return true;
                        }
                    }
                    // Also reached when a read times out before any matching reply arrives.
                    error = "No matching response from device (timeout).";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                SimHub.Logging.Current.Info("[FenviFen Plugin] HID read failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the first offset where ReportId, CmdDevInfoResponse and param appear in a row,
        /// or -1 if there is none. The loop bound keeps all three indices inside the bytes read.
        /// </summary>
        private int FindHeader(byte[] buf, int count, byte param)
        {
            for (int offset = 0; offset + 2 < count; offset++)
            {
                if (buf[offset] == ReportId && buf[offset + 1] == CmdDevInfoResponse && buf[offset + 2] == param)
                    return offset;
            }
            return -1;
        }
    }
}

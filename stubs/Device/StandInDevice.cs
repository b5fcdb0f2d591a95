// Stand-in for the device (the USB HID wheel/numpad, VID 0x0483): it answers the requests the
// plug-in's HID client sends from a configuration kept in memory, and sends every open stream a
// status report and a button/axis report about every 10 ms, both built from its state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using HidSharp;

namespace DeviceStandIn
{
    public sealed class StandInDevice : HidDevice
    {
        public const int ReportLength = 64;
        private const int RotaryCount = 8;
        private const int CombiCount = 4;
        private const int StandardInputs = 32;
        private const int FeatureMask = 0x1FB;
        private static readonly byte[] RotaryFeatures = { 3, 3, 1, 1, 1, 1, 1, 1 };
        private static readonly byte[] RotaryPositions = { 12, 8, 0, 0, 0, 0, 0, 0 };

        // 128 buttons and Rx/Ry/Rz in report 3, and the 63-byte vendor report 0x5A both ways.
        private static readonly byte[] Descriptor =
        {
            0x05, 0x01, 0x09, 0x04, 0xA1, 0x01, 0x85, 0x03, 0x05, 0x09, 0x19, 0x01, 0x29, 0x80, 0x15, 0x00,
            0x25, 0x01, 0x75, 0x01, 0x95, 0x80, 0x81, 0x02, 0x05, 0x01, 0x09, 0x33, 0x09, 0x34, 0x09, 0x35,
            0x15, 0x00, 0x26, 0xFF, 0x7F, 0x75, 0x10, 0x95, 0x03, 0x81, 0x02, 0xC0, 0x06, 0x00, 0xFF, 0x09,
            0x01, 0xA1, 0x01, 0x85, 0x5A, 0x09, 0x02, 0x15, 0x00, 0x26, 0xFF, 0x00, 0x75, 0x08, 0x95, 0x3F,
            0x81, 0x02, 0x09, 0x03, 0x91, 0x02, 0xC0
        };

        private readonly int productId;
        private readonly string productName;
        private readonly string serial;
        private readonly object sync = new object();
        private readonly List<StandInStream> streams = new List<StandInStream>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Timer timer;
        private long reportsSent;
        private int loadPermille;

        private Config live = new Config();
        private Config flash = new Config();
        private readonly bool[] pressed = new bool[128];
        private readonly int[] axes = new int[3];
        private readonly int[] raw = new int[2];
        private readonly int[] rotaryPosition = new int[RotaryCount];
        private readonly int[] layer = new int[CombiCount];
        private bool speedBelow, speedAbove, assignMode;
        private int launchState;
        private long launchActiveUntil;

        public StandInDevice() : this(0xCB19, "TGRH Explorer", "FVN0001")
        {
        }

        public StandInDevice(int productId, string productName, string serial)
        {
            this.productId = productId;
            this.productName = productName;
            this.serial = serial;
        }

        /// <summary>True after the enter-bootloader command, until the device is replugged.</summary>
        public bool InBootloader { get; private set; }

        // ---------- what a user does to the device ----------

        public void Press(int bit) { SetButton(bit, true); }

        public void Release(int bit) { SetButton(bit, false); }

        public void SetAxis(int index, int value)
        {
            lock (sync) axes[index] = value;
        }

        /// <summary>Raw ADC value of an analog channel; its axis follows through the calibration and lookup table.</summary>
        public void SetRawChannel(int channel, int value)
        {
            lock (sync)
            {
                raw[channel] = value;
                axes[channel] = Processed(channel);
            }
        }

        public void SetRotaryPosition(int rotary, int position)
        {
            lock (sync) rotaryPosition[rotary] = position;
        }

        /// <summary>Unplug and plug back in: the saved configuration is loaded and the bootloader left.</summary>
        public void Replug()
        {
            lock (sync)
            {
                live = flash.Clone();
                InBootloader = false;
            }
        }

        private void SetButton(int bit, bool down)
        {
            lock (sync)
            {
                if (pressed[bit] == down) return;
                pressed[bit] = down;
                // While assigning, a press is only captured: no feature acts on it.
                if (assignMode) return;
                if (down) OnPress(bit);
                else if (bit == live.LaunchButton && launchState == 1)
                {
                    launchState = 2;
                    launchActiveUntil = clock.ElapsedMilliseconds + live.LaunchRelease;
                }
            }
        }

        private void OnPress(int bit)
        {
            Config c = live;
            if (c.BiteAdjustEnabled)
            {
                int i = Array.IndexOf(c.BiteAdjustInputs, (byte)bit);
                if (i == 0 || i == 1) c.Preset = (byte)((c.Preset + (i == 0 ? 2 : 1)) % 3);
                else if (i > 1) c.BitePoint = Clamp(c.BitePoint + new[] { 10, -10, 100, -100, 1000, -1000 }[i - 2]);
            }
            if (c.LaunchEnabled && bit == c.LaunchButton) launchState = 1;
            if (c.LaunchEnabled && c.LaunchAdjust)
            {
                int i = Array.IndexOf(c.LaunchAdjustInputs, (byte)bit);
                if (i >= 0 && i < 6) c.LaunchBite = Clamp(c.LaunchBite + new[] { 1000, -1000, 100, -100, 10, -10 }[i]);
                else if (i >= 6) c.LaunchRelease = Math.Max(0, c.LaunchRelease + (i == 6 ? 100 : -100));
            }
            if (c.BrakeEnabled && c.BrakeAdjust)
            {
                if (bit == c.BrakeInc) c.BrakeLevel = Clamp(c.BrakeLevel + 500);
                if (bit == c.BrakeDec) c.BrakeLevel = Clamp(c.BrakeLevel - 500);
            }
            for (int k = 0; k < CombiCount; k++)
            {
                Combi m = c.Combis[k];
                int step = 0;
                if (m.Mode == 1) step = bit == m.LayerCw ? 1 : bit == m.LayerCcw ? -1 : 0;
                else if (m.Mode == 2 && m.Fn != 0xFF && pressed[m.Fn]) step = bit == m.Inputs[0] ? 1 : bit == m.Inputs[1] ? -1 : 0;
                int slots = Math.Max(1, (int)m.Slots);
                layer[k] = (layer[k] + step + slots) % slots;
            }
        }

        // ---------- requests ----------

        /// <summary>Applies one output report; returns the reply for an INFO request, else null.</summary>
        internal byte[] Handle(byte[] frame)
        {
            if (frame[0] != 0x5A) return null;
            lock (sync)
            {
                switch (frame[1])
                {
                    case 0x01:
                        List<byte> payload = Info(frame[2], frame[3]);
                        if (payload == null) return null;
                        var reply = new byte[ReportLength];
                        reply[0] = 0x5A;
                        reply[1] = 0x81;
                        reply[2] = frame[2];
                        payload.CopyTo(0, reply, 3, Math.Min(payload.Count, ReportLength - 3));
                        return reply;
                    case 0x02:
                        Set(frame[2], frame.Skip(3).ToArray());
                        return null;
                    case 0x03:
                        flash = live.Clone();
                        return null;
                    case 0x04:
                        live = new Config();
                        flash = live.Clone();
                        return null;
                    case 0x05:
                        var reset = new Config { Luts = live.Luts, Calibration = live.Calibration, ClutchCalibrated = live.ClutchCalibrated };
                        live = reset.Clone();
                        flash = reset.Clone();
                        return null;
                    case 0x88:
                        InBootloader = true;
                        return null;
                }
                return null;
            }
        }

        private List<byte> Info(byte param, byte arg)
        {
            Config c = live;
            var p = new List<byte>();
            switch (param)
            {
                case 0x01:
                    p.Add((byte)productName.Length);
                    p.AddRange(Encoding.ASCII.GetBytes(productName));
                    break;
                case 0x02: p.AddRange(new byte[] { 1, 2, 0 }); break;
                case 0x03: p.AddRange(new byte[] { 3, 1, 0 }); break;
                case 0x05: U16(p, c.BitePoint); break;
                case 0x06:
                    p.Add(RotaryCount);
                    for (int r = 0; r < RotaryCount; r++) { p.Add(RotaryFeatures[r]); p.Add(RotaryPositions[r]); }
                    break;
                case 0x0A: p.Add((byte)Regions().Sum(g => g[3])); break;
                case 0x0B:
                    p.Add(arg);
                    if (arg == 0xFF) { p.Add(CombiCount); break; }
                    if (arg >= CombiCount) return null;
                    Combi m = c.Combis[arg];
                    p.AddRange(new[] { m.Enabled, m.Mode, m.Rotary, m.Slots, (byte)12, m.InputCount, m.LayerCw, m.LayerCcw, m.Fn });
                    p.AddRange(m.Inputs.Take(m.InputCount));
                    break;
                case 0x0D:
                    p.Add(RotaryCount);
                    p.AddRange(c.RotaryModes);
                    break;
                case 0x0E:
                    List<byte[]> regions = Regions();
                    int count = Math.Max(0, Math.Min(14, regions.Count - arg));
                    p.AddRange(new[] { (byte)regions.Count, arg, (byte)count });
                    for (int i = 0; i < count; i++) p.AddRange(regions[arg + i]);
                    break;
                case 0x0F: U16(p, FeatureMask); break;
                case 0x11:
                    p.AddRange(new byte[] { c.AnalogMode, c.Preset, c.MasterChannel, 2, 3 });
                    U16(p, c.BitePoint);
                    U16(p, c.Activation);
                    break;
                case 0x12:
                    if (arg >= 2) return null;
                    p.Add(arg);
                    p.Add((byte)c.Luts[arg].Length);
                    foreach (int v in c.Luts[arg]) U16(p, v);
                    break;
                case 0x13:
                    p.Add(2);
                    U16(p, raw[0]);
                    U16(p, raw[1]);
                    p.AddRange(BitConverter.GetBytes((uint)clock.ElapsedMilliseconds));
                    break;
                case 0x15:
                    p.Add(Flag(c.LaunchEnabled));
                    p.Add(c.LaunchButton);
                    U16(p, c.LaunchBite);
                    U16(p, c.LaunchRelease);
                    p.Add(Flag(c.LaunchAdjust));
                    p.AddRange(c.LaunchAdjustInputs);
                    break;
                case 0x16:
                    p.Add(Flag(c.BrakeEnabled));
                    p.Add(c.BrakeButton);
                    U16(p, c.BrakeLevel);
                    p.AddRange(new[] { Flag(c.BrakeAdjust), c.BrakeInc, c.BrakeDec });
                    break;
                case 0x17:
                    int n = Math.Max(0, Math.Min(19, StandardInputs - arg));
                    p.AddRange(new[] { Flag(c.AdvEnabled), (byte)StandardInputs, arg, (byte)n });
                    for (int i = arg; i < arg + n; i++) p.AddRange(new[] { c.AdvMode[i], c.AdvPulse[i], c.AdvTarget[i] });
                    break;
                case 0x18: p.AddRange(new[] { Flag(c.MouseEnabled), c.MouseFunky, (byte)3, Flag(c.MouseEnabled) }); break;
                case 0x19:
                    p.Add(Flag(c.HoldEnabled));
                    U16(p, c.HoldLevel);
                    U16(p, c.HoldSpeed);
                    p.Add(Flag(HoldActive));
                    break;
                case 0x1A:
                    p.Add(Flag(c.BiteAdjustEnabled));
                    p.AddRange(c.BiteAdjustInputs);
                    p.Add(Flag(BiteAdjustActive));
                    break;
                case 0x1B:
                    p.Add(Flag(c.AutoEnabled));
                    U16(p, c.AutoSpeed);
                    p.Add(Flag(c.AutoEnabled && speedAbove));
                    break;
                case 0x1C: p.AddRange(new byte[] { 1, 1, 4, 0 }); break;
                case 0x1D:
                    p.Add((byte)c.Presets.Length);
                    foreach (int v in c.Presets) U16(p, v);
                    break;
                case 0x1E: p.Add(c.ClutchCalibrated); break;
                default: return null;
            }
            return p;
        }

        private void Set(byte param, byte[] d)
        {
            Config c = live;
            switch (param)
            {
                case 0x05: c.BitePoint = Clamp(U16(d, 0)); break;
                case 0x0B:
                    if (d[0] >= CombiCount) break;
                    Combi m = c.Combis[d[0]];
                    m.Enabled = d[1];
                    m.Mode = d[2];
                    m.Rotary = d[3];
                    m.Slots = Math.Min(d[4], (byte)12);
                    m.InputCount = Math.Min(d[5], (byte)20);
                    m.LayerCw = d[6];
                    m.LayerCcw = d[7];
                    m.Fn = d[8];
                    for (int i = 0; i < 20; i++) m.Inputs[i] = i < m.InputCount ? d[9 + i] : (byte)0xFF;
                    layer[d[0]] = 0;
                    break;
                case 0x0D:
                    if (d[0] < RotaryCount) c.RotaryModes[d[0]] = (byte)(d[1] == 1 && RotaryPositions[d[0]] > 0 ? 1 : 0);
                    break;
                case 0x11:
                    if (d[0] == 1 && d[1] < 4) c.AnalogMode = d[1];
                    if (d[0] == 2 && d[1] < 3) c.Preset = d[1];
                    if (d[0] == 3 && d[1] < 2) c.MasterChannel = d[1];
                    if (d[0] == 4) c.Activation = Clamp(U16(d, 1));
                    break;
                case 0x12:
                    if (d[0] >= 2 || d[2] < 2 || 3 + 2 * d[2] > d.Length) break;
                    c.Luts[d[0]] = Enumerable.Range(0, d[2]).Select(i => U16(d, 3 + 2 * i)).ToArray();
                    axes[d[0]] = Processed(d[0]);
                    break;
                case 0x14:
                    if (d[0] >= 2) break;
                    c.Calibration[d[0]] = new[] { U16(d, 1), U16(d, 3), d[5] };
                    axes[d[0]] = Processed(d[0]);
                    break;
                case 0x15:
                    c.LaunchEnabled = d[0] != 0;
                    c.LaunchButton = d[1];
                    c.LaunchBite = Clamp(U16(d, 2));
                    c.LaunchRelease = U16(d, 4);
                    c.LaunchAdjust = d[6] != 0;
                    Array.Copy(d, 7, c.LaunchAdjustInputs, 0, 8);
                    break;
                case 0x16:
                    c.BrakeEnabled = d[0] != 0;
                    c.BrakeButton = d[1];
                    c.BrakeLevel = Clamp(U16(d, 2));
                    c.BrakeAdjust = d[4] != 0;
                    c.BrakeInc = d[5];
                    c.BrakeDec = d[6];
                    break;
                case 0x17:
                    if (d[0] == 0) c.AdvEnabled = d[1] != 0;
                    else if (d[0] == 1 && d[1] < StandardInputs)
                    {
                        c.AdvMode[d[1]] = d[2];
                        c.AdvPulse[d[1]] = d[3];
                        c.AdvTarget[d[1]] = d[4];
                    }
                    break;
                case 0x18:
                    c.MouseEnabled = d[0] != 0;
                    if (d[1] < 3) c.MouseFunky = d[1];
                    break;
                case 0x19:
                    c.HoldEnabled = d[0] != 0;
                    c.HoldLevel = Clamp(U16(d, 1));
                    c.HoldSpeed = U16(d, 3);
                    speedBelow = d[5] != 0;
                    assignMode = d[6] != 0;
                    break;
                case 0x1A:
                    c.BiteAdjustEnabled = d[0] != 0;
                    Array.Copy(d, 1, c.BiteAdjustInputs, 0, 8);
                    break;
                case 0x1B:
                    c.AutoEnabled = d[0] != 0;
                    c.AutoSpeed = U16(d, 1);
                    speedAbove = d[3] != 0;
                    break;
                case 0x1D:
                    for (int i = 0; i < Math.Min((int)d[0], c.Presets.Length); i++) c.Presets[i] = Clamp(U16(d, 1 + 2 * i));
                    break;
                case 0x1E: c.ClutchCalibrated = d[0]; break;
                case 0x1F: assignMode = d[0] != 0; break;
            }
        }

        // ---------- input reports ----------

        /// <summary>(type, index, bitOffset, bitCount) records in report order; follows rotary modes and enabled combis.</summary>
        private List<byte[]> Regions()
        {
            var list = new List<byte[]>();
            int bit = 0;
            Action<int, int, int> add = (type, index, count) =>
            {
                if (bit + count > 255) return;
                list.Add(new[] { (byte)type, (byte)index, (byte)bit, (byte)count });
                bit += count;
            };
            for (int i = 0; i < StandardInputs / 8; i++) add(0, i, 8);
            add(1, 0, 2);
            for (int r = 0; r < RotaryCount; r++)
            {
                if (live.RotaryModes[r] == 1) add(3, r, RotaryPositions[r]);
                else add(2, r, 2);
            }
            for (int k = 0; k < CombiCount; k++)
            {
                Combi m = live.Combis[k];
                if (m.Enabled != 0) add(4, k, m.Slots * m.InputCount);
            }
            return list;
        }

        private int Layer(int k)
        {
            Combi m = live.Combis[k];
            if (m.Mode == 0) return m.Rotary < RotaryCount && live.RotaryModes[m.Rotary] == 1 ? rotaryPosition[m.Rotary] : 0;
            if (m.Mode == 3) return m.Fn != 0xFF && pressed[m.Fn] ? 1 : 0;
            return layer[k];
        }

        private bool HoldActive => live.HoldEnabled && speedBelow;

        private bool BiteAdjustActive => live.BiteAdjustEnabled && live.BiteAdjustInputs.Any(i => i != 0xFF && pressed[i]);

        private byte[] GameReport()
        {
            var r = new byte[ReportLength];
            r[0] = 0x03;
            Action<int> set = b => { if (b >= 0 && b < 128) r[1 + (b >> 3)] |= (byte)(1 << (b & 7)); };
            for (int b = 0; b < 128; b++) if (pressed[b]) set(b);
            foreach (byte[] g in Regions())
            {
                if (g[0] == 3) set(g[2] + rotaryPosition[g[1]]);
                if (g[0] != 4) continue;
                Combi m = live.Combis[g[1]];
                for (int i = 0; i < m.InputCount; i++)
                    if (m.Inputs[i] != 0xFF && pressed[m.Inputs[i]]) set(g[2] + Layer(g[1]) * m.InputCount + i);
            }
            for (int a = 0; a < 3; a++) { r[17 + 2 * a] = (byte)axes[a]; r[18 + 2 * a] = (byte)(axes[a] >> 8); }
            return r;
        }

        private byte[] StatusReport()
        {
            Config c = live;
            long now = clock.ElapsedMilliseconds;
            if (launchState == 2 && now >= launchActiveUntil) launchState = 0;
            var s = new byte[ReportLength];
            s[0] = 0x5A;
            s[1] = 0x85;
            s[2] = RotaryCount;
            for (int i = 0; i < 16; i++) s[3 + i] = i < RotaryCount && c.RotaryModes[i] == 1 ? (byte)rotaryPosition[i] : (byte)0xFF;
            s[19] = CombiCount;
            for (int k = 0; k < 8; k++) s[20 + k] = k < CombiCount && c.Combis[k].Enabled != 0 ? (byte)Layer(k) : (byte)0xFF;
            s[33] = c.Preset;
            Put(s, 34, c.BitePoint, 2);
            Put(s, 36, raw[0], 2);
            Put(s, 38, raw[1], 2);
            Put(s, 40, now, 4);
            s[44] = (byte)launchState;
            bool brakeActive = c.BrakeEnabled && c.BrakeButton != 0xFF && pressed[c.BrakeButton];
            s[45] = Flag(brakeActive);
            Put(s, 46, now > 0 ? reportsSent * 1000 / now : 0, 4);
            Put(s, 50, loadPermille, 2);
            s[52] = Flag(c.MouseEnabled);
            s[53] = Flag(HoldActive);
            s[54] = Flag(BiteAdjustActive);
            s[55] = Flag(c.AutoEnabled && speedAbove);
            Put(s, 56, launchState != 0 ? c.LaunchBite : 0, 2);
            Put(s, 58, brakeActive ? c.BrakeLevel : 0, 2);
            Put(s, 60, c.BrakeLevel, 2);
            return s;
        }

        private byte[] RawInputReport()
        {
            var r = new byte[ReportLength];
            r[0] = 0x5A;
            r[1] = 0x86;
            r[2] = 128;
            for (int b = 0; b < 128; b++) if (pressed[b]) r[3 + (b >> 3)] |= (byte)(1 << (b & 7));
            return r;
        }

        private void Tick(object state)
        {
            long start = clock.ElapsedTicks;
            byte[][] reports;
            StandInStream[] targets;
            lock (sync)
            {
                if (InBootloader) return;
                reports = new[] { StatusReport(), GameReport(), RawInputReport() };
                reportsSent++;
                targets = streams.ToArray();
            }
            foreach (StandInStream stream in targets)
                foreach (byte[] report in reports)
                    stream.Enqueue((byte[])report.Clone());
            loadPermille = (int)Math.Min(1000, (clock.ElapsedTicks - start) * 1000 / (Stopwatch.Frequency / 100));
        }

        // ---------- HidSharp device ----------

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            var stream = new StandInStream(this);
            lock (sync)
            {
                streams.Add(stream);
                if (timer == null) timer = new Timer(Tick, null, 10, 10);
            }
            return stream;
        }

        protected override DeviceStream OpenDeviceAndRestrictAccess(OpenConfiguration openConfig)
        {
            // Here an exclusive open gets the same shared stream as any other, because openConfig
            // is ignored. HidSharp's own version of this method settles exclusive access between
            // processes before it opens the device.
            return OpenDeviceDirectly(openConfig);
        }

        internal void Detach(StandInStream stream)
        {
            lock (sync)
            {
                streams.Remove(stream);
                if (streams.Count == 0 && timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        public override string DevicePath => "standin:" + productId.ToString("X4") + ":" + serial;
        public override string GetFileSystemName() => DevicePath;
        public override string GetFriendlyName() => productName;
        public override string GetManufacturer(GetStringFlags flags) => "Fennovik";
        public override string GetProductName(GetStringFlags flags) => productName;
        public override string GetSerialNumber(GetStringFlags flags) => serial;
        public override byte[] GetRawReportDescriptor() => (byte[])Descriptor.Clone();
        public override int GetMaxInputReportLength() => ReportLength;
        public override int GetMaxOutputReportLength() => ReportLength;
        public override int GetMaxFeatureReportLength() => 0;
        public override int ProductID => productId;
        public override int VendorID => 0x0483;
        public override int ReleaseNumberBcd => 0x0100;

        // ---------- helpers ----------

        /// <summary>An analog channel's axis: raw value through its calibration, then its lookup table.</summary>
        private int Processed(int ch)
        {
            int[] cal = live.Calibration[ch];
            double u = cal[1] > cal[0] ? (raw[ch] - cal[0]) / (double)(cal[1] - cal[0]) : 0;
            u = Math.Max(0, Math.Min(1, u));
            if (cal[2] != 0) u = 1 - u;
            int[] lut = live.Luts[ch];
            double x = u * (lut.Length - 1);
            int i = Math.Min(lut.Length - 2, (int)x);
            return (int)Math.Round(lut[i] + (x - i) * (lut[i + 1] - lut[i]));
        }

        private static int Clamp(int v) { return Math.Max(0, Math.Min(10000, v)); }
        private static byte Flag(bool b) { return b ? (byte)1 : (byte)0; }
        private static int U16(byte[] d, int at) { return d[at] | (d[at + 1] << 8); }
        private static void U16(List<byte> p, int v) { p.Add((byte)v); p.Add((byte)(v >> 8)); }

        private static void Put(byte[] r, int at, long v, int bytes)
        {
            for (int i = 0; i < bytes; i++) r[at + i] = (byte)(v >> (8 * i));
        }

        private static byte[] Fill(int n, byte v) { return Enumerable.Repeat(v, n).ToArray(); }

        private sealed class Combi
        {
            public byte Enabled, Mode = 1, Rotary = 0xFF, Slots = 2, InputCount = 2, LayerCw = 0xFF, LayerCcw = 0xFF, Fn = 0xFF;
            public byte[] Inputs = Fill(20, 0xFF);

            public Combi Clone()
            {
                var c = (Combi)MemberwiseClone();
                c.Inputs = (byte[])Inputs.Clone();
                return c;
            }
        }

        /// <summary>Everything the device keeps in flash; a new one holds the factory defaults.</summary>
        private sealed class Config
        {
            public int BitePoint = 5000, Activation = 5000;
            public byte AnalogMode, Preset, MasterChannel;
            public int[] Presets = { 5000, 4000, 6000 };
            public byte[] RotaryModes = { 1, 0, 0, 0, 0, 0, 0, 0 };
            public Combi[] Combis =
            {
                new Combi { Enabled = 1, LayerCw = 2, LayerCcw = 3, Inputs = new byte[] { 0, 1 }.Concat(Fill(18, 0xFF)).ToArray() },
                new Combi { Enabled = 1, Mode = 0, Rotary = 0, Slots = 12, Inputs = new byte[] { 4, 5 }.Concat(Fill(18, 0xFF)).ToArray() },
                new Combi(),
                new Combi()
            };
            public int[][] Luts = { Identity(), Identity() };
            public int[][] Calibration = { new[] { 0, 33000, 0 }, new[] { 0, 33000, 0 } };
            public byte ClutchCalibrated;
            public bool LaunchEnabled, LaunchAdjust;
            public byte LaunchButton = 0xFF;
            public int LaunchBite = 5000, LaunchRelease = 2000;
            public byte[] LaunchAdjustInputs = Fill(8, 0xFF);
            public bool BrakeEnabled, BrakeAdjust;
            public byte BrakeButton = 0xFF, BrakeInc = 0xFF, BrakeDec = 0xFF;
            public int BrakeLevel = 5000;
            public bool AdvEnabled;
            public byte[] AdvMode = new byte[StandardInputs], AdvPulse = Fill(StandardInputs, 1), AdvTarget = Fill(StandardInputs, 0xFF);
            public bool MouseEnabled;
            public byte MouseFunky;
            public bool HoldEnabled;
            public int HoldLevel = 6000, HoldSpeed = 5;
            public bool BiteAdjustEnabled;
            public byte[] BiteAdjustInputs = Fill(8, 0xFF);
            public bool AutoEnabled;
            public int AutoSpeed = 50;

            private static int[] Identity()
            {
                return Enumerable.Range(0, 17).Select(i => (int)Math.Round(i * 11332.0 / 16)).ToArray();
            }

            public Config Clone()
            {
                var c = (Config)MemberwiseClone();
                c.Presets = (int[])Presets.Clone();
                c.RotaryModes = (byte[])RotaryModes.Clone();
                c.Combis = Combis.Select(m => m.Clone()).ToArray();
                c.Luts = Luts.Select(l => (int[])l.Clone()).ToArray();
                c.Calibration = Calibration.Select(l => (int[])l.Clone()).ToArray();
                c.LaunchAdjustInputs = (byte[])LaunchAdjustInputs.Clone();
                c.AdvMode = (byte[])AdvMode.Clone();
                c.AdvPulse = (byte[])AdvPulse.Clone();
                c.AdvTarget = (byte[])AdvTarget.Clone();
                c.BiteAdjustInputs = (byte[])BiteAdjustInputs.Clone();
                return c;
            }
        }
    }
}

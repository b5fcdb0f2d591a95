using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DeviceStandIn;
using Newtonsoft.Json;
using Xunit;

namespace FenviFen.Tests
{
    /// <summary>The device jobs, each making the client calls the plug-in makes for it, against the device stand-in.</summary>
    [Collection("device")]
    public class DeviceJobTests
    {
        /// <summary>
        /// This default unit is expected to have PID 0xCB19, the name "TGRH Explorer" and serial
        /// "FVN0001"; most tests never call SetTarget and still reach it as the only unit listed.
        /// </summary>
        private readonly StandInDevice device = new StandInDevice();
        private readonly FenviFenHidClient hid = new FenviFenHidClient();
        /// <summary>
        /// Receives each call's error text, which is passed as the assert message so a failed call
        /// reports why it failed.
        /// </summary>
        private string error;

        public DeviceJobTests()
        {
            StandInDeviceList.Install(device);
        }

        private byte[] NextReport(Func<byte[], bool> match)
        {
            byte[] found = null;
            var clock = Stopwatch.StartNew();
            // The first lambda is the condition the reader keeps running on: it stops once a
            // matching report has been stored or after 3 seconds. A timeout leaves found null, and
            // the next assert fails.
            hid.RunStatusReader(() => found == null && clock.ElapsedMilliseconds < 3000, r => { if (match(r)) found = r; });
            Assert.NotNull(found);
            return found;
        }

        /// <summary>
        /// Status reports start with 0x5A 0x85; raw input reports start with 0x5A 0x86, and game
        /// reports start with report ID 3.
        /// </summary>
        private byte[] NextStatus() { return NextReport(r => r[0] == 0x5A && r[1] == 0x85); }

        /// <summary>
        /// Bit numbering starts after the report ID byte: bit 9 is bit 9 &amp; 7 = 1 of byte 1 + (9
        /// &gt;&gt; 3) = 2.
        /// </summary>
        private static bool Bit(byte[] gameReport, int bit) { return (gameReport[1 + (bit >> 3)] >> (bit & 7) & 1) != 0; }

        [Fact]
        public void ConnectFindsTheUnitAndReadsItsVersions()
        {
            var unit = FenviFenHidClient.GetUnits().Single();
            Assert.Equal("TGRH Explorer", unit.ProductName);
            Assert.Equal(0xCB19, unit.ProductId);
            // A unit is chosen by PID together with serial.
            hid.SetTarget(unit.ProductId, unit.Serial);

            Assert.True(hid.TryReadFirmwareVersion(out string firmware, out error), error);
            Assert.Equal("3.1.0", firmware);
            // The catalog's 3.0.1 must not count as newer when compared with the device's 3.1.0.
            Assert.False(FirmwareCatalog.IsNewer("3.0.1", firmware));
            Assert.True(hid.TryReadBootloaderVersion(out string bootloader, out error), error);
            Assert.Equal("1.4.0", bootloader);
            Assert.True(hid.TryReadBitePoint(out int bite, out error), error);
            Assert.Equal(5000, bite);
            Assert.True(hid.TryReadDeviceName(out string name, out error), error);
            Assert.Equal("TGRH Explorer", name);
        }

        [Fact]
        public void ConnectRefusesAMissingDeviceAForeignPidAndAnUnknownSerial()
        {
            // Installing with no devices leaves HidSharp's list empty.
            StandInDeviceList.Install();
            Assert.False(hid.TryReadFirmwareVersion(out _, out error));
            Assert.StartsWith("Device not found", error);

            // A unit with another PID is neither listed nor counted as present.
            StandInDeviceList.Install(new StandInDevice(0xCB50, "Other", "S1"));
            Assert.Empty(FenviFenHidClient.GetUnits());
            Assert.False(hid.IsDevicePresent());

            var second = new StandInDevice(0xCB19, "TGRH Explorer", "FVN0002");
            StandInDeviceList.Install(device, second);
            Assert.Equal(2, FenviFenHidClient.GetUnits().Count);
            hid.SetTarget(0xCB19, "FVN0002");
            // Writing to FVN0002 must leave FVN0001's bite point at its default of 5000, which
            // shows that the serial picks the unit.
            Assert.True(hid.TrySetBitePoint(1234, out error), error);
            hid.SetTarget(0xCB19, "FVN0001");
            Assert.True(hid.TryReadBitePoint(out int first, out error), error);
            Assert.Equal(5000, first);
            // An unknown serial fails even though two units with the right PID are connected.
            hid.SetTarget(0xCB19, "NOPE");
            Assert.False(hid.TryReadBitePoint(out _, out error));
            Assert.StartsWith("Device not found", error);
        }

        [Fact]
        public void ConfigurationLoadReadsEverySection()
        {
            Assert.True(hid.TryReadFeatures(out int mask, out error), error);
            Assert.Equal(0x1FB, mask);
            Assert.True(hid.TryReadRotaryList(out var rotaries, out error), error);
            Assert.Equal(8, rotaries.Count);
            // The default unit has 8 rotaries, and rotary 0 reports "encoder + position (12)".
            Assert.Equal("encoder + position (12)", rotaries[0].FeaturesText);
            Assert.True(hid.TryReadRotaryModes(out byte[] modes, out error), error);
            // Rotary 0 defaults to mode 1, the value that RotaryModeChangesTheReportLayout shows
            // for RotModePosition.
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }, modes);
            Assert.True(hid.TryReadCombiCount(out int combis, out error), error);
            Assert.Equal(4, combis);
            Assert.True(hid.TryReadCombi(1, out var combi, out error), error);
            // Multi-link 1 defaults to enabled, mode 0, rotary 0, 12 slots and 2 inputs (4 and 5),
            // with 0xFF in the first unused input.
            Assert.Equal(new object[] { (byte)1, (byte)0, (byte)0, (byte)12, (byte)2, (byte)4, (byte)5, (byte)0xFF },
                         new object[] { combi.Enabled, combi.Mode, combi.RotaryIndex, combi.Slots, combi.InputCount, combi.Inputs[0], combi.Inputs[1], combi.Inputs[2] });

            // 15 regions: two chunks, contiguous bits, the last one multi-link 2's 12 x 2 outputs.
            Assert.True(hid.TryReadReportStructure(out var regions, out error), error);
            Assert.Equal(15, regions.Count);
            for (int i = 1; i < regions.Count; i++)
                Assert.Equal(regions[i - 1].BitOffset + regions[i - 1].BitCount, regions[i].BitOffset);
            var last = regions.Last();
            // The last region starts at bit 64 and spans 24 bits, so it ends at bit 88, the total
            // that TryReadReportBitCount must return.
            Assert.Equal(new[] { 4, 1, 64, 24 }, new int[] { last.Type, last.Index, last.BitOffset, last.BitCount });
            Assert.True(hid.TryReadReportBitCount(out int bits, out error), error);
            Assert.Equal(88, bits);

            Assert.True(hid.TryReadAnalogConfig(out var analog, out error), error);
            Assert.Equal(new[] { 0, 0, 0, 2, 3, 5000, 5000 },
                         new[] { analog.ModeType, analog.Preset, analog.MasterChannel, analog.ChannelCount, analog.PresetCount, analog.BitePoint, analog.ActivationPoint });
            Assert.True(hid.TryReadLaunchConfig(out var launch, out error), error);
            Assert.Equal(2000, launch.ReleaseMs);
            Assert.True(hid.TryReadBrakeConfig(out var brake, out error), error);
            Assert.Equal(0xFF, brake.DecIndex);
            Assert.True(hid.TryReadAdvConfig(out var adv, out error), error);
            // The 32 advanced-button entries match the 32 standard bits that BuildPreset indexes
            // by report bit; every default target is 0xFF.
            Assert.Equal(32, adv.Mode.Length);
            Assert.All(adv.Target, t => Assert.Equal(0xFF, t));
            Assert.True(hid.TryReadMouseConfig(out var mouse, out error), error);
            Assert.Equal(3, mouse.FunkyCount);
            Assert.True(hid.TryReadBrakeHoldConfig(out var hold, out error), error);
            Assert.Equal(6000, hold.Level);
            Assert.True(hid.TryReadBiteAdjustConfig(out var biteAdjust, out error), error);
            Assert.Equal(8, biteAdjust.Inputs.Length);
            Assert.True(hid.TryReadAutoButtonConfig(out var auto, out error), error);
            Assert.Equal(50, auto.SpeedKmh);
        }

        [Fact]
        public void LiveStatusCarriesPositionsButtonsAndAxes()
        {
            device.SetRotaryPosition(0, 7);
            device.Press(9);
            device.SetAxis(2, 4321);

            // Rotary 0's position 7 is expected in status byte 3, with 0xFF in byte 4.
            byte[] status = NextStatus();
            Assert.Equal(7, status[3]);
            Assert.Equal(0xFF, status[4]);
            Assert.True(hid.TryReadStatusReport(out byte[] multiLinks, out error), error);
            // In the multi-link array the same 7 sits at index 1, after a 0 at index 0 and before
            // 0xFF in the other six entries.
            Assert.Equal(new byte[] { 0, 7, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, multiLinks);

            byte[] game = NextReport(r => r[0] == 3);
            Assert.True(Bit(game, 9));
            Assert.True(Bit(game, 34 + 7)); // rotary 1's position bit, after 32 standard and 2 analog bits
            // Both tests that read axes call SetupAxisReader before TryReadAxes.
            Assert.True(hid.SetupAxisReader());
            Assert.True(hid.TryReadAxes(game, out uint[] usages, out int[] values));
            Assert.Equal(new[] { FenviFenHidClient.UsageRotationX, FenviFenHidClient.UsageRotationY, FenviFenHidClient.UsageRotationZ }, usages);
            Assert.Equal(4321, values[2]);
        }

        [Fact]
        public void BitePointIsSetLiveThenSavedToFlash()
        {
            Assert.True(hid.TrySetBitePoint(7300, out error), error);
            Assert.True(hid.TryReadBitePoint(out int bite, out error), error);
            Assert.Equal(7300, bite);
            // Only the 7300 is saved to flash; the later 12000 is never saved.
            Assert.True(hid.TrySaveSettings(out error), error);
            Assert.True(hid.TrySetBitePoint(12000, out error), error);
            Assert.True(hid.TryReadBitePoint(out bite, out error), error);
            // The live write of 12000 is capped at 10000.
            Assert.Equal(10000, bite);
            byte[] status = NextStatus();
            // The bite point is little-endian in bytes 34 and 35: 10000 = 0x2710, so the low byte
            // is 0x10 and the high byte is 0x27.
            Assert.Equal(10000, status[34] | status[35] << 8);

            device.Replug();
            Assert.True(hid.TryReadBitePoint(out bite, out error), error);
            // After a replug the unit holds the saved 7300, not the unsaved, capped 10000.
            Assert.Equal(7300, bite);
        }

        [Fact]
        public void AnalogSettingsAreWrittenFieldByField()
        {
            Assert.True(hid.TrySetAnalogModeType(FenviFenHidClient.AnalogTypeButton, out error), error);
            Assert.True(hid.TrySetAnalogPreset(2, out error), error);
            Assert.True(hid.TrySetAnalogMasterChannel(1, out error), error);
            Assert.True(hid.TrySetAnalogActivation(2500, out error), error);
            Assert.True(hid.TrySetBitePresets(new[] { 100, 200, 300 }, out error), error);

            Assert.True(hid.TryReadAnalogConfig(out var analog, out error), error);
            // AnalogTypeButton reads back as mode type 2, the type the view model labels
            // "Activation point".
            Assert.Equal(new[] { 2, 2, 1, 2500 }, new[] { analog.ModeType, analog.Preset, analog.MasterChannel, analog.ActivationPoint });
            Assert.True(hid.TryReadBitePresets(out int[] presets, out error), error);
            Assert.Equal(new[] { 100, 200, 300 }, presets);
        }

        [Fact]
        public void CalibrationIsUploadedAndMarked()
        {
            // The table goes as i² × 40, so entry 16 is 10240.
            var lut = Enumerable.Range(0, 17).Select(i => (ushort)(i * i * 40)).ToArray();
            Assert.True(hid.TrySetChannelCalibration(0, 2000, 30000, true, out error), error);
            Assert.True(hid.TryUploadChannelLut(0, lut, out error), error);
            Assert.True(hid.TrySetClutchCalibrated(true, out error), error);

            Assert.True(hid.TryReadChannelLut(0, out ushort[] back, out error), error);
            Assert.Equal(lut, back);
            Assert.True(hid.TryReadClutchCalibrated(out bool calibrated, out error), error);
            Assert.True(calibrated);

            // Inverted: the calibrated minimum is the top of the table.
            device.SetRawChannel(0, 2000);
            Assert.True(hid.TryReadAnalogRaw(out int[] raw, out _, out error), error);
            Assert.Equal(2000, raw[0]);
            Assert.True(hid.SetupAxisReader());
            Assert.True(hid.TryReadAxes(NextReport(r => r[0] == 3), out _, out int[] axes));
            // With the inverted calibration, a raw 2000 (the calibrated minimum) must come out of
            // the game report as lut[16], which is 10240.
            Assert.Equal(lut[16], axes[0]);
        }

        [Fact]
        public void LaunchControlIsConfiguredAndRuns()
        {
            var adjust = new byte[] { 10, 11, 12, 13, 14, 15, 16, 17 };
            // The arguments are enabled, button 3, a bite point of 4200, a release time of 1500
            // ms, adjust enabled and the eight adjust inputs.
            Assert.True(hid.TrySetLaunchConfig(true, 3, 4200, 1500, true, adjust, out error), error);
            Assert.True(hid.TryReadLaunchConfig(out var launch, out error), error);
            Assert.Equal(new object[] { true, (byte)3, 4200, 1500, true }, new object[] { launch.Enabled, launch.ButtonIndex, launch.BitePoint, launch.ReleaseMs, launch.AdjustEnabled });
            Assert.Equal(adjust, launch.AdjustInputs);

            device.Press(3);
            byte[] status = NextStatus();
            // Pressing button 3 must set the launch flag in status byte 44 and put the launch bite
            // point 4200 in bytes 56 and 57.
            Assert.Equal(1, status[44]);
            Assert.Equal(4200, status[56] | status[57] << 8);
        }

        [Fact]
        public void BrakeMagicIsConfiguredAndRuns()
        {
            // The arguments are enabled, button 4, a level of 3500, adjust enabled, increase input
            // 20 and decrease input 21.
            Assert.True(hid.TrySetBrakeConfig(true, 4, 3500, true, 20, 21, out error), error);
            Assert.True(hid.TryReadBrakeConfig(out var brake, out error), error);
            Assert.Equal(new object[] { true, (byte)4, 3500, true, (byte)20, (byte)21 },
                         new object[] { brake.Enabled, brake.ButtonIndex, brake.Level, brake.AdjustEnabled, brake.IncIndex, brake.DecIndex });

            device.Press(20);
            device.Press(4);
            byte[] status = NextStatus();
            Assert.Equal(1, status[45]);
            // One press of increase input 20 before button 4 is expected to raise the level from
            // 3500 to 4000, a step of 500, which appears in bytes 60 and 61 next to the active
            // flag in byte 45.
            Assert.Equal(4000, status[60] | status[61] << 8);
        }

        [Fact]
        public void BrakeHoldFollowsTheGameSpeed()
        {
            Assert.True(hid.TrySetBrakeHoldConfig(true, 7000, 12, true, false, out error), error);
            Assert.True(hid.TryReadBrakeHoldConfig(out var hold, out error), error);
            // The fourth argument is read back as Active.
            Assert.Equal(new object[] { true, 7000, 12, true }, new object[] { hold.Enabled, hold.Level, hold.SpeedKmh, hold.Active });
            Assert.True(hid.TrySetBrakeHoldConfig(true, 7000, 12, false, false, out error), error);
            // Writing Active as false must leave status byte 53 at 0.
            Assert.Equal(0, NextStatus()[53]);
        }

        [Fact]
        public void AutoButtonFollowsTheGameSpeed()
        {
            Assert.True(hid.TrySetAutoButtonConfig(true, 80, true, out error), error);
            Assert.True(hid.TryReadAutoButtonConfig(out var auto, out error), error);
            Assert.Equal(new object[] { true, 80, true }, new object[] { auto.Enabled, auto.SpeedKmh, auto.Active });
            // Setting the auto button Active at 80 km/h must show as 1 in status byte 55.
            Assert.Equal(1, NextStatus()[55]);
        }

        [Fact]
        public void BiteAdjustButtonsMoveTheBitePoint()
        {
            var inputs = new byte[] { 20, 21, 22, 23, 24, 25, 26, 27 };
            Assert.True(hid.TrySetBiteAdjustConfig(true, inputs, out error), error);
            Assert.True(hid.TryReadBiteAdjustConfig(out var config, out error), error);
            Assert.True(config.Enabled);
            Assert.Equal(inputs, config.Inputs);

            device.Press(24); // +1 %
            byte[] status = NextStatus();
            Assert.Equal(1, status[54]);
            // Input 24 is the fifth adjust input, and the test expects it to raise the bite point
            // from 5000 to 5100, which is 1 % of the 0..10000 range, with status byte 54 set.
            Assert.Equal(5100, status[34] | status[35] << 8);
        }

        [Fact]
        public void MouseEmulationIsConfigured()
        {
            Assert.True(hid.TrySetMouseConfig(true, 2, out error), error);
            Assert.True(hid.TryReadMouseConfig(out var mouse, out error), error);
            Assert.Equal(new object[] { true, (byte)2, true }, new object[] { mouse.Enabled, mouse.FunkyIndex, mouse.Active });
        }

        [Fact]
        public void AdvancedButtonsAreWrittenAndReadOverChunks()
        {
            Assert.True(hid.TrySetAdvEnabled(true, out error), error);
            Assert.True(hid.TrySetAdvBit(25, FenviFenHidClient.AdvModeLinkedPulse, 3, 7, out error), error);
            Assert.True(hid.TryReadAdvConfig(out var adv, out error), error);
            Assert.True(adv.Enabled);
            // AdvModeLinkedPulse reads back as mode 4 for bit 25, with a pulse of 3 and a target
            // of 7.
            Assert.Equal(new[] { 4, 3, 7 }, new int[] { adv.Mode[25], adv.Pulse[25], adv.Target[25] });
        }

        [Fact]
        public void RotaryModeChangesTheReportLayout()
        {
            Assert.True(hid.TrySetRotaryMode(1, FenviFenHidClient.RotModePosition, out error), error);
            Assert.True(hid.TryReadRotaryModes(out byte[] modes, out error), error);
            Assert.Equal(1, modes[1]);
            Assert.True(hid.TryReadReportStructure(out var regions, out error), error);
            var rotary = regions.Single(r => r.Index == 1 && (r.Type == 2 || r.Type == 3));
            // In position mode (value 1), rotary 1's region is expected to be type 3 and 8 bits
            // wide; the filter also accepts type 2 for the other mode.
            Assert.Equal(new[] { 3, 8 }, new int[] { rotary.Type, rotary.BitCount });
        }

        [Fact]
        public void MultiLinkIsWrittenAsItsViewModelSaysAndReadBack()
        {
            var vm = new MultiLinkViewModel { Index = 2 };
            // SetSilently loads a Fn-mode config with 9 slots, 3 inputs, Fn input 8 and every
            // input 0xFF; setting input 0 to 6 afterwards stands in for a user edit.
            vm.SetSilently(new FenviFenHidClient.CombiConfig { Index = 2, Enabled = 1, Mode = FenviFenHidClient.CombiModeFn, Slots = 9, InputCount = 3, FnIndex = 8, Inputs = Enumerable.Repeat((byte)0xFF, 20).ToArray() });
            vm.Inputs[0].Index = 6;
            Assert.True(hid.TrySetCombi(vm.Index, 1, vm.Mode, vm.RotaryIndexOrNone, vm.EffectiveLayerCount, vm.EffectiveInputCount,
                                        vm.InputIndices(), vm.LayerCw.Index, vm.LayerCcw.Index, vm.Fn.Index, out error), error);

            Assert.True(hid.TryReadCombi(2, out var combi, out error), error);
            // Mode Fn reads back as 3, and the 9 slots come back as 2, the EffectiveLayerCount
            // that the view model wrote.
            Assert.Equal(new[] { 1, 3, 2, 3, 6, 0xFF, 8 }, new int[] { combi.Enabled, combi.Mode, combi.Slots, combi.InputCount, combi.Inputs[0], combi.Inputs[1], combi.FnIndex });
            Assert.True(hid.TryReadReportStructure(out var regions, out error), error);
            // The test expects the width to be 2 slots × 3 inputs = 6 bits, just as 12 × 2 = 24
            // bits for multi-link index 1 in ConfigurationLoadReadsEverySection.
            Assert.Equal(6, regions.Single(r => r.Type == 4 && r.Index == 2).BitCount);

            device.Press(8);
            device.Press(6);
            // Holding Fn input 8 and then pressing input 6 is expected to set status byte 22.
            Assert.Equal(1, NextStatus()[22]);
        }

        [Fact]
        public void AssignModeCapturesAPressWithoutActingOnIt()
        {
            // A null adjust-input array is accepted when adjust is disabled.
            Assert.True(hid.TrySetLaunchConfig(true, 3, 4200, 1500, false, null, out error), error);
            Assert.True(hid.TrySetAssignMode(true, out error), error);
            device.Press(3);
            Assert.True(Bit(NextReport(r => r[0] == 3), 3));
            byte[] raw = NextReport(r => r[0] == 0x5A && r[1] == 0x86);
            // In assign mode, the press is still reported in game bit 3 and in the raw report's
            // byte 3 as 1 << 3 = 8, but launch is not triggered (status byte 44 stays 0).
            Assert.Equal(1 << 3, raw[3]);
            Assert.Equal(0, NextStatus()[44]);

            device.Release(3);
            Assert.True(hid.TrySetAssignMode(false, out error), error);
            device.Press(3);
            // With assign mode off, the same press triggers launch.
            Assert.Equal(1, NextStatus()[44]);
        }

        [Fact]
        public void PresetExportsAndImportsTheConfiguration()
        {
            Assert.True(hid.TrySetLaunchConfig(true, 3, 4200, 1500, true, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, out error), error);
            Assert.True(hid.TrySetBrakeConfig(true, 4, 3500, false, 255, 255, out error), error);
            Assert.True(hid.TrySetAnalogModeType(1, out error), error);
            Assert.True(hid.TrySetBitePresets(new[] { 1000, 2000, 3000 }, out error), error);
            Assert.True(hid.TrySetRotaryMode(1, 1, out error), error);
            Assert.True(hid.TrySetAdvBit(2, 1, 1, 255, out error), error);
            // Each section is set away from its default so that the factory reset below changes
            // the export.
            Assert.True(hid.TrySetCombi(3, 1, 2, 255, 5, 2, new byte[] { 9, 10 }, 255, 255, 11, out error), error);
            string exported = JsonConvert.SerializeObject(BuildPreset());

            Assert.True(hid.TryFactoryReset(out error), error);
            // The reset must change the exported JSON; applying the saved export must then
            // reproduce it exactly.
            Assert.NotEqual(exported, JsonConvert.SerializeObject(BuildPreset()));
            ApplyPreset(JsonConvert.DeserializeObject<DevicePreset>(exported));
            Assert.Equal(exported, JsonConvert.SerializeObject(BuildPreset()));
        }

        /// <summary>The reads the plug-in's BuildPresetFromDevice makes.</summary>
        private DevicePreset BuildPreset()
        {
            var p = new DevicePreset();
            // DeviceName and RotaryModes are passed as out arguments, which C# allows only for
            // fields, not properties.
            Assert.True(hid.TryReadDeviceName(out p.DeviceName, out error), error);
            Assert.True(hid.TryReadAnalogConfig(out var a, out error), error);
            Assert.True(hid.TryReadBitePresets(out int[] bites, out error), error);
            p.Analog = new DevicePreset.AnalogSection { ModeType = a.ModeType, ActivePreset = a.Preset, MasterChannel = a.MasterChannel, Activation = a.ActivationPoint, PresetBites = bites };
            Assert.True(hid.TryReadLaunchConfig(out var l, out error), error);
            p.Launch = new DevicePreset.LaunchSection { Enabled = l.Enabled, ButtonIdx = l.ButtonIndex, BitePoint = l.BitePoint, ReleaseMs = l.ReleaseMs, AdjustEnabled = l.AdjustEnabled, AdjustInputs = l.AdjustInputs };
            Assert.True(hid.TryReadBrakeConfig(out var b, out error), error);
            p.BrakeMagic = new DevicePreset.BrakeSection { Enabled = b.Enabled, ButtonIdx = b.ButtonIndex, Level = b.Level, AdjustEnabled = b.AdjustEnabled, IncIdx = b.IncIndex, DecIdx = b.DecIndex };
            Assert.True(hid.TryReadBrakeHoldConfig(out var h, out error), error);
            p.BrakeHold = new DevicePreset.BrakeHoldSection { Enabled = h.Enabled, Level = h.Level, SpeedKmh = h.SpeedKmh };
            Assert.True(hid.TryReadBiteAdjustConfig(out var ba, out error), error);
            p.BiteAdjust = new DevicePreset.BiteAdjustSection { Enabled = ba.Enabled, Inputs = ba.Inputs };
            Assert.True(hid.TryReadAutoButtonConfig(out var au, out error), error);
            p.AutoButton = new DevicePreset.AutoButtonSection { Enabled = au.Enabled, SpeedKmh = au.SpeedKmh };
            Assert.True(hid.TryReadMouseConfig(out var m, out error), error);
            p.Mouse = new DevicePreset.MouseSection { Enabled = m.Enabled, FunkyIndex = m.FunkyIndex };
            Assert.True(hid.TryReadRotaryModes(out p.RotaryModes, out error), error);
            Assert.True(hid.TryReadCombiCount(out int count, out error), error);
            p.Combi = new List<DevicePreset.CombiSection>();
            for (int i = 0; i < count; i++)
            {
                Assert.True(hid.TryReadCombi(i, out var c, out error), error);
                p.Combi.Add(new DevicePreset.CombiSection { Inst = c.Index, Enabled = c.Enabled != 0, Mode = c.Mode, RotaryIdx = c.RotaryIndex, Slots = c.Slots, InputCount = c.InputCount, Inputs = c.Inputs, LayerCw = c.LayerCwIndex, LayerCcw = c.LayerCcwIndex, Fn = c.FnIndex });
            }
            Assert.True(hid.TryReadReportStructure(out var regions, out error), error);
            Assert.True(hid.TryReadAdvConfig(out var adv, out error), error);
            p.Adv = new DevicePreset.AdvSection { Enabled = adv.Enabled, Bits = new List<DevicePreset.AdvBit>() };
            // Advanced-button bits are stored only for standard regions, keyed by their absolute
            // bit in the report, which is also their index into adv.Mode, Pulse and Target.
            foreach (var r in regions.Where(r => r.Type == FenviFenHidClient.RegionStandard))
                for (int bit = r.BitOffset; bit < r.BitOffset + r.BitCount; bit++)
                    p.Adv.Bits.Add(new DevicePreset.AdvBit { Idx = bit, Mode = adv.Mode[bit], Pulse = adv.Pulse[bit], Target = adv.Target[bit] });
            return p;
        }

        /// <summary>The writes the plug-in's ApplyPresetToDevice makes.</summary>
        private void ApplyPreset(DevicePreset p)
        {
            // Each write's result is ignored and its error is overwritten; a failed write shows up
            // only as a mismatch in the final JSON comparison.
            Assert.Equal(DevicePreset.ExpectedFormat, p.Format);
            hid.TrySetAnalogModeType((byte)p.Analog.ModeType, out error);
            hid.TrySetAnalogMasterChannel(p.Analog.MasterChannel, out error);
            hid.TrySetAnalogActivation(p.Analog.Activation, out error);
            hid.TrySetBitePresets(p.Analog.PresetBites, out error);
            hid.TrySetAnalogPreset(p.Analog.ActivePreset, out error);
            hid.TrySetLaunchConfig(p.Launch.Enabled, p.Launch.ButtonIdx, p.Launch.BitePoint, p.Launch.ReleaseMs, p.Launch.AdjustEnabled, p.Launch.AdjustInputs, out error);
            hid.TrySetBrakeConfig(p.BrakeMagic.Enabled, p.BrakeMagic.ButtonIdx, p.BrakeMagic.Level, p.BrakeMagic.AdjustEnabled, p.BrakeMagic.IncIdx, p.BrakeMagic.DecIdx, out error);
            // BuildPreset stores no Active value for brake hold or auto button, and false is
            // written for it here and at 793.
            hid.TrySetBrakeHoldConfig(p.BrakeHold.Enabled, p.BrakeHold.Level, p.BrakeHold.SpeedKmh, false, false, out error);
            hid.TrySetBiteAdjustConfig(p.BiteAdjust.Enabled, p.BiteAdjust.Inputs, out error);
            hid.TrySetAutoButtonConfig(p.AutoButton.Enabled, p.AutoButton.SpeedKmh, false, out error);
            hid.TrySetMouseConfig(p.Mouse.Enabled, p.Mouse.FunkyIndex, out error);
            for (int i = 0; i < p.RotaryModes.Length; i++) hid.TrySetRotaryMode(i, p.RotaryModes[i], out error);
            foreach (var c in p.Combi)
                hid.TrySetCombi(c.Inst, (byte)(c.Enabled ? 1 : 0), c.Mode, c.RotaryIdx, c.Slots, c.InputCount, c.Inputs, c.LayerCw, c.LayerCcw, c.Fn, out error);
            hid.TrySetAdvEnabled(p.Adv.Enabled, out error);
            foreach (var bit in p.Adv.Bits) hid.TrySetAdvBit(bit.Idx, (byte)bit.Mode, bit.Pulse, bit.Target, out error);
        }

        [Fact]
        public void FactoryResetRestoresEverythingAndInputResetKeepsCalibration()
        {
            // Channel 1 gets a table of 0 to 8000 in steps of 500.
            var lut = Enumerable.Range(0, 17).Select(i => (ushort)(i * 500)).ToArray();
            Assert.True(hid.TryUploadChannelLut(1, lut, out error), error);
            Assert.True(hid.TrySetClutchCalibrated(true, out error), error);
            Assert.True(hid.TrySetBitePoint(9000, out error), error);

            Assert.True(hid.TryResetInputConfig(out error), error);
            Assert.True(hid.TryReadBitePoint(out int bite, out error), error);
            // An input reset returns the bite point from 9000 to the default 5000 but must keep
            // the calibration flag and channel 1's table.
            Assert.Equal(5000, bite);
            Assert.True(hid.TryReadClutchCalibrated(out bool calibrated, out error), error);
            Assert.True(calibrated);
            Assert.True(hid.TryReadChannelLut(1, out ushort[] kept, out error), error);
            Assert.Equal(lut, kept);

            Assert.True(hid.TryFactoryReset(out error), error);
            Assert.True(hid.TryReadClutchCalibrated(out calibrated, out error), error);
            Assert.False(calibrated);
            Assert.True(hid.TryReadChannelLut(1, out kept, out error), error);
            // A factory reset must clear the calibration flag and replace the uploaded table.
            Assert.NotEqual(lut, kept);
        }

        [Fact]
        public void EnterBootloaderTakesTheDeviceOffTheBus()
        {
            Assert.True(hid.TryEnterBootloader(out error), error);
            // StandInDeviceList.GetAllDevices leaves out a device while its InBootloader is set,
            // so the unit drops off the list; after Replug it is listed again.
            Assert.False(hid.IsDevicePresent());
            device.Replug();
            Assert.True(hid.IsDevicePresent());
        }
    }
}

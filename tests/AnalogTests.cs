/*
 * Checks AnalogLinearizer's capture and AnalogSettingsViewModel against made-up samples and
 * settings. Capture feeds a linearizer 100 samples a second of a triangle sweep on two mirrored
 * channels. The first two tests check what that capture gives: the calibration range, the
 * inversion flag, the table, and the failure notes that name channels from 1. The last two tests
 * load the view model silently, then make user edits and check which callbacks fire and how each
 * mode sets the labels, slider range, enables and value text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FenviFen.Tests
{
    public class AnalogTests
    {
        /// <summary>100 samples a second of a 2000 &lt;-&gt; 30000 triangle; channel 2 runs the other way.</summary>
        private static AnalogLinearizer Capture(int seconds, int periodMs, int low = 2000, int high = 30000)
        {
            // Two channels: index 0 takes the rising triangle and index 1 takes its mirror.
            var lin = new AnalogLinearizer(2);
            // t is in milliseconds and counts from 0 to seconds × 1000 inclusive in steps of 10,
            // so 21 seconds give 2101 samples.
            for (uint t = 0; t <= seconds * 1000; t += 10)
            {
                double phase = (t % periodMs) / (double)periodMs;
                // The value rises in the first half of each period and falls in the second; with
                // period 2000, t = 500 gives 2000 + 28000 × 0.5 = 16000, t = 1000 gives 30000 and
                // t = 1500 gives 16000 again.
                int v = (int)(low + (high - low) * (phase < 0.5 ? 2 * phase : 2 - 2 * phase));
                // Reflecting across the midpoint keeps both channels over the same range while
                // moving them in opposite directions: at t = 0, channel 1 reads 32000 − 2000 =
                // 30000.
                lin.AddSample(t, new[] { v, high + low - v });
            }
            return lin;
        }

        [Fact]
        public void CaptureCalibratesBothChannelsAndBuildsARisingTable()
        {
            // A 2000 ms period gives one-second rises and falls, 21 of them in 21 seconds, with
            // the last sample landing on the top value.
            AnalogLinearizer lin = Capture(21, 2000);
            Assert.True(lin.TargetReached(10));

            Assert.True(lin.TryGetCalibration(0, out int min, out int max, out bool inverted));
            Assert.Equal(new object[] { 2000, 30000, false }, new object[] { min, max, inverted });
            Assert.True(lin.TryGetCalibration(1, out min, out max, out inverted));
            // Channel 1 covers the same 2000..30000 range but falls while channel 0 rises, and the
            // test expects it to be flagged inverted.
            Assert.Equal(new object[] { 2000, 30000, true }, new object[] { min, max, inverted });

            for (int ch = 0; ch < 2; ch++)
            {
                Assert.True(lin.TryComputeLut(ch, 17, out ushort[] lut, out string note), note);
                Assert.Equal(17, lut.Length);
                // The table must start at 0, end between 10000 and 11332, and rise strictly at
                // each step, for the straight channel and for the inverted one.
                Assert.Equal(0, lut[0]);
                Assert.InRange(lut[16], 10000, 11332);
                for (int i = 1; i < lut.Length; i++) Assert.True(lut[i] > lut[i - 1]);
            }
        }

        [Fact]
        public void CaptureFailsWithItsNoteWhenSweepsAreTooFewTooShortOrTooSmall()
        {
            // Two seconds give only one rise and one fall, so the sweep count of 2 falls short of
            // the 3 that the note asks for.
            AnalogLinearizer few = Capture(2, 2000);
            Assert.False(few.TargetReached(10));
            Assert.False(few.TryComputeLut(0, 17, out _, out string note));
            Assert.Equal("Channel 1: need 3+ clean sweeps (got 2).", note);

            // An 800 ms period makes each rise or fall last 400 ms, and the test expects none of
            // them to count for channel index 1, which its note calls Channel 2.
            Assert.False(Capture(10, 800).TryComputeLut(1, 17, out _, out note));
            Assert.Equal("Channel 2: need 3+ clean sweeps (got 0).", note);

            // A 10000..14000 triangle moves only 4000 counts, so the test expects no calibration,
            // a movement note and a PullCount of 0.
            AnalogLinearizer small = Capture(10, 2000, 10000, 14000);
            Assert.False(small.TryGetCalibration(0, out _, out _, out _));
            Assert.False(small.TryComputeLut(0, 17, out _, out note));
            Assert.Equal("Channel 1: not enough movement.", note);
            Assert.Equal(0, small.PullCount(0));
        }

        [Fact]
        public void AnalogSettingsLoadSilentlyAndForwardUserEdits()
        {
            var vm = new AnalogSettingsViewModel();
            var calls = new List<string>();
            vm.ModeTypeChanged = t => calls.Add("mode " + t);
            vm.MasterChannelChanged = c => calls.Add("channel " + c);
            vm.PresetSelected = p => calls.Add("preset " + p);
            vm.PresetNameEdited = (i, n) => calls.Add("name " + i + " " + n);

            // Loading must fire none of the four callbacks set above.
            vm.LoadSilently(1, 1, 1, 2, 3, new[] { "GT3", "LMP" });
            Assert.Empty(calls);
            // Three presets are loaded with only two names, and the third is expected to show as
            // "CAR 3".
            Assert.Equal(new[] { "GT3", "LMP", "CAR 3" }, vm.Presets.Select(p => p.Name));
            Assert.Equal(1, vm.SelectedMasterChannel.Index);
            Assert.True(vm.Presets[1].IsSelected);

            vm.SelectedMode = vm.ModeOptions[0];
            vm.SelectedMasterChannel = vm.MasterChannelOptions[0];
            vm.Presets[2].SelectCommand.Execute(null);
            vm.Presets[0].Name = "Rain";
            // Each user edit must fire exactly its own callback, in the order the edits were made.
            Assert.Equal(new[] { "mode 0", "channel 0", "preset 2", "name 0 Rain" }, calls);
            // Selecting preset 2 must also clear the selection that loading put on preset 1.
            Assert.Equal(new[] { false, false, true }, vm.Presets.Select(p => p.IsSelected));
        }

        [Fact]
        public void AnalogModesSetTheEnablesSliderRangeAndValueText()
        {
            var vm = new AnalogSettingsViewModel();
            vm.LoadSilently(0, 0, 0, 2, 3, null);
            // The value is in hundredths of a percent, so 4560 is shown as "45.6%".
            vm.UpdateValueText(4560);
            Assert.Equal("45.6%", vm.ValueText);
            Assert.True(vm.MasterChannelEnabled && vm.PresetsVisible && vm.ValueSliderVisible);

            // Mode type 2 turns the slider into a 1000..9000 activation point, rounds the text to
            // "46%", and disables the master channel and the presets.
            vm.SelectedMode = vm.ModeOptions.Single(o => o.Type == 2);
            Assert.Equal(new object[] { "Activation point", 1000, 9000, "46%", false, false },
                         new object[] { vm.ValueLabel, vm.SliderMin, vm.SliderMax, vm.ValueText, vm.MasterChannelEnabled, vm.PresetsVisible });

            // Mode type 3 relabels the channel selector, enables it again, hides the value slider
            // and resets the range to 0..10000.
            vm.SelectedMode = vm.ModeOptions.Single(o => o.Type == 3);
            Assert.Equal(new object[] { "Throttle channel", true, false, 0, 10000 },
                         new object[] { vm.ChannelSelectLabel, vm.MasterChannelEnabled, vm.ValueSliderVisible, vm.SliderMin, vm.SliderMax });
        }
    }
}

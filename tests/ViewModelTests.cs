/*
 * Tests the view models behind the device pages. The MultiLink model keeps layers times inputs
 * within 48 output buttons and changes its rows and visibility per mode. Each feature model loads
 * device values through silent setters that raise no change callback, while user edits do raise
 * one. Assign commands write the pressed index back into their slot. The advanced, dash and rotary
 * models follow the same split between silent and notifying changes.
 */
using System;
using System.Linq;
using Xunit;

namespace FenviFen.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// Builds a config with the given mode and slots, the layer buttons at 30 and 31, and no Fn
        /// button. Slots past the given inputs are filled with 0xFF.
        /// </summary>
        private static FenviFenHidClient.CombiConfig Combi(byte mode, byte slots, params byte[] inputs)
        {
            var cfg = new FenviFenHidClient.CombiConfig { Enabled = 1, Mode = mode, Slots = slots, InputCount = (byte)inputs.Length, LayerCwIndex = 30, LayerCcwIndex = 31, FnIndex = 0xFF };
            for (int i = 0; i < cfg.Inputs.Length; i++) cfg.Inputs[i] = i < inputs.Length ? inputs[i] : (byte)0xFF;
            return cfg;
        }

        [Fact]
        public void MultiLinkKeepsEachModeWithinTheOutputBudget()
        {
            var vm = new MultiLinkViewModel();
            int changes = 0;
            vm.Changed = _ => changes++;

            vm.InputCount = 5;                 // 12 layers leave room for 4 inputs
            Assert.Equal(4, vm.InputCount);
            vm.LayerCount = 6;
            vm.InputCount = 9;
            // With 6 layers, 9 inputs clamp to 8, since 6 × 8 = 48. That also caps layers at 6 and
            // inputs at 8. Each of the three setter calls counts as one change, including the
            // clamped one.
            Assert.Equal(new object[] { 8, 6, 8, "48 / 48 output buttons" }, new object[] { vm.InputCount, vm.MaxLayerCount, vm.MaxInputCount, vm.BudgetText });
            Assert.Equal(3, changes);

            vm.SelectedMode = vm.ModeOptions.Single(o => o.Value == FenviFenHidClient.CombiModeSingle);
            // Single mode uses 2 inputs, the first labelled Increment, and shows Fn instead of the
            // layer buttons.
            Assert.Equal(new object[] { (byte)6, (byte)2, 2, "Increment", true, false },
                         new object[] { vm.EffectiveLayerCount, vm.EffectiveInputCount, vm.InputIndices().Length, vm.Inputs[0].Caption, vm.Fn.Visible, vm.LayerCw.Visible });

            vm.SelectedMode = vm.ModeOptions.Single(o => o.Value == FenviFenHidClient.CombiModeFn);
            Assert.Equal(new[] { 2, 8, 8 }, new int[] { vm.EffectiveLayerCount, vm.EffectiveInputCount, vm.InputIndices().Length });

            vm.RotaryOptions = new[] { new RotaryOption { Index = 0xFF, Name = "None" }, new RotaryOption { Index = 1, Name = "Rotary 2", PositionCount = 12 } }.ToList();
            vm.HasAbsoluteRotary = true;
            vm.SelectedMode = vm.ModeOptions.Single(o => o.Value == FenviFenHidClient.CombiModeAbsolute);
            Assert.True(vm.SetRotaryByIndex(1));
            Assert.False(vm.SetRotaryByIndex(7));
            // Absolute mode takes its layer count from the chosen rotary's 12 positions, which
            // leaves 48 / 12 = 4 inputs. Index 7 is not among the rotary options, so it is
            // refused.
            Assert.Equal(new[] { 12, 4, 1 }, new int[] { vm.EffectiveLayerCount, vm.EffectiveInputCount, vm.RotaryIndexOrNone });
            Assert.Equal(12, vm.Positions.Count);

            vm.HasAbsoluteRotary = false;      // Absolute is no longer offered: Dual, with its layer buttons and rows
            // Hiding Absolute moves the mode to 1, which restores the layer buttons and the 6 rows
            // of LayerCount.
            Assert.Equal(new object[] { (byte)1, true, 6 }, new object[] { vm.Mode, vm.LayerCw.Visible, vm.Positions.Count });
        }

        [Fact]
        public void MultiLinkLoadsSilentlyResetsAndRemoves()
        {
            var vm = new MultiLinkViewModel();
            int changes = 0;
            vm.Changed = _ => changes++;

            vm.SetSilently(Combi(FenviFenHidClient.CombiModeDual, 30, 1, 2, 3));
            // Loading from the device raises no Changed, but it does fill Enabled, the counts and
            // the layer buttons.
            Assert.Equal(0, changes);
            Assert.Equal(new object[] { true, 12, 3, (byte)30 }, new object[] { vm.Enabled, vm.LayerCount, vm.InputCount, vm.LayerCw.Index });

            vm.ResetForNew();
            // Starting a new link is also silent: it clears every slot to 0xFF and sets mode 1, 2
            // inputs and 12 layers.
            Assert.Equal(0, changes);
            Assert.All(vm.Slots, s => Assert.Equal(0xFF, s.Index));
            Assert.Equal(new[] { 1, 2, 12 }, new int[] { vm.Mode, vm.InputCount, vm.LayerCount });

            vm.Inputs[0].Index = 5;
            vm.Remove();
            // Removing raises one change, disables the link and clears the inputs.
            Assert.Equal(1, changes);
            Assert.False(vm.Enabled);
            Assert.Equal(0xFF, vm.Inputs[0].Index);
        }

        [Fact]
        public void MultiLinkAddsAndRemovesInputsAndLayers()
        {
            var vm = new MultiLinkViewModel();
            vm.SetSilently(Combi(FenviFenHidClient.CombiModeDual, 3, 10, 11, 12));
            vm.SetPositionNames(new[] { "A", "B", "C" });
            int changes = 0;
            vm.Changed = _ => changes++;

            vm.Inputs[1].RemoveCommand.Execute(null);
            Assert.Equal(new byte[] { 10, 12 }, vm.InputIndices());
            vm.AddInputCommand.Execute(null);
            Assert.Equal(new byte[] { 10, 12, 0xFF }, vm.InputIndices());

            vm.Positions[0].RemoveCommand.Execute(null);
            Assert.Equal(new[] { "B", "C" }, vm.Positions.Select(p => p.Name));
            vm.AddLayerCommand.Execute(null);
            // A new layer is named by its position, here 3. Removing an input, adding one,
            // removing a layer and adding one give 4 changes.
            Assert.Equal(new[] { "B", "C", "LAYER 3" }, vm.Positions.Select(p => p.Name));
            Assert.Equal(3, vm.EffectiveLayerCount);
            Assert.Equal(4, changes);

            vm.AssignRequested = (slot, apply) => apply(20);
            vm.Inputs[2].AssignCommand.Execute(null);
            Assert.Equal(20, vm.Inputs[2].Index);
            vm.Remove();
            // After Remove, an assign request no longer writes the index, so the slot stays at
            // 0xFF.
            vm.Inputs[2].AssignCommand.Execute(null);
            Assert.Equal(0xFF, vm.Inputs[2].Index);
        }

        [Fact]
        public void FeatureModelsLoadSilentlyAndRaiseOnUserEdits()
        {
            int changes = 0;
            Action count = () => changes++;
            var launch = new LaunchControlViewModel { ConfigChanged = count };
            var brake = new BrakeMagicViewModel { ConfigChanged = count };
            var hold = new BrakeHoldViewModel { ConfigChanged = count };
            var bite = new BiteAdjustViewModel { ConfigChanged = count };
            var auto = new AutoButtonViewModel { ConfigChanged = count };
            var mouse = new MouseEmuViewModel { ConfigChanged = count };

            launch.LoadSilently(true, 3, 4200, 1500, true, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            brake.LoadSilently(true, 4, 3500, true, 9, 10);
            hold.LoadSilently(true, 7000, 12);
            bite.LoadSilently(true, new byte[] { 11, 12, 13, 14, 15, 16, 17, 18 });
            auto.LoadSilently(true, 80);
            mouse.LoadSilently(true, 1, 3);
            launch.SetLiveAdjustSilently(4300, 1600);
            brake.SetLevelSilently(4000);
            Assert.Equal(0, changes);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, launch.AdjustInputIndices());
            Assert.Equal(new byte[] { 11, 12, 13, 14, 15, 16, 17, 18 }, bite.InputIndices());
            // Texts follow the live values: 4300 shows as 43%, 1600 ms as 1.6 s, 4000 as 40% and
            // 7000 as 70%.
            Assert.Equal(new object[] { "43%", "1.6 s", "40%", "70%", "Funky 2" },
                         new object[] { launch.BitePointText, launch.ReleaseText, brake.LevelText, hold.LevelText, mouse.SelectedFunky.Name });

            launch.ReleaseMs = 2000;
            brake.AdjustEnabled = false;
            hold.SpeedKmh = 20;
            bite.Enabled = false;
            auto.SpeedKmh = 90;
            mouse.SelectedFunky = mouse.FunkyOptions[2];
            hold.AssignMode = true;
            launch.Active = true;
            // Eight assignments raise only 6 changes, because AssignMode and Active are not
            // counted as config edits.
            Assert.Equal(6, changes);
        }

        [Fact]
        public void AssignCallbacksWriteTheIndexIntoTheirSlot()
        {
            int changes = 0;
            Action<AssignSlotViewModel, Action<byte>> pressSeven = (slot, apply) => apply(7);
            var launch = new LaunchControlViewModel { ConfigChanged = () => changes++, AssignRequested = pressSeven };
            var brake = new BrakeMagicViewModel { ConfigChanged = () => changes++, AssignRequested = pressSeven };
            var bite = new BiteAdjustViewModel { ConfigChanged = () => changes++, AssignRequested = pressSeven };
            var row = new AdvButtonRowViewModel { BitIndex = 2, ConfigChanged = _ => changes++, AssignRequested = pressSeven };

            launch.TimeDn.AssignCommand.Execute(null);
            brake.Dec.AssignCommand.Execute(null);
            bite.Up10.AssignCommand.Execute(null);
            row.Target.AssignCommand.Execute(null);
            // TimeDn is the eighth adjust input and Up10 the seventh bite input, which is why
            // indices 7 and 6 are checked.
            Assert.Equal(7, launch.AdjustInputIndices()[7]);
            Assert.Equal(7, brake.Dec.Index);
            Assert.Equal(7, bite.InputIndices()[6]);
            Assert.Equal(7, row.TargetValue);
            Assert.Equal(4, changes);

            brake.Dec.IsPressed = true;
            brake.Dec.ClearCommand.Execute(null);
            // Clearing resets the index, the pressed state and the label, and counts as one more
            // change.
            Assert.Equal(new object[] { (byte)0xFF, false, "None", 5 }, new object[] { brake.Dec.Index, brake.Dec.IsPressed, brake.Dec.Label, changes });
        }

        [Fact]
        public void MouseEmulationCannotBeTurnedOnWhileBlocked()
        {
            var mouse = new MouseEmuViewModel { CanEnable = false };
            mouse.Enabled = true;
            Assert.False(mouse.Enabled);
            // CanEnable blocks only a user turning the feature on. A device load may still enable
            // it, and turning it off stays allowed. Loading (true, 9, 2) leaves FunkyIndex at 0.
            mouse.LoadSilently(true, 9, 2);
            Assert.True(mouse.Enabled);
            Assert.Equal(0, mouse.FunkyIndex);
            mouse.Enabled = false;
            Assert.False(mouse.Enabled);
        }

        [Fact]
        public void AdvancedRowsLoadSilentlyAndSplitIntoHalves()
        {
            var adv = new AdvButtonsViewModel();
            int toggles = 0, changes = 0;
            adv.EnabledChanged = () => toggles++;
            for (int i = 0; i < 7; i++) adv.Rows.Add(new AdvButtonRowViewModel { BitIndex = i, ConfigChanged = _ => changes++ });
            adv.RebuildHalves();
            // Rebuilding twice must not duplicate rows. Seven rows split 4 and 3.
            adv.RebuildHalves();
            Assert.Equal(new[] { 0, 1, 2, 3 }, adv.RowsFirstHalf.Select(r => r.BitIndex));
            Assert.Equal(new[] { 4, 5, 6 }, adv.RowsSecondHalf.Select(r => r.BitIndex));

            adv.SetEnabledSilently(true);
            AdvButtonRowViewModel row = adv.Rows[0];
            row.LoadSilently(FenviFenHidClient.AdvModeLinkedPulse, 13, 9);
            // A silent load raises neither callback, and the linked-pulse mode shows both its
            // pulse and target fields.
            Assert.Equal(new object[] { 0, 0, 1, true, true, (byte)9 }, new object[] { toggles, changes, row.PulseCount, row.PulseVisible, row.TargetVisible, row.TargetValue });
            row.SelectedMode = row.ModeOptions.Single(o => o.Mode == FenviFenHidClient.AdvModeMultiPulse);
            adv.Enabled = false;
            // Switching to multi-pulse raises one change and hides the target. Disabling the whole
            // panel raises one toggle.
            Assert.Equal(new object[] { 1, 1, false, (byte)3 }, new object[] { toggles, changes, row.TargetVisible, row.ModeValue });
        }

        [Fact]
        public void DashItemsAndRotariesChangeSilentlyOrNotify()
        {
            DashItemViewModel toggled = null;
            var item = new DashItemViewModel { Key = "tc", Toggled = i => toggled = i };
            item.SetSelectedSilently(true);
            // The silent setter skips Toggled, while the user setter passes the item itself.
            Assert.Null(toggled);
            item.IsSelected = false;
            Assert.Same(item, toggled);

            string mode = null;
            var rotary = new RotaryViewModel { Index = 3, ModeChanged = (i, position) => mode = i + " " + position };
            rotary.SetModeSilently(true);
            Assert.Null(mode);
            Assert.True(rotary.SelectedMode.PositionMode);
            rotary.SelectedMode = rotary.ModeOptions[0];
            // Choosing the first option reports the rotary's index together with a position mode
            // of false.
            Assert.Equal("3 False", mode);
        }
    }
}

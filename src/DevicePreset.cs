using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenviFen
{
    /// <summary>
    /// Portable snapshot of the device configuration, serialized to a .pehub.json file.
    /// Device-agnostic by design: every field is plain integers so the file round-trips between
    /// bodies of different sizes (the device clamps/restricts values to what it supports).
    /// New fields must always be added with a safe default and never removed/renamed once
    /// released, so older files keep importing.
    /// </summary>
    public sealed class DevicePreset
    {
        /// <summary>
        /// Written into every exported file so an import can recognise a preset by this tag.
        /// </summary>
        public const string ExpectedFormat = "IxveZa-Preset";
        /// <summary>
        /// Older files carry this tag instead and still need to be accepted on import.
        /// </summary>
        public const string LegacyFormat = "PE-DeviceHub-Preset";
        /// <summary>
        /// Bump only when the layout changes in a way older readers cannot handle; new fields with
        /// defaults do not need a bump.
        /// </summary>
        public const int CurrentFormatVersion = 1;

        /// <summary>
        /// Field initializers give a new instance the current tag and version, so an export needs
        /// no extra setup.
        /// </summary>
        public string Format = ExpectedFormat;
        public int FormatVersion = CurrentFormatVersion;
        public string ExportedUtc;
        public string DeviceName;
        public string FirmwareVersion;

        public AnalogSection Analog;
        public LaunchSection Launch;
        public BrakeSection BrakeMagic;
        public BrakeHoldSection BrakeHold;
        public BiteAdjustSection BiteAdjust;
        public AutoButtonSection AutoButton;
        public MouseSection Mouse;
        /// <summary>
        /// Raw per-rotary mode bytes, copied as they are; no length is fixed here.
        /// </summary>
        public byte[] RotaryModes;
        public List<CombiSection> Combi;
        public AdvSection Adv;
        public NamesSection Names;

        public sealed class AnalogSection
        {
            public int ModeType;     // 0 master-slave, 1 combined, 2 button, 3 throttle & brake
            public int ActivePreset; // 0..2
            public int MasterChannel; // SisoChanSettings master slot 0..7
            public int Activation;   // activation point 0..10000
            /// <summary>
            /// Exactly three entries, one per preset slot, matching the 0..2 range of ActivePreset.
            /// </summary>
            public int[] PresetBites; // exactly 3
        }

        public sealed class LaunchSection
        {
            public bool Enabled;
            public int ButtonIdx;   // 255 = none
            public int BitePoint;   // analog %
            public int ReleaseMs;   // 0..5000
            public bool AdjustEnabled;
            public byte[] AdjustInputs; // exactly 8, 255 = none
        }

        public sealed class BrakeSection
        {
            public bool Enabled;
            public int ButtonIdx;
            public int Level;       // analog %
            public bool AdjustEnabled;
            /// <summary>
            /// 255 means no input assigned; defaulting to it keeps a file without these fields from
            /// binding input 0.
            /// </summary>
            public int IncIdx = 255;
            public int DecIdx = 255;
        }

        public sealed class BrakeHoldSection
        {
            public bool Enabled;
            public int Level;        // hundredths of % (0..10000)
            public int SpeedKmh;     // 0..255
        }

        public sealed class BiteAdjustSection
        {
            public bool Enabled;
            public byte[] Inputs;    // exactly 8, each 0..(limit-1) or 255 = none
        }

        public sealed class AutoButtonSection
        {
            public bool Enabled;
            public int SpeedKmh;     // 0..255
        }

        public sealed class MouseSection
        {
            public bool Enabled;
            public int FunkyIndex;   // 0..5
        }

        public sealed class CombiSection
        {
            public int Inst;
            public bool Enabled;
            public byte Mode;        // 0 absolute, 1 dual, 2 single, 3 FN
            public byte RotaryIdx;   // 0..7
            public byte Slots;       // layer count; device clamps
            public byte InputCount;  // input count; device clamps
            public byte[] Inputs;    // up to 20, 255 = none
            /// <summary>
            /// Layer and function overrides default to 255 (none), so older files that lack them
            /// leave the device unchanged.
            /// </summary>
            public byte LayerCw = 255;
            public byte LayerCcw = 255;
            public byte Fn = 255;    // rotary function override, 255 = none
        }

        public sealed class AdvSection
        {
            public bool Enabled;
            public List<AdvBit> Bits;
        }

        public sealed class AdvBit
        {
            public int Idx;          // 0..23
            public int Mode;         // 0 normal, 1 toggle, 2 double latch, 3 multi-pulse, 4 linked multi-pulse, 5 double-shift
            public int Pulse;
            public int Target;
        }

        public sealed class NamesSection
        {
            public string[] Presets;                 // exactly 3
            /// <summary>
            /// Keyed by multi-link index; each array holds seven names, the main layer first and
            /// then layers 1 to 6.
            /// </summary>
            public Dictionary<int, string[]> MultiLink; // multiIdx -> [mainLayer, layer1..6] (7 names each)
        }
    }

    public partial class FenviFenControl
    {
        /// <summary>
        /// Does nothing when no export handler is wired; writing the file is left entirely to that
        /// handler.
        /// </summary>
        private void ExportPresetButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Settings == null || Settings.ExportPresetRequested == null)
                return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export device preset",
                Filter = "FenviFen Plugin preset (*.pehub.json)|*.pehub.json|JSON (*.json)|*.json",
                FileName = "device-preset.pehub.json"
            };
            if (dlg.ShowDialog() == true)
                Settings.ExportPresetRequested(dlg.FileName);
        }

        /// <summary>
        /// async void because it is a WPF event handler and must await the host message box.
        /// </summary>
        private async void ImportPresetButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Settings == null || Settings.ImportPresetRequested == null)
                return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import device preset",
                Filter = "FenviFen Plugin preset (*.pehub.json;*.json)|*.pehub.json;*.json|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true)
                return;

            // The import writes to the device and flash, so it always asks before calling the
            // handler.
            const string msg = "Import this preset and write it to the device?\n\n" +
                               "This overwrites the device's current settings (except sensor calibration) " +
                               "and saves them to flash.";
            if (await SimHub.Plugins.Styles.SHMessageBox.Show(msg, "Import preset",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) ==
                System.Windows.Forms.DialogResult.Yes)
            {
                // The handler is only invoked after an explicit Yes; Cancel, No or closing the box
                // all skip it.
                Settings.ImportPresetRequested(dlg.FileName);
            }
        }
    }
}

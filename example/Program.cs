using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DeviceStandIn;
using FenviFen;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using SimHub.Plugins.Devices;
using SimHub.Plugins.Devices.DeviceExtensions;

namespace Example
{
    /// <summary>
    /// Does the host's part: matches the device, creates the plug-in's device extension, feeds it
    /// game data every frame and shows its settings tab. F5 fires the plug-in's button actions, as
    /// a control mapped to them in SimHub would.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF needs a single-threaded apartment on the thread that creates windows.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            StandInDeviceList.Install(new StandInDevice());
            var device = new DeviceInstance
            {
                DeviceDescriptor = new DeviceDescriptor { DeviceTypeID = "166c2ed0-1eef-4da9-bcdb-8dbe43c5ced8", Brand = "Fennovik", Name = "TGRH Explorer" }
            };
            var extensions = new FenviFenFilter().GetExtensionsTypes(device)
                .Select(type => (DeviceExtension)Activator.CreateInstance(type)).ToList();
            string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxveZa.settings.json");
            var app = new Application();
            var pluginManager = new PluginManager();
            // Each delegate returns a constant, so on every frame the extensions see the same game
            // and the same values, such as a brake bias of 54.5.
            pluginManager.AttachDelegate("DataCorePlugin.CurrentGame", typeof(Program), () => "AssettoCorsaCompetizione");
            pluginManager.AttachDelegate("DataCorePlugin.GameData.BrakeBias", typeof(Program), () => 54.5);
            pluginManager.AttachDelegate("DataCorePlugin.GameData.ERSPercent", typeof(Program), () => 80.0);
            var data = new GameData { GameRunning = true, NewData = new StatusData { SpeedKmh = 60 } };

            foreach (DeviceExtension extension in extensions)
            {
                extension.LinkedDevice = device;
                // Every window's close handler rewrites this same file, so with several extensions
                // the last window closed decides what the next run loads.
                if (File.Exists(settingsPath))
                    extension.SetSettings(JToken.Parse(File.ReadAllText(settingsPath)), false);
                else
                    extension.LoadDefaultSettings();

                var window = new Window
                {
                    Title = extension.ExtentionTabTitle,
                    Width = 900,
                    Height = 800,
                    Content = new ScrollViewer { Content = extension.CreateSettingControl() }
                };
                window.KeyDown += (s, e) =>
                {
                    if (e.Key != Key.F5) return;
                    foreach (DynamicButtonAction action in extension.GetDynamicButtonActions())
                        action.Start(pluginManager, "Keyboard_F5");
                };
                var frames = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                // All the lambdas capture one GameData variable, so whatever DataUpdate changes
                // through ref carries into later ticks of every extension.
                frames.Tick += (s, e) => extension.DataUpdate(pluginManager, ref data);
                frames.Start();
                window.Closed += (s, e) =>
                {
                    frames.Stop();
                    extension.End(pluginManager);
                    File.WriteAllText(settingsPath, extension.GetSettings().ToString());
                };
                window.Show();
            }
            foreach (DeviceExtension extension in extensions)
                extension.Init(pluginManager);
            app.Run();
        }
    }
}

// Stand-in for SimHub (the host program): the device descriptions it hands to a device-extension
// filter, and the device-extension contract it drives.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using GameReaderCommon;
using Newtonsoft.Json.Linq;

namespace SimHub.Plugins.Devices
{
    public class DeviceDescriptor
    {
        public string DeviceTypeID { get; set; }
        public string Brand { get; set; }
        public string Name { get; set; }
    }

    public class DeviceInstance
    {
        public DeviceDescriptor DeviceDescriptor { get; set; }
        public string AutomaticName { get; set; }
    }
}

namespace SimHub.Plugins.Devices.DeviceExtensions
{
    public interface IDeviceExtensionFilter
    {
        IEnumerable<Type> GetExtensionsTypes(DeviceInstance device);
    }

    public abstract class DeviceExtension
    {
        public DeviceInstance LinkedDevice { get; set; }

        public abstract string ExtentionTabTitle { get; }

        public abstract void DataUpdate(PluginManager pluginManager, ref GameData data);

        public abstract void LoadDefaultSettings();

        public abstract JToken GetSettings();

        public abstract void SetSettings(JToken settings, bool isDefault);

        public abstract Control CreateSettingControl();

        public abstract IEnumerable<DynamicButtonAction> GetDynamicButtonActions();

        public abstract void Init(PluginManager pluginManager);

        public abstract void End(PluginManager pluginManager);
    }
}

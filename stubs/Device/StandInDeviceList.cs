// Stand-in for the device: the device list HidSharp enumerates, installed as DeviceList.Local so
// the plug-in finds the stand-in devices instead of real USB hardware.
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceStandIn
{
    public sealed class StandInDeviceList : DeviceList
    {
        private readonly List<StandInDevice> devices;

        private StandInDeviceList(IEnumerable<StandInDevice> devices)
        {
            this.devices = new List<StandInDevice>(devices);
        }

        /// <summary>
        /// Makes these devices the only ones HidSharp lists (none: no device is connected).
        /// DeviceList.Local has a non-public setter in HidSharp 2.6.4, hence the reflection.
        /// </summary>
        public static void Install(params StandInDevice[] devices)
        {
            typeof(DeviceList).GetProperty(nameof(Local)).GetSetMethod(true).Invoke(null, new object[] { new StandInDeviceList(devices) });
        }

        /// <summary>A device in its bootloader is not a HID device any more, so it drops off the list.</summary>
        public override IEnumerable<Device> GetAllDevices()
        {
            return devices.Where(d => !d.InBootloader).ToList();
        }

        public override bool AreDriversBeingInstalled => false;
    }
}

/*
 * Tests which devices FenviFenFilter offers its extension to, using a helper that builds a device
 * from a type id, brand and name and reports whether exactly one extension type came back.
 */
using System.Linq;
using SimHub.Plugins.Devices;
using Xunit;

namespace FenviFen.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// Every returned type must be named IxveZa, so true means that single extension was
        /// offered and false means the device was refused.
        /// </summary>
        private static bool Matches(string typeId, string brand, string name)
        {
            var device = new DeviceInstance { DeviceDescriptor = new DeviceDescriptor { DeviceTypeID = typeId, Brand = brand, Name = name } };
            var types = new FenviFenFilter().GetExtensionsTypes(device).ToList();
            Assert.All(types, t => Assert.Equal("IxveZa", t.Name));
            return types.Count == 1;
        }

        [Fact]
        public void MatchesByTypeIdBrandOrName()
        {
            Assert.True(Matches("166C2ED0-1EEF-4DA9-BCDB-8DBE43C5CED8-rev2", "Other", "Wheel"));
            Assert.True(Matches(null, "FENNOVIK", "Wheel"));
            Assert.True(Matches("", null, "My fennovik numpad"));
            Assert.False(Matches("166c2ed0", "Other", "Wheel"));
            Assert.Empty(new FenviFenFilter().GetExtensionsTypes(new DeviceInstance()));
        }

        [Fact]
        public void ExcludedModelsAreRefusedEvenWithTheTypeId()
        {
            // A matching type id does not override an exclusion: the name PDU-5 Pro or the brand
            // Fennovik LED_Brow refuses the device, while PDU 6 is still accepted.
            Assert.False(Matches("166c2ed0-1eef-4da9-bcdb-8dbe43c5ced8", "Fennovik", "PDU-5 Pro"));
            Assert.False(Matches(null, "Fennovik LED_Brow", "Bar"));
            Assert.True(Matches(null, "Fennovik", "PDU 6"));
        }
    }
}

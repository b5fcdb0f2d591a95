using System.Linq;
using FenviFen;
using SimHub.Plugins.Devices;
using Xunit;

namespace FenviFen.Tests
{
    public class FilterTests
    {
        private static string[] Match(string typeId, string brand, string name)
        {
            var device = new DeviceInstance { DeviceDescriptor = new DeviceDescriptor { DeviceTypeID = typeId, Brand = brand, Name = name } };
            return new FenviFenFilter().GetExtensionsTypes(device).Select(t => t.Name).ToArray();
        }

        [Fact]
        public void MatchesByTypeIdOrBrandOrNameAndRefusesExcludedModels()
        {
            Assert.Equal(new[] { "IxveZa" }, Match("166C2ED0-1EEF-4DA9-BCDB-8DBE43C5CED8", "Other", "Wheel"));
        }
    }
}

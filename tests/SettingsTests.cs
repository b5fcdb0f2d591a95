/*
 * Checks that FenviFenSettings round-trips through Json.NET. Persisted members keep their values,
 * while live device state such as BitePoint, FirmwareVersion and HasUnsavedChanges is left out of
 * the JSON and comes back at its defaults.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenviFen.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PersistedMembersSurviveJsonAndLiveStateDoesNot()
        {
            var settings = new FenviFenSettings
            {
                FirmwareManifestUrl = "http://127.0.0.1:1/fw.json",
                DashTheme = "Red",
                DashLowerLeft = "link:1",
                DashControlEnabled = false,
                DashSelectedItems = new List<string> { "tc", "abs" },
                AnalogPresetNames = new[] { "GT3", "LMP" },
                MultiLinkPositionNames = new Dictionary<int, string[]> { { 1, new[] { "WET", "DRY" } } },
                MultiLinkTitles = new Dictionary<int, string> { { 0, "TC" } },
                BitePoint = 4200,
                FirmwareVersion = "3.1.0",
                HasUnsavedChanges = true
            };

            JToken json = JToken.FromObject(settings);
            // BitePoint must be absent from the serialized form, not just reset on load.
            Assert.Null(json["BitePoint"]);
            var back = json.ToObject<FenviFenSettings>();

            Assert.Equal("http://127.0.0.1:1/fw.json", back.FirmwareManifestUrl);
            Assert.Equal("Red", back.DashTheme);
            Assert.Equal("link:1", back.DashLowerLeft);
            Assert.False(back.DashControlEnabled);
            Assert.Equal(new[] { "tc", "abs" }, back.DashSelectedItems);
            Assert.Equal(new[] { "GT3", "LMP" }, back.AnalogPresetNames);
            Assert.Equal(new[] { "WET", "DRY" }, back.MultiLinkPositionNames[1]);
            Assert.Equal("TC", back.MultiLinkTitles[0]);
            // The live fields come back at their defaults: 0, "Unknown" and false, even though the
            // source object held 4200, "3.1.0" and true.
            Assert.Equal(0, back.BitePoint);
            Assert.Equal("Unknown", back.FirmwareVersion);
            Assert.False(back.HasUnsavedChanges);
        }
    }
}

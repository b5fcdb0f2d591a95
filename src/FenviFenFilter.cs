using System;
using System.Collections.Generic;
using SimHub.Plugins.Devices.DeviceExtensions;

namespace FenviFen
{
    public class FenviFenFilter : IDeviceExtensionFilter
    {
        /// <summary>
        /// SimHub device-type GUID for the supported devices — the bundled
        /// TGRH_EXPLORER.ron connected device. Hyphenated hex lets SimHub's descriptor
        /// Guid.Parse find it. Matching by type ID keeps us working if the device is renamed.
        /// </summary>
        private const string TgrhDeviceTypeIdPrefix = "166c2ed0-1eef-4da9-bcdb-8dbe43c5ced8";

        public IEnumerable<Type> GetExtensionsTypes(SimHub.Plugins.Devices.DeviceInstance device)
        {
            var descriptor = device?.DeviceDescriptor;
            if (descriptor == null)
                yield break;

            // A null type ID becomes empty, so StartsWith never throws and simply fails to match.
            bool typeMatch = (descriptor.DeviceTypeID ?? string.Empty)
                .StartsWith(TgrhDeviceTypeIdPrefix, StringComparison.OrdinalIgnoreCase);

            // Matching by brand or name as well covers devices whose descriptor has a different
            // type ID.
            bool nameMatch = ContainsFennovik(descriptor.Brand) || ContainsFennovik(descriptor.Name);

            // Exclusions win over both matches, so an excluded model never gets the extension,
            // even with the right type ID.
            if ((typeMatch || nameMatch) && !IsExcluded(descriptor))
                yield return typeof(IxveZa);
        }

        private static bool ContainsFennovik(string s)
        {
            // A case-insensitive substring match, so the brand anywhere in the text counts.
            return !string.IsNullOrEmpty(s) && s.IndexOf("Fennovik", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Products that match the brand/TGRH device-type ID but are NOT FenviFen
        // bodies (for example the PDU5/PDU7 pedal units and LED bars). Match case-insensitively on a
        // normalized name/brand so spaces, dashes and underscores do not matter.
        private static readonly string[] ExcludedModels =
        {
            "pdu5",
            "pdu7",
            "ledbrow"
        };

        private static bool IsExcluded(SimHub.Plugins.Devices.DeviceDescriptor d)
        {
            // The separator keeps the end of the name and the start of the brand from joining into
            // a false token.
            string haystack = Normalize(d.Name) + "|" + Normalize(d.Brand);
            foreach (var token in ExcludedModels)
            {
                // An ordinal match is enough because both the tokens and the haystack are already
                // lower-case.
                if (haystack.IndexOf(token, StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            // For example, "PDU-5 Pro" becomes "pdu5pro", which contains "pdu5".
            return s.ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
        }
    }
}

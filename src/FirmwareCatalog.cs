using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FenviFen
{
    /// <summary>
    /// Reads the update manifests, downloads images and checks them. A firmware image may end in
    /// ASCII "FCRC" and a CRC-32 (zlib/IEEE, little-endian) of every byte before those 8 bytes, and
    /// may carry an identity record anywhere: ASCII "FVID", the PID as u16 little-endian, a length
    /// byte, then that many ASCII bytes of the product name.
    /// </summary>
    public static class FirmwareCatalog
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Dash and plug-in manifests: one release, filled by name by Newtonsoft.Json.</summary>
        public sealed class FlatRelease
        {
            public string Version;
            public string Url;
        }

        /// <summary>
        /// True when candidate's dotted version is higher than current's, compared as numbers. A
        /// current that doesn't parse (such as "Unknown") is older than any candidate that does.
        /// </summary>
        public static bool IsNewer(string candidate, string current)
        {
            int[] cand = ParseVersion(candidate);
            if (cand == null) return false;
            int[] cur = ParseVersion(current);
            if (cur == null) return true;
            for (int i = 0; i < Math.Max(cand.Length, cur.Length); i++)
            {
                int a = i < cand.Length ? cand[i] : 0;
                int b = i < cur.Length ? cur[i] : 0;
                if (a != b) return a > b;
            }
            return false;
        }

        private static int[] ParseVersion(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            string[] parts = s.Trim().Split('.');
            var result = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], out result[i]) || result[i] < 0) return null;
            return result;
        }

        /// <summary>Firmware manifest: product name (matched case-insensitively) -> entry.</summary>
        public static async Task<Dictionary<string, FirmwareEntry>> FetchAsync(string manifestUrl)
        {
            string json = await http.GetStringAsync(manifestUrl).ConfigureAwait(false);
            var parsed = JsonConvert.DeserializeObject<Dictionary<string, FirmwareEntry>>(json);
            return parsed == null
                ? new Dictionary<string, FirmwareEntry>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, FirmwareEntry>(parsed, StringComparer.OrdinalIgnoreCase);
        }

        public static async Task<FlatRelease> FetchManifestAsync(string url)
        {
            string json = await http.GetStringAsync(url).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<FlatRelease>(json);
        }

        /// <summary>A relative bin is resolved against the manifest's address, an absolute one kept; null when empty.</summary>
        public static Uri ResolveBinUrl(string manifestUrl, string bin)
        {
            if (string.IsNullOrWhiteSpace(bin)) return null;
            return new Uri(new Uri(manifestUrl), bin);
        }

        public static async Task<byte[]> DownloadBinAsync(Uri uri)
        {
            using (HttpResponseMessage response = await http.GetAsync(uri).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        public static bool LooksLikeCrcImage(byte[] image)
        {
            return image != null && image.Length >= 8 && IndexOf(image, "FCRC", image.Length - 8) == image.Length - 8;
        }

        public static bool VerifyCrc(byte[] image)
        {
            if (!LooksLikeCrcImage(image)) return false;
            int n = image.Length - 8;
            uint stored = (uint)(image[n + 4] | image[n + 5] << 8 | image[n + 6] << 16 | image[n + 7] << 24);
            return Crc32(image, n) == stored;
        }

        public static bool TryReadIdentity(byte[] image, out int pid, out string name)
        {
            pid = 0;
            name = null;
            int at = image == null ? -1 : IndexOf(image, "FVID", 0);
            if (at < 0 || at + 7 > image.Length) return false;
            int len = image[at + 6];
            if (at + 7 + len > image.Length) return false;
            pid = image[at + 4] | (image[at + 5] << 8);
            name = Encoding.ASCII.GetString(image, at + 7, len);
            return true;
        }

        private static int IndexOf(byte[] data, string marker, int start)
        {
            for (int i = start; i + marker.Length <= data.Length; i++)
            {
                int k = 0;
                while (k < marker.Length && data[i + k] == marker[k]) k++;
                if (k == marker.Length) return i;
            }
            return -1;
        }

        private static uint Crc32(byte[] data, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }
    }
}

/*
 * Tests FirmwareCatalog and FirmwareUpdater. The tests cover version ordering and fetching a
 * manifest and a binary from a loopback HTTP server. They also cover resolving a binary's address
 * against its manifest, checking a CRC trailer, reading the identity record inside an image, and
 * an update that stops when no bootloader appears. The server test runs in order: fetch, look up
 * the entry, resolve its Bin, then download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace FenviFen.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// The image is 1, 2, then FVID, then 0x19 0xCB, a length byte of 13, the 13 bytes of "TGRH
        /// Explorer", and a trailing 3, which leaves room to cut the record short.
        /// </summary>
        private static readonly byte[] Image = new byte[] { 1, 2 }.Concat(Encoding.ASCII.GetBytes("FVID"))
            .Concat(new byte[] { 0x19, 0xCB, 13 }).Concat(Encoding.ASCII.GetBytes("TGRH Explorer")).Concat(new byte[] { 3 }).ToArray();

        [Fact]
        public void VersionsCompareAsNumbers()
        {
            // Versions compare part by part as numbers, so 10 beats 9. A missing part does not
            // make "3.0" newer than "3.0.0". Any version is newer than "Unknown", but "Unknown" is
            // never newer than a version.
            Assert.True(FirmwareCatalog.IsNewer("3.0.10", "3.0.9"));
            Assert.True(FirmwareCatalog.IsNewer("3.1", "3.0.9"));
            Assert.False(FirmwareCatalog.IsNewer("3.0", "3.0.0"));
            Assert.False(FirmwareCatalog.IsNewer("3.0.1", "3.0.2"));
            Assert.True(FirmwareCatalog.IsNewer("3.0.1", "Unknown"));
            Assert.False(FirmwareCatalog.IsNewer("Unknown", "3.0.1"));
        }

        [Fact]
        public async Task ManifestsAndImagesAreFetchedFromTheServer()
        {
            int port;
            // Binding port 0 asks the OS for a free port, which is read and released so that
            // HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string root = "http://127.0.0.1:" + port + "/";
            var files = new Dictionary<string, byte[]>
            {
                { "/fw/manifest.json", Encoding.UTF8.GetBytes("{\"TGRH EXPLORER\": {\"Version\": \"3.2.0\", \"Bin\": \"bins/tgrh.bin\", \"Notes\": \"Faster\"}}") },
                { "/fw/bins/tgrh.bin", Image },
                { "/dash.json", Encoding.UTF8.GetBytes("{\"Version\": \"1.4\", \"Url\": \"dash.zip\"}") }
            };
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(root);
                listener.Start();
                Task serving = Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        // Stopping or disposing the listener makes GetContext throw, and the loop
                        // returns instead of faulting the task.
                        try { context = listener.GetContext(); }
                        catch (HttpListenerException) { return; }
                        catch (ObjectDisposedException) { return; }
                        byte[] body;
                        if (files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        else
                            context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                });

                var catalog = await FirmwareCatalog.FetchAsync(root + "fw/manifest.json");
                // The manifest key is "TGRH EXPLORER", so finding it as "TGRH Explorer" shows that
                // the lookup ignores case.
                FirmwareEntry entry = catalog["TGRH Explorer"];
                Assert.Equal(new[] { "3.2.0", "Faster" }, new[] { entry.Version, entry.Notes });
                // The relative Bin "bins/tgrh.bin" resolves against the manifest's folder, fw/,
                // and not against the server root.
                Uri bin = FirmwareCatalog.ResolveBinUrl(root + "fw/manifest.json", entry.Bin);
                Assert.Equal(root + "fw/bins/tgrh.bin", bin.ToString());
                Assert.Equal(Image, await FirmwareCatalog.DownloadBinAsync(bin));
                // An unknown path gets a 404 from the loop above, and DownloadBinAsync turns that
                // into HttpRequestException.
                await Assert.ThrowsAsync<HttpRequestException>(() => FirmwareCatalog.DownloadBinAsync(new Uri(root + "fw/none.bin")));

                var dash = await FirmwareCatalog.FetchManifestAsync(root + "dash.json");
                Assert.Equal(new[] { "1.4", "dash.zip" }, new[] { dash.Version, dash.Url });
                listener.Stop();
            }
        }

        [Fact]
        public void BinAddressesResolveAgainstTheManifest()
        {
            Assert.Equal("https://cdn.example/x.bin", FirmwareCatalog.ResolveBinUrl("http://127.0.0.1/a/m.json", "https://cdn.example/x.bin").ToString());
            // A leading slash resolves to the host root and drops /a/. An absolute Bin is kept as
            // given, and a blank one yields null.
            Assert.Equal("http://127.0.0.1/x.bin", FirmwareCatalog.ResolveBinUrl("http://127.0.0.1/a/m.json", "/x.bin").ToString());
            Assert.Null(FirmwareCatalog.ResolveBinUrl("http://127.0.0.1/a/m.json", " "));
        }

        [Fact]
        public void CrcTrailerIsRecognisedAndChecked()
        {
            // CRC-32 of "123456789" is 0xCBF43926.
            byte[] good = Encoding.ASCII.GetBytes("123456789FCRC").Concat(new byte[] { 0x26, 0x39, 0xF4, 0xCB }).ToArray();
            // The trailer is the FCRC marker followed by the CRC of the preceding bytes, stored
            // low byte first.
            Assert.True(FirmwareCatalog.LooksLikeCrcImage(good));
            Assert.True(FirmwareCatalog.VerifyCrc(good));
            // Flipping one bit of the payload byte '4' leaves the marker intact but breaks the
            // checksum.
            good[3] ^= 0x10;
            Assert.False(FirmwareCatalog.VerifyCrc(good));
            Assert.False(FirmwareCatalog.LooksLikeCrcImage(Image));
        }

        [Fact]
        public void IdentityRecordIsFoundOrRefusedWhenCutShort()
        {
            Assert.True(FirmwareCatalog.TryReadIdentity(Image, out int pid, out string name));
            // The two bytes after FVID read low byte first, so 0x19, 0xCB gives 0xCB19. The next
            // byte, 13, is the name length.
            Assert.Equal(0xCB19, pid);
            Assert.Equal("TGRH Explorer", name);
            // Dropping the last 3 bytes leaves only 11 of the 13 name bytes, so the record is
            // refused.
            Assert.False(FirmwareCatalog.TryReadIdentity(Image.Take(Image.Length - 3).ToArray(), out _, out _));
            Assert.False(FirmwareCatalog.TryReadIdentity(Encoding.ASCII.GetBytes("no record"), out _, out _));
        }

        [Fact]
        public async Task UpdateIsCancelledWhenNoBootloaderAppearsAndTheUserDeclines()
        {
            var statuses = new List<string>();
            int prompts = 0;
            var updater = new FirmwareUpdater(statuses.Add, _ => { }, _ => { }, "none.bin",
                                              () => { prompts++; return Task.FromResult(false); });
            FirmwareUpdateResult result = await updater.RunAsync();
            Assert.False(result.Success);
            Assert.Contains("cancelled", result.Message);
            // Declining the single prompt ends the run after one status line, with a message that
            // mentions cancellation.
            Assert.Equal(1, prompts);
            Assert.Equal(new[] { "Waiting for bootloader…" }, statuses);
        }
    }
}

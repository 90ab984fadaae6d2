/*
 * Starts the built upload server project as a child dotnet process on a free loopback port, with a
 * known key and a temporary storage folder. IClassFixture shares one server among all tests in the
 * class. Each test fills the upload tab, clicks upload, pumps messages until the button is enabled
 * again, and then checks the result text, the captions, the private _lastViewerUrl field and the
 * files the server stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace JalnoRen.Tests
{
    /// <summary>Starts the built stand-in model server (stubs/UploadServer) on a free loopback port.</summary>
    public sealed class UploadServerFixture : IDisposable
    {
        /// <summary>
        /// Passed as --ApiKey; the server accepts only an Authorization header of "Bearer " plus
        /// this value.
        /// </summary>
        public const string Key = "test-key";
        public readonly string Storage = Path.Combine(Path.GetTempPath(), "jalnoren-uploads-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process _server;

        public UploadServerFixture()
        {
            // Climbs from the test output folder until it reaches the folder holding the solution
            // file.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "JalnoRen.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Picks the newest UploadServer.dll under any build configuration, so an older build
            // is not used. The server must already be built, or First throws.
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "UploadServer", "bin"), "UploadServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // The options go through the server's command-line configuration; the warning log
            // level keeps test output quiet.
            _server = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{dll}\" --urls {Url} --ApiKey {Key} --StoragePath \"{Storage}\" --Logging:LogLevel:Default=Warning")
            { UseShellExecute = false });

            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (true)
            {
                // Retries the connection every 200 ms. The exception filter lets SocketException
                // escape once the deadline passes or the server exits, which fails the fixture.
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (DateTime.Now < deadline && !_server.HasExited) { System.Threading.Thread.Sleep(200); }
            }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port; stopping the listener releases
            // it. The unreachable-server test uses the same call to get an address where nothing
            // listens.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waits for the process to exit before deleting the storage folder.
            _server.Kill();
            _server.WaitForExit();
            if (Directory.Exists(Storage)) Directory.Delete(Storage, true);
        }
    }

    public class UploadTabTests : FormHarness, IClassFixture<UploadServerFixture>
    {
        private readonly UploadServerFixture _server;

        public UploadTabTests(UploadServerFixture server)
        {
            _server = server;
        }

        /// <summary>Fills tab 2 for an upload of a new model and its .mind file, as a user does.</summary>
        private (byte[] glb, byte[] mind) Fill(MainInstallerForm form, string serverUrl, string key, string slug)
        {
            // Random bytes for each run, so the byte comparisons prove these exact files reached
            // the server.
            byte[] glb = Guid.NewGuid().ToByteArray(), mind = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(Home, "model.glb"), glb);
            File.WriteAllBytes(Path.Combine(Home, "target.mind"), mind);
            Field<TextBox>(form, "_txtServerUrl").Text = serverUrl;
            Field<TextBox>(form, "_txtApiKey").Text = key;
            SelectTab(form, 1);
            // Paths are typed straight into the fields instead of going through the file dialogs.
            Field<TextBox>(form, "_txtGlbPath").Text = Path.Combine(Home, "model.glb");
            Field<TextBox>(form, "_txtMindPath").Text = Path.Combine(Home, "target.mind");
            Field<TextBox>(form, "_txtTitle").Text = "Tower B";
            // The server uses the slug as the name of the folder under Storage.
            Field<TextBox>(form, "_txtSlug").Text = slug;
            return (glb, mind);
        }

        private static string Upload(MainInstallerForm form)
        {
            Button upload = Field<Button>(form, "_btnUpload");
            upload.PerformClick();
            // Returns once the button is enabled again; pumping messages lets the upload's
            // continuation run on the UI thread.
            PumpUntil(() => upload.Enabled);
            return Field<TextBox>(form, "_txtUploadResult").Text;
        }

        [Fact]
        public void Upload_SendsModelMindAndFields_AndKeepsViewerLink()
        {
            Ui(form =>
            {
                var (glb, mind) = Fill(form, _server.Url, UploadServerFixture.Key, "tower-b");
                string result = Upload(form);

                // The result text starts with the status line, then CRLF, then the response body.
                Assert.StartsWith("HTTP 200\r\n", result);
                Assert.Contains("\"viewerUrl\":\"" + _server.Url + "/", result);
                Assert.Equal(new[] { "PELNOVIO-XR Publish OK" }, Captions);
                Assert.StartsWith(_server.Url + "/", Field<string>(form, "_lastViewerUrl"));
                string stored = Path.Combine(_server.Storage, "tower-b");
                Assert.Equal(glb, File.ReadAllBytes(Path.Combine(stored, "model.glb")));
                Assert.Equal(mind, File.ReadAllBytes(Path.Combine(stored, "target.mind")));
                // Keys follow the server's field order. Scale, rotation and spawn were not set by
                // Fill, so these are the form's own values.
                Assert.Equal("{\"title\":\"Tower B\",\"slug\":\"tower-b\",\"scale\":\"1.0\",\"rotation\":\"0\",\"spawn_x\":\"0\",\"spawn_y\":\"1.6\",\"spawn_z\":\"4.5\"}",
                    File.ReadAllText(Path.Combine(stored, "fields.json")));
            });
        }

        [Fact]
        public void Upload_WithoutGlb_ShowsItsMessageAndSendsNothing()
        {
            Ui(form =>
            {
                Fill(form, _server.Url, UploadServerFixture.Key, "no-glb");
                // Points at a file that does not exist, which should stop the upload before
                // anything is sent.
                Field<TextBox>(form, "_txtGlbPath").Text = Path.Combine(Home, "missing.glb");
                Field<Button>(form, "_btnUpload").PerformClick();

                Assert.Equal(new[] { "PELNOVIO-XR" }, Captions);
                // The result box still shows the text it started with.
                Assert.StartsWith("Sẵn sàng", Field<TextBox>(form, "_txtUploadResult").Text);
            });
            Assert.False(Directory.Exists(Path.Combine(_server.Storage, "no-glb")));
        }

        [Fact]
        public void Upload_WithWrongKey_ShowsRefusalAndKeepsNoLink()
        {
            Ui(form =>
            {
                // The server answers 401, which produces no dialog and stores no viewer link.
                Fill(form, _server.Url, "wrong-key", "wrong-key");
                string result = Upload(form);

                Assert.StartsWith("HTTP 401\r\n", result);
                Assert.Contains("error", result);
                Assert.Empty(Captions);
                Assert.Null(Field<string>(form, "_lastViewerUrl"));
            });
        }

        [Fact]
        public void Upload_ToUnreachableServer_ShowsConnectionError()
        {
            Ui(form =>
            {
                // A port that was just released, so the connection is refused; the button must
                // still be enabled again afterwards.
                Fill(form, "http://127.0.0.1:" + UploadServerFixture.FreePort(), UploadServerFixture.Key, "unreachable");
                string result = Upload(form);

                Assert.StartsWith("Lỗi kết nối API: ", result);
                Assert.True(Field<Button>(form, "_btnUpload").Enabled);
            });
        }

        [Fact]
        public void OpenViewerLink_BeforeUploadShowsItsMessage_AfterUploadHandsLinkToBrowser()
        {
            Ui(form =>
            {
                Button viewer = Find<Button>(form, "Mở link Trình xem AR/VR ↗");
                Fill(form, _server.Url, UploadServerFixture.Key, "viewer");
                // Clicked before any upload, this shows a message and hands nothing to the
                // browser.
                viewer.PerformClick();
                Assert.Equal(new[] { "PELNOVIO-XR" }, Captions);
                Assert.Null(Handed("xdg-open"));

                Upload(form);
                viewer.PerformClick();
                string handed = WaitHanded("xdg-open");
                // The browser receives exactly the link stored from the server's reply.
                Assert.Equal(Field<string>(form, "_lastViewerUrl"), handed);
                Assert.StartsWith(_server.Url + "/", handed);
            });
        }
    }
}

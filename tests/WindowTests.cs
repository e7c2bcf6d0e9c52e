/*
 * Drives the full launcher window end to end through Launcher with --offscreen, each test
 * publishing its own repository and speaking the page protocol as JSON lines. A test sends
 * "ready", then waits for posted messages such as init, settings, state, content, client and
 * server, often using a returned line index to look only at later lines. Page actions (repair,
 * retry, renderer, closeOnPlay, links, minimize, drag, close, screenshot) are sent the same way.
 * Files the launcher writes under its Home, or into the game folder, are checked after "close"
 * makes it exit.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MuUpdate;
using Xunit;

namespace MuLauncher.Tests
{
    /// <summary>MainForm's jobs, run through the WebView2 stand-in as the README starts it.</summary>
    public class WindowTests : IClassFixture<Repository>
    {
        /// <summary>
        /// A fragment matching any state message in the ready phase.
        /// </summary>
        private const string Ready = "\"phase\":\"ready\"";
        private readonly Repository _repo;
        public WindowTests(Repository repo) { _repo = repo; }

        private Launcher Open(string name, string dir, Connect connect = null)
        {
            string url = _repo.Publish(name, Repository.SampleGame(), null, connect);
            // The arguments are joined with plain spaces, so the folder and URL go in unquoted.
            return new Launcher("--offscreen --dir " + dir + " --base-url " + url);
        }

        [Fact]
        public void ReadySendsEverythingThePageShows()
        {
            // The listener never accepts; an open port is enough for the server message to report
            // online:true.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string dir = Repository.Temp();
            using (var window = Open("window-ready", dir, new Connect { host = "127.0.0.1", port = ((IPEndPoint)server.LocalEndpoint).Port }))
            {
                // Written before "ready" so the settings message reads it: "mobile" shows up as
                // renderer 1.
                string renderer = Path.Combine(window.Home, ".config/Godot/app_userdata/MU Client — Godot-C#/renderer.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(renderer));
                File.WriteAllText(renderer, "[rendering]\nrenderer/rendering_method=\"mobile\"\n");
                window.Send("{\"type\":\"ready\"}");
                // Init reports the full game folder and closeOnPlay defaulting to true.
                window.WaitFor("\"type\":\"init\"", "\"dir\":\"" + dir + "\"", "\"closeOnPlay\":true");
                window.WaitFor("\"type\":\"settings\"", "\"renderer\":1");
                int ready = window.WaitFor(Ready, "\"canPlay\":true");
                window.WaitFor("\"type\":\"content\"", "Parche 1.4", "\"hero\":\"content/hero?");
                // Searched only from the ready line on. The stamp is the first eight characters of
                // the published build id.
                window.WaitFor(ready, "\"type\":\"client\"", "\"stamp\":\"3f9c2a7b\"");
                window.WaitFor("\"type\":\"server\"", "\"online\":true", "\"name\":\"MU Sur\"");
                window.Send("{\"type\":\"close\"}");
                Assert.True(window.Exits());
            }
            server.Stop();
            // The update applied to the game folder persists after the window closes.
            Assert.True(File.Exists(Path.Combine(dir, "Data/items.txt")));
        }

        [Fact]
        public void RetryAndRepairStartOneUpdateAtATime()
        {
            string dir = Repository.Temp();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // Without connect in latest.json the server comes from server.cfg.
            File.WriteAllText(Path.Combine(dir, "server.cfg"), "[connect]\nhost=127.0.0.1\nport=" + ((IPEndPoint)server.LocalEndpoint).Port + "\n");
            using (var window = Open("window-retry", dir))
            {
                window.Send("{\"type\":\"ready\"}");
                int ready = window.WaitFor(Ready);
                // The run ends after the server's status that follows it.
                ready = window.WaitFor(ready, "\"type\":\"server\"", "\"online\":true");
                File.WriteAllText(Path.Combine(dir, "Data/items.txt"), "roto");
                window.Send("{\"type\":\"repair\"}");
                // Repair and retry arrive back to back. The assertion below shows only one new
                // checking phase starts.
                window.Send("{\"type\":\"retry\"}");
                int second = window.WaitFor(ready + 1, Ready);
                window.Send("{\"type\":\"close\"}");
                Assert.True(window.Exits());
                Assert.Single(window.Lines.Skip(ready + 1), l => l.Contains("\"phase\":\"checking\""));
                Assert.True(second > ready);
            }
            server.Stop();
            // The repair run replaced the damaged items.txt.
            Assert.NotEqual("roto", File.ReadAllText(Path.Combine(dir, "Data/items.txt")));
        }

        [Fact]
        public void RendererAndCloseOnPlayAreSaved()
        {
            using (var window = Open("window-settings", Repository.Temp()))
            {
                // An FSR scale needs Forward+.
                string graphics = Path.Combine(window.Home, ".config/Godot/app_userdata/MU Client — Godot-C#/graphics.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(graphics));
                File.WriteAllText(graphics, "[graphics]\nrender_scale=3\n");
                window.Send("{\"type\":\"ready\"}");
                // With renderer 0 the saved scale of 3 is reported as not usable.
                int first = window.WaitFor("\"type\":\"settings\"", "\"renderer\":0", "\"scaleEnabled\":false");
                window.Send("{\"type\":\"renderer\",\"value\":2}");
                // Renderer 2 makes the scale usable and, per the assertion after exit, is saved as
                // forward_plus.
                window.WaitFor(first + 1, "\"type\":\"settings\"", "\"renderer\":2", "\"scaleEnabled\":true");
                window.Send("{\"type\":\"closeOnPlay\",\"value\":false}");
                // Waits for the run to finish before closing, so the assertions see its final
                // files.
                window.WaitFor(Ready);
                window.Send("{\"type\":\"close\"}");
                Assert.True(window.Exits());
                Assert.Contains("renderer/rendering_method=\"forward_plus\"", File.ReadAllText(Path.Combine(window.Home, ".config/Godot/app_userdata/MU Client — Godot-C#/renderer.cfg")));
                // settings.json holds only closeOnPlay, written as the page sent it.
                Assert.Equal("{\"closeOnPlay\":false}", File.ReadAllText(window.Local("settings.json")));
            }
        }

        [Fact]
        public void FolderAndLinksAreHandedOn()
        {
            string dir = Repository.Temp();
            using (var window = Open("window-links", dir))
            {
                window.Send("{\"type\":\"ready\"}");
                int ready = window.WaitFor(Ready);
                // Opening the folder runs the explorer command, which logs the folder to
                // EXPLORER_LOG set by Launcher.
                window.Send("{\"type\":\"openFolder\"}");
                window.Send("{\"type\":\"openNews\",\"index\":7}");
                // A news index and an unknown link post no error. The Single assertion shows only
                // the "web" link produces one.
                window.Send("{\"type\":\"open\",\"link\":\"ninguno\"}");
                // Mono reaches no browser: a known link gets as far as Process.Start, which fails.
                window.Send("{\"type\":\"open\",\"link\":\"web\"}");
                int error = window.WaitFor(ready, "\"title\":\"Algo salió mal\"", "\"canPlay\":true");
                window.Send("{\"type\":\"close\"}");
                Assert.True(window.Exits());
                Assert.Single(window.Lines.Skip(ready), l => l.Contains("Algo salió mal"));
                Assert.Equal(dir + "\n", File.ReadAllText(Path.Combine(window.Home, "explorer.log")));
            }
        }

        [Fact]
        public void MinimizeAndDragAnswerAndCloseWaitsForApplying()
        {
            string game = Repository.SampleGame();
            // Many copies of one object make applying last long enough to close in the middle.
            var big = new byte[4 << 20];
            new System.Random(1).NextBytes(big);
            for (int i = 0; i < 30; i++) File.WriteAllBytes(Path.Combine(game, "Data", "big" + i + ".bin"), big);
            string dir = Repository.Temp();
            using (var window = new Launcher("--offscreen --dir " + dir + " --base-url " + _repo.Publish("window-close", game)))
            {
                window.Send("{\"type\":\"ready\"}");
                window.Send("{\"type\":\"minimize\"}");
                // Sent while the update runs. The test only checks they cause no error phase.
                window.Send("{\"type\":\"drag\"}");
                int applying = window.WaitFor("\"phase\":\"applying\"");
                window.Send("{\"type\":\"close\"}");
                // A close sent while applying doesn't stop the run: a ready state still follows,
                // and only then does the process exit.
                window.WaitFor(applying, Ready);
                Assert.True(window.Exits());
                Assert.DoesNotContain(window.Lines, l => l.Contains("\"phase\":\"error\""));
            }
            // 36 = the 6 sample files + the 30 big copies.
            Assert.Equal(36, State.Load(dir).files.Count);
        }

        [Fact]
        public void ScreenshotIsWrittenAndTheWindowCloses()
        {
            string shot = Path.Combine(Repository.Temp(), "shot.png");
            string url = _repo.Publish("window-shot", Repository.SampleGame());
            // With --screenshot the launcher writes the image and exits on its own, with no close
            // message.
            using (var window = new Launcher("--offscreen --dir " + Repository.Temp() + " --base-url " + url + " --screenshot " + shot))
            {
                window.Send("{\"type\":\"ready\"}");
                Assert.True(window.Exits());
            }
            // The first four bytes of the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
        }

        [Fact]
        public void WithoutTheRuntimeTheNativeScreenShows()
        {
            // The pair overrides MONO_PATH for this launcher only.
            using (var window = new Launcher("--dir " + Repository.Temp(), ("MONO_PATH", "")))
            {
                // Polls up to 300 × 100 ms = 30 s for launcher.log to exist and contain "webview2:
                // ".
                for (int i = 0; i < 300 && !(File.Exists(window.Local("launcher.log")) && File.ReadAllText(window.Local("launcher.log")).Contains("webview2: ")); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Contains("webview2: ", File.ReadAllText(window.Local("launcher.log")));
                // The native screen keeps the process running; Dispose then kills it.
                Assert.False(window.Process.HasExited);
            }
        }
    }
}

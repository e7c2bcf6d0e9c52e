using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MuLauncher.Tests
{
    /// <summary>Play and install mode, run as the window tests run the launcher.</summary>
    public class GameTests : IClassFixture<Repository>
    {
        private const string Ready = "\"phase\":\"ready\"";
        private readonly Repository _repo;
        public GameTests(Repository repo) { _repo = repo; }

        /// <summary>The stand-in client's record of its start; the client is closed.</summary>
        private static string ClientStarted(string dir)
        {
            string log = Path.Combine(dir, "MuClient.log");
            // Waits up to 100 × 100 ms, ten seconds, for the log. If the log never appears,
            // ReadAllText throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
            string record = File.ReadAllText(log);
            System.Diagnostics.Process.GetProcessById(int.Parse(Regex.Match(record, "pid=(\\d+)").Groups[1].Value)).Kill();
            return record;
        }

        [Fact]
        public void PlayStartsTheClientAndCloses()
        {
            string dir = Repository.Temp();
            using (var window = new Launcher("--offscreen --dir " + dir + " --base-url " + _repo.Publish("play", Repository.SampleGame())))
            {
                // A play sent before ready must not start the client. The log is still absent once
                // ready, and only one launching state appears.
                window.Send("{\"type\":\"play\"}");
                window.Send("{\"type\":\"ready\"}");
                window.WaitFor(Ready);
                Assert.False(File.Exists(Path.Combine(dir, "MuClient.log")));
                window.Send("{\"type\":\"play\"}");
                window.WaitFor("\"phase\":\"launching\"");
                // With no closeOnPlay message, the launcher is expected to exit after launching,
                // unlike in the next test.
                Assert.True(window.Exits());
                Assert.Single(window.Lines, l => l.Contains("\"phase\":\"launching\""));
            }
            Assert.Contains("dir=" + dir, ClientStarted(dir));
        }

        [Fact]
        public void PlayWithoutCloseOnPlayIsReadyAgain()
        {
            string dir = Repository.Temp();
            using (var window = new Launcher("--offscreen --dir " + dir + " --base-url " + _repo.Publish("play-stay", Repository.SampleGame())))
            {
                // Sent before ready. The window must then stay open and report ready with canPlay
                // true after launching.
                window.Send("{\"type\":\"closeOnPlay\",\"value\":false}");
                window.Send("{\"type\":\"ready\"}");
                window.WaitFor(Ready);
                window.Send("{\"type\":\"play\"}");
                int launching = window.WaitFor("\"phase\":\"launching\"");
                // The launching line's index is passed along, so the ready state looked for comes
                // after the launch.
                window.WaitFor(launching, Ready, "\"canPlay\":true");
                Assert.False(window.Process.HasExited);
                window.Send("{\"type\":\"close\"}");
                Assert.True(window.Exits());
            }
            Assert.Contains("dir=" + dir, ClientStarted(dir));
        }

        [Fact]
        public void InstallModeInstallsInTheDefaultFolderAndUpdatesThere()
        {
            string folder = Repository.Temp(), exe = Path.Combine(folder, "MuLauncher.exe");
            File.Copy(Path.Combine(Repository.Top, "src/bin/Debug/net48/MuLauncher.exe"), exe);
            File.WriteAllText(Path.Combine(folder, "notas.txt"), "del usuario");
            // No --dir is given and MULAUNCHER points at the copy, and the run is expected to
            // offer an install rather than update.
            using (var window = new Launcher("--offscreen --base-url " + _repo.Publish("install", Repository.SampleGame()), ("MULAUNCHER", exe)))
            {
                string target = Path.Combine(window.Home, ".local/share/Programs/MU");
                window.Send("{\"type\":\"ready\"}");
                // The offered folder is the default one under the test's home directory.
                window.WaitFor("\"type\":\"install\"", "\"folder\":\"" + target + "\"");
                window.WaitFor("\"phase\":\"install\"");
                window.Send("{\"type\":\"install\"}");
                Assert.True(window.Process.WaitForExit(30000));
                // The installed copy reads the same input: its page says ready in its own folder.
                window.Send("{\"type\":\"ready\"}");
                int init = window.WaitFor("\"type\":\"init\"", "\"dir\":\"" + target + "\"");
                window.WaitFor(init, Ready);
                window.Send("{\"type\":\"close\"}");
                Assert.True(File.Exists(Path.Combine(target, "MuLauncher.exe")));
                Assert.True(File.Exists(Path.Combine(target, "Data/items.txt")));
                // No checking state appears before the installed copy's init, so the first process
                // installed without updating the folder it was copied to.
                Assert.DoesNotContain(window.Lines.Take(init), l => l.Contains("\"phase\":\"checking\""));
            }
            // Game files went only to the install target, not beside the copied exe.
            Assert.False(File.Exists(Path.Combine(folder, "Data/items.txt")));
        }
    }
}

/*
 * Runs the launcher with --update-only and no display against a repository that names a different
 * launcher exe. It then checks the restart, download and ready lines it prints and its exit code.
 * It also checks where the exe, the game files and the .old copy end up.
 */
using System.IO;
using Xunit;

namespace MuLauncher.Tests
{
    public class HeadlessTests : IClassFixture<Repository>
    {
        private readonly Repository _repo;
        public HeadlessTests(Repository repo) { _repo = repo; }

        [Fact]
        public void UpdateOnlyReplacesTheLauncherAndRelaunchesIt()
        {
            // A copy of the launcher, and a repository that names another one (the same exe
            // with bytes appended, so the relaunched one finds itself current).
            string folder = Repository.Temp(), exe = Path.Combine(folder, "MuLauncher.exe");
            File.Copy(Path.Combine(Repository.Top, "src/bin/Debug/net48/MuLauncher.exe"), exe);
            string other = Path.Combine(folder, "other.bin");
            File.WriteAllBytes(other, File.ReadAllBytes(exe));
            File.AppendAllText(other, "otro");
            string url = _repo.Publish("self", Repository.SampleGame(), other);
            string dir = Repository.Temp();

            using (var run = new Launcher("--update-only --dir " + dir + " --base-url " + url, ("MULAUNCHER", exe), ("DISPLAY", "")))
            {
                Assert.True(run.Exits());
                string output = run.Output;
                Assert.Contains("UPDATE_RESTART 9.9.9", output);
                Assert.Contains("downloading | ", output);
                Assert.Contains("UPDATE_READY 3f9c2a7b1e0d4c5a9b8e7f6d", output);
                Assert.Equal(0, run.Process.ExitCode);
            }
            // The copy now holds the published bytes, the appended ones included.
            Assert.Equal(File.ReadAllBytes(other), File.ReadAllBytes(exe));
            // No .old copy is left, which shows the relaunched launcher ran and cleared it at its
            // start.
            Assert.False(File.Exists(exe + ".old"));
            Assert.True(File.Exists(Path.Combine(dir, "Data/items.txt")));
        }
    }
}

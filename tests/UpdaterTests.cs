/*
 * Runs the Updater end to end against repositories published in one shared Repository fixture,
 * each test under its own name so they don't collide. Run builds options as the command line
 * would, records every Changed state in order and the first title and path from ContentReady, and
 * blocks on RunAsync. The tests check each outcome: Ready with repository files applied and user
 * files kept, Offline with no server, Failed for a forged latest record or a corrupt object with
 * nothing written, a repair that looks inside trusted files, and ClientRunning.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MuUpdate;
using Xunit;

namespace MuLauncher.Tests
{
    public class UpdaterTests : IClassFixture<Repository>
    {
        private readonly Repository _repo;
        /// <summary>
        /// xUnit creates the Repository once for this class and hands the same instance to every
        /// test.
        /// </summary>
        public UpdaterTests(Repository repo) { _repo = repo; }

        private static (Outcome, List<UpdateState>, string) Run(string url, string dir, bool repair = false)
        {
            var options = Options.Parse(new[] { "--base-url", url, "--dir", dir });
            var updater = new Updater(LauncherConfig.Load(options), options, options.Dir);
            var states = new List<UpdateState>();
            string hero = null;
            // States are appended in firing order, so the last element is the final state of the
            // run.
            updater.Changed += states.Add;
            // Joined as "title|path" so one string carries both; the tests split it on '|'.
            updater.ContentReady += (content, path) => hero = content.patch.title + "|" + path;
            // .Result blocks until the update finishes, so the returned lists are complete.
            return (updater.RunAsync(repair, CancellationToken.None).Result, states, hero);
        }

        private static void Shell(string command)
        {
            // The command is wrapped in double quotes for sh -c, which is why callers quote paths
            // with single quotes.
            using (Process shell = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false })) shell.WaitForExit();
        }

        [Fact]
        public void UpdatesToReadyAndKeepsWhatTheUserOwns()
        {
            string url = _repo.Publish("ready", Repository.SampleGame());
            string dir = Repository.Temp();
            // Data/old/stale.txt is expected to be removed by the update, while notes.txt at the
            // top level has to survive.
            Directory.CreateDirectory(Path.Combine(dir, "Data", "old"));
            File.WriteAllText(Path.Combine(dir, "Data", "old", "stale.txt"), "stale");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "mine");

            var (outcome, states, hero) = Run(url, dir);

            Assert.Equal(Outcome.Ready, outcome);
            Assert.Equal(File.ReadAllText(Path.Combine(Repository.Top, "stubs/sample/game/Data/items.txt")), File.ReadAllText(Path.Combine(dir, "Data/items.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "Data", "old", "stale.txt")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "notes.txt")));
            var state = State.Load(dir);
            // The build id from the published sample's latest record, saved as the state's build.
            Assert.Equal("3f9c2a7b1e0d4c5a9b8e7f6d", state.build);
            // The state records 6 entries, one per file of the sample game.
            Assert.Equal(6, state.files.Count);
            Assert.StartsWith("Parche 1.4", hero);
            Assert.True(File.Exists(hero.Split('|')[1]));
            Assert.Contains(states, s => s.phase == "downloading");
            Assert.True(states[states.Count - 1].canPlay);

            // A second run finds everything in place and downloads nothing.
            (outcome, states, _) = Run(url, dir);
            // The state saved by the first run lets the second confirm every file without a
            // downloading phase.
            Assert.Equal(Outcome.Ready, outcome);
            Assert.DoesNotContain(states, s => s.phase == "downloading");
        }

        [Fact]
        public void UnreachableRepositoryIsOffline()
        {
            string dir = Repository.Temp();
            // An existing MuClient.exe is what lets the final state still allow playing when the
            // repository can't be reached.
            File.WriteAllText(Path.Combine(dir, "MuClient.exe"), "");
            // A freshly freed port has no listener, so the connection is refused.
            var (outcome, states, _) = Run("http://127.0.0.1:" + Repository.FreePort() + "/", dir);
            Assert.Equal(Outcome.Offline, outcome);
            Assert.True(states[states.Count - 1].canPlay);
        }

        [Fact]
        public void TamperedLatestFails()
        {
            string url = _repo.Publish("tampered", Repository.SampleGame());
            string latest = Path.Combine(_repo.Root, "tampered", Store.Latest);
            var envelope = Json.ReadFile<Envelope>(latest);
            // Rewrites the build inside the signed payload and keeps the old signature, so the
            // record no longer matches it.
            var signed = Json.Read<Latest>(System.Convert.FromBase64String(envelope.signed));
            signed.build = "otro";
            envelope.signed = System.Convert.ToBase64String(Json.Bytes(signed));
            File.WriteAllBytes(latest, Json.Bytes(envelope));
            string dir = Repository.Temp();

            var (outcome, states, _) = Run(url, dir);

            Assert.Equal(Outcome.Failed, outcome);
            Assert.Equal("error", states[states.Count - 1].phase);
            // The failed run leaves the target folder completely empty.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void DamagedObjectFailsWithNothingApplied()
        {
            string game = Repository.SampleGame();
            string url = _repo.Publish("damaged", game);
            string sha = Hashing.Sha256File(Path.Combine(game, "Data/maps.txt"));
            // Overwrites maps.txt's object with the bytes of items.txt's object, so its content no
            // longer hashes to its name.
            File.Copy(Path.Combine(_repo.Root, "damaged", Store.Object(Hashing.Sha256File(Path.Combine(game, "Data/items.txt")))),
                Path.Combine(_repo.Root, "damaged", Store.Object(sha)), true);
            string dir = Repository.Temp();

            var (outcome, _, _) = Run(url, dir);

            Assert.Equal(Outcome.Failed, outcome);
            // Even intact items.txt is not written, so objects are verified before any file is
            // applied.
            Assert.False(File.Exists(Path.Combine(dir, "Data/items.txt")));
            Assert.False(File.Exists(Path.Combine(dir, Store.StateFile)));
        }

        [Fact]
        public void RepairRestoresAFileTheStateTrusts()
        {
            string url = _repo.Publish("repair", Repository.SampleGame());
            string dir = Repository.Temp();
            Assert.Equal(Outcome.Ready, Run(url, dir).Item1);
            // Same size and time as recorded: only a repair looks inside.
            string maps = Path.Combine(dir, "Data/maps.txt");
            string original = File.ReadAllText(maps);
            // cp -p keeps a reference copy with the original timestamps.
            Shell("cp -p '" + maps + "' '" + maps + ".ref'");
            // Uppercasing leaves the byte count of ASCII text unchanged, so the size still matches
            // the state.
            File.WriteAllText(maps, original.ToUpperInvariant());
            // touch -r copies the reference's modification time back, so size and time both match
            // the record.
            Shell("touch -r '" + maps + ".ref' '" + maps + "' && rm '" + maps + ".ref'");

            // A normal run trusts the matching record and leaves the changed content alone.
            Run(url, dir);
            Assert.Equal(original.ToUpperInvariant(), File.ReadAllText(maps));
            Assert.Equal(Outcome.Ready, Run(url, dir, repair: true).Item1);
            Assert.Equal(original, File.ReadAllText(maps));
        }

        [Fact]
        public void RunningClientStopsTheUpdate()
        {
            string url = _repo.Publish("running", Repository.SampleGame());
            string dir = Repository.Temp();
            // A native process named MuClient started from the folder, as the game is on Windows.
            Shell("cp /bin/sleep '" + dir + "/MuClient'");
            using (Process client = Process.Start(new ProcessStartInfo(Path.Combine(dir, "MuClient"), "30") { UseShellExecute = false }))
            {
                try
                {
                    var (outcome, _, _) = Run(url, dir);
                    Assert.Equal(Outcome.ClientRunning, outcome);
                    Assert.False(File.Exists(Path.Combine(dir, "Data/items.txt")));
                }
                finally { client.Kill(); }
            }
        }
    }
}

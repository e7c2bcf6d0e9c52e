/*
 * Tests the updater's rules directly, with no launcher process or HTTP server. The rules covered
 * are option parsing and relaunch arguments, the filter for repository paths, opening sealed
 * latest records, the trust check in the saved state, key edits in Godot-style cfg files, and the
 * installer's folder choice. Each test builds its own files in fresh temporary folders.
 */
using System;
using System.IO;
using MuUpdate;
using Xunit;

namespace MuLauncher.Tests
{
    public class RulesTests
    {
        [Fact]
        public void OptionsParseAndRelaunch()
        {
            // Dir becomes a full path, while Relaunch reproduces the argument as typed, drops
            // --updated, quotes the value containing a space and appends the extra flag.
            var options = Options.Parse(new[] { "--dir", "juego", "--updated", "--base-url", "http://x/a b", "--repair" });
            Assert.Equal(Path.GetFullPath("juego"), options.Dir);
            Assert.True(options.Repair && options.Updated);
            Assert.Equal("--dir juego --base-url \"http://x/a b\" --repair --installed", options.Relaunch("--installed"));
            // Both a flag missing its value and an unknown flag throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--dir" }));
            Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--otro" }));
        }

        /// <summary>
        /// Only forward-slash relative paths pass: "..", ".", empty segments, absolute roots,
        /// backslashes, drive prefixes and the empty string are all refused.
        /// </summary>
        [Theory]
        [InlineData("Data/items.txt", true)]
        [InlineData("MuClient.exe", true)]
        [InlineData("../x", false)]
        [InlineData("Data/../../x", false)]
        [InlineData("a//b", false)]
        [InlineData("./x", false)]
        [InlineData("/etc/passwd", false)]
        [InlineData("Data\\x", false)]
        [InlineData("C:x", false)]
        [InlineData("", false)]
        public void SafePathAcceptsOnlyRelativeGamePaths(string path, bool safe)
        {
            Assert.Equal(safe, Store.SafePath(path));
        }

        [Fact]
        public void SealedLatestOpensOnlyUntouchedAndInItsFormat()
        {
            // The private key is read from beside the test binaries, and the public key comes from
            // the default config, so sealing and opening have to use a matching pair.
            string key = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repo-key.xml"));
            string pub = LauncherConfig.Load(new Options()).publicKey;
            byte[] sealedBytes = Signing.Seal(new Latest { format = Store.Format, build = "b1" }, key);
            Assert.Equal("b1", Signing.Open(sealedBytes, pub).build);

            var envelope = Json.Read<Envelope>(sealedBytes);
            // Swaps in a different payload but keeps the original signature, which has to make
            // Open throw.
            envelope.signed = Convert.ToBase64String(Json.Bytes(new Latest { format = Store.Format, build = "b2" }));
            Assert.Throws<InvalidDataException>(() => Signing.Open(Json.Bytes(envelope), pub));
            // A correctly signed record whose format is 2 instead of Store.Format is still
            // refused.
            Assert.Throws<InvalidDataException>(() => Signing.Open(Signing.Seal(new Latest { format = 2 }, key), pub));
        }

        [Fact]
        public void StateTrustsOnlyTheRecordedSizeTimeAndChecksum()
        {
            string dir = Repository.Temp(), file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, "abc");
            var state = new State { build = "b" };
            state.Record("a.txt", new FileInfo(file), "sha");
            state.Save(dir);
            var loaded = State.Load(dir);
            // A match needs the same path, case included, the same checksum and an unchanged last
            // write time. Each assertion below changes one of them.
            Assert.True(loaded.Matches("a.txt", new FileInfo(file), "sha"));
            Assert.False(loaded.Matches("A.txt", new FileInfo(file), "sha"));
            Assert.False(loaded.Matches("a.txt", new FileInfo(file), "otro"));
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-1));
            Assert.False(loaded.Matches("a.txt", new FileInfo(file), "sha"));

            // An unreadable state file loads as an empty state rather than throwing, so every file
            // is then checked again.
            File.WriteAllText(Path.Combine(dir, Store.StateFile), "{roto");
            Assert.Empty(State.Load(dir).files);
        }

        [Fact]
        public void CfgFileChangesOnlyItsKeys()
        {
            string path = Path.Combine(Repository.Temp(), "renderer.cfg");
            // The input uses CRLF endings, and the expected output after Save uses LF only.
            File.WriteAllText(path, "; comentario\r\n[rendering]\r\nrenderer/rendering_method=\"mobile\"\r\n\r\n[otra]\r\nx=1\r\n");
            var cfg = new CfgFile(path);
            Assert.Equal("mobile", cfg.Get("rendering", "renderer/rendering_method"));
            Assert.Null(cfg.Get("otra", "renderer/rendering_method"));
            // Set returns false when the value is already stored and true when it changes or adds
            // something.
            Assert.False(cfg.Set("otra", "x", "1"));
            Assert.True(cfg.Set("rendering", "renderer/rendering_method", CfgFile.Quote("forward_plus")));
            Assert.True(cfg.Set("rendering", "nuevo", "true"));
            Assert.True(cfg.Set("tercera", "y", "2"));
            cfg.Save();
            // The comment and section order survive. The new key lands after the section's last
            // key and before its blank line, and the new section is appended after a blank line,
            // with a blank line before its key.
            Assert.Equal("; comentario\n[rendering]\nrenderer/rendering_method=\"forward_plus\"\nnuevo=true\n\n[otra]\nx=1\n\n[tercera]\n\ny=2\n", File.ReadAllText(path));
        }
    

        [Fact]
        public void InstallerAsksOnlyBesideOtherFilesAndNeverMixesThem()
        {
            // NeedsChoice is false for a folder holding only launcher files, true once a foreign
            // file is added, and false again once MuClient.exe marks it as a game folder.
            var config = new LauncherConfig { installFolder = "MU" };
            string folder = Repository.Temp();
            File.WriteAllText(Path.Combine(folder, "MuLauncher.exe"), "");
            Directory.CreateDirectory(Path.Combine(folder, ".update"));
            Assert.False(Installer.NeedsChoice(folder));
            File.WriteAllText(Path.Combine(folder, "foto.jpg"), "");
            Assert.True(Installer.NeedsChoice(folder));
            File.WriteAllText(Path.Combine(folder, "MuClient.exe"), "");
            Assert.False(Installer.NeedsChoice(folder));

            // Resolve keeps a game folder and an empty folder as they are, but sends a folder with
            // other files into its installFolder subfolder: other + "MU".
            Assert.Equal(folder, Installer.Resolve(folder, config));
            string other = Repository.Temp(), empty = Repository.Temp();
            File.WriteAllText(Path.Combine(other, "foto.jpg"), "");
            Assert.Equal(Path.Combine(other, "MU"), Installer.Resolve(other, config));
            Assert.Equal(empty, Installer.Resolve(empty, config));
        }
    }
}

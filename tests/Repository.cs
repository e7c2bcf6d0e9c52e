/*
 * Serves a temporary folder over loopback HTTP so tests can publish update repositories into it
 * and point the updater or launcher at their URLs. The constructor starts python3's http.server on
 * a free port with the folder as working directory, then probes until it accepts connections.
 * Publish writes a named repository below Root and returns its URL. The static helpers (Top, Temp,
 * Copy, FreePort, SampleGame) are shared by the other test classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MuUpdate;

namespace MuLauncher.Tests
{
    /// <summary>Repositories published with the stand-in publisher, served on loopback by python3's http.server.</summary>
    public sealed class Repository : IDisposable
    {
        /// <summary>
        /// Computed once per test run by walking up from the test binaries.
        /// </summary>
        public static readonly string Top = FindTop();
        public readonly string Root = Temp();
        public readonly int Port = FreePort();
        private readonly Process _server;

        public Repository()
        {
            // `exec` replaces the shell with python, so the process Dispose kills is the server
            // itself. WorkingDirectory = Root maps URL "/name/" onto Root/name.
            _server = Process.Start(new ProcessStartInfo("sh", "-c \"exec python3 -m http.server --bind 127.0.0.1 " + Port + " 2>/dev/null\"") { WorkingDirectory = Root, UseShellExecute = false });
            // Up to 100 probes 100 ms apart, about 10 seconds, before giving up. Each probe
            // connection is closed right away.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("http.server");
        }

        /// <summary>Publishes a game folder with the sample page and returns the repository's URL.</summary>
        public string Publish(string name, string game, string launcher = null, Connect connect = null)
        {
            string sample = Path.Combine(Top, "stubs", "sample");
            // Every repository gets the same sample page, hero image and version "9.9.9"; only the
            // game folder, launcher and connect data vary.
            Publisher.Publish(Path.Combine(Root, name), game, Path.Combine(sample, "page.json"), Path.Combine(sample, "hero.png"), launcher, "9.9.9", connect);
            return "http://127.0.0.1:" + Port + "/" + name + "/";
        }

        /// <summary>A copy of the sample game, to change before publishing.</summary>
        public static string SampleGame()
        {
            string game = Temp();
            Copy(Path.Combine(Top, "stubs", "sample", "game"), game);
            return game;
        }

        public static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Strips `from` plus one separator, so from "/t/game" and file
                // "/t/game/Data/x.txt" give "Data/x.txt". This expects `from` without a trailing
                // separator.
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwrite is on, so copying onto an existing tree replaces matching files.
                File.Copy(file, target, true);
            }
        }

        public static string Temp()
        {
            // The "N" format gives 32 hex digits without hyphens, and the first 8 name the folder,
            // e.g. "mutest-1a2b3c4d".
            string dir = Path.Combine(Path.GetTempPath(), "mutest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a port. Stopping the listener frees it, which gives a
            // loopback port with nobody listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindTop()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the server has already gone, and that is
            // ignored.
            try { _server.Kill(); } catch (InvalidOperationException) { }
        }
    }
}

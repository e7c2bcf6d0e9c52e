/*
 * Runs the launcher's start script as a child process with a fresh temporary HOME, a shared
 * virtual display and redirected standard input and output. A background thread reads each stdout
 * line into a locked list and pulses any waiter, so WaitFor can scan that list by index while the
 * child keeps posting. Tests construct one, Send JSON lines, WaitFor fragments, then call Exits or
 * let Dispose kill whatever is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace MuLauncher.Tests
{
    /// <summary>
    /// The launcher run as the README starts it (stubs/start), with a home of its
    /// own: the page's messages go in as lines, what it posts comes out as lines.
    /// </summary>
    public sealed class Launcher : IDisposable
    {
        /// <summary>One Xvfb for every window of the run, so a relaunched launcher keeps its display.</summary>
        private static readonly Lazy<string> Display = new Lazy<string>(() =>
        {
            // It ends a second after the test run that started it.
            string watch = "while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $!";
            // With -displayfd 1, Xvfb prints the display number it picked to stdout. The shell
            // backgrounds it, polls this process with kill -0 once a second, and kills the last
            // background job ($!) once that poll fails.
            var xvfb = Process.Start(new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -screen 0 1280x800x24 -nolisten tcp & " + watch + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until Xvfb has printed its number, so "99" becomes ":99". The Lazy
            // makes only the first Launcher of the run pay that startup.
            return ":" + xvfb.StandardOutput.ReadLine();
        });

        public readonly string Home = Repository.Temp();
        public readonly Process Process;
        private readonly List<string> _lines = new List<string>();
        private readonly Thread _reader;

        public Launcher(string args, params (string name, string value)[] environment)
        {
            var info = new ProcessStartInfo(Path.Combine(Repository.Top, "stubs/start"), args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true,
            };
            // Every per-user file the launcher writes lands under Home, which is where Local and
            // the tests look for settings, logs and Godot config.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["EXPLORER_LOG"] = Path.Combine(Home, "explorer.log");
            info.EnvironmentVariables["DISPLAY"] = Display.Value;
            info.EnvironmentVariables.Remove("MONO_PATH");
            // Applied after the fixed variables, so a caller's pair overrides HOME, DISPLAY or
            // EXPLORER_LOG and can bring back the removed MONO_PATH.
            foreach (var (name, value) in environment) info.EnvironmentVariables[name] = value;
            Process = Process.Start(info);
            _reader = new Thread(() =>
            {
                string line;
                // ReadLine returns null at end of stream, which ends the thread. PulseAll wakes
                // WaitFor as soon as a line lands.
                while ((line = Process.StandardOutput.ReadLine()) != null) lock (_lines) { _lines.Add(line); Monitor.PulseAll(_lines); }
            }) { IsBackground = true };
            _reader.Start();
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate it while the reader keeps adding
        /// lines.
        /// </summary>
        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

        public string Output { get { return string.Join("\n", Lines); } }

        public void Send(string json)
        {
            Process.StandardInput.WriteLine(json);
            // Without the flush, the message could sit in the pipe buffer and the page handler
            // would never see it.
            Process.StandardInput.Flush();
        }

        /// <summary>The first line from index on that holds every fragment.</summary>
        public int WaitFor(int from, params string[] fragments)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            lock (_lines)
            {
                while (true)
                {
                    // Rescans from `from` on every wake. The returned index can be passed as the
                    // next `from` to find only later lines.
                    for (int i = from; i < _lines.Count; i++) if (fragments.All(_lines[i].Contains)) return i;
                    // Once the child has exited and the reader has drained stdout, no further line
                    // can arrive, so it fails at once instead of waiting out the 60 seconds. The
                    // message lists every line seen.
                    if (DateTime.UtcNow > end || (Process.HasExited && !_reader.IsAlive)) throw new TimeoutException(string.Join(" ", fragments) + " not in:\n" + string.Join("\n", _lines));
                    // Wait releases the lock while sleeping. The 200 ms cap rechecks the deadline
                    // and the exit state even when no pulse comes.
                    Monitor.Wait(_lines, 200);
                }
            }
        }

        public int WaitFor(params string[] fragments) { return WaitFor(0, fragments); }

        public bool Exits()
        {
            bool exited = Process.WaitForExit(60000);
            // Joining the reader lets lines printed just before exit reach Lines before the caller
            // inspects them.
            _reader.Join(5000);
            return exited;
        }

        public string Local(string file) { return Path.Combine(Home, ".local/share/MuLauncher", file); }

        public void Dispose()
        {
            // The process can exit between the HasExited check and Kill, and Kill then throws
            // InvalidOperationException, which is ignored.
            try { if (!Process.HasExited) Process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}

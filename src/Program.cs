/*
 * Starts the launcher: parses arguments, opens the log and calls Embedded.Install before any other
 * work. Run then either updates without a window (UpdateOnly) or shows MainForm. Only one windowed
 * instance runs per install folder; a second one brings the first one's window forward and exits.
 * Exit codes report argument errors, fatal errors and update outcomes to whatever started the
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MuUpdate;

namespace MuLauncher
{
    public static class Program
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string className, string windowName);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hwnd, int command);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hwnd);

        [STAThread]
        public static int Main(string[] args)
        {
            Options options;
            // A bad argument exits with code 2 before the log is opened, so it is only shown in a
            // message box.
            try { options = Options.Parse(args); }
            catch (ArgumentException ex) { MessageBox.Show(ex.Message, "MU Launcher"); return 2; }

            Log.Open(options.LogPath);
            Log.Write("start v" + typeof(Program).Assembly.GetName().Version + " exe=" + Paths.Exe + " args=" + string.Join(" ", args));
            Embedded.Install();
            try { return Run(options); }
            catch (Exception ex)
            {
                Log.Write("fatal: " + ex);
                // Update-only and offscreen runs get no message box, so a fatal error there leaves
                // only the log entry and exit code 1.
                if (!options.UpdateOnly && !options.Offscreen)
                    MessageBox.Show(ex.Message, "MU Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Keeping Run out of Main means Run is compiled only when it is called, which happens
        /// after Embedded.Install has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Run(Options options)
        {
            CleanupOldExe();
            var config = LauncherConfig.Load(options);
            string selfDir = Path.GetDirectoryName(Paths.Exe);
            // The install-folder choice is offered only when no folder was passed in and
            // Installer.NeedsChoice reports one is needed for the exe's own folder.
            bool first = options.Dir == null && Installer.NeedsChoice(selfDir);
            string dir = options.Dir ?? selfDir;

            if (options.UpdateOnly) return Headless(config, options, dir);

            // One instance per install folder.
            string key = MuUpdate.Hashing.Sha256(Encoding.UTF8.GetBytes(dir.ToLowerInvariant())).Substring(0, 16);
            // The mutex name comes from the lowercased folder path, so "C:\Games" and "c:\games"
            // share one instance.
            using (var mutex = new Mutex(false, "Local\\MuLauncher-" + key))
            {
                bool owner;
                // After an update or install relaunch, this waits up to 8000 ms for the old
                // instance to release the mutex. Otherwise it checks once without waiting.
                try { owner = mutex.WaitOne(options.Updated || options.Installed ? 8000 : 0); }
                catch (AbandonedMutexException) { owner = true; }
                if (!owner)
                {
                    // Looks up the window by the configured name, or "MU" when none is set. If no
                    // such window is found, this still exits with 0.
                    IntPtr hwnd = FindWindow(null, config.name ?? "MU");
                    if (hwnd != IntPtr.Zero) { ShowWindow(hwnd, 9); SetForegroundWindow(hwnd); }
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(config, options, dir, first));
                mutex.ReleaseMutex();
            }
            return 0;
        }

        static int Headless(LauncherConfig config, Options options, string dir)
        {
            AttachConsole(-1);
            var updater = new Updater(config, options, dir);
            string previous = null;
            updater.Changed += s =>
            {
                // A negative pct prints as an empty field, and 42.345 prints as "42.3%".
                string line = s.phase + " | " + s.title + " | " + s.detail + " | " + s.foot + " | " + (s.pct >= 0 ? s.pct.ToString("0.0") + "%" : "");
                // Skips a line that is identical to the one before, so repeated state events print
                // once.
                if (line == previous) return;
                previous = line;
                Console.WriteLine(line);
                Log.Write(line);
            };
            updater.ContentReady += (c, hero) => Log.Write("content patch=\"" + (c.patch != null ? c.patch.title : null) + "\" news=" + (c.news != null ? c.news.Count.ToString() : "") + " events=" + (c.events != null ? c.events.Count.ToString() : "") + " hero=" + hero);
            // Blocks on the update inside Task.Run, and it cannot be cancelled.
            Outcome outcome = Task.Run(() => updater.RunAsync(options.Repair, CancellationToken.None)).GetAwaiter().GetResult();
            string summary = "UPDATE_" + outcome.ToString().ToUpperInvariant() + (updater.Message != null ? " " + updater.Message : "");
            Console.WriteLine(summary);
            Log.Write(summary);
            if (outcome == Outcome.Restart)
            {
                // A Restart outcome relaunches the exe with "--updated" added, waits for it, and
                // passes on the child's exit code.
                using (var p = Process.Start(Paths.Exe, options.Relaunch("--updated")))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            switch (outcome)
            {
                case Outcome.Ready: return 0;
                case Outcome.Offline: return 3;
                case Outcome.ClientRunning: return 4;
                // Any outcome not listed above, apart from Restart, gives exit code 1.
                default: return 1;
            }
        }

        static void CleanupOldExe()
        {
            string old = Paths.Exe + ".old";
            if (!File.Exists(old)) return;
            // If the first delete fails, retries go to the background so startup is not delayed.
            try { File.Delete(old); return; } catch (Exception) { }
            Task.Run(async () =>
            {
                // Tries up to 20 times, 500 ms apart (about 10 s), and stops early once the file
                // is gone. The task is never awaited.
                for (int attempt = 0; attempt < 20 && File.Exists(old); attempt++)
                {
                    try { File.Delete(old); return; }
                    catch (Exception) { await Task.Delay(500); }
                }
            });
        }
    }
}

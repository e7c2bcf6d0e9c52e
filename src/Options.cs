/*
 * Turns the command line into an Options object and provides the launcher's log. Parse fills
 * public fields from known switches, throws on unknown switches and missing values, and keeps the
 * raw arguments in Raw. Relaunch rebuilds a command line from Raw for the next process. Log
 * appends timestamped lines to launcher.log under Paths.Local, and to an extra file once Open has
 * set one.
 */
using System;
using System.IO;
using System.Linq;

namespace MuLauncher
{
    public sealed class Options
    {
        public string Dir;
        public string BaseUrl;
        public string Screenshot;
        /// <summary>
        /// The update phase that triggers a screenshot; the default is "ready".
        /// </summary>
        public string ScreenshotPhase = "ready";
        public string LogPath;
        public bool UpdateOnly;
        public bool Repair;
        public bool NoSelfUpdate;
        public bool Offscreen;
        public bool Dev;
        public bool Updated;
        public bool Installed;
        /// <summary>
        /// The arguments exactly as given; Relaunch rebuilds its command line from them.
        /// </summary>
        public string[] Raw = new string[0];

        public static Options Parse(string[] args)
        {
            var options = new Options { Raw = args };
            for (var i = 0; i < args.Length; i++)
            {
                // Reads the following argument as this switch's value and advances i, so the loop
                // skips that value. For example, "--dir game --repair" sets Dir from "game" and
                // then sees --repair.
                Func<string> next = () =>
                {
                    if (i + 1 >= args.Length) throw new ArgumentException("Falta el valor de " + args[i]);
                    return args[++i];
                };
                switch (args[i])
                {
                    // Path values are made absolute against the current directory at parse time,
                    // so a relaunched process gets the same folders.
                    case "--dir": options.Dir = Path.GetFullPath(next()); break;
                    case "--base-url": options.BaseUrl = next(); break;
                    case "--update-only": options.UpdateOnly = true; break;
                    case "--repair": options.Repair = true; break;
                    case "--no-self-update": options.NoSelfUpdate = true; break;
                    case "--offscreen": options.Offscreen = true; break;
                    case "--screenshot": options.Screenshot = Path.GetFullPath(next()); break;
                    case "--screenshot-phase": options.ScreenshotPhase = next(); break;
                    case "--log": options.LogPath = Path.GetFullPath(next()); break;
                    case "--dev": options.Dev = true; break;
                    case "--updated": options.Updated = true; break;
                    case "--installed": options.Installed = true; break;
                    default: throw new ArgumentException("Argumento desconocido: " + args[i]);
                }
            }
            return options;
        }

        /// <summary>Args para relanzar este mismo launcher tras una actualización.</summary>
        public string Relaunch(string extra)
        {
            // --updated and --installed are stripped so these markers don't pile up over repeated
            // relaunches. The extra argument is appended unquoted. For example, ["--dir","C:\My
            // Games"] with "--updated" gives --dir "C:\My Games" --updated.
            return string.Join(" ", Raw.Where(a => a != "--updated" && a != "--installed").Select(Quote).Concat(new[] { extra }));
        }

        private static string Quote(string arg)
        {
            // Only arguments containing a space or a double quote are wrapped. Inner quotes are
            // escaped with a backslash.
            return arg.IndexOfAny(new[] { ' ', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>Registro del launcher en launcher.log.</summary>
    public static class Log
    {
        /// <summary>
        /// Serialises writes from all threads in this process.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Optional second log file, set by Open and used by every later Write.
        /// </summary>
        private static string _extra;

        private static string FilePath { get { return Path.Combine(Paths.Local, "launcher.log"); } }

        public static void Open(string extra)
        {
            _extra = extra;
            try
            {
                Directory.CreateDirectory(Paths.Local);
                var info = new FileInfo(FilePath);
                // A log larger than 1 MiB is copied to launcher.log.1, overwriting any earlier
                // copy, and then deleted, so only one older generation is kept.
                if (info.Exists && info.Length > 1024 * 1024)
                {
                    File.Copy(FilePath, FilePath + ".1", true);
                }
                if (info.Exists && info.Length > 1024 * 1024) File.Delete(FilePath);
            }
            catch (IOException) { }
        }

        public static void Write(string line)
        {
            // Each line carries a local timestamp with milliseconds.
            var text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine;
            lock (Lock)
            {
                // IO and access errors are swallowed, so a failed log write never stops the
                // launcher.
                try { File.AppendAllText(FilePath, text, System.Text.Encoding.UTF8); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                if (_extra != null)
                {
                    try { File.AppendAllText(_extra, text, System.Text.Encoding.UTF8); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}

/*
 * Reads the launcher's embedded settings and edits small INI-style text files. LauncherConfig.Load
 * parses the embedded launcher.json and lets a command-line base URL override it. CfgFile holds a
 * file as a list of lines. Get and Set both locate keys through Find, whose second result tells
 * Set where to insert. Changes stay in memory until Save writes them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MuLauncher
{
    public sealed class LauncherConfig
    {
        public string name { get; set; }
        public string installFolder { get; set; }
        public string userDataFolder { get; set; }
        public string baseUrl { get; set; }
        public string publicKey { get; set; }

        public static LauncherConfig Load(Options options)
        {
            var config = MuUpdate.Json.Read<LauncherConfig>(Embedded.Text("launcher.json"));
            // A non-blank --base-url replaces the embedded value. A trailing slash is then added
            // so relative paths can be appended to it, e.g. "base" becomes "base/".
            if (!string.IsNullOrWhiteSpace(options.BaseUrl)) config.baseUrl = options.BaseUrl;
            if (!string.IsNullOrWhiteSpace(config.baseUrl) && !config.baseUrl.EndsWith("/")) config.baseUrl += "/";
            return config;
        }
    }

    public sealed class CfgFile
    {
        private readonly List<string> _lines;
        public string Path { get; private set; }

        public CfgFile(string path)
        {
            Path = path;
            // Line endings are normalised to LF and trailing empty lines are dropped, so Save's
            // single final newline doesn't make the file grow on every round trip. A missing file
            // starts empty.
            _lines = File.Exists(path)
                ? File.ReadAllText(path).Replace("\r\n", "\n").Split('\n').ToList()
                : new List<string>();
            while (_lines.Count > 0 && _lines[_lines.Count - 1].Length == 0) _lines.RemoveAt(_lines.Count - 1);
        }

        public string Get(string section, string key)
        {
            int sectionEnd;
            var index = Find(section, key, out sectionEnd);
            if (index < 0) return null;
            // The value is everything after the first '=', trimmed. A value wrapped in double
            // quotes loses them and has \" turned back into "; any other value is returned as
            // written.
            var raw = _lines[index].Substring(_lines[index].IndexOf('=') + 1).Trim();
            return raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"'
                ? raw.Substring(1, raw.Length - 2).Replace("\\\"", "\"")
                : raw;
        }

        public bool Set(string section, string key, string rawValue)
        {
            // rawValue is written verbatim, so callers pass strings through Quote first. Set
            // returns false only when an identical line already exists; a line such as "key = x"
            // is rewritten in key=value form.
            var line = key + "=" + rawValue;
            int sectionEnd;
            var index = Find(section, key, out sectionEnd);
            if (index >= 0)
            {
                if (_lines[index] == line) return false;
                _lines[index] = line;
                return true;
            }
            if (sectionEnd < 0)
            {
                if (_lines.Count > 0) _lines.Add("");
                _lines.Add("[" + section + "]");
                _lines.Add("");
                _lines.Add(line);
            }
            else
            {
                // The new line goes after the section's last non-blank line and before its
                // trailing blanks. For example, ["[a]","x=1","","[b]"] with Set("a","y","2") gives
                // sectionEnd 2 and ["[a]","x=1","y=2","","[b]"].
                _lines.Insert(sectionEnd, line);
            }
            return true;
        }

        public static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            var tmp = Path + ".tmp";
            // Writing to a sibling .tmp file and then replacing or moving it means an interrupted
            // write leaves the previous file in place. The text is UTF-8 without a BOM.
            File.WriteAllText(tmp, string.Join("\n", _lines) + "\n", new System.Text.UTF8Encoding(false));
            if (File.Exists(Path)) File.Replace(tmp, Path, null);
            else File.Move(tmp, Path);
        }

        /// <summary>
        /// Searches only the first section with a matching name, because the next header ends the
        /// scan. Keys are compared exactly after trimming. sectionEnd stays -1 when the section is
        /// absent; otherwise it is one past the section's last non-blank line.
        /// </summary>
        private int Find(string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            var inside = false;
            for (var i = 0; i < _lines.Count; i++)
            {
                var line = _lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (inside) return -1;
                    inside = line.Substring(1, line.Length - 2) == section;
                    if (inside) sectionEnd = i + 1;
                    continue;
                }
                if (!inside) continue;
                if (line.Length > 0) sectionEnd = i + 1;
                var equals = line.IndexOf('=');
                if (equals > 0 && line.Substring(0, equals).Trim() == key) return i;
            }
            return -1;
        }
    }
}

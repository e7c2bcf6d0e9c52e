/*
 * Keeps a JSON file in a given directory that maps each path to a size, modification-time and
 * SHA-256 entry. Load gives an empty State when that file is missing or unreadable, so nothing
 * matches and every file gets verified again. Record and Save write entries back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using MuUpdate;

namespace MuLauncher
{
    public sealed class State
    {
        public string build { get; set; }
        public Dictionary<string, string> files { get; set; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public static State Load(string dir)
        {
            string p = Path.Combine(dir, Store.StateFile);
            try
            {
                if (File.Exists(p))
                {
                    State s = Json.ReadFile<State>(p);
                    // The deserialized map may be null or use another comparer, so it is rebuilt
                    // with ordinal keys.
                    s.files = new Dictionary<string, string>(
                        s.files ?? new Dictionary<string, string>(), StringComparer.Ordinal);
                    return s;
                }
            }
            catch (Exception e) { Log.Write("state unreadable, verifying everything: " + e.Message); }
            return new State();
        }

        // Cheap proof of a match without hashing: same size + mtime as when we last verified.
        public bool Matches(string path, FileInfo info, string sha256)
        {
            string have;
            // False when the path was never recorded or any of size, mtime or hash differs.
            return files.TryGetValue(path, out have) && have == Entry(info, sha256);
        }

        public void Record(string path, FileInfo info, string sha256) => files[path] = Entry(info, sha256);

        /// <summary>
        /// A 1024-byte file gives "1024|&lt;ticks&gt;|&lt;sha256&gt;".
        /// </summary>
        static string Entry(FileInfo info, string sha256) =>
            info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|" + sha256;

        public void Save(string dir)
        {
            Directory.CreateDirectory(dir);
            lock (this) Json.WriteFile(Path.Combine(dir, Store.StateFile), this);
        }
    }
}

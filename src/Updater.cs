/*
 * Brings a game folder up to the release named in the signed latest.json. RunAsync fetches that
 * envelope, may replace the running launcher and stop there, fetches the page content, then reads
 * the release's file list. Verify picks the files to fetch, Download stages each needed object
 * once under .update/ and checks it, and Apply moves the objects into place and deletes unlisted
 * files in the owned folders. Every step reports through Report, which drops repeats. State
 * records checked files so later runs can skip hashing them, and it is saved only after Apply
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MuUpdate;

namespace MuLauncher
{
    /// <summary>
    /// One update of the game folder to the signed release: launcher, page, then files. Nothing
    /// is moved into place until every download has been checked.
    /// </summary>
    public sealed class Updater
    {
        /// <summary>
        /// One client is shared by every updater. None of its calls here take the cancellation
        /// token, so cancellation is only noticed between files and objects.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly LauncherConfig _config;
        private readonly Options _options;
        private readonly string _dir;
        private readonly string _work;
        /// <summary>
        /// The state Report last raised, kept so that repeats can be dropped.
        /// </summary>
        private UpdateState _last;

        public event Action<UpdateState> Changed;
        public event Action<Content, string> ContentReady;

        /// <summary>The build, the new launcher's version or the reason of a failure.</summary>
        public string Message { get; private set; }
        public Latest Latest { get; private set; }

        public Updater(LauncherConfig config, Options options, string dir)
        {
            _config = config;
            _options = options;
            // The path has no trailing separator because Apply cuts _dir.Length + 1 characters to
            // get a relative path, and ClientRunning compares it with a directory name. E.g.
            // C:\Games\MU\ becomes C:\Games\MU (11 characters), so C:\Games\MU\Data\a.txt yields
            // Data\a.txt.
            _dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
            // Staging folder for downloaded objects and the cached hero image.
            _work = Path.Combine(_dir, ".update");
        }

        public async Task<Outcome> RunAsync(bool repair, CancellationToken cancel)
        {
            // Checked before any network call, so that an offline result can still offer to play
            // an installed client.
            bool installed = File.Exists(Path.Combine(_dir, "MuClient.exe"));
            Report(new UpdateState { phase = "checking", title = "Buscando actualizaciones…", detail = _config.baseUrl, canPlay = installed, busy = true });
            // Cancellation is rethrown by the first catch instead of giving Failed. That includes
            // a TaskCanceledException from any HttpClient call after the first.
            try
            {
                byte[] envelope;
                // No token is passed, so a TaskCanceledException here comes from HttpClient's
                // timeout and, like a network error, gives Offline.
                try { envelope = await Http.GetByteArrayAsync(_config.baseUrl + Store.Latest); }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                {
                    // Without the repository the installed client can still be played.
                    Message = (e.InnerException ?? e).Message;
                    Report(new UpdateState { phase = "error", title = "Sin conexión", detail = "No se pudo contactar al servidor de actualizaciones.", foot = Message, canPlay = installed, action = "retry" });
                    return Outcome.Offline;
                }
                // If Signing.Open throws, the outer catch turns it into Failed before any file is
                // touched.
                Latest latest = Latest = Signing.Open(envelope, _config.publicKey);
                // A replaced launcher ends the run with Restart, and no game file is touched in
                // this run.
                if (!_options.NoSelfUpdate && latest.launcher != null && await SelfUpdate(latest.launcher)) return Outcome.Restart;
                // The page is fetched before the release, so ContentReady fires while the files
                // are still unchecked.
                if (latest.content != null) await FetchContent(latest.content);

                // Fetch checks the gzipped list against the size and checksum in latest.json
                // before it is unpacked and parsed.
                Release release = Json.Read<Release>(Gunzip(await Fetch(latest.release)));
                // One unsafe path rejects the whole release before anything is verified or
                // written.
                FileEntry unsafePath = release.files.FirstOrDefault(f => !Store.SafePath(f.path));
                if (unsafePath != null) throw new InvalidDataException("La versión " + release.build + " trae una ruta no válida: " + unsafePath.path);
                // Entries that Store.Local accepts are neither verified nor downloaded. They stay
                // in release.files, though, so Apply's clean-up keeps them.
                List<FileEntry> files = release.files.Where(f => !Store.Local(f.path)).ToList();

                State state = State.Load(_dir);
                // Verification only reads. The running-client check comes after it, just before
                // anything is downloaded or written.
                List<FileEntry> need = Verify(files, state, repair, cancel);

                if (ClientRunning())
                {
                    Report(new UpdateState { phase = "error", title = "El juego está abierto", detail = "Cerralo para poder actualizar.", action = "retry" });
                    return Outcome.ClientRunning;
                }

                await Download(need, cancel);
                Apply(need, release, state);
                state.build = release.build;
                // The state is saved only after Apply returns. If Apply throws, the saved state
                // stays as before, while files already moved remain in place.
                state.Save(_dir);
                Message = release.build;
                Report(new UpdateState { phase = "ready", title = "Cliente al día", detail = "Listo para jugar", foot = "Versión " + release.build, pct = 100, canPlay = true, action = "repair" });
                return Outcome.Ready;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                Message = e.Message;
                Log.Write("update: " + e);
                Report(new UpdateState { phase = "error", title = "No se pudo actualizar", detail = e.Message, action = "retry" });
                return Outcome.Failed;
            }
        }

        /// <summary>Replaces the running exe when the repository names another one.</summary>
        private async Task<bool> SelfUpdate(LauncherInfo launcher)
        {
            string exe = Paths.Exe;
            // Only the checksum decides, not the version string.
            if (Hashing.Sha256File(exe) == launcher.sha256) return false;
            Report(new UpdateState { phase = "launcher", title = "Actualizando el launcher…", detail = "Versión " + launcher.version, busy = true });
            byte[] bytes = await Fetch(new Blob { path = Store.LauncherDownload, sha256 = launcher.sha256, size = launcher.size });
            File.WriteAllBytes(exe + ".new", bytes);
            // A running exe can be renamed but not overwritten; the old copy is deleted at the
            // next start.
            if (File.Exists(exe + ".old")) File.Delete(exe + ".old");
            File.Move(exe, exe + ".old");
            File.Move(exe + ".new", exe);
            Message = launcher.version;
            Log.Write("launcher -> " + launcher.version);
            return true;
        }

        private async Task FetchContent(Blob blob)
        {
            Content content = Json.Read<Content>(Gunzip(await Fetch(blob)));
            string hero = null;
            if (content.hero != null)
            {
                // Named by its checksum, so an image already kept is not fetched again.
                hero = Path.Combine(_work, content.hero.sha256 + Path.GetExtension(content.hero.path));
                // A kept image is hashed again, so a damaged copy is fetched anew.
                if (!File.Exists(hero) || Hashing.Sha256File(hero) != content.hero.sha256)
                {
                    byte[] image = await Fetch(content.hero);
                    Directory.CreateDirectory(_work);
                    File.WriteAllBytes(hero, image);
                }
            }
            // hero is null when the page has no hero image. Otherwise it points into .update/.
            ContentReady?.Invoke(content, hero);
        }

        /// <summary>The files that are missing or differ.</summary>
        private List<FileEntry> Verify(List<FileEntry> files, State state, bool repair, CancellationToken cancel)
        {
            var need = new List<FileEntry>();
            long total = files.Sum(f => f.size), done = 0;
            foreach (FileEntry f in files)
            {
                cancel.ThrowIfCancellationRequested();
                var info = new FileInfo(Path.Combine(_dir, f.path));
                // The quick path trusts State's record and skips hashing. Repair always hashes,
                // and a file whose length differs is never hashed.
                bool good = info.Exists && !repair && state.Matches(f.path, info, f.sha256);
                // done is reset to before + f.size after each file, so bytes counted by the hash
                // callback are not counted twice and skipped files still advance. E.g. with sizes
                // of 10 MB and 5 MB and the first recorded, done reads 10 of 15 (66), then 15
                // (100).
                long before = done;
                if (!good && info.Exists && info.Length == f.size)
                {
                    good = Hashing.Sha256File(info.FullName, n => { done += n; Progress("verifying", "Verificando archivos…", done, total); }) == f.sha256;
                    // Recorded, so the next run can take the quick path.
                    if (good) state.Record(f.path, info, f.sha256);
                }
                done = before + f.size;
                Progress("verifying", "Verificando archivos…", done, total);
                if (!good) need.Add(f);
            }
            return need;
        }

        /// <summary>On Windows the game's process is MuClient, started from this folder.</summary>
        private bool ClientRunning()
        {
            foreach (Process process in Process.GetProcessesByName("MuClient"))
            {
                using (process)
                {
                    // MainModule can throw, e.g. for a process that has exited or that cannot be
                    // opened. Such a process counts as not this folder's client. Only an exact,
                    // case-insensitive folder match counts.
                    try { if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), _dir, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch (Exception) { }
                }
            }
            return false;
        }

        /// <summary>Each object once, unpacked and checked into .update/.</summary>
        private async Task Download(List<FileEntry> need, CancellationToken cancel)
        {
            // Entries with the same checksum share one object, so it is downloaded once and its
            // size counted once. E.g. two identical 4 MB files give one 4 MB download.
            List<FileEntry> objects = need.GroupBy(f => f.sha256).Select(g => g.First()).ToList();
            long total = objects.Sum(f => f.size), done = 0;
            Directory.CreateDirectory(_work);
            foreach (FileEntry f in objects)
            {
                cancel.ThrowIfCancellationRequested();
                // The staged name is the checksum alone, and File.Create overwrites any earlier
                // staged copy.
                string staged = Path.Combine(_work, f.sha256);
                using (Stream body = await Http.GetStreamAsync(_config.baseUrl + Store.Object(f.sha256)))
                using (var unpacked = new GZipStream(body, CompressionMode.Decompress))
                using (FileStream file = File.Create(staged))
                {
                    var buffer = new byte[1 << 16];
                    int read;
                    while ((read = await unpacked.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, read);
                        // Counts unpacked bytes, matching total, which sums the files' unpacked
                        // sizes.
                        done += read;
                        Progress("downloading", "Descargando actualización…", done, total);
                    }
                }
                // A damaged object throws, and RunAsync reports Failed before anything has been
                // moved into the game folder.
                if (new FileInfo(staged).Length != f.size || Hashing.Sha256File(staged) != f.sha256)
                    throw new InvalidDataException("El archivo " + f.path + " llegó dañado.");
            }
        }

        private void Apply(List<FileEntry> need, Release release, State state)
        {
            Report(new UpdateState { phase = "applying", title = "Aplicando actualización…", detail = need.Count + " archivos", busy = true });
            // How many needed entries use each object. The count decides between copy and move
            // below.
            Dictionary<string, int> uses = need.GroupBy(f => f.sha256).ToDictionary(g => g.Key, g => g.Count());
            // OrderBy is stable: the files written last keep their order after all others.
            foreach (FileEntry f in need.OrderBy(f => Store.WrittenLast(f.path)))
            {
                string target = Path.Combine(_dir, f.path), staged = Path.Combine(_work, f.sha256);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Copy and File.Move throw when the target exists, so the old file goes
                // first.
                if (File.Exists(target)) File.Delete(target);
                // Files with the same content share one object; the last of them takes it.
                if (--uses[f.sha256] > 0) File.Copy(staged, target); else File.Move(staged, target);
                // With three entries sharing a checksum, the first two are copies (count 3 to 2,
                // then 2 to 1) and the third takes the object by move (1 to 0).
                state.Record(f.path, new FileInfo(target), f.sha256);
            }
            // Compared case-insensitively against every release entry, local ones included, so
            // only files the release does not name at all are deleted.
            var listed = new HashSet<string>(release.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            foreach (string folder in Store.OwnedFolders)
            {
                string root = Path.Combine(_dir, folder);
                if (!Directory.Exists(root)) continue;
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Gives the relative path with forward slashes, the form release paths take.
                    // E.g. Data\old.txt becomes Data/old.txt.
                    string path = file.Substring(_dir.Length + 1).Replace('\\', '/');
                    if (listed.Contains(path)) continue;
                    File.Delete(file);
                    state.files.Remove(path);
                    Log.Write("removed " + path);
                }
            }
        }

        private async Task<byte[]> Fetch(Blob blob)
        {
            byte[] bytes = await Http.GetByteArrayAsync(_config.baseUrl + blob.path);
            // Both size and SHA-256 must match the blob's entry. A mismatch throws
            // InvalidDataException, which RunAsync reports as Failed.
            if (bytes.Length != blob.size || Hashing.Sha256(bytes) != blob.sha256)
                throw new InvalidDataException(blob.path + " no coincide con latest.json.");
            return bytes;
        }

        /// <summary>
        /// Unpacks fully in memory. It is used for the release list and the page, while Download
        /// streams game objects instead.
        /// </summary>
        private static byte[] Gunzip(byte[] packed)
        {
            using (var unpacked = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
            using (var bytes = new MemoryStream())
            {
                unpacked.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        private void Progress(string phase, string title, long done, long total)
        {
            // detail shows the total, not the amount done. pct is floored, so it reaches 100 only
            // when done equals total, and a zero total reads 100. E.g. 7864320 of 15728640 bytes
            // gives 15.0 MB and 50.
            Report(new UpdateState { phase = phase, title = title, detail = (total / 1048576.0).ToString("0.0") + " MB", pct = total > 0 ? Math.Floor(100.0 * done / total) : 100, busy = true });
        }

        /// <summary>A state equal to the last one is not raised again.</summary>
        private void Report(UpdateState s)
        {
            UpdateState last = _last;
            // canPlay, busy and action are not compared, so a state that differs only in them is
            // dropped. Chunked progress raises at most one event per whole percent.
            if (last != null && last.phase == s.phase && last.title == s.title && last.detail == s.detail && last.foot == s.foot && last.pct == s.pct) return;
            _last = s;
            Changed?.Invoke(s);
        }
    }
}

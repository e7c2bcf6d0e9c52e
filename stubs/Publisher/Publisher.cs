// Stand-in for the update repository's publisher: turns a game folder, a page (Content as JSON)
// with its hero image, and optionally a launcher exe, into a signed repository (latest.json,
// releases/, content/, objects/, download/) for a static HTTP server. Signs with repo-key.xml beside
// it, the private half of the key whose public half is in src/launcher.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MuUpdate
{
    public static class Publisher
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("uso: Publisher SALIDA JUEGO PAGE.json HERO [--connect HOST:PUERTO] [--launcher EXE VERSION]");
                return 2;
            }
            string launcher = null, version = null;
            Connect connect = null;
            for (int i = 4; i < args.Length; i++)
            {
                if (args[i] == "--connect") { string[] hostPort = args[++i].Split(':'); connect = new Connect { host = hostPort[0], port = int.Parse(hostPort[1]) }; }
                else if (args[i] == "--launcher") { launcher = args[++i]; version = args[++i]; }
            }
            Latest latest = Publish(args[0], args[1], args[2], args[3], launcher, version, connect);
            Console.WriteLine("publicado " + latest.build + " en " + Path.GetFullPath(args[0]));
            return 0;
        }

        public static Latest Publish(string output, string game, string page, string hero, string launcher = null, string version = null, Connect connect = null)
        {
            game = Path.GetFullPath(game);
            var build = Json.ReadFile<Dictionary<string, string>>(Path.Combine(game, "build.json"));
            var release = new Release { format = Store.Format, build = build["stamp"], utc = build["utc"] };
            foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                byte[] bytes = File.ReadAllBytes(file);
                var entry = new FileEntry { path = file.Substring(game.Length + 1).Replace('\\', '/'), size = bytes.Length, sha256 = Hashing.Sha256(bytes) };
                entry.packed = Write(output, Store.Object(entry.sha256), Gzip(bytes)).size;
                release.files.Add(entry);
                release.bytes += entry.size;
                release.packed += entry.packed;
            }
            Content content = Json.ReadFile<Content>(page);
            byte[] image = File.ReadAllBytes(hero);
            content.hero = Write(output, "content/" + Hashing.Sha256(image) + Path.GetExtension(hero), image);
            var latest = new Latest
            {
                format = Store.Format, build = release.build, utc = release.utc, published = DateTime.UtcNow.ToString("o"),
                release = Write(output, Store.Release(release.build), Gzip(Json.Bytes(release))),
                content = Write(output, "content.json.gz", Gzip(Json.Bytes(content))),
                connect = connect,
            };
            if (launcher != null)
            {
                Blob exe = Write(output, Store.LauncherDownload, File.ReadAllBytes(launcher));
                latest.launcher = new LauncherInfo { version = version, sha256 = exe.sha256, size = exe.size, packed = release.packed };
            }
            string key = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repo-key.xml"));
            File.WriteAllBytes(Path.Combine(output, Store.Latest), Signing.Seal(latest, key));
            return latest;
        }

        private static Blob Write(string output, string path, byte[] bytes)
        {
            string file = Path.Combine(output, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
            return new Blob { path = path, sha256 = Hashing.Sha256(bytes), size = bytes.Length };
        }

        private static byte[] Gzip(byte[] bytes)
        {
            using (var packed = new MemoryStream())
            {
                using (var zip = new GZipStream(packed, CompressionMode.Compress)) zip.Write(bytes, 0, bytes.Length);
                return packed.ToArray();
            }
        }
    }
}

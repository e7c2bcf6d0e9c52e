/*
 * Defines the update repository's shared contract: SHA-256 fingerprints, RSA signing of
 * latest.json, JSON serialization, repository path layout and path rules. It also holds the data
 * classes carried in latest.json, release and content files. Seal serializes a Latest, signs those
 * exact bytes, and wraps both body and signature as base64 in an Envelope. Open reverses this,
 * verifying the signature over the decoded bytes before parsing them, then rejecting any format
 * other than Store.Format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MuUpdate {
	/// <summary>SHA-256 of bytes and files as lowercase hex.</summary>
	public static class Hashing {
		/// <summary>
		/// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} becomes "0aff".
		/// </summary>
		public static string Hex(byte[] hash) {
			StringBuilder sb = new StringBuilder(hash.Length * 2);
			foreach (byte value in hash) sb.Append(value.ToString("x2"));
			return sb.ToString();
		}

		public static string Sha256(byte[] data) {
			using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
		}

		public static string Sha256File(string path, Action<long> progress = null) {
			using (SHA256 sha = SHA256.Create())
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan)) {
				// Hashes in 1 MiB chunks so large files never sit whole in memory. progress
				// receives each chunk's byte count, not a running total.
				byte[] buffer = new byte[1 << 20];
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
					sha.TransformBlock(buffer, 0, read, null, 0);
					if (progress != null) progress(read);
				}
				// The empty final block completes the hash after all data has passed through
				// TransformBlock.
				sha.TransformFinalBlock(buffer, 0, 0);
				return Hex(sha.Hash);
			}
		}
	}

	/// <summary>RSA-SHA256 over the exact bytes of latest.json.</summary>
	public static class Signing {
		public static string NewPrivateKey() {
			// Exports a 3072-bit key as XML that includes the private parameters; PublicOf reduces
			// it to the public part.
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(3072)) return rsa.ToXmlString(true);
		}

		public static string PublicOf(string privateKeyXml) {
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
				rsa.FromXmlString(privateKeyXml);
				return rsa.ToXmlString(false);
			}
		}

		public static byte[] Sign(byte[] data, string privateKeyXml) {
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
				rsa.FromXmlString(privateKeyXml);
				return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
		}

		public static bool Verify(byte[] data, byte[] signature, string publicKeyXml) {
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
				rsa.FromXmlString(publicKeyXml);
				return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
		}

		/// <summary>{ signed: base64(json), signature: base64 }</summary>
		public static byte[] Seal(Latest latest, string privateKeyXml) {
			byte[] body = Json.Bytes(latest);
			Envelope envelope = new Envelope { signed = Convert.ToBase64String(body), signature = Convert.ToBase64String(Sign(body, privateKeyXml)) };
			return Json.Bytes(envelope);
		}

		public static Latest Open(byte[] envelopeBytes, string publicKeyXml) {
			Envelope envelope = Json.Read<Envelope>(envelopeBytes);
			// A missing envelope, or a missing field within it, is rejected before any base64
			// decoding.
			if (envelope == null || envelope.signed == null || envelope.signature == null) throw new InvalidDataException("latest.json no tiene firma.");
			// Invalid base64 here throws FormatException, not InvalidDataException.
			byte[] body = Convert.FromBase64String(envelope.signed);
			if (!Verify(body, Convert.FromBase64String(envelope.signature), publicKeyXml))
				throw new InvalidDataException("La firma de latest.json no es válida.");
			// The body is parsed only after the signature check passes, so unsigned content never
			// reaches the caller.
			Latest latest = Json.Read<Latest>(body);
			// The format check runs after verification, so a correctly signed file with format 2
			// still throws.
			if (latest.format != Store.Format) throw new InvalidDataException("latest.json tiene formato " + latest.format + "; este launcher lee el " + Store.Format + ".");
			return latest;
		}
	}

	/// <summary>JSON with deterministic property order (declaration order). Utf8 without BOM.</summary>
	public static class Json {
		private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

		private static JavaScriptSerializer Serializer() {
			// MaxJsonLength is raised to int.MaxValue so large manifests are accepted. Nesting is
			// limited to 64 levels.
			return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
		}

		public static string Text(object value) {
			return Serializer().Serialize(value);
		}

		public static byte[] Bytes(object value) {
			return Utf8.GetBytes(Text(value));
		}

		public static T Read<T>(string text) {
			return Serializer().Deserialize<T>(text);
		}

		public static T Read<T>(byte[] utf8) {
			return Read<T>(Utf8.GetString(utf8).TrimStart('\uFEFF'));
		}

		public static T ReadFile<T>(string path) {
			return Read<T>(File.ReadAllBytes(path));
		}

		public static void WriteFile(string path, object value) {
			// Writes to a .tmp file first, so the destination holds either the old content or the
			// new. File.Replace is used when the target exists, because File.Move fails in that
			// case.
			string tmp = path + ".tmp";
			File.WriteAllBytes(tmp, Bytes(value));
			if (File.Exists(path)) File.Replace(tmp, path, null);
			else File.Move(tmp, path);
		}
	}

	/// <summary>The repository contract.</summary>
	public static class Store {
		public const int Format = 1;

		/// <summary>The one signed file.</summary>
		public const string Latest = "latest.json";

		/// <summary>The only non-gzip, non-content-addressed file.</summary>
		public const string LauncherDownload = "download/MuLauncher.exe";

		public static string Object(string sha256) {
			// Objects are sharded by their first two hex characters; for example, hash "ab12…"
			// lives at objects/ab/ab12….
			return "objects/" + sha256.Substring(0, 2) + "/" + sha256;
		}

		public static string Release(string build) {
			return "releases/" + build + ".json.gz";
		}

		/// <summary>The update manager owns these folders, the user owns everything else.</summary>
		public static readonly string[] OwnedFolders = { "Data/", "data_MuClient_windows_x86_64/" };

		/// <summary>Never part of the game.</summary>
		public static bool Local(string path) {
			// Compares case-insensitively, covering server.cfg, the state file, anything under
			// .update/ and any name starting "MuLauncher.".
			return path.Equals("server.cfg", StringComparison.OrdinalIgnoreCase)
				|| path.Equals(StateFile, StringComparison.OrdinalIgnoreCase)
				|| path.StartsWith(".update/", StringComparison.OrdinalIgnoreCase)
				|| path.StartsWith("MuLauncher.", StringComparison.OrdinalIgnoreCase);
		}

		public const string StateFile = "launcher-state.json";

		/// <summary>Signed or fingerprinted last, so a half-downloaded game is never trusted.</summary>
		public static bool WrittenLast(string path) {
			// Uses an exact, case-sensitive comparison, unlike Local.
			return path == "build.json" || path == "Data/files.json";
		}

		/// <summary>Manifest paths come off the network, so nothing outside the game folder is acceptable.</summary>
		public static bool SafePath(string path) {
			// Rejects empty paths, paths of 260 or more characters, and any leading '/', backslash
			// or colon. The segment check below then rejects "Data/../x" and "Data//x", while
			// "Data/a.pak" passes.
			if (string.IsNullOrEmpty(path) || path.Length >= 260 || path.StartsWith("/") || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0) return false;
			foreach (string part in path.Split('/')) if (part.Length == 0 || part == "." || part == "..") return false;
			return true;
		}
	}

	/// <summary>{ "signed": "&lt;base64 of latest.json&gt;", "signature": "&lt;base64&gt;" }</summary>
	public sealed class Envelope {
		public string signed { get; set; }
		public string signature { get; set; }
	}

	/// <summary>The signed choice of release.</summary>
	public sealed class Latest {
		public int format { get; set; }
		public string build { get; set; }
		public string utc { get; set; }
		public string published { get; set; }

		/// <summary>The files of the release.</summary>
		public Blob release { get; set; }

		/// <summary>The page and the files it shows.</summary>
		public Blob content { get; set; }

		public LauncherInfo launcher { get; set; }
		public Connect connect { get; set; }
	}

	/// <summary>One file of the repository, fingerprinted.</summary>
	public sealed class Blob {
		public string path { get; set; }
		public string sha256 { get; set; }
		public long size { get; set; }
	}

	public sealed class LauncherInfo {
		public string version { get; set; }
		public string sha256 { get; set; }
		public long size { get; set; }
		/// <summary>Bytes of releases/ needed to have it offline.</summary>
		public long packed { get; set; }
	}

	public sealed class Connect {
		public string host { get; set; }
		/// <summary>
		/// Nullable, so an absent port can be told apart from 0.
		/// </summary>
		public int? port { get; set; }
	}

	/// <summary>releases/&lt;build&gt;.json.gz</summary>
	public sealed class Release {
		public int format { get; set; }
		public string build { get; set; }
		public string utc { get; set; }
		public long bytes { get; set; }
		public long packed { get; set; }
		/// <summary>
		/// Starts as an empty list, so JSON without "files" gives no entries rather than null.
		/// </summary>
		public List<FileEntry> files { get; set; } = new List<FileEntry>();
	}

	public sealed class FileEntry {
		public string path { get; set; }
		public long size { get; set; }
		public string sha256 { get; set; }
		/// <summary>Bytes if the object is downloaded, 0 if it is already here. Informative only.</summary>
		public long packed { get; set; }
	}

	/// <summary>content/page.json, inside content.json.gz. Everything the page shows.</summary>
	public sealed class Content {
		public Patch patch { get; set; }
		public Blob hero { get; set; }
		public ServerInfo server { get; set; } = new ServerInfo();
		public Dictionary<string, string> links { get; set; } = new Dictionary<string, string>();
		public List<News> news { get; set; } = new List<News>();
		public List<GameEvent> events { get; set; } = new List<GameEvent>();
	}

	/// <summary>Fixed offset, decided by the administrator, applied to every value the server sends.</summary>
	public sealed class ServerInfo {
		public string name { get; set; }
		public int utcOffsetMinutes { get; set; }
	}

	public sealed class Patch {
		public string title { get; set; }
		public string date { get; set; }
		public string summary { get; set; }
		public List<string> notes { get; set; } = new List<string>();
	}

	public sealed class News {
		public string title { get; set; }
		public string date { get; set; }
		public string summary { get; set; }
		public string url { get; set; }
	}

	public sealed class GameEvent {
		public string name { get; set; }
		public int duration { get; set; }
		public List<List<int>> starts { get; set; } = new List<List<int>>();
	}
}

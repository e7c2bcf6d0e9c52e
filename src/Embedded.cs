/*
 * Serves files embedded in the executable, looked up by a slash-separated, case-insensitive path.
 * Install hooks assembly resolution so that unresolved references load from lib/<name>.dll
 * resources. LoaderFolder writes the process architecture's WebView2Loader.dll into a folder under
 * Paths.Local. That folder is named after the first 12 hex characters of the DLL's SHA-256, so
 * different loader contents get different folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace MuLauncher {

	/// <summary>
	/// Resources embedded in the exe. The native loader is unpacked to disk because LoadLibrary needs a real path.
	/// </summary>
	public static class Embedded {
		private static readonly Assembly Self;
		private static readonly Dictionary<string, string> Names;

		static Embedded() {
			Self = typeof(Embedded).Assembly;
			Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Backslashes in resource names become '/', so callers use forward slashes. Names that
			// differ only in case or slash direction collapse to the last one seen.
			foreach (string logical in Self.GetManifestResourceNames()) Names[logical.Replace('\\', '/')] = logical;
		}

		/// <summary>Loads referenced assemblies from the embedded lib/ resources.</summary>
		public static void Install() {
			AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args) {
				string name = new AssemblyName(args.Name).Name;
				byte[] dll = Bytes("lib/" + name + ".dll");
				// Returning null when no resource matches leaves the runtime's normal resolution
				// failure in place.
				return dll == null ? null : Assembly.Load(dll);
			};
		}

		public static byte[] Bytes(string path) {
			string logical;
			if (!Names.TryGetValue(path, out logical)) return null;
			using (Stream stream = Self.GetManifestResourceStream(logical)) {
				using (MemoryStream ms = new MemoryStream()) { stream.CopyTo(ms); return ms.ToArray(); }
			}
		}

		public static string Text(string path) {
			byte[] bytes = Bytes(path);
			// The BOM is stripped after decoding, so text reads the same with or without one.
			return bytes == null ? null : new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
		}

		/// <summary>WebView2Loader.dll placed in a folder that only depends on its content.</summary>
		public static string LoaderFolder() {
			string arch;
			switch (RuntimeInformation.ProcessArchitecture) {
				case Architecture.X64: arch = "x64"; break;
				case Architecture.Arm64: arch = "arm64"; break;
				// Any architecture other than x64 and Arm64 gets the x86 loader.
				default: arch = "x86"; break;
			}
			byte[] native = Bytes("native/" + arch + "/WebView2Loader.dll");
			string folder = Path.Combine(Paths.Local, "bin", Hash(native), arch);
			string target = Path.Combine(folder, "WebView2Loader.dll");
			// Because the folder is named by content hash, only a missing file or one with the
			// wrong length triggers a rewrite.
			if (!File.Exists(target) || new FileInfo(target).Length != native.Length) {
				Directory.CreateDirectory(folder);
				// The DLL is written under a unique temp name and then moved into place, so a
				// partial file never appears at the target. If the move fails with an IOException,
				// the temp copy is deleted.
				string tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
				File.WriteAllBytes(tmp, native);
				try { File.Move(tmp, target); } catch (IOException) { File.Delete(tmp); }
			}
			return folder;
		}

		private static string Hash(byte[] bytes) {
			return MuUpdate.Hashing.Sha256(bytes).Substring(0, 12);
		}
	}
}

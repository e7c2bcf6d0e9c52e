/*
 * Decides whether the launcher must ask for an install location, adjusts the chosen folder, and
 * copies the running executable there. It then creates desktop and Start menu shortcuts through
 * the WScript.Shell COM object. Prefs keeps one per-user option in settings.json under
 * Paths.Local. Load and save failures are logged, and loading falls back to defaults.
 */
using MuUpdate;
using System;
using System.IO;
using System.Linq;

namespace MuLauncher {

	/// <summary>
	/// Installation is copying the launcher into the game folder and adding shortcuts to it.
	/// </summary>
	public static class Installer {
		/// <summary>
		/// Returns false if the folder already holds the client exe or the state file. Otherwise it
		/// returns true only if some entry is not a launcher file, .update, server.cfg or
		/// desktop.ini. For example, a launcher in an empty folder needs no choice, but one sitting
		/// among unrelated downloads does.
		/// </summary>
		public static bool NeedsChoice(string exeDir) {
			if (File.Exists(Path.Combine(exeDir, "MuClient.exe"))) return false;
			if (File.Exists(Path.Combine(exeDir, Store.StateFile))) return false;
			return Directory.EnumerateFileSystemEntries(exeDir).Select(Path.GetFileName).Any(name =>
				!name.StartsWith("MuLauncher", StringComparison.OrdinalIgnoreCase)
				&& !name.Equals(".update", StringComparison.OrdinalIgnoreCase)
				&& !name.Equals("server.cfg", StringComparison.OrdinalIgnoreCase)
				&& !name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Resolves to %LOCALAPPDATA%\Programs\&lt;installFolder&gt;, using "MU" when installFolder
		/// is unset.
		/// </summary>
		public static string DefaultFolder(LauncherConfig config) {
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", config.installFolder ?? "MU");
		}

		/// <summary>A folder that already holds something other than the game gets a subfolder of its own.</summary>
		public static string Resolve(string chosen, LauncherConfig config) {
			chosen = Path.GetFullPath(chosen);
			// For example, a non-empty Documents folder without MuClient.exe becomes Documents\MU.
			// A missing folder, an empty folder or an existing game folder is kept as it is.
			if (Directory.Exists(chosen) && !File.Exists(Path.Combine(chosen, "MuClient.exe")) && Directory.EnumerateFileSystemEntries(chosen).Any())
				chosen = Path.Combine(chosen, config.installFolder ?? "MU");
			return chosen;
		}

		/// <summary>Copies the launcher to the chosen folder and returns the executable's path.</summary>
		public static string Install(string folder, LauncherConfig config) {
			Directory.CreateDirectory(folder);
			string exe = Path.Combine(folder, "MuLauncher.exe");
			// The copy is skipped when the launcher already runs from the target path, because a
			// file cannot be copied onto itself.
			if (!string.Equals(Path.GetFullPath(exe), Paths.Exe, StringComparison.OrdinalIgnoreCase))
				File.Copy(Paths.Exe, exe, true);
			string link = (config.installFolder ?? "MU") + ".lnk";
			foreach (Environment.SpecialFolder where in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
				// Each shortcut is tried separately; a failure is logged and installation
				// continues.
				try { Shortcut(Path.Combine(Environment.GetFolderPath(where), link), exe, folder, config.name); }
				catch (Exception e) { Log.Write("shortcut " + where + ": " + e.Message); }
			}
			Log.Write("installed in " + folder);
			return exe;
		}

		private static void Shortcut(string link, string target, string workDir, string description) {
			Type type = Type.GetTypeFromProgID("WScript.Shell");
			object shell = Activator.CreateInstance(type);
			try {
				object shortcut = type.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { link });
				try {
					Type t = shortcut.GetType();
					void Set(string property, object value) { t.InvokeMember(property, System.Reflection.BindingFlags.SetProperty, null, shortcut, new[] { value }); }
					Set("TargetPath", target);
					Set("WorkingDirectory", workDir);
					Set("Description", description ?? "MU");
					// Uses the first icon embedded in the launcher exe.
					Set("IconLocation", target + ",0");
					t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
				} finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); }
			} finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
		}
	}

	/// <summary>Small settings, not per install. %LOCALAPPDATA%\MuLauncher\settings.json</summary>
	public sealed class Prefs {
		private static string FilePath {
			get { return Path.Combine(Paths.Local, "settings.json"); }
		}

		public static Prefs Load() {
			// A missing file or unreadable JSON both yield a fresh Prefs with default values.
			try { if (File.Exists(FilePath)) return MuUpdate.Json.ReadFile<Prefs>(FilePath); } catch (Exception e) { Log.Write("prefs: " + e.Message); }
			return new Prefs();
		}

		public void Save() {
			try { Directory.CreateDirectory(Paths.Local); MuUpdate.Json.WriteFile(FilePath, this); } catch (Exception e) { Log.Write("prefs: " + e.Message); }
		}

		/// <summary>
		/// Defaults to true when the file is new or lacks this key.
		/// </summary>
		public bool closeOnPlay { get; set; } = true;
	}
}

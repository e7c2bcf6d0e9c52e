/*
 * Gives the launcher's per-user data folder under local application data and the running
 * assembly's own file path, recomputed on every access.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MuLauncher {

	public static class Paths {
		/// <summary>%LOCALAPPDATA%\MuLauncher</summary>
		public static string Local {
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuLauncher"); }
		}

		public static string Exe {
			get { return typeof(Paths).Assembly.Location; }
		}
	}
}

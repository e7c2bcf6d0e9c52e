/*
 * Reads the game client's renderer, render-scale and language settings from cfg files under the
 * roaming application data folder, and writes the rendering method back. It also tests whether the
 * game server accepts a TCP connection. Read turns stored values into indexes and labels for a
 * settings message. SetRenderer writes one of the same indexes back through CfgFile. ServerProbe
 * is independent of both.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MuLauncher {
	/// <summary>renderer.cfg and graphics.cfg read and written without disturbing anything else.</summary>
	public static class ClientSettings {
		/// <summary>
		/// Methods and Renderers are parallel arrays, so the renderer index used by Read and
		/// SetRenderer is a position in both; for example, index 1, shown as "Vulkan", is stored as
		/// "mobile".
		/// </summary>
		private static readonly string[] Methods = {"gl_compatibility", "mobile", "forward_plus"};
		public static readonly string[] Renderers = {"OpenGL", "Vulkan", "Forward+"};
		/// <summary>
		/// Indexes 0–2 are plain scales and indexes 3 and up are FSR, which is why Read enables the
		/// scale only below 3 or with method 2.
		/// </summary>
		private static readonly string[] Scales = {"100 %", "150 %", "200 %", "FSR 77 %", "FSR 67 %", "FSR 59 %", "FSR 50 %"};

		private static string Folder(LauncherConfig config) {
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", config.userDataFolder ?? "MU Client — Godot-C#");
		}

		public static object Read(LauncherConfig config) {
			string folder = Folder(config);
			CfgFile renderer = new CfgFile(Path.Combine(folder, "renderer.cfg"));
			CfgFile graphics = new CfgFile(Path.Combine(folder, "graphics.cfg"));
			CfgFile options = new CfgFile(Path.Combine(folder, "options.cfg"));
			// A missing or unknown method makes IndexOf return -1, which is clamped to 0
			// (gl_compatibility, shown as OpenGL).
			int method = Math.Max(Array.IndexOf(Methods, renderer.Get("rendering", "renderer/rendering_method") ?? ""), 0);
			// render_scale holds an index into Scales. A non-numeric value, or one out of range
			// such as 7, falls back to 0 ("100 %").
			int scale; int scaleIndex = int.TryParse(graphics.Get("graphics", "render_scale"), out scale) && scale >= 0 && scale < Scales.Length ? scale : 0;
			string language;
			// Missing or unrecognised language codes are shown as a dash.
			switch (options.Get("options", "language")) { case "Spn": language = "Español"; break; case "Por": language = "Português"; break; case "Eng": language = "English"; break; default: language = "—"; break; }
			return new {
				type = "settings",
				renderer = method,
				renderers = Renderers,
				scale = Scales[scaleIndex],
				// FSR needs the forward+ pipeline
				scaleEnabled = scaleIndex < 3 || method == 2,
				language = language
			};
		}

		public static void SetRenderer(LauncherConfig config, int index) {
			// An out-of-range index writes nothing and logs nothing.
			if (index < 0 || index >= Methods.Length) return;
			CfgFile file = new CfgFile(Path.Combine(Folder(config), "renderer.cfg"));
			file.Set("rendering", "renderer/rendering_method", CfgFile.Quote(Methods[index]));
			// The driver and fallback keys are rewritten on every change, whatever method is
			// chosen.
			file.Set("rendering", "rendering_device/driver.windows", CfgFile.Quote("vulkan"));
			file.Set("rendering", "rendering_device/fallback_to_d3d12", "false");
			file.Set("rendering", "rendering_device/fallback_to_opengl3", "true");
			file.Save();
			Log.Write("renderer -> " + Methods[index]);
		}
	}

	/// <summary>TCP, same test as the game: SettingBalance.has_connection, 3 seconds.</summary>
	public static class ServerProbe {
		public static async Task<bool> Online(string host, int port) {
			// A blank host or a non-positive port returns false without touching the network.
			if (string.IsNullOrWhiteSpace(host) || port <= 0) return false;
			using (TcpClient client = new TcpClient()) {
				try {
					// The result is false if the connect is still pending after 3000 ms, has
					// faulted, or the socket is not connected.
					Task connect = client.ConnectAsync(host, port);
					// whichever finishes first, so a refusal does not wait for the timeout
					return await Task.WhenAny(connect, Task.Delay(3000)).ConfigureAwait(false) == connect && !connect.IsFaulted && client.Connected;
				} catch (SocketException) {
					// A socket error thrown while starting the connect also counts as offline.
					return false;
				}
			}
		}
	}
}

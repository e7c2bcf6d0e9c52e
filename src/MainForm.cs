/*
 * Hosts the launcher in a borderless window whose whole interface is a WebView2 page. Every
 * request to the fixed origin is answered from embedded files, or from the downloaded hero image,
 * by OnResource. The page drives the launcher by posting JSON messages to OnMessage, which starts
 * updates, plays, installs or opens links. Updater progress arrives from a worker thread and is
 * pushed back through Send, which marshals to the UI thread. _last holds the most recent state so
 * a reloaded page can be restored, and closing while files are being applied is deferred until the
 * update finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Forms = System.Windows.Forms;

namespace MuLauncher
{
    /// <summary>
    /// Ventana sin bordes del sistema: el marco, los botones y toda la presentación
    /// son HTML en ui/index.html, servidos al WebView2 fijado a https://launcher.mu.
    /// Un único EXE y un único handler de recursos.
    /// </summary>
    public sealed class MainForm : Forms.Form
    {
        private const string Origin = "https://launcher.mu/";

        private readonly LauncherConfig _config;
        private readonly Options _options;
        private readonly WebView2 _web;
        /// <summary>
        /// User preferences; only closeOnPlay is read or changed here.
        /// </summary>
        private readonly Prefs _prefs = Prefs.Load();
        /// <summary>
        /// Re-checks server reachability every 30 seconds once the page reports ready.
        /// </summary>
        private readonly Forms.Timer _probe = new Forms.Timer { Interval = 30000 };

        /// <summary>
        /// Game client folder: holds MuClient.exe, build.json and server.cfg.
        /// </summary>
        private string _dir;
        /// <summary>
        /// When true, the launcher only offers installation, and updates are refused.
        /// </summary>
        private bool _choose;
        private string _installTarget;
        private System.Threading.CancellationTokenSource _cancel;
        private System.Threading.Tasks.Task _running;
        /// <summary>
        /// Last state shown to the page. It is replayed when the page reloads, and its canPlay
        /// gates Play.
        /// </summary>
        private UpdateState _last;
        private MuUpdate.Content _content;
        /// <summary>
        /// Path of the downloaded hero image on disk, served as content/hero.
        /// </summary>
        private string _hero;
        private MuUpdate.Latest _latest;
        /// <summary>
        /// Ensures at most one screenshot is taken per run.
        /// </summary>
        private bool _shot;
        /// <summary>
        /// Set when the user closes during the "applying" phase; Run closes the window once the
        /// update ends.
        /// </summary>
        private bool _closeAfterApply;
        /// <summary>
        /// Set before a deliberate close. It stops Send, and it keeps OnClosing from deferring the
        /// close.
        /// </summary>
        private bool _closing;

        public MainForm(LauncherConfig config, Options options, string dir, bool choose)
        {
            _config = config;
            _options = options;
            _dir = dir;
            _choose = choose;
            // Starts at the installer's default, and PickFolder may replace it later.
            _installTarget = Installer.DefaultFolder(config);

            Text = config.name ?? "MU";
            FormBorderStyle = Forms.FormBorderStyle.None;
            StartPosition = Forms.FormStartPosition.Manual;
            BackColor = Color.FromArgb(11, 11, 16);
            // An offscreen run, used for screenshots, stays out of the taskbar.
            ShowInTaskbar = !options.Offscreen;
            // Any failure reading the icon is ignored and the default form icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Paths.Exe); } catch (Exception) { }

            _web = new WebView2 { Dock = Forms.DockStyle.Fill, DefaultBackgroundColor = BackColor };
            Controls.Add(_web);

            _probe.Tick += async (s, e) => await Probe();
            Load += OnLoad;
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Offscreen windows appear without taking focus from the user.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return _options != null && _options.Offscreen; } }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        protected override Forms.CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ClassStyle |= 0x0002; // CS_HREDRAW
                return cp;
            }
        }

        private async void OnLoad(object sender, EventArgs e)
        {
            // The base size of 1100x640 is scaled by the screen DPI. At 144 DPI the scale is 1.5,
            // giving 1650x960.
            float scale; using (var g = CreateGraphics()) scale = g.DpiX / 96f;
            Size = new Size((int)Math.Round(1100 * scale), (int)Math.Round(640 * scale));

            if (_options.Offscreen)
            {
                // Fuera del escritorio: a la izquierda de la pantalla virtual.
                var v = Forms.SystemInformation.VirtualScreen;
                // Placing the window its own width plus 400 pixels left of the virtual screen
                // keeps it off every monitor.
                Location = new Point(v.Left - Width - 400, v.Top);
            }
            else
            {
                // Centres the window on the working area of the monitor under the mouse cursor.
                var wa = Forms.Screen.FromPoint(Forms.Cursor.Position).WorkingArea;
                Location = new Point(wa.Left + ((wa.Width - Width) / 2), wa.Top + ((wa.Height - Height) / 2));
            }

            var cornerPreference = 2;
            // Any exception from this call is ignored, so loading goes on without the corner
            // setting.
            try { DwmSetWindowAttribute(Handle, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref cornerPreference, 4); }
            catch (Exception) { }

            try
            {
                // The WebView2 loader comes from an embedded folder, and browser data is kept
                // under Paths.Local\WebView2.
                CoreWebView2Environment.SetLoaderDllFolderPath(Embedded.LoaderFolder());
                // Con --offscreen la ventana está fuera del escritorio: se desactiva el
                // cálculo de oclusión para que el navegador siga produciendo fotogramas.
                var browserArguments = _options.Offscreen ? "--disable-features=CalculateNativeWinOcclusion" : null;
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(Paths.Local, "WebView2"),
                    new CoreWebView2EnvironmentOptions(browserArguments));
                await _web.EnsureCoreWebView2Async(environment);
            }
            catch (Exception err)
            {
                // Any failure creating the browser is logged, and native controls asking for the
                // runtime are shown instead.
                Log.Write("webview2: " + err);
                RuntimeMissing();
                return;
            }

            var view = _web.CoreWebView2;
            var settings = view.Settings;
            // Developer tools, context menus and browser shortcuts are available only with --dev.
            settings.AreDevToolsEnabled = _options.Dev;
            settings.AreDefaultContextMenusEnabled = _options.Dev;
            settings.AreBrowserAcceleratorKeysEnabled = _options.Dev;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            // Any exception while enabling non-client region support is ignored.
            try { settings.IsNonClientRegionSupportEnabled = true; } catch (Exception) { }

            // Every request to the origin goes through OnResource, so the page never reaches the
            // network for its own files.
            view.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            view.WebResourceRequested += OnResource;
            // Navigations leave the origin only by being cancelled. External pages are opened
            // through the "open" and "openNews" messages instead.
            view.NavigationStarting += (s, a) => { if (!a.Uri.StartsWith(Origin, StringComparison.Ordinal)) a.Cancel = true; };
            // Marking the request handled without supplying a window means no popup is opened.
            view.NewWindowRequested += (s, a) => { a.Handled = true; };
            view.WebMessageReceived += OnMessage;
            view.Navigate(Origin + "index.html");
        }

        private void OnResource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // AbsolutePath drops the query string. That is why SendContent can add a changing "?…"
            // suffix to the hero URL and still reach this branch.
            var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            byte[] bytes;
            string type;
            if (path == "content/hero")
            {
                // A missing or deleted hero file yields a 404. The MIME type is PNG only for a
                // .png path and JPEG otherwise.
                bytes = _hero != null && File.Exists(_hero) ? File.ReadAllBytes(_hero) : null;
                type = _hero != null && _hero.EndsWith(".png") ? "image/png" : "image/jpeg";
            }
            else
            {
                // Other paths map to embedded resources under ui/. A null result becomes a 404,
                // and no-store stops the page from caching stale files.
                bytes = Embedded.Bytes("ui/" + path);
                type = Mime(path);
            }
            var environment = _web.CoreWebView2.Environment;
            e.Response = bytes == null
                ? environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                : environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: " + type + "\r\nCache-Control: no-store");
        }

        private static string Mime(string path)
        {
            // Matching is done on the lowercased extension. Unknown types are sent as
            // application/octet-stream.
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".ttf": return "font/ttf";
                case ".jpg": return "image/jpeg";
                case ".png": return "image/png";
                case ".svg": return "image/svg+xml";
                default: return "application/octet-stream";
            }
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> message;
            // Messages that aren't valid JSON objects are dropped silently.
            try { message = MuUpdate.Json.Read<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch (Exception) { return; }

            // Returns null for absent keys. Convert.ToInt32(null) therefore gives 0 for a missing
            // index or value.
            object Arg(string key)
            {
                object value;
                return message.TryGetValue(key, out value) ? value : null;
            }

            try
            {
                switch (Arg("type") as string)
                {
                    case "ready": Ready(); break;
                    case "play": Play(); break;
                    // "repair" forces a full check; "retry" runs a normal update.
                    case "repair": StartUpdate(true); break;
                    case "retry": StartUpdate(false); break;
                    case "minimize": WindowState = Forms.FormWindowState.Minimized; break;
                    case "close": Close(); break;
                    case "drag": ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); break;
                    case "open": OpenLink(Arg("link") as string); break;
                    case "openNews": OpenNews(Convert.ToInt32(Arg("index"))); break;
                    case "renderer": ClientSettings.SetRenderer(_config, Convert.ToInt32(Arg("value"))); Send(ClientSettings.Read(_config)); break;
                    case "pickFolder": PickFolder(); break;
                    case "install": Install(); break;
                    case "openFolder":
                        if (Directory.Exists(_dir)) Process.Start("explorer.exe", "\"" + _dir + "\"");
                        break;
                    case "closeOnPlay":
                        // Only a JSON true enables the option; any other value turns it off.
                        _prefs.closeOnPlay = Arg("value") is bool && (bool)Arg("value");
                        _prefs.Save();
                        break;
                }
            }
            catch (Exception error)
            {
                Log.Write("message " + Arg("type")?.ToString() + ": " + error);
                // Any handler failure is logged and shown as an error screen with a retry action.
                // Play stays enabled if the last state allowed it.
                Send(new UpdateState { phase = "error", title = "Algo salió mal", detail = error.Message, canPlay = _last != null && _last.canPlay, action = "retry" });
            }
        }

        /// <summary>
        /// Runs each time the page loads. It sends the initial info, client stamp, renderer
        /// settings and any content already downloaded, then starts the periodic server probe.
        /// </summary>
        private void Ready()
        {
            Send(new { type = "init", name = _config.name, version = Version(), dir = _dir, closeOnPlay = _prefs.closeOnPlay });
            SendClient();
            Send(ClientSettings.Read(_config));
            if (_content != null) SendContent();
            Probe();
            _probe.Start();

            // In choose mode the install screen is shown and no update starts.
            if (_choose)
            {
                Send(new { type = "install", folder = _installTarget });
                _last = new UpdateState { phase = "install", title = "Elegí dónde instalar " + (_config.installFolder ?? "MU"), detail = "Después se descarga el cliente completo." };
                Send(_last);
                Screenshot(_last);
            }
            else if (_last != null)
            {
                // After a reload, the last state is replayed instead of starting another update.
                Send(_last);
            }
            else
            {
                StartUpdate(_options.Repair);
            }
        }

        private void StartUpdate(bool repair)
        {
            // Ignored in choose mode or while a run is still in progress, so repeated retry clicks
            // don't start a second updater.
            if (_choose || (_running != null && !_running.IsCompleted)) return;
            // Each run gets a fresh token source, which OnClosing cancels.
            _cancel = new System.Threading.CancellationTokenSource();
            var updater = new Updater(_config, _options, _dir);
            updater.Changed += state => { _last = state; Send(state); Screenshot(state); };
            updater.ContentReady += (content, hero) => { _content = content; _hero = hero; SendContent(); };
            _running = Run(updater, repair);
        }

        private async System.Threading.Tasks.Task Run(Updater updater, bool repair)
        {
            Outcome outcome;
            // RunAsync runs on the thread pool. Because Run is called on the UI thread, execution
            // resumes there after the await, so Close and SendClient run on the UI thread. A
            // cancellation ends the run silently.
            try { outcome = await System.Threading.Tasks.Task.Run(() => updater.RunAsync(repair, _cancel.Token)); }
            catch (OperationCanceledException) { return; }
            // A run that produced no Latest keeps the previous connection info for Probe.
            _latest = updater.Latest ?? _latest;

            if (outcome == Outcome.Restart)
            {
                // Relaunches with the original arguments plus --updated. _closing is set first so
                // OnClosing doesn't defer this close.
                Process.Start(Paths.Exe, _options.Relaunch("--updated"));
                _closing = true;
                Close();
            }
            else if (_closeAfterApply)
            {
                Close();
            }
            else
            {
                // A finished run refreshes the client stamp and the server status.
                SendClient();
                await Probe();
            }
        }

        private void Play()
        {
            var exe = Path.Combine(_dir, "MuClient.exe");
            // Play does nothing unless the last state allows it and the client executable exists.
            if (_last == null || !_last.canPlay || !File.Exists(exe)) return;

            Send(new UpdateState { phase = "launching", title = "Abriendo MU…", busy = true, pct = -1 });
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _dir, UseShellExecute = false });
            Log.Write("play " + exe);
            if (_prefs.closeOnPlay)
            {
                // After 1.5 seconds the window either closes or minimises. The continuation runs
                // off the UI thread, so it uses BeginInvoke.
                System.Threading.Tasks.Task.Delay(1500).ContinueWith(t => BeginInvoke((Action)Close));
            }
            else
            {
                // El launcher se minimiza y vuelve a quedar listo para jugar.
                System.Threading.Tasks.Task.Delay(1500).ContinueWith(t => BeginInvoke((Action)(() =>
                {
                    WindowState = Forms.FormWindowState.Minimized;
                    // Replaces the "launching" screen so the page is ready to play again.
                    Send(ReadyAgain());
                })));
            }
        }

        private static UpdateState ReadyAgain()
        {
            return new UpdateState { phase = "ready", title = "Cliente al día", detail = "Listo para jugar", pct = 100, canPlay = true };
        }

        private void OpenLink(string key)
        {
            string url;
            // Only URLs named in the downloaded content can be opened; unknown keys are ignored.
            if (key != null && _content != null && _content.links != null && _content.links.TryGetValue(key, out url))
                Browse(url);
        }

        private void OpenNews(int index)
        {
            if (_content != null && _content.news != null && index >= 0 && index < _content.news.Count)
                Browse(_content.news[index].url);
        }

        private static void Browse(string url)
        {
            Uri uri;
            // Only absolute http and https URLs are passed to the shell; anything else is ignored.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http"))
                Process.Start(uri.AbsoluteUri);
        }

        private void PickFolder()
        {
            using (var dialog = new Forms.FolderBrowserDialog
            {
                Description = "Carpeta donde instalar " + (_config.installFolder ?? "MU"),
                ShowNewFolderButton = true,
                SelectedPath = Directory.Exists(Path.GetDirectoryName(_installTarget) ?? "") ? Path.GetDirectoryName(_installTarget) : null,
            })
            {
                if (dialog.ShowDialog(this) != Forms.DialogResult.OK) return;
                // Cancelling leaves the target unchanged. Otherwise the chosen folder is turned
                // into the final install path and shown on the page.
                _installTarget = Installer.Resolve(dialog.SelectedPath, _config);
                Send(new { type = "install", folder = _installTarget });
            }
        }

        private void Install()
        {
            if (!_choose) return;
            // Install returns the installed executable, which is started with --installed and the
            // original arguments before this window closes.
            var exe = Installer.Install(_installTarget, _config);
            Process.Start(new ProcessStartInfo(exe, _options.Relaunch("--installed")) { WorkingDirectory = _installTarget });
            _closing = true;
            Close();
        }

        private void Send(object message)
        {
            // Messages are dropped after disposal, during shutdown, and before the WebView is
            // ready.
            if (IsDisposed || _closing) return;
            if (InvokeRequired)
            {
                // Calls from worker threads are re-posted to the UI thread. An
                // InvalidOperationException from BeginInvoke is swallowed and the message is
                // dropped.
                try { BeginInvoke((Action)(() => Send(message))); } catch (InvalidOperationException) { }
                return;
            }
            if (_web.CoreWebView2 == null) return;
            _web.CoreWebView2.PostWebMessageAsJson(MuUpdate.Json.Text(message));
        }

        private void SendContent()
        {
            if (_content == null) return;
            Send(new { type = "content", content = _content,
                hero = _hero != null ? "content/hero?" + System.IO.Path.GetFileNameWithoutExtension(_hero).Substring(0, 12) : null });
        }

        private void SendClient()
        {
            var buildPath = Path.Combine(_dir, "build.json");
            string stamp = null, when = null;
            try
            {
                if (File.Exists(buildPath))
                {
                    var build = MuUpdate.Json.ReadFile<Dictionary<string, object>>(buildPath);
                    object v;
                    var sha = build.TryGetValue("stamp", out v) ? v as string : null;
                    // The stamp is shortened to its first 8 characters. The utc value is parsed
                    // round-trip and shown in local time as day/month hour:minute.
                    stamp = sha == null ? null : sha.Substring(0, 8);
                    DateTime utc;
                    if (build.TryGetValue("utc", out v) && DateTime.TryParse(v as string, null, System.Globalization.DateTimeStyles.RoundtripKind, out utc))
                        when = utc.ToLocalTime().ToString("dd/MM HH:mm");
                }
            }
            catch (Exception e) { Log.Write("build.json: " + e.Message); }
            Send(new { type = "client", stamp = stamp, when = when });
        }

        private async System.Threading.Tasks.Task Probe()
        {
            // Connection details from the latest update take priority. The [connect] section of
            // the client's server.cfg is used only when they give no host.
            string host = _latest != null && _latest.connect != null ? _latest.connect.host : null;
            var port = _latest != null && _latest.connect != null ? _latest.connect.port ?? 0 : 0;
            if (host == null)
            {
                var server = new CfgFile(Path.Combine(_dir, "server.cfg"));
                host = server.Get("connect", "host");
                // A missing or unparsable port leaves port at 0, and the fallback below is then
                // used.
                int.TryParse(server.Get("connect", "port"), out port);
            }
            // With no host anywhere, no server status is sent.
            if (host == null) return;
            var online = await ServerProbe.Online(host, port <= 0 ? 44405 : port);
            // The displayed name is the content's server name, falling back to the configured
            // launcher name.
            Send(new { type = "server", online = online, name = (_content != null && _content.server != null ? _content.server.name : null) ?? _config.name });
        }

        private void Screenshot(UpdateState state)
        {
            if (_options.Screenshot == null || _shot) return;
            // Captures the configured phase, or any error. BeginInvoke is needed because Changed
            // may be raised off the UI thread.
            if (state.phase != _options.ScreenshotPhase && state.phase != "error") return;
            _shot = true;
            BeginInvoke((Action)(async () =>
            {
                // The delay gives the page 1.2 seconds to render the new state before the capture.
                await System.Threading.Tasks.Task.Delay(1200);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_options.Screenshot));
                    using (var file = File.Create(_options.Screenshot))
                    {
                        await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                    }
                    Log.Write("screenshot " + _options.Screenshot + " phase=" + state.phase);
                }
                catch (Exception e) { Log.Write("screenshot: " + e.Message); }
                // The window closes after the attempt whether or not the capture succeeded.
                Close();
            }));
        }

        private void OnClosing(object sender, Forms.FormClosingEventArgs e)
        {
            // Closing during the "applying" phase is cancelled and remembered. Run closes the
            // window when the update finishes.
            if (_running != null && !_running.IsCompleted && _last != null && _last.phase == "applying" && !_closing)
            {
                e.Cancel = true;
                _closeAfterApply = true;
                return;
            }
            _closing = true;
            _probe.Stop();
            // Stops the probe and cancels any running update.
            if (_cancel != null) _cancel.Cancel();
        }

        private void RuntimeMissing()
        {
            // Replaces the WebView with native controls that link to the runtime download.
            Controls.Clear();
            var label = new Forms.Label
            {
                Text = "Para mostrar el launcher hace falta Microsoft Edge WebView2 Runtime, que viene con Windows 11 y con Edge.\n\nInstalalo y volvé a abrir el launcher.",
                ForeColor = Color.FromArgb(236, 232, 225), BackColor = BackColor,
                Font = new Font("Segoe UI", 11), Location = new Point(40, 40), Size = new Size(Width - 80, 120),
            };
            var link = new Forms.LinkLabel
            {
                Text = "Descargar WebView2 Runtime", LinkColor = Color.FromArgb(240, 180, 76),
                Font = label.Font, Location = new Point(40, 170), AutoSize = true,
            };
            link.LinkClicked += (s, a) => Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            var close = new Forms.Button
            {
                Text = "Cerrar", Location = new Point(40, 220), Size = new Size(120, 40),
                ForeColor = label.ForeColor, FlatStyle = Forms.FlatStyle.Flat,
            };
            close.Click += (s, a) => Close();
            Controls.AddRange(new Forms.Control[] { label, link, close });
        }

        private static string Version()
        {
            // The version has three parts: major, minor and build.
            return typeof(MainForm).Assembly.GetName().Version.ToString(3);
        }

        protected override void WndProc(ref Forms.Message m)
        {
            const int WM_DPICHANGED = 0x02E0;
            if (m.Msg == WM_DPICHANGED)
            {
                // For this message, lParam points to the suggested new window rectangle. The
                // rectangle is applied directly, and base handling is skipped.
                var suggested = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                SetBounds(suggested.Left, suggested.Top, suggested.Right - suggested.Left, suggested.Bottom - suggested.Top);
                return;
            }
            base.WndProc(ref m);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
    }
}

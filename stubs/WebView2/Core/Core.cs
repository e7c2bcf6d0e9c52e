// Stand-in for the WebView2 runtime (a browser these machines lack): only the members the launcher
// calls, with the package's signatures. Navigate raises NavigationStarting and, unless cancelled,
// WebResourceRequested, so the launcher answers it as it would the browser; each line on standard
// input is one message from the page; each message to the page is one line on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2CustomSchemeRegistration { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null,
            bool allowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null) { }
    }

    public class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Completes at once without a browser process. WebView2 instead starts its runtime and
            // throws when none is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            // ReasonPhrase and Headers are dropped here, whereas WebView2 sends them with the
            // response.
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control _owner;
        private Thread _input;

        /// <summary>The last state message, painted by the control.</summary>
        internal Dictionary<string, object> State;
        internal event Action StateChanged;
        internal Func<Stream, Task> Capture;

        internal CoreWebView2(Control owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The filter is ignored. This stub raises WebResourceRequested on each Navigate, while
        /// WebView2 raises it only for requests that match an added filter.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { }

        /// <summary>
        /// Runs synchronously, raising both events before returning, whereas WebView2 returns at
        /// once and raises them later.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            WebResourceRequested?.Invoke(this, request);
            CoreWebView2WebResourceResponse response = request.Response;
            Console.Error.WriteLine("navigate " + uri + " " + (response != null ? response.StatusCode + " " + (response.Content != null ? response.Content.Length : 0) + " bytes" : "no response"));
            if (_input != null) return;
            // The page is loaded: from now on it talks, one message a line.
            _input = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string message = line;
                    if (message.Trim().Length > 0) _owner.BeginInvoke((Action)(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = message })));
                }
            }) { IsBackground = true };
            _input.Start();
        }

        /// <summary>
        /// Writes the message to standard output, whereas WebView2 delivers it to the page's
        /// script.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
            var message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(webMessageAsJson);
            object type;
            if (message != null && message.TryGetValue("type", out type) && (type as string) == "state")
            {
                State = message;
                StateChanged?.Invoke();
            }
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            return Capture(imageStream);
        }
    }
}

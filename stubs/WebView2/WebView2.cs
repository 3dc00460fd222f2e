// STAND-IN for the Microsoft.Web.WebView2 package (the WinForms control and its Core API), which
// does not run under Mono. The shell's project builds this file instead of the package when
// WebView2StandIn is true (the default outside Windows). It has the package's namespaces and only
// the members that the shell calls. It renders nothing: a navigation requests the page over HTTP
// as the browser would, through the shell's NavigationStarting and WebResourceRequested handlers
// (so the shell adds its token header or answers 403 itself), follows redirects, keeps the
// cookies of its environment, maps *.localhost by the environment's --host-resolver-rules, and
// writes each request and its status to standard error. Scripts are not run: a script that only
// moves to another page is followed, the receipt checks are answered from the loaded page, and
// any other script returns null. PrintAsync answers PrinterUnavailable. For the shell's tests,
// PostFromPage sends a message as the page's window.chrome.webview.postMessage does, and
// PageMessages keeps what the shell posted to the page, and Page the loaded page.
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException(string message) : Exception(message);

    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PrintMediaSize { Default, Custom }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2BrowsingDataKinds { AllProfile = 16383 }

    public class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
    {
        public string AdditionalBrowserArguments { get; set; } = additionalBrowserArguments ?? "";
    }

    public class CoreWebView2Environment
    {
        internal CookieContainer Cookies = new();
        private readonly bool mapLocalhost;

        private CoreWebView2Environment(string arguments) =>
            mapLocalhost = arguments.Contains("--host-resolver-rules=MAP *.localhost 127.0.0.1");

        /// <summary>
        /// Only the browser arguments are read: the executable and user-data folders are ignored,
        /// so cookies live in memory and end with the process, where the real environment keeps its
        /// profile in the user-data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null,
            CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment(options?.AdditionalBrowserArguments ?? ""));

        /// <summary>
        /// Only the status code is kept: the content, reason phrase and headers are dropped, so
        /// none of them reaches the navigation, unlike the real response, which the page receives
        /// as given.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new() { StatusCode = statusCode };

        public CoreWebView2PrintSettings CreatePrintSettings() => new();

        internal Uri Resolve(Uri uri) =>
            mapLocalhost && uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
                ? new UriBuilder(uri) { Host = "127.0.0.1" }.Uri : uri;
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
        public void SetHeader(string name, string value) => Values[name] = value;
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; } = "";
        public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    }

    public class CoreWebView2WebResourceResponse
    {
        public int StatusCode { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        public void Complete() { }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
        public CoreWebView2? NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() => new();
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; } = "";
        public string WebMessageAsJson { get; internal set; } = "";
    }

    public class CoreWebView2CookieManager
    {
        internal CoreWebView2Environment? Environment;
        public void DeleteAllCookies() => Environment!.Cookies = new();
    }

    public class CoreWebView2Profile
    {
        internal CoreWebView2Environment? Environment;
        /// <summary>
        /// The kinds asked for are ignored: every call clears only the cookies, where the real
        /// profile clears just the kinds named.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            Environment!.Cookies = new();
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; } = "";
        public int Copies { get; set; } = 1;
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public CoreWebView2PrintMediaSize MediaSize { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false });
        private int navigation;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            CookieManager = new() { Environment = environment };
            Profile = new() { Environment = environment };
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; }
        public CoreWebView2Profile Profile { get; }
        public string Source { get; private set; } = "about:blank";
        internal string Page { get; private set; } = "";

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        /// <summary>
        /// NewWindowRequested and PermissionRequested are never raised here, so handlers on them
        /// never run, while the real control raises them when a page opens a window or asks for a
        /// permission.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>
        /// The filter is ignored: every top-level navigation raises WebResourceRequested and no
        /// other request does, where the real control raises it for each matching request, images
        /// and scripts included.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

        public void Navigate(string uri) => _ = NavigateAsync(new Uri(uri));

        internal readonly List<string> PageMessages = new();

        internal void PostFromPage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = webMessageAsJson });

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            PageMessages.Add(webMessageAsJson);
            Console.Error.WriteLine("WebView2 stand-in: message " + webMessageAsJson);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            if (javaScript.StartsWith("!!document.querySelector('.production-receipt')", StringComparison.Ordinal))
                return Task.FromResult(Page.Contains("production-receipt") ? "true" : "false");
            // Any height query gets a fixed 600, whatever the page holds.
            if (javaScript.Contains("getBoundingClientRect().height")) return Task.FromResult("600");
            var move = Regex.Match(javaScript, @"location\.(?:assign\(|href=)'([^']+)'");
            if (move.Success && Source != "about:blank") Navigate(new Uri(new Uri(Source), move.Groups[1].Value).AbsoluteUri);
            return Task.FromResult("null");
        }

        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings) =>
            Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);

        private async Task NavigateAsync(Uri uri)
        {
            var current = ++navigation;
            var success = false;
            for (var hop = 0; hop < 10; hop++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri };
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) break;
                var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = { Uri = uri.AbsoluteUri } };
                WebResourceRequested?.Invoke(this, requested);
                int status;
                var body = "";
                Uri? next = null;
                if (requested.Response is not null) status = requested.Response.StatusCode;
                else
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, Environment.Resolve(uri));
                    request.Headers.Host = uri.Authority;
                    foreach (var header in requested.Request.Headers.Values) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    var cookies = Environment.Cookies.GetCookieHeader(uri);
                    if (cookies.Length > 0) request.Headers.Add("Cookie", cookies);
                    try
                    {
                        using var response = await Http.SendAsync(request);
                        if (response.Headers.TryGetValues("Set-Cookie", out var set))
                            foreach (var cookie in set) Environment.Cookies.SetCookies(uri, cookie);
                        status = (int)response.StatusCode;
                        body = await response.Content.ReadAsStringAsync();
                        if (status is >= 300 and < 400 && response.Headers.Location is { } location) next = new Uri(uri, location);
                    }
                    catch (HttpRequestException) { status = 0; }
                }
                Console.Error.WriteLine($"WebView2 stand-in: GET {uri.AbsoluteUri} {status}");
                // A later navigation replaces this one.
                if (current != navigation) return;
                if (next is not null) { uri = next; continue; }
                Source = uri.AbsoluteUri;
                Page = body;
                success = status is >= 200 and < 300;
                break;
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source => CoreWebView2 is { Source: not "about:blank" } core ? new Uri(core.Source) : null;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>
        /// No runtime is looked for, so WebView2RuntimeNotFoundException is never thrown here,
        /// unlike the real call when the WebView2 Runtime is missing.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is not null) return;
            CoreWebView2 = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
            CoreWebView2.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        }
    }
}

// Stand-in for Android's WebView and for Cordova's Android engine (not Android, not Cordova):
// LoadUrl runs the client and chrome callbacks, fetches http(s) for real and reads
// file:///android_asset/ from the app's assets; the plugin manager's Exec does what cordova.js does
// for the page. Also the support-library base classes, org.json's JSONArray and the file picker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Org.Json;

namespace Android.Webkit
{
    public enum CacheModes { Default = -1, NoCache = 2 }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public CacheModes CacheMode { get; set; }
        public string UserAgentString { get; set; }
    }

    public interface IWebResourceRequest { Android.Net.Uri Url { get; } }

    class WebResourceRequest : IWebResourceRequest
    {
        public WebResourceRequest(string url) { Url = Android.Net.Uri.Parse(url); }
        public Android.Net.Uri Url { get; }
    }

    public class WebResourceError : Java.Lang.Object
    {
        public WebResourceError(string description) { Description = description; }
        public string Description { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data) { MimeType = mimeType; Encoding = encoding; Data = data; }
        public string MimeType { get; }
        public string Encoding { get; }
        public Stream Data { get; }
    }

    public class SslErrorHandler : Java.Lang.Object
    {
        public bool IsCancelled { get; private set; }
        public void Cancel() { IsCancelled = true; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) { return false; }
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) { return ShouldOverrideUrlLoading(view, request.Url.ToString()); }
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url) { return null; }
        public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error) { handler.Cancel(); }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
    }

    public class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();
        public bool AcceptsCookies { get; private set; }
        public void SetAcceptCookie(bool accept) { AcceptsCookies = accept; }
        /// <summary>
        /// Ignores both arguments; Android's CookieManager stores this setting for the given
        /// WebView.
        /// </summary>
        public void SetAcceptThirdPartyCookies(WebView view, bool accept) { }
    }

    public class WebView : View
    {
        static readonly HttpClient http = new HttpClient();
        readonly List<string> history = new List<string>();
        WebViewClient client = new WebViewClient();
        WebChromeClient chrome = new WebChromeClient();

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        /// <summary>The text of the page now shown, as the host reads it.</summary>
        public string Content { get; private set; }

        public void SetWebViewClient(WebViewClient c) { client = c; }
        public void SetWebChromeClient(WebChromeClient c) { chrome = c; }
        public bool CanGoBack() { return history.Count > 1; }
        /// <summary>
        /// Drops the current entry and reloads the one before it through LoadUrl, which adds it
        /// back; with fewer than two entries this throws, where Android's goBack does nothing.
        /// </summary>
        public void GoBack() { history.RemoveAt(history.Count - 1); var url = history.Last(); history.RemoveAt(history.Count - 1); LoadUrl(url); }
        public void ClearHistory() { history.RemoveRange(0, Math.Max(0, history.Count - 1)); }
        /// <summary>
        /// Empty because LoadUrl finishes before it returns; Android's WebView loads in the
        /// background, and this call halts that load.
        /// </summary>
        public void StopLoading() { }

        /// <summary>The page follows a link: the client may keep it or take it elsewhere.</summary>
        public void Navigate(string url)
        {
            if (!client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url))) LoadUrl(url);
        }

        /// <summary>
        /// Runs the whole load on the caller's thread, blocking on the network, and reports only 10
        /// and 100 as progress; Android's loadUrl returns at once and loads in the background.
        /// </summary>
        public void LoadUrl(string url)
        {
            client.OnPageStarted(this, url, null);
            chrome.OnProgressChanged(this, 10);
            var response = client.ShouldInterceptRequest(this, url);
            string body = null, error = null;
            try
            {
                if (response != null)
                {
                    body = response.Data == null ? "" : new StreamReader(response.Data).ReadToEnd();
                }
                else if (url.StartsWith("file:///android_asset/"))
                {
                    body = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", url.Substring("file:///android_asset/".Length)));
                }
                else if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    var answer = http.GetAsync(url).GetAwaiter().GetResult();
                    body = answer.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                else
                {
                    error = "net::ERR_UNKNOWN_URL_SCHEME";
                }
            }
            catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
            {
                var handler = new SslErrorHandler();
                client.OnReceivedSslError(this, handler, new Android.Net.Http.SslError(url));
                error = handler.IsCancelled ? "net::ERR_SSL" : null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (error != null)
            {
                client.OnReceivedError(this, new WebResourceRequest(url), new WebResourceError(error));
            }
            Url = url;
            Content = body;
            history.Add(url);
            chrome.OnProgressChanged(this, 100);
            client.OnPageFinished(this, url);
        }
    }
}

namespace Org.Json
{
    public class JSONArray : Java.Lang.Object
    {
        readonly List<object> items = new List<object>();

        public JSONArray() { }

        /// <summary>
        /// A fractional number makes GetInt64 throw, and arrays, objects, booleans and null are
        /// kept as raw JSON text; org.json gives Double, JSONArray, JSONObject, Boolean or
        /// JSONObject.NULL for these.
        /// </summary>
        public JSONArray(string json)
        {
            foreach (var e in JsonDocument.Parse(json).RootElement.EnumerateArray())
            {
                items.Add(e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Number ? e.GetInt64() : (object)e.GetRawText());
            }
        }

        public JSONArray Put(object value) { items.Add(value); return this; }
        public string GetString(int index) { return Convert.ToString(items[index]); }
        public object Get(int index) { return items[index]; }
        public int Length() { return items.Count; }
        public override string ToString() { return JsonSerializer.Serialize(items); }
    }
}

namespace Org.Apache.Cordova
{
    public interface ICordovaInterface
    {
        bool HasPermission(string p0);
        Java.Lang.Object OnMessage(string p0, Java.Lang.Object p1);
        void RequestPermission(CordovaPlugin p0, int p1, string p2);
        void RequestPermissions(CordovaPlugin p0, int p1, string[] p2);
        void SetActivityResultCallback(CordovaPlugin p0);
        void StartActivityForResult(CordovaPlugin p0, Intent p1, int p2);
        Java.Util.Concurrent.IExecutorService ThreadPool { get; }
        Android.App.Activity Activity { get; }
    }

    public interface ICordovaWebViewEngine { }

    public class CordovaPreferences : Java.Lang.Object
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public void Set(string name, int value) { values[name.ToLowerInvariant()] = value.ToString(); }

    }

    public class PluginEntry : Java.Lang.Object
    {
        public PluginEntry(string service, CordovaPlugin plugin) { Service = service; Plugin = plugin; }
        public string Service { get; }
        public CordovaPlugin Plugin { get; }
    }

    public class ConfigXmlParser : Java.Lang.Object
    {
        public CordovaPreferences Preferences { get; } = new CordovaPreferences();
        public List<PluginEntry> PluginEntries { get; } = new List<PluginEntry>();
        /// <summary>
        /// Empty here, so Preferences and PluginEntries stay empty; Cordova's parser fills them
        /// from the app's config.xml.
        /// </summary>
        public void Parse(Context action) { }
    }

    public class CordovaPlugin : Java.Lang.Object
    {
        public ICordovaInterface Cordova { get; internal set; }
        public virtual bool Execute(string action, JSONArray args, CallbackContext callbackContext) { return false; }
        public virtual Java.Lang.Boolean ShouldAllowNavigation(string url) { return null; }
        public virtual Java.Lang.Boolean ShouldAllowRequest(string url) { return null; }
        public virtual Java.Lang.Boolean ShouldOpenExternalUrl(string url) { return null; }
    }

    public class PluginResult : Java.Lang.Object
    {
        public enum Status { NoResult, Ok, Error }
        /// <summary>
        /// Drops the status and keeps only the message; Cordova's PluginResult keeps both.
        /// </summary>
        public PluginResult(Status status, string message) { Message = message; }
        public PluginResult(Status status, JSONArray message) { Message = message.ToString(); }
        public string Message { get; }
        public bool KeepCallback { get; set; }
    }

    /// <summary>Holds the result handed back to the page; the host waits for it.</summary>
    public class CallbackContext : Java.Lang.Object
    {
        readonly ManualResetEventSlim sent = new ManualResetEventSlim();
        public CallbackContext(string callbackId) { CallbackId = callbackId; }
        public string CallbackId { get; }
        public PluginResult Result { get; private set; }
        public void SendPluginResult(PluginResult result) { Result = result; sent.Set(); }
        public PluginResult WaitResult(int timeoutMs = 20000) { sent.Wait(timeoutMs); return Result; }
    }

    public class PluginManager : Java.Lang.Object
    {
        readonly Dictionary<string, CordovaPlugin> plugins = new Dictionary<string, CordovaPlugin>();

        internal PluginManager(ICordovaInterface cordova, IList<PluginEntry> entries)
        {
            foreach (var entry in entries)
            {
                entry.Plugin.Cordova = cordova;
                plugins[entry.Service] = entry.Plugin;
            }
        }

        /// <summary>What cordova.exec does for the page: runs the plugin action with JSON arguments.</summary>
        public CallbackContext Exec(string service, string action, string callbackId, string rawArgs)
        {
            var callback = new CallbackContext(callbackId);
            // An unknown service also gets INVALID_ACTION here; Cordova answers an unknown service
            // with CLASS_NOT_FOUND_EXCEPTION.
            if (!plugins.TryGetValue(service, out var plugin) || !plugin.Execute(action, new JSONArray(rawArgs), callback))
            {
                callback.SendPluginResult(new PluginResult(PluginResult.Status.Error, "INVALID_ACTION"));
            }
            return callback;
        }
    }

    public class CordovaWebViewImpl : Java.Lang.Object
    {
        readonly Engine.SystemWebViewEngine engine;

        public CordovaWebViewImpl(ICordovaWebViewEngine engine) { this.engine = (Engine.SystemWebViewEngine)engine; }

        public PluginManager PluginManager { get; private set; }
        public string Url => engine.View.Url;

        public void Init(ICordovaInterface cordova, IList<PluginEntry> pluginEntries, CordovaPreferences preferences)
        {
            PluginManager = new PluginManager(cordova, pluginEntries);
            engine.View.CordovaWebView = this;
        }

        public void LoadUrl(string url) { engine.View.LoadUrl(url); }
        public void ClearCache() { }
        public void ClearHistory() { engine.View.ClearHistory(); }
        public void StopLoading() { engine.View.StopLoading(); }
        public void HandleDestroy() { }
    }
}

namespace Org.Apache.Cordova.Engine
{
    public class SystemWebView : WebView
    {
        public SystemWebView(Context context) : base(context) { }
        public CordovaWebViewImpl CordovaWebView { get; internal set; }
    }

    public class SystemWebViewEngine : Java.Lang.Object, ICordovaWebViewEngine
    {
        public SystemWebViewEngine(SystemWebView view) { View = view; }
        public SystemWebView View { get; }
    }

    public class SystemWebViewClient : WebViewClient
    {
        /// <summary>
        /// Ignores the engine and keeps WebViewClient's defaults; Cordova's client passes page
        /// events and navigation checks on to the engine.
        /// </summary>
        public SystemWebViewClient(SystemWebViewEngine engine) { }
    }

    public class SystemWebChromeClient : WebChromeClient
    {
        public SystemWebChromeClient(SystemWebViewEngine engine) { }
    }
}

namespace Android.Support.V4.App
{
    public class Fragment : Java.Lang.Object
    {
        public Android.App.Activity Activity { get; internal set; }
        public View View { get; internal set; }

        public virtual void OnAttach(Android.App.Activity activity) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual void OnDestroy() { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
        public void StartActivity(Intent intent) { Activity.StartActivity(intent); }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity { }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object { }
}

namespace Android.Provider
{
    public static class Settings { }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public byte[] DataArray { get; set; }
    }

    public interface IFilePicker
    {
        Task<FileData> PickFile(string[] allowedTypes = null);
    }
}

namespace Plugin.FilePicker
{
    using Plugin.FilePicker.Abstractions;

    /// <summary>Returns the file the host chose (Host.PickedFile), or null when it chose none.</summary>
    public static class CrossFilePicker
    {
        class Picker : IFilePicker
        {
            /// <summary>
            /// allowedTypes is ignored here; the real picker limits the choice to those types.
            /// </summary>
            public Task<FileData> PickFile(string[] allowedTypes = null)
            {
                var path = Host.PickedFile;
                return Task.FromResult(path == null ? null : new FileData { FileName = Path.GetFileName(path), FilePath = path, DataArray = File.ReadAllBytes(path) });
            }
        }

        public static IFilePicker Current { get; } = new Picker();
    }
}

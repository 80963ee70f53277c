/*
 * Hosts a Cordova web view inside a support-library fragment and offers navigation helpers around
 * it. Callers set the URL, download and whitelist properties first, then call Initialize, which
 * reads config.xml, registers an AppWebPlugin, builds the Cordova engine over the SystemWebView
 * found in the given view and hands the properties to an AppWebViewClient. LoadUrl, Refresh,
 * ClearHistory, GoBack, SetErrorPage and SetBrowserVisibility use fields that Initialize assigns,
 * so they need it to have run. AppWebFragmentCordovaInterface gives Cordova a thread pool and the
 * activity that OnAttach records.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;

using PxtDroidCore;

using Object = Java.Lang.Object;
using IExecutorService = Java.Util.Concurrent.IExecutorService;
using Executors = Java.Util.Concurrent.Executors;

namespace AppLib
{
    public class AppWebFragment : Android.Support.V4.App.Fragment
    {
        // Fields
        private AppWebFragmentCordovaInterface appInterface;
        private SystemWebView appView;
        private AppWebViewClient webManager;
        private CordovaWebViewImpl webView;

        public AppWebFragment()
            : base()
        {
            // Created in the constructor so it exists before Initialize passes it to Cordova; its
            // Activity property reads RootActivity on each call and returns null before OnAttach.
            appInterface = new AppWebFragmentCordovaInterface(this);
        }

        public string AppUrl { get; set; }
        public string AppWwwUrl { get; set; }
        public string AppSecUrl { get; set; }
        public string AppDefDownloadFileName { get; set; }
        public string AppFileDownloadTitle { get; set; }

        public List<string> WhiteListedUrls { get; set; }

        public PxtDroidCore.Activity RootActivity { get; set; }
        public View FragmentView { get; set; }

        [ObsoleteAttribute]
        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            // The cast throws if the fragment is attached to any activity that is not an
            // PxtDroidCore.Activity. The Cordova interface reads RootActivity, so it must be
            // set before plugins run.
            RootActivity = (PxtDroidCore.Activity)activity;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            try
            {
                // If Initialize never ran, appView is null and the resulting exception is
                // discarded here.
                appView.CordovaWebView.HandleDestroy();
            }
            catch (Exception)
            {
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        /// <summary>
        /// Call this method within OnCreateView of your fragment
        /// </summary>
        public void Initialize(View view,
                               int resId,
                               OnProgressChanged delProgressChanged = null,
                               OnInternetError delIntError = null,
                               OnPageStart delPageStart = null,
                               OnPageFinish delPageFinish = null)
        {
            ConfigXmlParser parser = new ConfigXmlParser();
            parser.Parse(Android.App.Application.Context);
            // Set after Parse so it overrides any value from config.xml; 60000 milliseconds gives
            // a page one minute to load before Cordova treats the load as timed out.
            parser.Preferences.Set("loadurltimeoutvalue", 60000);
            // Added to the parsed list so this entry reaches webView.Init below together with the
            // plugins read from config.xml.
            parser.PluginEntries.Add(new PluginEntry("Whitelist", new AppWebPlugin(this)));
            // resId must identify a SystemWebView inside view; otherwise appView is null and the
            // next line throws.
            appView = view.FindViewById<SystemWebView>(resId);
            appView.Settings.JavaScriptEnabled = true;
            appView.Settings.CacheMode = Android.Webkit.CacheModes.Default;
            appView.Settings.UserAgentString = "Access-Control-Allow-Origin|*";
            // Stays hidden until a caller passes a visible state to SetBrowserVisibility.
            appView.Visibility = ViewStates.Invisible;
            var engine = new SystemWebViewEngine(appView);
            webView = new CordovaWebViewImpl(engine);
            webManager = new AppWebViewClient(engine, this);
            // Values are copied at this point, so reassigning these properties later does not
            // reach the client; WhiteListedUrls differs in part, because the same list object is
            // shared and items added to it later are seen.
            webManager.SetAppUrl(AppUrl);
            webManager.SetSecUrl(AppSecUrl);
            webManager.SetDefDownloadFileName(AppDefDownloadFileName);
            webManager.SetFileDownloadTitle(AppFileDownloadTitle);
            webManager.SetWhiteListedUrls(WhiteListedUrls);

            // A null argument leaves the new client's handler unset, so that event is simply not
            // reported.
            if (delIntError != null)
                webManager.InternetErrorHandler = delIntError;

            if (delPageStart != null)
                webManager.PageStartHandler = delPageStart;

            if (delPageFinish != null)
                webManager.PageFinishHandler = delPageFinish;

            appView.SetWebViewClient(webManager);
            webView.Init(appInterface, parser.PluginEntries, parser.Preferences);
            webView.ClearCache();

            if (delProgressChanged != null)
                appView.SetWebChromeClient(new AppWebChromeClient(engine, delProgressChanged));
        }

        /// <summary>
        /// Null or empty loads AppUrl, so LoadUrl() returns to the start page; any other string is
        /// loaded as given.
        /// </summary>
        public void LoadUrl(string url = "")
        {
            if (string.IsNullOrEmpty(url))
                webView.LoadUrl(AppUrl);
            else
                webView.LoadUrl(url);
        }

        public void SetErrorPage()
        {
            // Loads a fixed string directly on appView rather than through Cordova's webView, then
            // forces a redraw.
            appView.LoadUrl("Sql|6649C98F25H2B5A4062A51D14EBC6DA9");
            appView.Invalidate();
        }

        public void ClearHistory()
        {
            webView.ClearHistory();
        }

        public void Refresh()
        {
            webView.StopLoading();
            webView.LoadUrl(webView.Url);
        }

        public void SetBrowserVisibility(ViewStates state)
        {
            appView.Visibility = state;
        }

        public void GoBack()
        {
            if (appView.CanGoBack())
            {
                appView.GoBack();
            }
        }

        public virtual void OnLogoutInitiated()
        {

        }

        public void OpenExternalUrl(string url)
        {
            // AppWebViewClient calls this for URLs it keeps out of the web view; the system picks
            // an app to view the URI, and StartActivity throws if none can or if the fragment is
            // not attached.
            StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
        }
    }

    /// <summary>
    /// Cordova host interface backed by the fragment: every permission query answers true, while
    /// permission requests, activity results and messages are ignored.
    /// </summary>
    public class AppWebFragmentCordovaInterface : Object, ICordovaInterface
    {
        private readonly IExecutorService threadPool;

        private AppWebFragment Fragment { get; set; }

        public AppWebFragmentCordovaInterface(AppWebFragment frag)
        {
            Fragment = frag;
            // A cached pool creates threads as tasks arrive and reuses idle ones; Cordova obtains
            // it through ThreadPool.
            threadPool = Java.Util.Concurrent.Executors.NewCachedThreadPool();
        }

        public bool HasPermission(string p0)
        {
            return true;
        }

        public Object OnMessage(string p0, Object p1)
        {
            return null;
        }

        public void RequestPermission(CordovaPlugin p0, int p1, string p2)
        {
        }

        public void RequestPermissions(CordovaPlugin p0, int p1, string[] p2)
        {
        }

        public void SetActivityResultCallback(CordovaPlugin p0)
        {
        }

        public void StartActivityForResult(CordovaPlugin p0, Intent p1, int p2)
        {
        }

        public IExecutorService ThreadPool
        {
            get { return threadPool; }
        }

        public Android.App.Activity Activity
        {
            get { return Fragment.RootActivity; }
        }
    }
}

/*
 * Hosts a Cordova web view inside an Android support fragment and offers native services that the
 * page's plugins call into. A host sets FragmentView, HomePageName, PackVersion and the storage
 * settings, then calls Initialize, which wires a CachedIndexWebViewClient and a CordovaWebViewImpl
 * to the SystemWebView found in that view; PrepareResources, ResourcePrepared, DAEUP and LoadUrl
 * then all go through that client and web view. Local data and resources are kept under an
 * ErpDirectory folder in app data, split by container, and built paths are checked with
 * EnsureInsideFolder. Data items are encrypted with a 256-bit Rijndael key in CBC mode, derived
 * from a hashed passphrase; resources are stored as plain UTF-8 text. Results go back to
 * JavaScript as one PluginResult with KeepCallback off, and subclasses override the empty virtual
 * hooks for photos, camera, gallery, logout and exit.
 */
namespace AppLib
{
    using Android.Content;
    using Android.OS;
    using Android.Support.V4.App;
    using Android.Views;
    using Android.Webkit;
    using Android.Widget;
    using Org.Apache.Cordova;
    using Org.Apache.Cordova.Engine;
    using Org.Json;
    using PxtDroidCore;
    using Plugin.FilePicker;
    using System;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Base fragment for the web app screen; subclasses supply the behaviour behind the virtual
    /// hooks, and the host must set the public properties before the matching lifecycle or
    /// Initialize calls read them.
    /// </summary>
    public class ErpAppWebFragment : Android.Support.V4.App.Fragment
    {
        #region Private Data Member

        /// <summary>
        /// Created in Initialize; LoadUrl and the Cordova plugin machinery use it, so it stays null
        /// until Initialize runs.
        /// </summary>
        private CordovaWebViewImpl m_cordovaWebView = null;
        private SystemWebView m_systemWebView = null;
        /// <summary>
        /// Created in Initialize and shared by ResourcePrepared, PrepareResources and DAEUP;
        /// calling any of those before Initialize dereferences null.
        /// </summary>
        private CachedIndexWebViewClient m_webViewClient = null;

        private int m_packVersion = 0;
        private string m_homePageName = string.Empty;
        private string m_webSource = string.Empty;
        private string m_apiUrl = string.Empty;
        private string m_trackingPageId = string.Empty;
        private int m_appInternalVersion = 0;
        private string m_storageUrl = string.Empty;
        private string m_volatileStorageId = string.Empty;
        private string m_tempStoragePath = string.Empty;

        /// <summary>
        /// Created once in the constructor and handed to the Cordova web view in Initialize.
        /// </summary>
        private ErpAppWebFragmentCordovaInterface m_cordovaInterface = null;

        /// <summary>
        /// Set in OnAttach; used for toasts, UI-thread work, asset access and building intents, so
        /// most of the service methods need the fragment to be attached.
        /// </summary>
        private Activity m_activity = null;
        /// <summary>
        /// Must be assigned by the host before Initialize, which looks up the SystemWebView inside
        /// this view.
        /// </summary>
        private View m_fragmentView = null;

        /// <summary>
        /// Held in a field only while a download in OpenLocalResource runs; it is cancelled and
        /// cleared when that download ends.
        /// </summary>
        private StrictProgressIndicator m_progressHandler = null;

        #endregion

        #region Public Members

        public int PackVersion {
            get   { return m_packVersion; }
            set   { m_packVersion = value; }
        }

        public string HomePageName {
            get   { return m_homePageName; }
            set   { m_homePageName = value; }
        }

        public string WebSource {
            get   { return m_webSource; }
            set   { m_webSource = value; }
        }

        public string ApiUrl {
            get   { return m_apiUrl; }
            set   { m_apiUrl = value; }
        }

        public string TrackingPageId {
            get   { return m_trackingPageId; }
            set   { m_trackingPageId = value; }
        }

        public int AppInternalVersion {
            get   { return m_appInternalVersion; }
            set   { m_appInternalVersion = value; }
        }

        public string StorageUrl {
            get   { return m_storageUrl; }
            set   { m_storageUrl = value; }
        }

        public string VolatileStorageId {
            get   { return m_volatileStorageId; }
            set   { m_volatileStorageId = value; }
        }

        public string TempStoragePath {
            get { return m_tempStoragePath; }
            set { m_tempStoragePath = value; }
        }

        public Activity RootActivity {
            get   { return m_activity; }
            set   { m_activity = value; }
        }

        public View FragmentView {
            get   { return m_fragmentView; }
            set   { m_fragmentView = value; }
        }

        #endregion

        #region Constructor

        public ErpAppWebFragment()
        {
            // The interface gets a reference to this fragment so Cordova callbacks can reach it.
            m_cordovaInterface = new ErpAppWebFragmentCordovaInterface(this);
        }

        #endregion

        #region Fragment Overriden Methods

        [Obsolete]
        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            // Kept as RootActivity so that later calls can show toasts, run code on the UI thread
            // and build intents without going through the fragment's own activity lookup.
            RootActivity = (Activity)activity;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // HomePageName must already be set at this point, since the start page is fixed here
            // as a file inside the app's www asset folder.
            WebSource = "file:///android_asset/www/" + HomePageName;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // If Initialize never ran, m_systemWebView is null and the exception is swallowed, so
            // destroying an uninitialised fragment does not crash.
            try
            {
                m_systemWebView.CordovaWebView.HandleDestroy();
            }
            catch (System.Exception ex)
            {
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        #endregion

        /// <summary>
        /// Empty hook that subclasses override to run their own exit steps.
        /// </summary>
        public virtual void InitExit()
        {
        }

        /// <summary>
        /// Call order matters: FragmentView, PackVersion and HomePageName must be set first,
        /// because the view lookup and the web view client below read them. The FilePickerPlugin
        /// entry is added to the entries read from config.xml, so the page can reach ErpFragmentPG
        /// together with the configured plugins.
        /// </summary>
        public void Initialize(View view, int resId, OnHomePageLoaded delOnContentLoaded)
        {
            ConfigXmlParser parser = new ConfigXmlParser();
            parser.Parse(Android.App.Application.Context);
            parser.PluginEntries.Add(new PluginEntry("FilePickerPlugin", new ErpFragmentPG(this)));

            m_systemWebView = FragmentView.FindViewById<SystemWebView>(resId);
            // Kept hidden until the caller shows it through SetBrowserVisibility, for example once
            // the home page has loaded.
            m_systemWebView.Visibility = Android.Views.ViewStates.Invisible;

            SystemWebViewEngine engine = new SystemWebViewEngine(m_systemWebView);
            m_cordovaWebView = new CordovaWebViewImpl(engine);

            // The client gets the pack version, home page name and load callback, which are the
            // values it needs to serve the cached index and report that the home page has loaded.
            m_webViewClient = new CachedIndexWebViewClient(this, engine, PackVersion, HomePageName, delOnContentLoaded);
            m_systemWebView.SetWebViewClient(m_webViewClient);

            // The custom client is installed on the view before Cordova is initialised with the
            // plugin entries and preferences.
            m_cordovaWebView.Init(m_cordovaInterface, parser.PluginEntries, parser.Preferences);

            m_cordovaWebView.ClearCache();
        }

        public bool ResourcePrepared
        {
            // Reports whether the client has loaded its manifest; it reads m_webViewClient, so it
            // throws if Initialize has not run.
            get { return m_webViewClient.IsManifestLoaded; }
        }

        public void PrepareResources()
        {
            // Passes straight to the client; ResourcePrepared can be checked afterwards to see
            // whether the manifest was loaded.
            m_webViewClient.LoadManifest();
        }

        public void LoadUrl()
        {
            // Loads the start page that OnCreate built from HomePageName.
            m_cordovaWebView.LoadUrl(WebSource);
        }

        public void SetBrowserVisibility(ViewStates state)
        {
            // Guard for calls made before Initialize; any exception from setting visibility is
            // ignored.
            if(m_systemWebView != null)
            {
                try { m_systemWebView.Visibility = state; }
                catch (System.Exception ex) { }
            }
        }

        public async Task<string> DAEUP(string serverEndPoint, string themeCssEndPoint, FileTransferProgressIndicator progressHandler)
        {
            // Passes the two endpoints and the progress reporter to the client's
            // DownloadIndexAsync and returns its string result unchanged.
            return await m_webViewClient.DownloadIndexAsync(serverEndPoint, themeCssEndPoint, progressHandler);
        }

        /// <summary>
        /// async void, so callers cannot await it and all errors are reported only as toasts. Files
        /// are cached under ErpDirectory/container/resFileName and downloaded only when missing, so
        /// a second call for the same name opens the local copy without going online.
        /// </summary>
        public async void OpenLocalResource(string container, string resFileName, string extension,
                                            string shareTitle = "", string title1 = "", string title2 = "",
                                            string title3 = "", string title4 = "", string title5 = "")
        {
            try
            {
                string localFilePath;
                bool errorDisplayed = false;

                // A null, empty or whitespace-only extension makes the method do nothing; the
                // second check covers input that becomes empty after Trim.
                if (!string.IsNullOrEmpty(extension))
                {
                    // Lower-cased so that, for example, " JPG " matches the image check below as
                    // "jpg".
                    extension = extension.Trim().ToLower();
                    if(!string.IsNullOrEmpty(extension))
                    {
                        localFilePath = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "ErpDirectory");
                        if (!Directory.Exists(localFilePath))
                        {
                            Directory.CreateDirectory(localFilePath);
                        }
                        string baseFolder = localFilePath;
                        // Rejects a container such as "../x" or a rooted path whose full path ends
                        // up outside ErpDirectory; the UnauthorizedAccessException is caught by
                        // the outer handler, which shows "Unable to open file".
                        localFilePath = EnsureInsideFolder(baseFolder, Path.Combine(localFilePath, container));
                        if (!Directory.Exists(localFilePath))
                        {
                            Directory.CreateDirectory(localFilePath);
                        }
                        // The file name is checked against the same base folder, so a name that
                        // climbs out of the container but stays inside ErpDirectory is still
                        // accepted.
                        localFilePath = EnsureInsideFolder(baseFolder, Path.Combine(localFilePath, resFileName));
                        if (!File.Exists(localFilePath))
                        {
                            m_progressHandler = new StrictProgressIndicator(RootActivity);
                            m_progressHandler.Show("");

                            // Runs on a worker thread through Task.Run so the blocking
                            // DownloadFile does not hold the UI thread; the toast therefore has to
                            // be posted back with RunOnUiThread.
                            Action action = () =>
                            {
                                try
                                {
                                    using (WebClient webClient = new WebClient())
                                    {
                                        // The remote address is StorageUrl followed directly by
                                        // VolatileStorageId, a slash and the file name, so
                                        // StorageUrl is expected to carry its own trailing
                                        // separator.
                                        string url = this.StorageUrl + this.VolatileStorageId + "/" + resFileName;
                                        webClient.DownloadFile(new Uri(url), localFilePath);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Set so the "File does not exist" toast below is skipped when
                                    // a download failure was already reported.
                                    errorDisplayed = true;
                                    RootActivity.RunOnUiThread(delegate ()
                                    {
                                        RootActivity.ShowToast("No Internet Connection", Android.Widget.ToastLength.Short, Android.Views.GravityFlags.Center);
                                    });
                                }
                            };

                            await Task.Run(action);

                            // Hides the progress indicator whether or not the download succeeded,
                            // since the lambda catches its own errors.
                            if(m_progressHandler != null)
                            {
                                m_progressHandler.Cancel();
                                m_progressHandler = null;
                            }
                        }
                        // Checked again because the download may have failed; this check decides
                        // between opening the file and showing an error.
                        if (File.Exists(localFilePath))
                        {
                            if(string.Compare(extension, "png") == 0 || string.Compare(extension, "jpg") == 0 || string.Compare(extension, "jpeg") == 0)
                            {
                                // Only png, jpg and jpeg go to the overridable photo viewer, which
                                // receives the container and file name rather than the local path.
                                OpenLocalPhotoInViewer(container, resFileName, extension, shareTitle, title1, title2, title3, title4, title5);
                            }
                            else
                            {
                                // Other types are handed to PlatformUtils with a temp path named
                                // by the current time in day-month-year-hour-minute-second form
                                // plus the extension, so two opens within the same second get the
                                // same temp name.
                                string tempFilePath = Path.Combine(this.TempStoragePath, DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss") + "." + extension);
                                PlatformUtils.OpenFileInOtherApp(RootActivity, localFilePath, tempFilePath, extension);
                            }
                        }
                        else
                        {
                            if(!errorDisplayed)
                            {
                                RootActivity.ShowToast("File does not exist", Android.Widget.ToastLength.Short, Android.Views.GravityFlags.Center);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                RootActivity.ShowToast("Unable to open file", Android.Widget.ToastLength.Short, Android.Views.GravityFlags.Center);
            }
        }

        /// <summary>
        /// Empty hook for subclasses; the base class ignores image files that OpenLocalResource
        /// routes here.
        /// </summary>
        public virtual void OpenLocalPhotoInViewer(string container, string resFileName, string extension,
                                                    string shareTitle, string title1, string title2,
                                                    string title3, string title4, string title5)
        {}

        public virtual void OnLogoutInitiated()
        {}

        /// <summary>
        /// Empty hooks for subclasses; the base versions never answer cb, so a subclass must send
        /// the plugin result itself.
        /// </summary>
        public virtual void OnCaptureCameraImage(int imgWidth, int imgHeight, CallbackContext cb)
        { }

        public virtual void OnGetExistingImage(int imgWidth, int imgHeight, CallbackContext cb)
        { }

        /// <summary>
        /// Stores content encrypted under ErpDirectory/container/dataName, overwriting any earlier
        /// file, and reports Ok or Error through cb with an empty message. A path outside
        /// ErpDirectory or any I/O or crypto failure yields Error.
        /// </summary>
        public void SetLocalData(string container, string dataName, string content, CallbackContext cb = null)
        {
            PluginResult.Status status = PluginResult.Status.Ok;

            try
            {
                string tempPath = Path.Combine(FileUtils.GetAppDataDirectoryPath(), "ErpDirectory");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                string baseFolder = tempPath;
                tempPath = EnsureInsideFolder(baseFolder, Path.Combine(tempPath, container));
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                // The passphrase is hashed with SHA-256 to a 32-byte value before Encrypt256
                // derives the real key and IV from it; GetLocalData must hash it the same way to
                // read the file back.
                byte[] key = Encoding.UTF8.GetBytes(Key());
                key = SHA256.Create().ComputeHash(key);

                byte[] encryptedData = Encrypt256(Encoding.UTF8.GetBytes(content), key);
                File.WriteAllBytes(EnsureInsideFolder(baseFolder, Path.Combine(tempPath, dataName)), encryptedData);
            }
            catch (Exception ex)
            {
                status = PluginResult.Status.Error;
            }

            if (cb != null)
            {
                try
                {
                    PluginResult result = new PluginResult(status, "");
                    // KeepCallback false tells Cordova this is the last result for the callback,
                    // so the JavaScript side gets exactly one answer.
                    result.KeepCallback = false;
                    cb.SendPluginResult(result);
                    cb = null;
                }
                catch (Exception ex)
                { }
            }
        }

        /// <summary>
        /// Same layout and callback handling as SetLocalData, but content is written as plain UTF-8
        /// text, so GetLocalResource reads it without decryption.
        /// </summary>
        public void SetLocalResource(string container, string dataName, string content, CallbackContext cb = null)
        {
            PluginResult.Status status = PluginResult.Status.Ok;

            try
            {
                string tempPath = Path.Combine(FileUtils.GetAppDataDirectoryPath(), "ErpDirectory");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                string baseFolder = tempPath;
                tempPath = EnsureInsideFolder(baseFolder, Path.Combine(tempPath, container));
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                File.WriteAllText(EnsureInsideFolder(baseFolder, Path.Combine(tempPath, dataName)), content, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                status = PluginResult.Status.Error;
            }

            if (cb != null)
            {
                try
                {
                    PluginResult result = new PluginResult(status, "");
                    result.KeepCallback = false;
                    cb.SendPluginResult(result);
                    cb = null;
                }
                catch (Exception ex)
                { }
            }
        }

        /// <summary>
        /// Reads and decrypts ErpDirectory/container/dataName and sends the text through cb. When
        /// only a file named dataName sits directly in ErpDirectory, it is read as plain text,
        /// re-saved encrypted in the container path and then deleted, so later calls take the first
        /// branch.
        /// </summary>
        public void GetLocalData(string container, string dataName, CallbackContext cb)
        {
            string fileData = "";
            PluginResult.Status status = PluginResult.Status.Ok;

            try
            {
                string baseFolder = Path.Combine(FileUtils.GetAppDataDirectoryPath(), "ErpDirectory");
                // Path.Combine with three parts builds base/container/dataName in one step, and
                // the whole result is checked against the base folder.
                string filePath = EnsureInsideFolder(baseFolder, Path.Combine(baseFolder, container, dataName));
                if (File.Exists(filePath))
                {
                    byte[] encryptedData = File.ReadAllBytes(filePath);

                    byte[] key = Encoding.UTF8.GetBytes(Key());
                    key = SHA256.Create().ComputeHash(key);

                    // Decrypt256 returns null on a wrong key or damaged data; GetString then
                    // throws, the catch below sees no data, and the status becomes Error.
                    byte[] decryptedData = Decrypt256(encryptedData, key);

                    fileData = Encoding.UTF8.GetString(decryptedData);
                }
                else
                {
                    string legacyFilePath = EnsureInsideFolder(baseFolder, Path.Combine(baseFolder, dataName));
                    if (File.Exists(legacyFilePath))
                    {
                        fileData = File.ReadAllText(legacyFilePath, Encoding.UTF8);

                        byte[] key = Encoding.UTF8.GetBytes(Key());
                        key = SHA256.Create().ComputeHash(key);

                        byte[] encryptedData = Encrypt256(Encoding.UTF8.GetBytes(fileData), key);

                        // The container folder is not created here, so if it does not exist the
                        // write throws and the legacy file stays in place.
                        File.WriteAllBytes(filePath, encryptedData);

                        // Deleted only after the encrypted copy was written, so a failed write
                        // never loses the data.
                        File.Delete(legacyFilePath);
                    }
                } 
            }
            catch (Exception ex)
            {
                // Data already read (a legacy file that could not be moved) is still returned.
                if (string.IsNullOrEmpty(fileData))
                {
                    status = PluginResult.Status.Error;
                }
            }

            if (cb != null)
            {
                try
                {
                    PluginResult result = new PluginResult(status, fileData);
                    result.KeepCallback = false;
                    cb.SendPluginResult(result);
                    cb = null;
                }
                catch (Exception ex)
                { }
            }
        }

        /// <summary>
        /// Plain-text counterpart of GetLocalData: reads ErpDirectory/container/dataName, or moves
        /// a legacy file from directly under ErpDirectory into the container path and returns its
        /// text. A missing file in both places gives Ok with an empty string.
        /// </summary>
        public void GetLocalResource(string container, string dataName, CallbackContext cb)
        {
            string fileData = "";
            PluginResult.Status status = PluginResult.Status.Ok;

            try
            {
                string baseFolder = Path.Combine(FileUtils.GetAppDataDirectoryPath(), "ErpDirectory");
                string filePath = EnsureInsideFolder(baseFolder, Path.Combine(baseFolder, container, dataName));
                if (File.Exists(filePath))
                {
                    fileData = File.ReadAllText(filePath, Encoding.UTF8);
                }
                else
                {
                    filePath = EnsureInsideFolder(baseFolder, Path.Combine(baseFolder, dataName));
                    if (File.Exists(filePath))
                    {
                        fileData = File.ReadAllText(filePath, Encoding.UTF8);

                        // The target path is rebuilt from the same parts that were checked for
                        // filePath above, and the write is done before the delete so the text is
                        // kept if writing fails.
                        File.WriteAllText(Path.Combine(FileUtils.GetAppDataDirectoryPath(), "ErpDirectory", container, dataName), fileData, Encoding.UTF8);

                        File.Delete(Path.Combine(FileUtils.GetAppDataDirectoryPath(), "ErpDirectory", dataName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Data already read (a legacy file that could not be moved) is still returned.
                if (string.IsNullOrEmpty(fileData))
                {
                    status = PluginResult.Status.Error;
                }
            }

            if (cb != null)
            {
                try
                {
                    PluginResult result = new PluginResult(status, fileData);
                    result.KeepCallback = false;
                    cb.SendPluginResult(result);
                    cb = null;
                }
                catch (Exception ex)
                { }
            }
        }

        /// <summary>
        /// Lets the system choose an app for the URL through ACTION_VIEW; a malformed URL or no
        /// matching app raises an exception that is ignored, so the call just does nothing.
        /// </summary>
        public void OpenExternalUrl(string url)
        {
            try
            {
                this.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
            }
            catch(Exception ex)
            {}
        }

        /// <summary>
        /// The argument is Base64 of UTF-8 text; invalid Base64 throws FormatException, leaves url
        /// empty and opens nothing.
        /// </summary>
        public void OpenExternalB64EncodedUrl(string base64Url)
        {
            string url = "";

            try
            {
                url = Encoding.UTF8.GetString(Convert.FromBase64String(base64Url));
            }
            catch(Exception ex)
            { }

            if(!string.IsNullOrEmpty(url))
            {
                OpenExternalUrl(url);
            }
        }

        /// <summary>
        /// Decodes the same way as OpenExternalB64EncodedUrl, then starts the activity's document
        /// viewer with the plain URL in the "docUrl" extra; an empty or undecodable input starts
        /// nothing.
        /// </summary>
        public void OpenUrlInDocViewer(string base64Url)
        {
            string url = "";

            try
            {
                url = Encoding.UTF8.GetString(Convert.FromBase64String(base64Url));
            }
            catch (Exception ex)
            { }

            if (!string.IsNullOrEmpty(url))
            {
                Intent docViewerIntent = RootActivity.GetDocViewerIntent();
                docViewerIntent.PutExtra("docUrl", url);
                this.StartActivity(docViewerIntent);
            }
        }

        /// <summary>
        /// Decoded text is offered to any app that accepts an ACTION_SEND of type text/plain; empty
        /// or invalid input shares nothing.
        /// </summary>
        public void ShareText(string base64Text)
        {
            string storedText = "";

            try
            {
                storedText = Encoding.UTF8.GetString(Convert.FromBase64String(base64Text));
            }
            catch (Exception ex)
            { }

            if (!string.IsNullOrEmpty(storedText))
            {
                var intent = new Intent();
                intent.SetAction(Intent.ActionSend);
                intent.PutExtra(Intent.ExtraText, storedText);
                intent.SetType("text/plain");
                StartActivity(intent);
            }
        }

        /// <summary>
        /// Unlike the methods above, the text is passed on still Base64-encoded in the "webdata"
        /// extra, so the target activity must decode it.
        /// </summary>
        public void InitTextMessage(string base64Text)
        {
            Intent messagingIntent = RootActivity.GetTextMessageIntent();
            messagingIntent.PutExtra("webdata", base64Text);
            this.StartActivity(messagingIntent);
        }

        public void InitMessageUsingGallery(string base64Text)
        {
            Intent messagingIntent = RootActivity.GetGalleryPhotoMessageIntent();
            messagingIntent.PutExtra("webdata", base64Text);
            this.StartActivity(messagingIntent);
        }

        public void InitMessageUsingFile(string base64Text)
        {
            Intent messagingIntent = RootActivity.GetFileMessageIntent();
            messagingIntent.PutExtra("webdata", base64Text);
            this.StartActivity(messagingIntent);
        }

        /// <summary>
        /// async void: clears everything stored by the Set methods and by OpenLocalResource by
        /// deleting ErpDirectory recursively and recreating it empty. The delete runs on a worker
        /// thread, and any exception it throws resurfaces at the await, where it is turned into a
        /// toast.
        /// </summary>
        public async void InitDeleteCache(CallbackContext cb = null)
        {
            bool errorDisplayed = false;

            try
            {
                string dataLandingPath = Path.Combine(FileUtils.GetAppDataDirectoryPath(), "ErpDirectory");

                // When the folder does not exist there is nothing to delete, and the success toast
                // is still shown.
                if (Directory.Exists(dataLandingPath))
                {
                    try
                    {
                        Action action = () =>
                        {
                            Directory.Delete(dataLandingPath, true);
                            Directory.CreateDirectory(dataLandingPath);
                        };

                        await Task.Run(action);
                    }
                    catch(Exception ex)
                    {
                        errorDisplayed = true;
                        Toast.MakeText(this.RootActivity, "Unable to fully clear cache.", ToastLength.Long).Show();
                    }
                }

                if(!errorDisplayed)
                {
                    Toast.MakeText(this.RootActivity, "Cache cleared.", ToastLength.Short).Show();
                }

                // The callback gets Ok with an empty JSON array even when clearing failed; only
                // the toast tells the two cases apart.
                if (cb != null)
                {
                    try
                    {
                        JSONArray array = new JSONArray();

                        PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                        result.KeepCallback = false;
                        cb.SendPluginResult(result);
                        cb = null;
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            catch (Exception ex)
            { }
        }

        public void OpenAppInPlayStore()
        {
            PlatformUtils.OpenAppInPlayStore(RootActivity);
        }

        /// <summary>
        /// Copies an APK asset fully into memory and returns its bytes, or null when the asset
        /// cannot be opened or read, so callers must check for null.
        /// </summary>
        public byte[] GetLocalAssetFile(string assetFilePath)
        {
            try
            {
                using (var asset = RootActivity.Assets.Open(assetFilePath))
                using (var reader = new MemoryStream())
                {
                    asset.CopyTo(reader);
                    return reader.ToArray();
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        #region User Defined

        /// <summary>
        /// Passphrase source for SetLocalData and GetLocalData; changing what it returns makes
        /// every file already stored unreadable.
        /// </summary>
        private string Key()
        {
            return "ENCRYPTION_KEY_PLACEHOLDER";
        }

        /// <summary>
        /// Both paths are made absolute before comparing, so "." and ".." segments cannot hide an
        /// escape. Example: base /d/ErpDirectory with path /d/ErpDirectory/../x resolves to /d/x
        /// and throws, while /d/ErpDirectoryX is rejected because a separator is added after the
        /// base. The original path, not the resolved one, is returned.
        /// </summary>
        private static string EnsureInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path);
            if (fullPath != fullBase && !fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("Path is outside of the data folder.");
            }
            return path;
        }

        /// <summary>
        /// Builds the 8-byte salt by passing the array down a chain of calls from SetSaltByte0 to
        /// SetSaltByte7, each setting one index and calling the next. Encrypt256 and Decrypt256
        /// both call this, so the salt must stay the same between them or stored data cannot be
        /// read.
        /// </summary>
        private byte[] CreateSalt()
        {
            byte[] salt = new byte[8];

            SetSaltByte0(ref salt);

            return salt;
        }

        private void SetSaltByte0(ref byte[] salt)
        {
            salt[0] = byte.Parse("0");

            SetSaltByte1(ref salt);
        }

        private void SetSaltByte1(ref byte[] salt)
        {
            salt[1] = byte.Parse("0");

            SetSaltByte2(ref salt);
        }

        private void SetSaltByte2(ref byte[] salt)
        {
            salt[2] = byte.Parse("0");

            SetSaltByte3(ref salt);
        }

        private void SetSaltByte3(ref byte[] salt)
        {
            salt[3] = byte.Parse("0");

            SetSaltByte4(ref salt);
        }

        private void SetSaltByte4(ref byte[] salt)
        {
            salt[4] = byte.Parse("0");

            SetSaltByte5(ref salt);
        }

        private void SetSaltByte5(ref byte[] salt)
        {
            salt[5] = byte.Parse("0");

            SetSaltByte6(ref salt);
        }

        private void SetSaltByte6(ref byte[] salt)
        {
            salt[6] = byte.Parse("0");

            SetSaltByte7(ref salt);
        }

        private void SetSaltByte7(ref byte[] salt)
        {
            salt[7] = byte.Parse("0");
        }

        /// <summary>
        /// Derives a 32-byte key (KeySize 256 / 8) and then a 16-byte IV (BlockSize 128 / 8) from
        /// the passphrase and salt with 1000 PBKDF2 rounds, then encrypts in CBC mode with the
        /// default PKCS7 padding. Output is always a multiple of 16 bytes, for example 10 input
        /// bytes become 16 and 16 become 32.
        /// </summary>
        private byte[] Encrypt256(byte[] DataToEncrypt, byte[] Passphrase)
        {
            byte[] EncryptedData = null;

            byte[] salt = CreateSalt();

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged RMCrypto = new RijndaelManaged())
                {
                    RMCrypto.KeySize = 256;
                    RMCrypto.BlockSize = 128;

                    var key = new Rfc2898DeriveBytes(Passphrase, salt, 1000);

                    // Key must be read before IV: both come from the same derivation stream, and
                    // Decrypt256 reads them in the same order to get matching bytes.
                    RMCrypto.Key = key.GetBytes(RMCrypto.KeySize / 8);
                    RMCrypto.IV = key.GetBytes(RMCrypto.BlockSize / 8);
                    RMCrypto.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, RMCrypto.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(DataToEncrypt, 0, DataToEncrypt.Length);
                        // Closing the CryptoStream writes the final padded block;
                        // MemoryStream.ToArray still works after the stream is closed, so the full
                        // ciphertext is read below.
                        cs.Close();
                    }

                    EncryptedData = ms.ToArray();
                }
            }

            return EncryptedData;
        }

        /// <summary>
        /// Reverses Encrypt256 with the same salt, iteration count and order of key and IV reads.
        /// Any failure, such as a wrong passphrase or cut-off data giving a padding error, is
        /// swallowed and null is returned.
        /// </summary>
        private byte[] Decrypt256(byte[] DataToDecrypt, byte[] Passphrase)
        {
            byte[] DecryptedData = null;

            byte[] salt = CreateSalt();

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged RMCrypto = new RijndaelManaged())
                    {
                        RMCrypto.KeySize = 256;
                        RMCrypto.BlockSize = 128;

                        var key = new Rfc2898DeriveBytes(Passphrase, salt, 1000);

                        RMCrypto.Key = key.GetBytes(RMCrypto.KeySize / 8);
                        RMCrypto.IV = key.GetBytes(RMCrypto.BlockSize / 8);
                        RMCrypto.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, RMCrypto.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(DataToDecrypt, 0, DataToDecrypt.Length);
                            cs.Close();
                        }

                        DecryptedData = ms.ToArray();
                    }
                }
            }
            catch(Exception ex)
            { }

            return DecryptedData;
        }

        #endregion
    }
}

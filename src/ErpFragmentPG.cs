/*
 * Receives calls from the page's JavaScript through Cordova and exposes a few URL checks that
 * Cordova consults. Execute compares the action with strings looked up by number in
 * PagePluginStrings. Most branches do their work inside Task.Run and answer once through
 * callbackContext with an Ok PluginResult, and anything that touches the fragment's screen is
 * posted to RootActivity's UI thread. Branches share string preferences kept by PlatformUtils
 * under one store name: the values one action writes are the same keys another action reads back.
 * For the navigation hooks, ShouldAllowNavigation and ShouldAllowRequest accept only IsAppContent
 * URLs, ShouldOpenExternalUrl accepts http and https, and every other URL gets null.
 */
using System;
using Android.App;
using Android.Content;
using Org.Apache.Cordova;
using Org.Json;
using PxtDroidCore;
using System.Threading.Tasks;

namespace AppLib
{
    #region ErpFragmentPG

    /// <summary>
    /// Erp fragment javascript interface.
    /// </summary>
    [Android.Runtime.PreserveAttribute(AllMembers = true)]
    public class ErpFragmentPG : CordovaPlugin
    {
        #region Fields

        /// <summary>
        /// Source of the activity, API URL, version and tracking id used by Execute. Every branch
        /// tests it for null before use. Where a branch's only reply comes through the fragment
        /// (the exit, cache-delete and local-data actions), a null fragment means no result is ever
        /// sent.
        /// </summary>
        private ErpAppWebFragment m_rootFrag;

        #endregion

        // CordovaPlugin members

        #region ErpFragmentPG

        /// <summary>
        /// Create new instance of Erp Fragment JS Interface.
        /// </summary>
        /// <param name="frag">Handle to root fragment.</param>
        public ErpFragmentPG(ErpAppWebFragment frag)
        {
            // Stored as given, with no null check here; the null checks are made in Execute.
            m_rootFrag = frag;
        }
        #endregion

        #region Execute..

        /// <summary>
        /// Executes the request.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="args">The arguments of the action.</param>
        /// <param name="callbackContext">The callback context used when calling back into JavaScript.</param>
        /// <returns>Always true.</returns>
        public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
        {
            // This only covers code that runs synchronously on the calling thread. Exceptions
            // thrown later inside Task.Run or RunOnUiThread lambdas happen on other threads and
            // are not caught by this block.
            try
            {
                // C# string == is an ordinal, case-sensitive comparison. An action that matches no
                // branch does nothing, yet Execute still returns true.
                if (action == PagePluginStrings.Get(1486))
                {
                    // The hop to a background task and then back to the UI thread means InitExit
                    // runs on the UI thread after Execute has returned. This branch sends no
                    // plugin result of its own.
                    Task.Run(() =>
                    {
                        if (m_rootFrag != null)
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {
                                m_rootFrag.InitExit();
                            });
                        }
                    });
                }
                else if (action == PagePluginStrings.Get(1504))
                {
                    Task.Run(() =>
                    {

                        JSONArray arr = new JSONArray();
                        // If the preference is missing it reads as the empty default, so the reply
                        // is always a one-element array.
                        arr.Put(PlatformUtils.GetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(7088), ""));
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        // KeepCallback false makes this the final result, so Cordova releases the
                        // JavaScript callback once it is delivered.
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    });
                }
                else if (action == PagePluginStrings.Get(1534))
                {
                    Task.Run(() =>
                    {

                        // pass stored session values and the API end point
                        //
                        String apiEndPoint = string.Empty;
                        // With no fragment, the third element is sent as an empty string rather
                        // than left out, so the array always has three entries.
                        if (m_rootFrag != null)
                        {
                            apiEndPoint = m_rootFrag.ApiUrl;
                        }

                        // The JavaScript side reads the reply by position. Elements 0 and 1 use
                        // the keys that the branch at 277 writes, and element 2 is the API
                        // endpoint.
                        JSONArray array = new JSONArray();
                        array.Put(PlatformUtils.GetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(6486), ""));
                        array.Put(PlatformUtils.GetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(6506), ""));
                        array.Put(apiEndPoint);
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    });
                }
                else if (action == PagePluginStrings.Get(1562))
                {
                    Task.Run(() =>
                    {

                        // The reply has the session value, then a fixed string from the table,
                        // then the version. That gives three elements, or two when the fragment is
                        // null.
                        JSONArray array = new JSONArray();

                        // session guid
                        //
                        array.Put(PlatformUtils.GetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(7110), ""));

                        // native platform
                        //
                        array.Put(PagePluginStrings.Get(7130));

                        // version
                        //
                        if (m_rootFrag != null)
                        {
                            // The version is appended only when a fragment exists, so the reply
                            // shrinks rather than carrying a placeholder.
                            array.Put(m_rootFrag.AppInternalVersion);
                        }

                        PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    });
                }
                else if (action == PagePluginStrings.Get(1596))
                {
                    Task.Run(() =>
                    {

                        // These two writes are outside the inner try. If args has fewer than two
                        // entries, GetString throws inside the task, the rest of the lambda is
                        // skipped, and no reply is sent.
                        PlatformUtils.SetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(6486), args.GetString(0));
                        PlatformUtils.SetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(6506), args.GetString(1));

                        try
                        {
                            // The flag is set before the service start is attempted, so it stays
                            // true even if building or starting the intent then throws.
                            PlatformUtils.SetBoolPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(2494), true);

                            // start the message sync service
                            //
                            Intent intent = null;
                            if (m_rootFrag != null)
                            {
                                // The intent is built with RootActivity as context and aimed at
                                // InstMsgSyncService. Without a fragment the intent stays null and
                                // no service is started.
                                intent = new Intent(m_rootFrag.RootActivity, typeof(InstMsgSyncService));
                            }

                            if (intent != null)
                            {
                                // The service receives two string extras taken from the table by
                                // number.
                                intent.PutExtra(PagePluginStrings.Get(314), PagePluginStrings.Get(7148));
                                intent.PutExtra(PagePluginStrings.Get(3256), PagePluginStrings.Get(4076));
                                if (m_rootFrag != null)
                                {
                                    m_rootFrag.RootActivity.StartService(intent);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // The reply is empty and is sent whether or not the preference or service
                        // step inside the inner try failed.
                        if (callbackContext != null)
                        {
                            JSONArray array = new JSONArray();
                            PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                            result.KeepCallback = false;
                            callbackContext.SendPluginResult(result);
                        }
                    });
                }
                else if (action == PagePluginStrings.Get(1624))
                {
                    Task.Run(() =>
                    {

                        // The tracking id is sent as a plain string result, not wrapped in a JSON
                        // array, and it is empty when there is no fragment.
                        string trackingPageId = "";
                        if (m_rootFrag != null)
                        {
                            trackingPageId = m_rootFrag.TrackingPageId;
                        }

                        PluginResult result = new PluginResult(PluginResult.Status.Ok, trackingPageId);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    });
                }
                else if (action == PagePluginStrings.Get(1726))
                {
                    // No Task.Run here, so OpenAppInPlayStore runs on the thread that called
                    // Execute, and the empty reply follows only after it returns.
                    if (m_rootFrag != null)
                    {
                        m_rootFrag.OpenAppInPlayStore();
                    }

                    if (callbackContext != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    }
                }
                else if (action == PagePluginStrings.Get(2044))
                {
                    Task.Run(() =>
                    {

                        if (m_rootFrag != null)
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                // The callback is handed to the fragment, which is responsible for
                                // the reply. This branch sends nothing itself.
                                m_rootFrag.InitDeleteCache(callbackContext);

                            });
                        }
                    });
                }
                else if (action == PagePluginStrings.Get(1796))
                {
                    // return result right away.
                    //
                    if (callbackContext != null)
                    {
                        // The Ok reply goes out before the argument is read. If args is empty,
                        // GetString(0) throws after success was already sent, and the outer catch
                        // swallows it.
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Url = args.GetString(0);
                        // An empty or null argument means nothing is opened, but the caller has
                        // already been told Ok.
                        if (!string.IsNullOrEmpty(base64Url))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                // The lambda captures this local, so the value read on the calling
                                // thread is the one used later on the UI thread.
                                m_rootFrag.OpenExternalB64EncodedUrl(base64Url);
                            });
                        }
                    }
                }
                else if (action == PagePluginStrings.Get(1830))
                {
                    // return result right away.
                    //
                    if (callbackContext != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Url = args.GetString(0);
                        if (!string.IsNullOrEmpty(base64Url))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                // Same shape as the branch above: reply first, then open the
                                // argument on the UI thread only when it is non-empty.
                                m_rootFrag.OpenUrlInDocViewer(base64Url);
                            });
                        }
                    }
                }
                else if (action == PagePluginStrings.Get(1870))
                {
                    // return result right away.
                    //
                    if (callbackContext != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Text = args.GetString(0);
                        if (!string.IsNullOrEmpty(base64Text))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                // Reply first. The non-empty text is then passed unchanged to
                                // ShareText on the UI thread.
                                m_rootFrag.ShareText(base64Text);
                            });
                        }
                    }
                }
                else if (action == PagePluginStrings.Get(1890))
                {
                    // return result right away.
                    //
                    if (callbackContext != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Text = args.GetString(0);
                        if (!string.IsNullOrEmpty(base64Text))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                // Reply first. The non-empty argument then goes to InitTextMessage
                                // on the UI thread.
                                m_rootFrag.InitTextMessage(base64Text);
                            });
                        }
                    }
                }
                else if (action == PagePluginStrings.Get(1924))
                {
                    // return result right away.
                    //
                    if (callbackContext != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Text = args.GetString(0);
                        if (!string.IsNullOrEmpty(base64Text))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                // Reply first. The non-empty argument then goes to
                                // InitMessageUsingGallery on the UI thread.
                                m_rootFrag.InitMessageUsingGallery(base64Text);
                            });
                        }
                    }
                }
                else if (action == PagePluginStrings.Get(1974))
                {
                    // return result right away.
                    //
                    if (callbackContext != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Text = args.GetString(0);
                        if (!string.IsNullOrEmpty(base64Text))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                // Reply first. The non-empty argument then goes to
                                // InitMessageUsingFile on the UI thread.
                                m_rootFrag.InitMessageUsingFile(base64Text);
                            });
                        }
                    }
                }
                else if (action == PagePluginStrings.Get(1758))
                {
                    // return result right away.
                    //
                    if (callbackContext != null)
                    {
                        // The empty Ok reply is sent before the resource is opened, so JavaScript
                        // cannot learn whether opening succeeded.
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        callbackContext.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        // args is read inside the UI-thread lambda. Any GetString failure there
                        // happens outside the try block above and after the reply.
                        m_rootFrag.RootActivity.RunOnUiThread(() =>
                        {

                            // assume length was checked by caller
                            //
                            if (args.Length() == 3)
                            {                              
                                // OpenLocalResource always receives nine strings. Missing trailing
                                // positions are filled with string.Empty. For example, four args
                                // give positions 0 to 3 plus five empty strings. Lengths below 3
                                // or above 9 match no case, and nothing is opened.
                                m_rootFrag.OpenLocalResource(args.GetString(0), args.GetString(1), args.GetString(2), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                            }
                            else if (args.Length() == 4)
                            {
                                m_rootFrag.OpenLocalResource(args.GetString(0), args.GetString(1), args.GetString(2), args.GetString(3), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                            }
                            else if (args.Length() == 5)
                            {
                                m_rootFrag.OpenLocalResource(args.GetString(0), args.GetString(1), args.GetString(2), args.GetString(3), args.GetString(4), string.Empty, string.Empty, string.Empty, string.Empty);
                            }
                            else if (args.Length() == 6)
                            {
                                m_rootFrag.OpenLocalResource(args.GetString(0), args.GetString(1), args.GetString(2), args.GetString(3), args.GetString(4), args.GetString(5), string.Empty, string.Empty, string.Empty);
                            }
                            else if (args.Length() == 7)
                            {
                                m_rootFrag.OpenLocalResource(args.GetString(0), args.GetString(1), args.GetString(2), args.GetString(3), args.GetString(4), args.GetString(5), args.GetString(6), string.Empty, string.Empty);
                            }
                            else if (args.Length() == 8)
                            {
                                m_rootFrag.OpenLocalResource(args.GetString(0), args.GetString(1), args.GetString(2), args.GetString(3), args.GetString(4), args.GetString(5), args.GetString(6), args.GetString(7), string.Empty);
                            }
                            else if (args.Length() == 9)
                            {
                                // This is the full case: all nine positions come straight from
                                // args.
                                m_rootFrag.OpenLocalResource(args.GetString(0), args.GetString(1), args.GetString(2), args.GetString(3), args.GetString(4), args.GetString(5), args.GetString(6), args.GetString(7), args.GetString(8));
                            }
                        });
                    }
                }
                else if (action == PagePluginStrings.Get(2018))
                {
                    Task.Run(() =>
                    {

                        try
                        {
                            // The write has its own try, so a missing argument still lets the
                            // empty reply at 575 go out.
                            PlatformUtils.SetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(7158), args.GetString(0));
                        }
                        catch (Exception)
                        {
                        }

                        if (callbackContext != null)
                        {
                            JSONArray array = new JSONArray();
                            PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                            result.KeepCallback = false;
                            callbackContext.SendPluginResult(result);
                        }
                    });
                }
                else if (action == PagePluginStrings.Get(1662))
                {
                    Task.Run(() =>
                    {
                        if (m_rootFrag != null)
                        {
                            // Three positional arguments are read here. The fragment receives the
                            // callback and sends the reply itself.
                            string container = args.GetString(0);
                            string dataName = args.GetString(1);
                            string content = args.GetString(2);
                            m_rootFrag.SetLocalData(container, dataName, content, callbackContext);
                        }
                    });
                }
                else if (action == PagePluginStrings.Get(1694))
                {
                    Task.Run(() =>
                    {
                        if (m_rootFrag != null)
                        {
                            string container = args.GetString(0);
                            string dataName = args.GetString(1);
                            // Only two arguments are read. The fragment answers through
                            // callbackContext with whatever it finds.
                            m_rootFrag.GetLocalData(container, dataName, callbackContext);
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
            // Returning true tells Cordova the action was recognised, so it never reports an
            // invalid-action error for this plugin, even for unknown actions or failed dispatch.
            return true;
        }

        #endregion

        #region ShouldAllowNavigation

        /// <summary>
        /// Determines if the Plugin wants to navigate anywhere.
        /// </summary>
        /// <param name="url">The url being requested for navigation.</param>
        /// <returns>True for the app's own pages; otherwise null, so Cordova's default decides.</returns>
        public override Java.Lang.Boolean ShouldAllowNavigation(string url)
        {
            // Returning null instead of false leaves the decision to Cordova's other checks, so
            // this plugin can only widen what is allowed, never block it.
            return IsAppContent(url) ? new Java.Lang.Boolean(true) : null;
        }

        #endregion

        #region ShouldAllowRequest

        /// <summary>
        /// Determines if the Plugin wants to handle a particular URL.
        /// </summary>
        /// <param name="url">The URL being requested.</param>
        /// <returns>True for the app's own content; otherwise null, so Cordova's default decides.</returns>
        public override Java.Lang.Boolean ShouldAllowRequest(string url)
        {
            // This uses the same rule as ShouldAllowNavigation, so the app's own content is
            // allowed to load and any other request falls through to Cordova's default.
            return IsAppContent(url) ? new Java.Lang.Boolean(true) : null;
        }

        #endregion

        #region ShouldOpenExternalUrl

        /// <summary>
        /// Determines if the Plugin wants to open the given URL externally.
        /// </summary>
        /// <param name="url">The URL being requested.</param>
        /// <returns>True for web addresses; otherwise null, so Cordova's default decides.</returns>
        public override Java.Lang.Boolean ShouldOpenExternalUrl(string url)
        {
            bool web = url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            return web ? new Java.Lang.Boolean(true) : null;
        }

        /// <summary>
        /// The app's own pages: its assets and the cached index the web view client serves.
        /// </summary>
        private static bool IsAppContent(string url)
        {
            // The asset prefix is matched case-sensitively, and the second prefix is matched
            // ignoring case. A null URL counts as not app content.
            return url != null && (url.StartsWith("file:///android_asset/", StringComparison.Ordinal) || url.StartsWith("https://w3gen", StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }

    #endregion
}

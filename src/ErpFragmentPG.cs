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
            m_rootFrag = frag;
        }
        #endregion

        #region Execute..

        /// <summary>
        /// Executes the request.
        /// </summary>
        /// <param name="p0">The action to execute.</param>
        /// <param name="p1">The arguments of the action.</param>
        /// <param name="p2">The callback context used when calling back into JavaScript.</param>
        /// <returns>Always true.</returns>
        public override bool Execute(string p0, JSONArray p1, CallbackContext p2)
        {
            try
            {
                if (p0 == PagePluginStrings.Get(1486))
                {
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
                else if (p0 == PagePluginStrings.Get(1504))
                {
                    Task.Run(() =>
                    {

                        JSONArray arr = new JSONArray();
                        arr.Put(PlatformUtils.GetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(7088), ""));
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    });
                }
                else if (p0 == PagePluginStrings.Get(1534))
                {
                    Task.Run(() =>
                    {

                        // pass stored session values and the API end point
                        //
                        String apiEndPoint = string.Empty;
                        if (m_rootFrag != null)
                        {
                            apiEndPoint = m_rootFrag.ApiUrl;
                        }

                        JSONArray array = new JSONArray();
                        array.Put(PlatformUtils.GetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(6486), ""));
                        array.Put(PlatformUtils.GetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(6506), ""));
                        array.Put(apiEndPoint);
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    });
                }
                else if (p0 == PagePluginStrings.Get(1562))
                {
                    Task.Run(() =>
                    {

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
                            array.Put(m_rootFrag.AppInternalVersion);
                        }

                        PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    });
                }
                else if (p0 == PagePluginStrings.Get(1596))
                {
                    Task.Run(() =>
                    {

                        PlatformUtils.SetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(6486), p1.GetString(0));
                        PlatformUtils.SetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(6506), p1.GetString(1));

                        try
                        {
                            PlatformUtils.SetBoolPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(2494), true);

                            // start the message sync service
                            //
                            Intent intent = null;
                            if (m_rootFrag != null)
                            {
                                intent = new Intent(m_rootFrag.RootActivity, typeof(InstMsgSyncService));
                            }

                            if (intent != null)
                            {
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

                        if (p2 != null)
                        {
                            JSONArray array = new JSONArray();
                            PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                            result.KeepCallback = false;
                            p2.SendPluginResult(result);
                        }
                    });
                }
                else if (p0 == PagePluginStrings.Get(1624))
                {
                    Task.Run(() =>
                    {

                        string trackingPageId = "";
                        if (m_rootFrag != null)
                        {
                            trackingPageId = m_rootFrag.TrackingPageId;
                        }

                        PluginResult result = new PluginResult(PluginResult.Status.Ok, trackingPageId);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    });
                }
                else if (p0 == PagePluginStrings.Get(1726))
                {
                    if (m_rootFrag != null)
                    {
                        m_rootFrag.OpenAppInPlayStore();
                    }

                    if (p2 != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    }
                }
                else if (p0 == PagePluginStrings.Get(2044))
                {
                    Task.Run(() =>
                    {

                        if (m_rootFrag != null)
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                m_rootFrag.InitDeleteCache(p2);

                            });
                        }
                    });
                }
                else if (p0 == PagePluginStrings.Get(1796))
                {
                    // return result right away.
                    //
                    if (p2 != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Url = p1.GetString(0);
                        if (!string.IsNullOrEmpty(base64Url))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                m_rootFrag.OpenExternalB64EncodedUrl(base64Url);
                            });
                        }
                    }
                }
                else if (p0 == PagePluginStrings.Get(1830))
                {
                    // return result right away.
                    //
                    if (p2 != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Url = p1.GetString(0);
                        if (!string.IsNullOrEmpty(base64Url))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                m_rootFrag.OpenUrlInDocViewer(base64Url);
                            });
                        }
                    }
                }
                else if (p0 == PagePluginStrings.Get(1870))
                {
                    // return result right away.
                    //
                    if (p2 != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Url = p1.GetString(0);
                        if (!string.IsNullOrEmpty(base64Url))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                m_rootFrag.ShareText(base64Url);
                            });
                        }
                    }
                }
                else if (p0 == PagePluginStrings.Get(1890))
                {
                    // return result right away.
                    //
                    if (p2 != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Text = p1.GetString(0);
                        if (!string.IsNullOrEmpty(base64Text))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                m_rootFrag.InitTextMessage(base64Text);
                            });
                        }
                    }
                }
                else if (p0 == PagePluginStrings.Get(1924))
                {
                    // return result right away.
                    //
                    if (p2 != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Text = p1.GetString(0);
                        if (!string.IsNullOrEmpty(base64Text))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                m_rootFrag.InitMessageUsingGallery(base64Text);
                            });
                        }
                    }
                }
                else if (p0 == PagePluginStrings.Get(1974))
                {
                    // return result right away.
                    //
                    if (p2 != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        string base64Text = p1.GetString(0);
                        if (!string.IsNullOrEmpty(base64Text))
                        {
                            m_rootFrag.RootActivity.RunOnUiThread(() =>
                            {

                                m_rootFrag.InitMessageUsingFile(base64Text);
                            });
                        }
                    }
                }
                else if (p0 == PagePluginStrings.Get(1758))
                {
                    // return result right away.
                    //
                    if (p2 != null)
                    {
                        JSONArray arr = new JSONArray();
                        PluginResult result = new PluginResult(PluginResult.Status.Ok, arr);
                        result.KeepCallback = false;
                        p2.SendPluginResult(result);
                    }

                    if (m_rootFrag != null)
                    {
                        m_rootFrag.RootActivity.RunOnUiThread(() =>
                        {

                            // assume length was checked by caller
                            //
                            if (p1.Length() == 3)
                            {                              
                                m_rootFrag.OpenLocalResource(p1.GetString(0), p1.GetString(1), p1.GetString(2), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                            }
                            else if (p1.Length() == 4)
                            {
                                m_rootFrag.OpenLocalResource(p1.GetString(0), p1.GetString(1), p1.GetString(2), p1.GetString(3), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                            }
                            else if (p1.Length() == 5)
                            {
                                m_rootFrag.OpenLocalResource(p1.GetString(0), p1.GetString(1), p1.GetString(2), p1.GetString(3), p1.GetString(4), string.Empty, string.Empty, string.Empty, string.Empty);
                            }
                            else if (p1.Length() == 6)
                            {
                                m_rootFrag.OpenLocalResource(p1.GetString(0), p1.GetString(1), p1.GetString(2), p1.GetString(3), p1.GetString(4), p1.GetString(5), string.Empty, string.Empty, string.Empty);
                            }
                            else if (p1.Length() == 7)
                            {
                                m_rootFrag.OpenLocalResource(p1.GetString(0), p1.GetString(1), p1.GetString(2), p1.GetString(3), p1.GetString(4), p1.GetString(5), p1.GetString(6), string.Empty, string.Empty);
                            }
                            else if (p1.Length() == 8)
                            {
                                m_rootFrag.OpenLocalResource(p1.GetString(0), p1.GetString(1), p1.GetString(2), p1.GetString(3), p1.GetString(4), p1.GetString(5), p1.GetString(6), p1.GetString(7), string.Empty);
                            }
                            else if (p1.Length() == 9)
                            {
                                m_rootFrag.OpenLocalResource(p1.GetString(0), p1.GetString(1), p1.GetString(2), p1.GetString(3), p1.GetString(4), p1.GetString(5), p1.GetString(6), p1.GetString(7), p1.GetString(8));
                            }
                        });
                    }
                }
                else if (p0 == PagePluginStrings.Get(2018))
                {
                    Task.Run(() =>
                    {

                        try
                        {
                            PlatformUtils.SetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(7158), p1.GetString(0));
                        }
                        catch (Exception)
                        {
                        }

                        if (p2 != null)
                        {
                            JSONArray array = new JSONArray();
                            PluginResult result = new PluginResult(PluginResult.Status.Ok, array);
                            result.KeepCallback = false;
                            p2.SendPluginResult(result);
                        }
                    });
                }
                else if (p0 == PagePluginStrings.Get(1662))
                {
                    Task.Run(() =>
                    {
                        if (m_rootFrag != null)
                        {
                            string key = p1.GetString(0);
                            string json = p1.GetString(1);
                            string ignoreFilePath = p1.GetString(2);
                            m_rootFrag.SetLocalData(key, json, ignoreFilePath, p2);
                        }
                    });
                }
                else if (p0 == PagePluginStrings.Get(1694))
                {
                    Task.Run(() =>
                    {
                        if (m_rootFrag != null)
                        {
                            string key = p1.GetString(0);
                            string ignoreFilePath = p1.GetString(1);
                            m_rootFrag.GetLocalData(key, ignoreFilePath, p2);
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        #endregion

        #region ShouldAllowNavigation

        /// <summary>
        /// Determines if the Plugin wants to navigate anywhere.
        /// </summary>
        /// <param name="p0">The url being requested for navigation.</param>
        /// <returns>True for the app's own pages; otherwise null, so Cordova's default decides.</returns>
        public override Java.Lang.Boolean ShouldAllowNavigation(string p0)
        {
            return IsAppContent(p0) ? new Java.Lang.Boolean(true) : null;
        }

        #endregion

        #region ShouldAllowRequest

        /// <summary>
        /// Determines if the Plugin wants to handle a particular URL.
        /// </summary>
        /// <param name="p0">The URL being requested.</param>
        /// <returns>True for the app's own content; otherwise null, so Cordova's default decides.</returns>
        public override Java.Lang.Boolean ShouldAllowRequest(string p0)
        {
            return IsAppContent(p0) ? new Java.Lang.Boolean(true) : null;
        }

        #endregion

        #region ShouldOpenExternalUrl

        /// <summary>
        /// Determines if the Plugin wants to open the given URL externally.
        /// </summary>
        /// <param name="p0">The URL being requested.</param>
        /// <returns>True for web addresses; otherwise null, so Cordova's default decides.</returns>
        public override Java.Lang.Boolean ShouldOpenExternalUrl(string p0)
        {
            bool web = p0 != null && (p0.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || p0.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            return web ? new Java.Lang.Boolean(true) : null;
        }

        /// <summary>
        /// The app's own pages: its assets and the cached index the web view client serves.
        /// </summary>
        private static bool IsAppContent(string url)
        {
            return url != null && (url.StartsWith("file:///android_asset/", StringComparison.Ordinal) || url.StartsWith("https://w3gen", StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }

    #endregion
}

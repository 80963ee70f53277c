using Org.Apache.Cordova;
using Android.App;
using Java.Util.Concurrent;

namespace AppLib
{
    #region ErpAppWebFragmentCordovaInterface

    /// <summary>
    /// Cordova interface class.
    /// </summary>
    public class ErpAppWebFragmentCordovaInterface : Java.Lang.Object, ICordovaInterface
    {
        #region Fields

        /// <summary>
        /// Cached pool: threads are created on demand and idle ones are reused. Plugins reach this
        /// executor through ThreadPool for background work.
        /// </summary>
        private IExecutorService mExecutorService = Executors.NewCachedThreadPool();
        /// <summary>
        /// The fragment that owns the web view. Activity reads RootActivity from it on every
        /// access.
        /// </summary>
        private ErpAppWebFragment m_rootFrag;

        #endregion

        // Constructors

        #region ErpAppWebFragmentCordovaInterface

        public ErpAppWebFragmentCordovaInterface(ErpAppWebFragment frag)
        {
            m_rootFrag = frag;
        }

        #endregion

        // ICordovaInterface members

        #region HasPermission

        /// <summary>
        /// Check whether a permission has been granted for your app.
        /// </summary>
        /// <param name="p0">The string permission to check.</param>
        /// <returns>Always true.</returns>
        public bool HasPermission(string p0)
        {
            // Every permission check reports granted. The permission request methods below have
            // empty bodies and never call back into the plugin.
            return true;
        }

        #endregion

        #region OnMessage

        /// <summary>
        /// Called when a message is sent to plugin.
        /// </summary>
        /// <param name="p0">The message id.</param>
        /// <param name="p1">The message data.</param>
        /// <returns>Optional object to reply to the message.</returns>
        public Java.Lang.Object OnMessage(string p0, Java.Lang.Object p1)
        {
            // Returning null sends no reply to the message. The id and data are not read.
            return null;
        }

        #endregion

        #region RequestPermission

        /// <summary>
        /// Request a specific permission to be granted for your app.
        /// </summary>
        /// <param name="p0">The CordovaPlugin the plugin that made the permission request.</param>
        /// <param name="p1">The request code that is passed to callback to identify the request.</param>
        /// <param name="p2">A permission to request.</param>
        public void RequestPermission(CordovaPlugin p0, int p1, string p2)
        {
        }

        #endregion

        #region RequestPermissions

        /// <summary>
        /// Request permissions to be granted for your app.
        /// </summary>
        /// <param name="p0">The CordovaPlugin the plugin that made the permission request.</param>
        /// <param name="p1">The request code that is passed to callback to identify the request.</param>
        /// <param name="p2">An array of permissions to request.</param>
        public void RequestPermissions(CordovaPlugin p0, int p1, string[] p2)
        {
        }

        #endregion

        #region SetActivityResultCallback

        /// <summary>
        /// Sets the context of the Activity.OnActivityResult that this interface should callback.
        /// </summary>
        /// <param name="p0">The plugin to handle the activity callback.</param>
        public void SetActivityResultCallback(CordovaPlugin p0)
        {
        }

        #endregion

        #region StartActivityForResult

        /// <summary>
        /// Launch an Android Intent. This method is here if your plugin needs to start a new Activity and have it return a result to the CordovaActivity.
        /// </summary>
        /// <param name="p0">The CordovaPlugin the plugin that made the startActivityForResult request.</param>
        /// <param name="p1">The intent to launch.</param>
        /// <param name="p2">The request code that is passed to callback to identify the request.</param>
        public void StartActivityForResult(CordovaPlugin p0, Android.Content.Intent p1, int p2)
        {
        }

        #endregion

        // Properties

        #region ThreadPool

        public IExecutorService ThreadPool
        {
            get
            {
                return mExecutorService;
            }
        }

        #endregion

        #region Activity

        public Activity Activity
        {
            get
            {
                // Not cached, so a later read sees whatever RootActivity the fragment holds at
                // that moment.
                return m_rootFrag.RootActivity;
            }
        }
        #endregion
    }

    #endregion
}

/*
 * A Cordova plugin that passes one script action on to the hosting web fragment and leaves URL
 * policy to the base plugin.
 */
namespace AppLib
{
    using System;

    using Android.Util;

    using Org.Apache.Cordova;
    using Org.Json;

    class AppWebPlugin : CordovaPlugin
    {
        AppLib.AppWebFragment fragment;
        public AppWebPlugin(AppLib.AppWebFragment webFragment)
        {
            fragment = webFragment;
        }

        /// <summary>
        /// Returns true for every action, so the script side treats each call as handled. Only the
        /// action matching that string key, with a fragment present, starts the fragment's logout
        /// handling.
        /// </summary>
        public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
        {
            if (action == WebPluginStrings.Get(0x8bc))
            {
                if (fragment != null)
                    fragment.OnLogoutInitiated();
            }
            return true;
        }

        /// <summary>
        /// All three URL checks return CordovaPlugin's default answer unchanged.
        /// </summary>
        public override Java.Lang.Boolean ShouldAllowNavigation(string url)
        {
            return base.ShouldAllowNavigation(url);
        }

        public override Java.Lang.Boolean ShouldAllowRequest(string url)
        {
            return base.ShouldAllowRequest(url);
        }

        public override Java.Lang.Boolean ShouldOpenExternalUrl(string url)
        {
            return base.ShouldOpenExternalUrl(url);
        }
    }

}

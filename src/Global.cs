using Android.Content;
using Android.Net;
using PxtDroidCore;

namespace AppLib
{
    public static class Enums
    {
        /// <summary>
        /// Connection kinds as ints: 0 is offline, 1 Wi-Fi and 2 mobile data.
        /// </summary>
        public static class ConnectionType
        {
            public const int None = 0;
            public const int Wifi = 1;
            public const int Mobile = 2;
        }
    }

    /// <summary>
    /// Device connectivity and the counters and flags the sync keeps in preferences, so they
    /// outlive one service run.
    /// </summary>
    public static class Global
    {
        static readonly object sync = new object();

        public static int GetInternetConnectionType()
        {
            ConnectivityManager manager = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
            NetworkInfo info = manager.ActiveNetworkInfo;
            if (info == null || !info.IsConnected)
            {
                return Enums.ConnectionType.None;
            }
            return info.Type == ConnectivityType.Wifi ? Enums.ConnectionType.Wifi : Enums.ConnectionType.Mobile;
        }

        public static int GetUnreadMesageCount()
        {
            return PlatformUtils.GetIntPreference(Constants.PrefsTagName, "UnreadMessageCount", 0);
        }

        public static void IncrementUnreadMessageCount()
        {
            lock (sync)
            {
                PlatformUtils.SetIntPreference(Constants.PrefsTagName, "UnreadMessageCount", GetUnreadMesageCount() + 1);
            }
        }

        public static void ResetSyncPending()
        {
            PlatformUtils.SetBoolPreference(Constants.PrefsTagName, "SyncPending", false);
        }
    }
}

/*
 * Starts InstMsgSyncService once connectivity returns, then switches itself off. It is declared
 * disabled, at the lowest priority, so it hears connectivity changes only after its component is
 * enabled at runtime.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using System;

namespace AppLib
{
    [BroadcastReceiver(Enabled = false)]
    [IntentFilter(new string[] { "android.net.conn.CONNECTIVITY_CHANGE" }, Priority = -1000)]
    public class InternetChangeBCReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                // With no connection the receiver stays enabled and waits for the next change.
                if (Global.GetInternetConnectionType() != Enums.ConnectionType.None)
                {
                    var receiver = new ComponentName(context,
                        Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver)));

                    var pm = context.PackageManager;

                    // Disabling first means later connectivity changes are not delivered until the
                    // component is enabled again; DontKillApp keeps the running process alive
                    // during the change.
                    pm.SetComponentEnabledSetting(receiver, ComponentEnabledState.Disabled,
                        ComponentEnableOption.DontKillApp);

                    Intent msgSync =
                        new Intent(context, typeof(InstMsgSyncService)).PutExtra("IsManualSync",
                            "7C93E4598D8C943274022DCFD7D9A4DC");
                    context.StartService(msgSync);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

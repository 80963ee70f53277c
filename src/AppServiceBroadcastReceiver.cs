/*
 * Forwards a received broadcast to a callback on the given activity's UI thread, passing the
 * intent's action, its ResultCode extra (0 when absent) and the intent itself. When the callback
 * returns true and the intent carries a non-empty Message extra, that text is shown as a short
 * toast; a false result shows nothing.
 */
using Android.App;
using Android.Content;
using Android.Widget;

using System;

namespace AppLib
{
    [BroadcastReceiver]
    public class AppServiceBroadcastReceiver : BroadcastReceiver
    {
        private readonly ApiCallback callback;
        private readonly Activity activity;

        public AppServiceBroadcastReceiver(ApiCallback cb, Activity act)
        {
            callback = cb;
            activity = act;
        }

        /// <summary>
        /// Leaves callback and activity null, so OnReceive on an instance built this way throws at
        /// RunOnUiThread and its catch discards the exception.
        /// </summary>
        public AppServiceBroadcastReceiver()
        {
        }

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                // A broadcast without a JsonOutput extra gets an empty JSON object before the
                // callback reads the intent; a payload the sender supplied is kept.
                if (intent.GetStringExtra("JsonOutput") == null)
                    intent.PutExtra("JsonOutput", "{}");
                int code = intent.GetIntExtra("ResultCode", 0);
                activity.RunOnUiThread(delegate
                {
                    if (callback(intent.Action, code, intent))
                    {
                        string message = intent.GetStringExtra("Message");
                        if (!string.IsNullOrEmpty(message))
                            Toast.MakeText(activity, message, ToastLength.Short).Show();
                    }
                });
            }
            catch (Exception)
            {
            }
        }
    }
}

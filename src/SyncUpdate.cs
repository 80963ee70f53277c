/*
 * Row type for an update, recording its user, public flag and retry count.
 */
using PxtDroidCore;

namespace AppLib
{
    [Android.Runtime.Preserve(AllMembers = true)]
    public class SyncUpdate : SQLiteTableBase
    {
        public int RetryCount { get; set; } = 0;
        public bool IsPublic { get; set; } = false;
        public string UserId { get; set; }
    }
}

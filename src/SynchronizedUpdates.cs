/*
 * Row type holding a user and a public flag, without SyncUpdate's retry count.
 */
using PxtDroidCore;

namespace AppLib
{
    [Android.Runtime.Preserve(AllMembers = true)]
    public class SynchronizedUpdates : SQLiteTableBase
    {
        public bool IsPublic { get; set; } = false;
        public string UserId { get; set; } = null;
    }
}

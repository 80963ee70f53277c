/*
 * Row type for per-source synchronization state: the interval, the last sync time, and separate
 * source, sync-token and index-token fields for private and public data, plus a flag marking the
 * row for syncing.
 */
using System;
using System.IO.Compression;
using PxtDroidCore;

namespace AppLib
{
    [Android.Runtime.Preserve(AllMembers = true)]
    public class SyncState : SQLiteTableBase
    {
        public int SyncIntervalInSec { get; set; }
        public DateTime LastSyncAt { get; set; }
        public string Source { get; set; } = null;
        public string PublicSource { get; set; } = null;
        public string LastSyncToken { get; set; } = null;
        public string PublicLastSyncToken { get; set; } = null;
        public bool IsMarkedToSync { get; set; } = false;
        public string IndexToken { get; set; } = null;
        public string PublicIndexToken { get; set; } = null;
    }
}

/*
 * Compact row shape with Post's type, posting time, sender and audio length, where text appears as
 * Content and ContentEncoding instead of Txt and TxtEncoding.
 */
using System;
using Android.Runtime;
using PxtDroidCore;

namespace AppLib
{
    [Preserve(AllMembers = true)]
    public class PostQuickDetail : SQLiteTableBase
    {
        public int Type { get; set; }
        public DateTime PostedAt { get; set; }
        public string PostedByUser { get; set; }
        public string Content { get; set; }
        public string ContentEncoding { get; set; }
        public int AudioDurationInMs { get; set; }
    }
}

/*
 * Row shape holding only Post's local image file name, posting time and both sender columns.
 */
using System;
using Android.Runtime;
using PxtDroidCore;


namespace AppLib
{
    [Preserve(AllMembers = true)]
    public class PostGalleryDetail : SQLiteTableBase
    {
        public string LocalImageFileName { get; set; }
        public DateTime PostedAt { get; set; }
        public string PostedBy { get; set; }
        public string PostedByUser { get; set; }
    }
}

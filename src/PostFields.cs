/*
 * Table row carrying a file checksum, indexed uniquely on Id.
 */
using Android.Runtime;
using PxtDroidCore;

namespace AppLib
{
    [Preserve(AllMembers = true)]
    public class PostFields : SQLiteTableBase
    {
        public string FileChecksum { get; set; }
    }
}

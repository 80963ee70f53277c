/*
 * Table type with no columns of its own, created with a unique index on Id.
 */
using Android.Runtime;
using PxtDroidCore;




namespace AppLib
{
    [Preserve(AllMembers = true)]
    public class DownloadQueue : SQLiteTableBase
    {
    }

}

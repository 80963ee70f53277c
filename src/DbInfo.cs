/*
 * Stores the schema version that InstituteDal.InitializeDb reads to create or upgrade tables.
 */
using Android.Runtime;
using PxtDroidCore;

namespace AppLib
{
    [Preserve(AllMembers = true)]
    public class DbInfo : SQLiteTableBase
    {
        public int Version { get; set; }

        public DbInfo()
        {
            Version = 0;
        }

    }
}

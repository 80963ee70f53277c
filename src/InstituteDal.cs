/*
 * Finds the app's database file and brings its schema to version 3. The constructor passes the
 * base class the path from GetDbFilePath. InitializeDb reads the stored DbInfo record and then
 * either builds every table from scratch or upgrades an older schema one version at a time.
 */
using System;
using System.IO;

using PxtDroidCore;

namespace AppLib
{
    public class InstituteDal : DataAccessLayer
    {
        public InstituteDal() : base(GetDbFilePath(), false)
        {
            
        }
        
        

        /// <summary>
        /// Returns Personal/Institute/Institute.db and creates the Institute folder if it does not
        /// exist yet.
        /// </summary>
        public static string GetDbFilePath()
        {
            var path =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Institute");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = Path.Combine(path, "Institute.db");
            return path;
        }



        public bool InitializeDb()
        {
            // If GetItem throws, this default with Version 0 remains, so the full build below
            // runs.
            var dbInfo = new DbInfo();
            try
            {
                dbInfo = GetItem<DbInfo>("DbInfo");
            }
            catch (Exception)
            {

            }
            
            
            
            // Version 0 means a fresh database. Every table is created, Post gets a unique Id
            // index plus Type and PostedAt indexes, and the record is saved directly as version 3.
            if (dbInfo.Version == 0)
            {
                Database.CreateTable<DownloadQueue>();
                Database.CreateIndex("DownloadQueue", "Id",true);
                
                Database.CreateTable<Post>();
                Database.CreateIndex("Post", "Id", true);
                Database.CreateIndex("Post", new[] { "Type" }, false);
                Database.CreateIndex("Post", new[] { "PostedAt" }, false);

                Database.CreateTable<PostFields>();
                Database.CreateIndex("PostFields", "Id", true);
                
                Database.CreateTable<SynchronizedUpdates>();
                Database.CreateIndex("SynchronizedUpdates", "Id", true);
                
                Database.CreateTable<SyncState>();
                Database.CreateIndex("SyncState", "Id", true);
                
                Database.CreateTable<SyncUpdate>();
                Database.CreateIndex("SyncUpdate", "Id", true);                

                Database.CreateTable<DbInfo>();

                // This must match the key GetItem reads above, or the next run will not find the
                // record.
                dbInfo.Key = "DbInfo";
                dbInfo.Version = 3;

                base.SaveItem(dbInfo);
            }
            else
            {
                // The two checks run one after the other, not as else branches. A stored version 1
                // creates Post and saves 2, then creates SynchronizedUpdates and SyncUpdate and
                // saves 3, all in one call.
                if (dbInfo.Version == 1)
                {
                    Database.CreateTable<Post>();
                    dbInfo.Version = 2;
                    SaveItem(dbInfo);
                }

                if (dbInfo.Version == 2)
                {
                    Database.CreateTable<SynchronizedUpdates>();
                    Database.CreateTable<SyncUpdate>();

                    dbInfo.Version = 3;
                    SaveItem(dbInfo);
                }
            }
            return false;
        }




    }
}

/*
 * Row type for one post, holding posting times, senders, text, an attached resource, and status
 * and retry counters. InitializeDb indexes it on Id, Type and PostedAt.
 */
using System;
using Android.Runtime;
using PxtDroidCore;

using SQLite;

namespace AppLib
{
    [Android.Runtime.Preserve(AllMembers = true)]
    public class Post : SQLiteTableBase
    {
        /// <summary>
        /// A per-row string, separate from the integer schema version kept in DbInfo.
        /// </summary>
        public string Version { get; set; }
        public int Type { get; set; }
        public DateTime PostedAt { get; set; }
        public DateTime ReceivedAt { get; set; }
        public bool IsRead { get; set; }
        public string PostedBy { get; set; }
        public string PostedByUser { get; set; }
        public string LocalImageFileName { get; set; }
        public string FileSizeText { get; set; }
        public string FileExtension { get; set; }
        public int Rating { get; set; }
        public int AudioDurationInMs { get; set; }
        public int Visibility { get; set; }
        public string Txt { get; set; }
        public string TxtEncoding { get; set; }
        public string ResId { get; set; }
        public string ResName { get; set; }
        public int State { get; set; }
        public int RetryCount { get; set; }
        public int LastErrorCode { get; set; }
        public int Direction { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsRatingEnabled { get; set; }
        public int RateSubmitCount { get; set; }
        /// <summary>
        /// A new post starts unread, undeleted and unrated with rating enabled, zero retries and
        /// audio length, Visibility 1 and Version "02". Other fields keep their C# defaults.
        /// </summary>
        public Post()
        {
            this.Version = "02";
            RetryCount = 0;
            Rating = 0;
            RateSubmitCount = 0;
            IsRatingEnabled = true;
            IsRead = false;
            IsDeleted = false;
            AudioDurationInMs = 0;
            Visibility = 1;
        }
    }
}

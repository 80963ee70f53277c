using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Android.App;
using Android.Content;
using PxtDroidCore;

namespace AppLib
{
    /// <summary>
    /// Intent service that downloads a post's attachment into the message files folder. Post.State
    /// follows the progress (0 to 99), is 100 once the file is in place, and goes back to -6, the
    /// waiting state, when the download fails.
    /// </summary>
    [Service]
    public class FileSyncService : BaseIntentService
    {
        InstituteDal mDal;
        ApplicationState mAppState;

        public FileSyncService() : base("FileSyncService") { }

        protected override void OnHandleIntent(Intent intent)
        {
            base.OnHandleIntent(intent);

            mAppState = ((PxtDroidCore.Application)Application).MainAppState;
            mDal = (InstituteDal)mAppState.InstDal;
            if (mDal == null || ServiceCommand != Constants.ServiceCmdProcessPostDownload)
            {
                return;
            }

            string postKey = intent.GetStringExtra(Constants.KeyPostId);
            Post post = mDal.GetItem<Post>(postKey);
            if (post.ID == 0 || String.IsNullOrEmpty(post.LocalImageFileName))
            {
                return;
            }

            AcquireWakeLock();
            DownloadProgressMessageHandler(postKey, 0);
            string url = mAppState.StorageUrl + mAppState.MessageStorageId + Constants.FileStorageDirectoryName + post.ResId;
            string filePath = Path.Combine(mAppState.MessageFilesPath, post.LocalImageFileName);
            string checksum = mDal.GetItem<PostFields>(postKey).FileChecksum;
            HttpStatusCode status = InstMsgSyncService.DownloadFile(url, filePath, postKey, DownloadProgressMessageHandler, mAppState.WebRequestSyncService, true, checksum ?? "");

            post = mDal.GetItem<Post>(postKey);
            if (status == HttpStatusCode.OK)
            {
                post.State = 100;
            }
            else
            {
                post.State = -6;
                post.LastErrorCode = (int)status;
                post.RetryCount = post.RetryCount + 1;
            }
            mDal.SaveItem<Post>(post);
            mAppState.UpdatePostProgress(postKey, post.State);
            ReleaseWakeLock();
            BroadcastCompletion(Constants.ActionRefreshUI, 1, 200);
        }

        /// <summary>
        /// Progress is stored capped at 99; only a finished download records 100.
        /// </summary>
        void DownloadProgressMessageHandler(string postId, int percentageCompleted)
        {
            Post post = mDal.GetItem<Post>(postId);
            post.State = Math.Min(percentageCompleted, 99);
            mDal.SaveItem<Post>(post);
            mAppState.UpdatePostProgress(postId, post.State);
        }

        /// <summary>
        /// MD5 of the file as lower-case hex.
        /// </summary>
        public static string GetFileChecksum(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}

namespace AppLib
{
    /// <summary>
    /// Names shared by the sync services, their callers and the backend's feeds.
    /// </summary>
    public static class Constants
    {
        // Broadcast actions.
        public const string ActionMsgSyncActiveStatusChange = "AppLib.MsgSyncActiveStatusChange";
        public const string ActionRefreshUI = "AppLib.RefreshUI";
        public const string ActionTokenUpdateFailed = "AppLib.TokenUpdateFailed";
        public const string ActionInstDataChanged = "AppLib.InstDataChanged";
        public const string ActionShowNotification = "AppLib.ShowNotification";
        public const string ActionPostUpdated = "AppLib.PostUpdated";

        // Intent extras, triggers and service commands.
        public const string KeyServiceCmd = "ServiceCmd";
        public const string KeyTrigger = "Trigger";
        public const string KeySyncToken = "SyncToken";
        public const string KeyPostId = "PostId";
        public const string KeyMessage = "Message";
        public const string KeyMessageType = "MessageType";
        public const string KeyType = "type";
        public const string TriggerInternetConn = "InternetConn";
        public const string TriggerMessageSyncNearPeriod = "MessageSyncNearPeriod";
        public const string ServiceCmdRefreshAll = "RefreshAll";
        public const string ServiceCmdSyncTarget = "SyncTarget";
        public const string ServiceCmdProcessPostDownload = "ProcessPostDownload";
        public const string MessageTypeUnreadMessages = "UnreadMessages";
        public const string UnreadMessagesTextPrefix = "You have ";
        public const string UnreadMessagesTextSuffix = " unread messages.";

        // Preferences.
        public const string PrefsTagName = "AppSettings";
        public const string AutoDownloadSelection = "AutoDownloadSelection";

        // Sync state, feed tokens and posts as the backend writes them.
        public const string KeyInstDataBaseSource = "InstDataBaseSource";
        /// <summary>
        /// Sync update states are text, not numbers, so compare them as strings.
        /// </summary>
        public const string SyncUpdateStatePostReceived = "1";
        public const string SyncUpdateStatePostUpdated = "2";
        /// <summary>
        /// Both slashes are part of the name. Putting another separator next to them doubles it.
        /// </summary>
        public const string PostStorageDirectoryName = "/posts/";
        public const string FileStorageDirectoryName = "/files/";
        public const string PostTypeText = "1";
        public const string PostTypeFile = "2";
        public const string PostTypeAudio = "3";
        /// <summary>
        /// This is the tag for a text handler that carries Base64 text.
        /// </summary>
        public const string TxtHandlerTypeBase64 = "b64";
        public const string TempFileExtension = ".tmp";

        /// <summary>
        /// Stands for a 401 or 403 answer; NUL characters never occur in a feed body.
        /// </summary>
        public const string Http401Response = "\0HTTP401\0";

        // Queries against the tables InstituteDal creates.
        public const string QueryGetPendingSyncUpdates = "SELECT * FROM SyncUpdate ORDER BY ID";
        public const string QueryDeleteRecordFromSyncUpdate = "DELETE FROM SyncUpdate WHERE Key = ?";
        /// <summary>
        /// ?1 is bound once and matched against both token columns. SQLite's 'now' is UTC, written
        /// to the second with no zone suffix.
        /// </summary>
        public const string QueryUpdateSyncStateTimestamp = "UPDATE SyncState SET LastSyncAt = strftime('%Y-%m-%dT%H:%M:%S', 'now') WHERE IndexToken = ?1 OR PublicIndexToken = ?1";
        /// <summary>
        /// States 0 to 99 mean a download in progress.
        /// </summary>
        public const string QueryGetDownloadInProgressPosts = "SELECT * FROM Post WHERE State >= 0 AND State < 100";
        /// <summary>
        /// Uses the same range as the query above, so every post it finds in progress is the one
        /// marked -6.
        /// </summary>
        public const string QueryMarkPendingDownloadsAsCancelled = "UPDATE Post SET State = -6 WHERE State >= 0 AND State < 100";
    }
}

/*
 * Runs as an Android intent service that pulls update tokens from a private feed and a public
 * feed, turns each pending token into a locally stored post, and reports its progress through
 * broadcasts. OnHandleIntent either runs a full refresh through UpdateInstData and Refresh, or
 * does a targeted sync of comma-separated tokens passed in the intent. Both paths end in
 * GetPendingSyncState, which downloads the JSON for one post and stores it through AddPost.
 * Refresh keeps its feed URLs, index tokens and last-seen tokens in one SyncState record, and
 * calls GetBaseIndex to fetch the URLs again when they are missing or when a feed answers 401 or
 * 403. The static GetUpdates, DownloadString and DownloadFile helpers register each HTTP request
 * on a ControlledWebRequest and can retry once after closing the connection group. OnHandleIntent
 * sets the mDal, ApplicationState and mRegUser fields before any other instance method reads them.
 */
using System;
using System.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using Android.App;
using Android.Content;
using TextHelper = Android.Text.TextUtils;
using PxtDroidCore;


namespace AppLib
{
    /// <summary>
    /// Android service whose work runs in OnHandleIntent. Every instance method except the static
    /// HTTP helpers and AddPost depends on the fields assigned there.
    /// </summary>
    [Service]
    public class InstMsgSyncService : BaseIntentService
    {
        /// <summary>
        /// Data access object taken from ApplicationState.InstDal. Every read and write of
        /// SyncState, SyncUpdate, SynchronizedUpdates and Post records in this class goes through
        /// it, and a null value makes OnHandleIntent stop before any sync work.
        /// </summary>
        InstituteDal mDal;
        /// <summary>
        /// Shared application state. It supplies the sync-in-progress flag, the API and storage
        /// URLs, the message file path, and WebRequestSyncService, whose WebReq receives each
        /// request made here.
        /// </summary>
        ApplicationState ApplicationState;
        /// <summary>
        /// The registered user. An empty MobileNo turns off everything tied to the private feed, so
        /// only the public feed is checked. MobileNo and Key are also sent by GetBaseIndex.
        /// </summary>
        RegUserInfo mRegUser;
        /// <summary>
        /// Number of posts that GetPendingSyncState added during the current Refresh pass. Refresh
        /// sets it to 0 at its start and again after AcknowledgeUpdates runs, and a non-zero value
        /// is what selects the notification.
        /// </summary>
        int ItemCount;

        public InstMsgSyncService() : base("InstMsgSyncService") { }

        /// <summary>
        /// Marks the sync as active and broadcasts ActionMsgSyncActiveStatusChange, then clears the
        /// flag and broadcasts again on each early return and at the end, so listeners see both a
        /// start and an end. With no ServiceCommand it runs a plain refresh. With
        /// ServiceCmdRefreshAll it runs the same refresh, and with ServiceCmdSyncTarget it
        /// processes the tokens carried in the intent.
        /// </summary>
        protected override void OnHandleIntent(Intent intent)
        {
            base.OnHandleIntent(intent);

            // A direct cast, so it throws InvalidCastException if the running Application is not a
            // PxtDroidCore.Application.
            PxtDroidCore.Application application = (PxtDroidCore.Application) Application;
            ApplicationState = application.MainAppState;
            mDal = (InstituteDal)ApplicationState.InstDal;
            mRegUser = ApplicationState.GetRegisteredUserInfo();
            // The flag and the start broadcast come before the mDal check, so even a run that does
            // nothing is reported as started and then as ended.
            ApplicationState.IsMsgSyncCallInProgress = true;
            BroadcastCompletion(Constants.ActionMsgSyncActiveStatusChange, 1, 200);
            if (mDal == null)
            {
                ApplicationState.IsMsgSyncCallInProgress = false;
                BroadcastCompletion(Constants.ActionMsgSyncActiveStatusChange, 1, 200);
                return;
            }

            // An empty command means a refresh started by a trigger extra. A non-empty command
            // selects one of the two named commands, and any other value falls through with only
            // the wake lock taken and released.
            if (String.IsNullOrEmpty(ServiceCommand))
            {
                // The connection check comes before the wake lock, so an offline device never
                // holds the lock for this path.
                if (Global.GetInternetConnectionType() == Enums.ConnectionType.None)
                {
                    // Only when the run was triggered by an internet-connection change does it
                    // re-enable the InternetChangeBCReceiver component. DontKillApp asks Android
                    // not to stop the app process while the component state changes.
                    if (intent.GetStringExtra(Constants.KeyTrigger) == Constants.TriggerInternetConn)
                    {
                        ComponentName receiver = new ComponentName(Android.App.Application.Context, Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver)));
                        Android.Content.PM.PackageManager pm = this.PackageManager;
                        pm.SetComponentEnabledSetting(receiver, Android.Content.PM.ComponentEnabledState.Enabled, Android.Content.PM.ComponentEnableOption.DontKillApp);
                    }
                    ApplicationState.IsMsgSyncCallInProgress = false;
                    BroadcastCompletion(Constants.ActionMsgSyncActiveStatusChange, 1, 200);
                    return;
                }

                // Exceptions are swallowed inside the try, so the wake lock is released on every
                // path.
                AcquireWakeLock();
                try
                {
                    // The trigger extra equal to TriggerMessageSyncNearPeriod becomes
                    // nearingSyncPeriod. This lets Refresh broadcast ActionInstDataChanged when
                    // the feeds answered but no post was added.
                    UpdateInstData(intent.GetStringExtra(Constants.KeyTrigger) == Constants.TriggerMessageSyncNearPeriod);
                }

                catch (Exception)
                {
                }
                ReleaseWakeLock();
            }
            else
            {
                // The wake lock covers both commands, and one try block wraps them. A missing
                // KeySyncToken extra makes GetStringExtra return null, Split then throws, and the
                // catch absorbs the exception.
                AcquireWakeLock();
                try
                {
                    // When offline, RefreshAll only re-enables the connectivity receiver and
                    // performs no refresh. When online it behaves like the plain path.
                    if (ServiceCommand == Constants.ServiceCmdRefreshAll)
                    {
                        if (Global.GetInternetConnectionType() == Enums.ConnectionType.None)
                        {
                            ComponentName receiver = new ComponentName(Android.App.Application.Context, Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver)));
                            Android.Content.PM.PackageManager pm = this.PackageManager;
                            pm.SetComponentEnabledSetting(receiver, Android.Content.PM.ComponentEnabledState.Enabled, Android.Content.PM.ComponentEnableOption.DontKillApp);
                        }
                        else
                        {
                            UpdateInstData(intent.GetStringExtra(Constants.KeyTrigger) == Constants.TriggerMessageSyncNearPeriod);
                        }
                    }
                    else if (ServiceCommand == Constants.ServiceCmdSyncTarget)
                    {
                        // Example: the extra "k1,k2" gives two entries. With MobileNo "555", the
                        // stored keys are "555;k1;" and "555;k2;". GetPendingSyncState later
                        // splits such a key on ';' and compares "k1" against the update-state
                        // constants.
                        string[] syncUpdates = intent.GetStringExtra(Constants.KeySyncToken).Split(',');

                        for (int i = 0; i < syncUpdates.Length; i++)
                        {
                            // All keys are saved as SyncUpdate records before any of them is
                            // processed. A later Refresh therefore still finds the keys whose
                            // processing failed or threw.
                            SyncUpdate entry = new SyncUpdate();
                            entry.Key = mRegUser.MobileNo + ";" + syncUpdates[i] + ";";
                            mDal.SaveItem(entry);
                        }

                        int syncUpdateCount = 0;
                        for (int i = 0; i < syncUpdates.Length; i++)
                        {
                            // States 0 (done) and 2 (to be retried) are counted. State 1, where
                            // storage answered with something other than OK or 404, is not
                            // counted. Unlike Refresh, this loop does not change retry counts.
                            int state = GetPendingSyncState(mRegUser.MobileNo + ";" + syncUpdates[i] + ";");
                            if ((state == 0) || (state == 2))
                            {
                                syncUpdateCount++;
                                string _query = "SELECT COUNT(*) from POSTS " +
                                                "WHERE KEY=?;";
                                mDal.ExecuteScalerValue<int>(_query, syncUpdates[i]);
                            }
                        }

                        // ActionRefreshUI is broadcast only if at least one key gave state 0 or 2.
                        if (syncUpdateCount > 0)
                        {
                            BroadcastCompletion(Constants.ActionRefreshUI, 1, 200);
                        }
                    }
                }

                catch (Exception)
                {
                }
                ReleaseWakeLock();
            }
            // Drops the reference to the last request object so that ApplicationState does not
            // keep it after the run.
            ApplicationState.WebRequestSyncService.WebReq = null;
            ApplicationState.IsMsgSyncCallInProgress = false;
            BroadcastCompletion(Constants.ActionMsgSyncActiveStatusChange, 1, 200);
        }

        /// <summary>
        /// Calls the GetUpdatesUrl API with the user's mobile number and key to get the private and
        /// public feed base URLs. On HTTP 200 it saves both in the SyncState record stored under
        /// KeyInstDataBaseSource and returns them through the out parameters. On any other status
        /// both outputs stay empty.
        /// </summary>
        void GetBaseIndex(out string instDataValidityCheckIndexToken, out string publicInstDataValidityCheckIndexToken)
        {
            // Out parameters must be assigned on every path. The empty strings are what Refresh
            // reads as a failed fetch.
            instDataValidityCheckIndexToken = "";
            publicInstDataValidityCheckIndexToken = "";
            GetUpdatesUrl requestHandler = new GetUpdatesUrl(ApplicationState.ApiUrl, ApplicationState.AppInternalVersion);
            requestHandler.In.mobileNo = mRegUser.MobileNo;
            requestHandler.In.key = mRegUser.Key;
            requestHandler.Execute(ApplicationState.WebRequestSyncService.WebReq, true, 45);
            if (requestHandler.ResultCode == HttpStatusCodes.HTTP_STATUS_CODE_OK)
            {
                // Writes through ApplicationState.InstDal, not mDal, so the save is skipped when
                // that property is null.
                if (ApplicationState.InstDal != null)
                {
                    SyncState dbRecord = ApplicationState.InstDal.GetItem<SyncState>(Constants.KeyInstDataBaseSource);
                    // The key is reassigned before saving, so the record is stored under
                    // KeyInstDataBaseSource whatever the lookup returned.
                    dbRecord.Key = Constants.KeyInstDataBaseSource;
                    dbRecord.Source = requestHandler.Out.url;
                    dbRecord.PublicSource = requestHandler.Out.publicurl;
                    ApplicationState.InstDal.SaveItem(dbRecord);
                }
                instDataValidityCheckIndexToken = requestHandler.Out.url;
                publicInstDataValidityCheckIndexToken = requestHandler.Out.publicurl;
            }
        }

        /// <summary>
        /// Refresh returns 0 on success, 1 when a feed answered 401 or 403, and 2 on other
        /// failures. A 1 triggers one call to GetBaseIndex and a second Refresh. A 2, either at
        /// first or after that retry, broadcasts ActionTokenUpdateFailed. A second 1 ends with no
        /// broadcast. The method returns true only on 0.
        /// </summary>
        bool UpdateInstData(bool nearingSyncPeriod = false)
        {
            int retCode = Refresh(nearingSyncPeriod);
            if (retCode == 1)
            {
                string instDataValidityCheckIndexToken = "";
                string publicInstDataValidityCheckIndexToken = "";
                // The out values are not used here. The call matters because GetBaseIndex saves
                // the new URLs into the SyncState record, which the next Refresh reads from mDal.
                GetBaseIndex(out instDataValidityCheckIndexToken, out publicInstDataValidityCheckIndexToken);
                retCode = Refresh(nearingSyncPeriod);
            }
            if (retCode == 2)
            {
                BroadcastCompletion(Constants.ActionTokenUpdateFailed, 1, 200);
            }
            return (retCode == 0);
        }

        /// <summary>
        /// Makes sure the base URLs and index tokens exist, queries the private feed (registered
        /// users only) and the public feed, and stores each unseen token as a SyncUpdate work item
        /// with a SynchronizedUpdates marker. It then runs every pending SyncUpdate through
        /// GetPendingSyncState, notifies listeners, cancels in-progress downloads, and resets the
        /// pending-sync flag. It returns 2 when the URLs or a token cannot be obtained, when a feed
        /// gives no body, or when a pending record yields state 1. It returns 1 on a 401 or 403
        /// answer and 0 otherwise.
        /// </summary>
        int Refresh(bool nearingSyncPeriod)
        {
            bool updatesFound = false;
            // GetPendingSyncState increments ItemCount for each post it adds during this pass.
            ItemCount = 0;
            bool refreshPerformed = false;
            string instIndexBase = "";
            string publicInstIndexBase = "";
            // The single SyncState record holds Source, PublicSource, IndexToken,
            // PublicIndexToken, LastSyncToken and PublicLastSyncToken. Each SaveItem on it below
            // writes all of them together.
            SyncState state = mDal.GetItem<SyncState>(Constants.KeyInstDataBaseSource);
            state.Key = Constants.KeyInstDataBaseSource;
            string instDataValidityCheckUrl = state.Source;
            string publicInstDataValidityCheckUrl = state.PublicSource;

            // The base URLs are fetched when the public URL is missing, or when a registered user
            // lacks the private URL. An unregistered user who already has a public URL skips the
            // fetch.
            if (String.IsNullOrEmpty(publicInstDataValidityCheckUrl) || (!String.IsNullOrEmpty(mRegUser.MobileNo) && String.IsNullOrEmpty(instDataValidityCheckUrl)))
            {
                GetBaseIndex(out instDataValidityCheckUrl, out publicInstDataValidityCheckUrl);
                // Only the in-memory record is updated here. On HTTP 200, GetBaseIndex has already
                // saved its own copy of the URLs.
                state.Source = instDataValidityCheckUrl;
                state.PublicSource = publicInstDataValidityCheckUrl;
                // Both URLs empty means GetBaseIndex did not get a 200 or the server sent empty
                // URLs, so the pass fails with 2.
                if (String.IsNullOrEmpty(instDataValidityCheckUrl) && (String.IsNullOrEmpty(publicInstDataValidityCheckUrl)))
                {
                    return 2;
                }
            }
            // The path is appended even to an empty URL. For an unregistered user the private URL
            // becomes just the path, but it is never requested because the private feed needs a
            // MobileNo.
            instDataValidityCheckUrl += "v2/UsrVerified/m/index.de";
            publicInstDataValidityCheckUrl += "v2/UsrVerified/m/index.de";

            // The stored token is reused across passes, and the server is asked for a new one only
            // when it is empty.
            string instDataValidityCheckIndexToken = state.IndexToken;
            // The private index token is fetched only for a registered user. A non-200 answer
            // fails the pass, while a 200 with an empty "bi" leaves the token empty, and the
            // private feed check below is then skipped.
            if (String.IsNullOrEmpty(instDataValidityCheckIndexToken) && (!String.IsNullOrEmpty(mRegUser.MobileNo)))
            {
                // Despite sharing the method's name, this constructs a GetBaseIndex request type.
                // Its Out.bi value becomes the index token.
                GetBaseIndex dispatcher = new GetBaseIndex(ApplicationState.ApiUrl, ApplicationState.AppInternalVersion);
                dispatcher.Execute(ApplicationState.WebRequestSyncService.WebReq, true, 45);
                if (dispatcher.ResultCode == HttpStatusCodes.HTTP_STATUS_CODE_OK)
                {
                    instIndexBase = dispatcher.Out.bi;
                    if (!String.IsNullOrEmpty(instIndexBase))
                    {
                        instDataValidityCheckIndexToken = instIndexBase;
                        state.IndexToken = instDataValidityCheckIndexToken;
                        mDal.SaveItem(state);
                    }
                }
                else
                {
                    return 2;
                }
            }

            // The public index token is fetched for every user. Unlike the private branch, a 200
            // with an empty "bi" fails the pass with 2. A non-200 answer falls through with the
            // token still empty, so the public feed check below is skipped.
            string publicInstDataValidityCheckIndexToken = state.PublicIndexToken;
            if (String.IsNullOrEmpty(publicInstDataValidityCheckIndexToken))
            {
                // Uses the same request type and arguments as the private branch, so a fresh
                // private token and a fresh public token come from identical calls.
                GetBaseIndex dispatcher = new GetBaseIndex(ApplicationState.ApiUrl, ApplicationState.AppInternalVersion);
                dispatcher.Execute(ApplicationState.WebRequestSyncService.WebReq, true, 45);
                if (dispatcher.ResultCode == HttpStatusCodes.HTTP_STATUS_CODE_OK)
                {
                    publicInstIndexBase = dispatcher.Out.bi;
                    if (!String.IsNullOrEmpty(publicInstIndexBase))
                    {
                        publicInstDataValidityCheckIndexToken = publicInstIndexBase;
                        state.PublicIndexToken = publicInstDataValidityCheckIndexToken;
                        mDal.SaveItem(state);
                    }
                    else
                    {
                        return 2;
                    }
                }
            }

            // The id query value is "mobile;indexToken;" for the private feed. The public feed
            // below sends only "indexToken;".
            if (!String.IsNullOrEmpty(mRegUser.MobileNo) && !String.IsNullOrEmpty(instDataValidityCheckIndexToken))
            {
                instDataValidityCheckUrl = instDataValidityCheckUrl + "?id=" + mRegUser.MobileNo + ";" + instDataValidityCheckIndexToken + ";";
                string result = InstMsgSyncService.GetUpdates(instDataValidityCheckUrl, ApplicationState.WebRequestSyncService);
                // GetUpdates returns null for every failure other than 401 or 403, and returns ""
                // for an empty body. Either ends the pass with 2 before the public feed or the
                // pending records are reached.
                if (String.IsNullOrEmpty(result))
                {
                    return 2;
                }
                if (!String.IsNullOrEmpty(result))
                {
                    // GetUpdates returns the Http401Response marker for both 401 and 403.
                    // Returning 1 tells UpdateInstData to fetch the base URLs again and retry.
                    if (result == Constants.Http401Response)
                    {
                        return 1;
                    }

                    if (result != Constants.Http401Response)
                    {
                        try
                        {
                            // The body must be a JSON object whose array "v" holds entries with a
                            // string "i". A parse error or a missing field is caught below, which
                            // leaves refreshPerformed false and moves on to the public feed.
                            // Records saved before the error stay saved. updatesFound becomes true
                            // even for an empty array.
                            JsonArray responseData = JsonValue.Parse(result).Get("v").AsArray();
                            int responseDataItemCount = responseData.Count;
                            updatesFound = true;
                            for (int i = 0; i < responseDataItemCount; i++)
                            {
                                string responseItemUpdateToken = responseData[i].Get("i").AsString();
                                // A private update token starts with a prefix ending at the first
                                // ';', and everything after it is the key stored locally. A token
                                // with no ';' is skipped. Public tokens are used whole.
                                int tokenIndex = responseItemUpdateToken.IndexOf(";");
                                if (tokenIndex != -1)
                                {
                                    if (responseItemUpdateToken.Length > tokenIndex)
                                    {
                                        // Example: the feed entry "x;AB;1" becomes "AB;1".
                                        // GetPendingSyncState later reads "AB" as the post key and
                                        // "1" as the update state.
                                        responseItemUpdateToken = responseItemUpdateToken.Substring(tokenIndex + 1);
                                        // An entry equal to the stored LastSyncToken is skipped
                                        // entirely. If the newest entry equals it, the state is
                                        // not saved again in this pass.
                                        if (responseItemUpdateToken != state.LastSyncToken)
                                        {
                                            // A SynchronizedUpdates record with ID 0 marks a token
                                            // that has not been seen. Only then are the SyncUpdate
                                            // work item and the marker saved, so a token seen in
                                            // an earlier pass is never queued twice.
                                            SynchronizedUpdates refreshUpdate = mDal.GetItem<SynchronizedUpdates>(responseItemUpdateToken);
                                            if (refreshUpdate.ID == 0)
                                            {
                                                SyncUpdate newItem = new SyncUpdate();
                                                newItem.Key = responseItemUpdateToken;
                                                mDal.SaveItem<SyncUpdate>(newItem);

                                                refreshUpdate.Key = responseItemUpdateToken;
                                                mDal.SaveItem<SynchronizedUpdates>(refreshUpdate);
                                            }
                                            // Only the last array entry updates LastSyncToken and
                                            // triggers the index move-back and the timestamp
                                            // update.
                                            if (i == responseDataItemCount - 1)
                                            {
                                                state.LastSyncToken = responseItemUpdateToken;
                                                // instIndexBase holds a value only when this pass
                                                // fetched a new token, and then it equals the token.
                                                // Moving the token back therefore happens only when
                                                // the token came from the stored state.
                                                if (instDataValidityCheckIndexToken != instIndexBase)
                                                {
                                                    string[] tokenParameters = responseItemUpdateToken.Split(';');
                                                    DateTime lastSyncTime;
                                                    // The part before the first ';' must have at least
                                                    // 12 characters. Its first 12 are parsed exactly as
                                                    // yyMMddHHmmss. A key without a second part, or one
                                                    // that fails to parse, leaves IndexToken unchanged.
                                                    if ((tokenParameters.Length > 1) && (tokenParameters[0].Length >= 12) && (DateTime.TryParseExact(tokenParameters[0].Substring(0, 12), "yyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out lastSyncTime)))
                                                    {
                                                        // The new IndexToken is one day before the parsed
                                                        // time, written in the same 12-character format. The
                                                        // next pass then asks the feed from a day earlier.
                                                        lastSyncTime = lastSyncTime.Subtract(TimeSpan.FromDays(1));
                                                        state.IndexToken = lastSyncTime.ToString("yyMMddHHmmss");
                                                    }
                                                }
                                                mDal.SaveItem<SyncState>(state);
                                                // The timestamp update is executed with the index
                                                // token just saved, so it uses the moved-back value
                                                // when the token was moved back above.
                                                mDal.Execute(Constants.QueryUpdateSyncStateTimestamp, state.IndexToken);
                                            }
                                        }
                                    }
                                }
                            }
                            refreshPerformed = true;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // The public feed is checked whenever its token is non-empty, including after the
            // private feed ran in the same pass. An empty answer here fails the pass with 2 even
            // if the private feed succeeded.
            if (!String.IsNullOrEmpty(publicInstDataValidityCheckIndexToken))
            {
                publicInstDataValidityCheckUrl = publicInstDataValidityCheckUrl + "?id=" + publicInstDataValidityCheckIndexToken + ";";
                string result = InstMsgSyncService.GetUpdates(publicInstDataValidityCheckUrl, ApplicationState.WebRequestSyncService);
                if (String.IsNullOrEmpty(result))
                {
                    return 2;
                }
                if (!String.IsNullOrEmpty(result))
                {
                    if (result == Constants.Http401Response)
                    {
                        return 1;
                    }

                    if (result != Constants.Http401Response)
                    {
                        try
                        {
                            JsonArray responseData = JsonValue.Parse(result).Get("v").AsArray();
                            int responseDataItemCount = responseData.Count;
                            updatesFound = true;
                            for (int i = 0; i < responseDataItemCount; i++)
                            {
                                string responseItemUpdateToken = responseData[i].Get("i").AsString();
                                // Public tokens are compared whole with PublicLastSyncToken, and
                                // both records created for them carry IsPublic.
                                if (responseItemUpdateToken != state.PublicLastSyncToken)
                                {
                                    SynchronizedUpdates refreshUpdate = mDal.GetItem<SynchronizedUpdates>(responseItemUpdateToken);
                                    if (refreshUpdate.ID == 0)
                                    {
                                        SyncUpdate newItem = new SyncUpdate();
                                        newItem.Key = responseItemUpdateToken;
                                        newItem.IsPublic = true;
                                        mDal.SaveItem<SyncUpdate>(newItem);

                                        refreshUpdate.Key = responseItemUpdateToken;
                                        refreshUpdate.IsPublic = true;
                                        mDal.SaveItem<SynchronizedUpdates>(refreshUpdate);
                                    }
                                    if (i == responseDataItemCount - 1)
                                    {
                                        state.PublicLastSyncToken = responseItemUpdateToken;
                                        // Applies the same one-day move-back rule as the private
                                        // feed, this time to PublicIndexToken. It runs only when
                                        // the token was not fetched in this pass and parses as
                                        // described above.
                                        if (publicInstDataValidityCheckIndexToken != publicInstIndexBase)
                                        {
                                            string[] tokenParameters = responseItemUpdateToken.Split(';');
                                            DateTime lastSyncTime;
                                            if ((tokenParameters.Length > 1) && (tokenParameters[0].Length >= 12) && (DateTime.TryParseExact(tokenParameters[0].Substring(0, 12), "yyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out lastSyncTime)))
                                            {
                                                lastSyncTime = lastSyncTime.Subtract(TimeSpan.FromDays(1));
                                                state.PublicIndexToken = lastSyncTime.ToString("yyMMddHHmmss");
                                            }
                                        }
                                        mDal.SaveItem<SyncState>(state);
                                        // The timestamp update receives the public token just
                                        // saved, which may already have been moved back.
                                        mDal.Execute(Constants.QueryUpdateSyncStateTimestamp, state.PublicIndexToken);
                                    }
                                }
                            }
                            refreshPerformed = true;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Processes every pending SyncUpdate, including those from earlier passes and from the
            // sync-target command. State 0 is done and state 2 bumps the retry count. State 1 ends
            // the pass with 2, so later records wait for the next pass, and acknowledgement,
            // cancellation and ResetSyncPending are skipped.
            List<SyncUpdate> dbRefreshRecords = mDal.QueryRecords<SyncUpdate>(Constants.QueryGetPendingSyncUpdates);
            foreach (SyncUpdate record in dbRefreshRecords)
            {
                int retCode = GetPendingSyncState(record.Key);
                if (retCode == 0)
                {
                    string _query = "SELECT COUNT(*) from POSTS " +
                                    "WHERE KEY=?;";
                    mDal.ExecuteScalerValue<int>(_query, record.Key);
                }
                else if (retCode == 2)
                {
                    UpdateProcessingRetryCount(record.Key);
                }
                else
                {
                    updatesFound = false;
                    return 2;
                }
            }

            // The two notifications exclude each other. Added posts lead to AcknowledgeUpdates.
            // Otherwise, near the sync period and after a feed answered, ActionInstDataChanged is
            // broadcast with KeyType 200.
            if (ItemCount > 0)
            {
                AcknowledgeUpdates();
                ItemCount = 0;
            }
            else if (nearingSyncPeriod && updatesFound)
            {
                Intent refreshEvent = new Intent(Constants.ActionInstDataChanged);
                refreshEvent.PutExtra(Constants.KeyType, 200);
                BroadcastCompletion(refreshEvent, 1);
            }

            // Runs only if at least one feed response parsed without an exception. It then marks
            // pending downloads as cancelled and deletes the QUEUEDDOWNLOADS rows of the posts
            // whose download is in progress.
            if (refreshPerformed)
            {
                string postKeys = String.Empty;
                List<object> postKeyArgs = new List<object>();
                List<Post> downloadInProgressPosts = mDal.QueryRecords<Post>(Constants.QueryGetDownloadInProgressPosts);
                foreach (Post p in downloadInProgressPosts)
                {
                    // Builds one placeholder for each post. Example: three posts give "?,?,?" with
                    // three keys in postKeyArgs, matching the IN list.
                    if (String.IsNullOrEmpty(postKeys))
                    {
                        postKeys = "?";
                    }
                    else
                    {
                        postKeys += ",?";
                    }
                    postKeyArgs.Add(p.Key);
                }
                if (!String.IsNullOrEmpty(postKeys))
                {
                    mDal.ExecuteScalerValue<int>(Constants.QueryMarkPendingDownloadsAsCancelled);
                    mDal.ExecuteScalerValue<int>("DELETE FROM QUEUEDDOWNLOADS WHERE DWLDKEY IN (" + postKeys + ");", postKeyArgs.ToArray());
                }
            }

            // Reached only on the success path, so every earlier return leaves the pending-sync
            // flag as it was.
            Global.ResetSyncPending();

            return 0;
        }

        /// <summary>
        /// Has the (postId, percent) shape that DownloadFile calls its progress handler with. The
        /// percentage is capped at 99, stored in the post's State, and passed to
        /// ApplicationState.UpdatePostProgress. State also holds negative values such as -2 and -6
        /// set elsewhere in this class.
        /// </summary>
        public void DownloadProgressMessageHandler(string postId, int percentageCompleted)
        {
            if (percentageCompleted > 99)
            {
                percentageCompleted = 99;
            }
            Post post = mDal.GetItem<Post>(postId);
            post.State = percentageCompleted;
            mDal.SaveItem<Post>(post);
            ApplicationState.UpdatePostProgress(postId, percentageCompleted);
        }

        /// <summary>
        /// Acts only on an existing record (ID not 0). A record whose count starts at 0 is
        /// incremented on 25 calls and deleted on the 26th, after which it is no longer processed.
        /// </summary>
        void UpdateProcessingRetryCount(string key)
        {
            SyncUpdate record = mDal.GetItem<SyncUpdate>(key);
            if (record.ID != 0)
            {
                if (record.RetryCount >= 25)
                {
                    mDal.ExecuteScalerValue<int>(Constants.QueryDeleteRecordFromSyncUpdate, key);
                    return;
                }
                record.RetryCount = record.RetryCount + 1;
                mDal.SaveItem<SyncUpdate>(record);
            }
        }

        /// <summary>
        /// Performs a GET and returns the body as a string. It returns the Http401Response marker
        /// for 401 or 403 and null for other failures, including a null request or response. With
        /// resetConnectionOnError, other HTTP errors except 404 and 500, and failures with no
        /// response at all, close the host's connection group and retry once.
        /// </summary>
        public static string GetUpdates(string url, PxtDroidCore.ControlledWebRequest cwr, bool resetConnectionOnError = false)
        {
            Uri urlUri = null;
            string host = string.Empty;
            try
            {
                urlUri = new Uri(url);
                host = urlUri.Host;

                // The caller's holder is given the request before it is sent, so the holder
                // references the request while it is in flight.
                var req = WebRequest.Create(url) as HttpWebRequest;
                if (cwr != null)
                {
                    cwr.WebReq = req;
                }
                if (req != null)
                {
                    // Grouping connections by host makes CloseConnectionGroup(host) in the error
                    // path close exactly the pooled connections used for this server.
                    req.ConnectionGroupName = host;
                    // The If-Modified-Since value is the current UTC time. The header is
                    // restricted, so it is set through its property; adding it by name throws.
                    req.IfModifiedSince = DateTime.UtcNow;
                    req.Accept = "application/json, text/javascript, */*; q=0.01";
                    // Both identity values ask for an uncompressed body, so ReadToEnd gets plain
                    // text without decompression.
                    req.Headers.Add("Accept-Charset", "identity");
                    req.Headers.Add("Accept-Encoding", "identity");
                    req.KeepAlive = true;
                    req.Proxy = null; //saves network calls
                    // Both limits are 60,000 ms, or 60 seconds: one for connecting and waiting for
                    // the response, the other for each read or write.
                    req.ReadWriteTimeout = 60000;
                    req.Timeout = 60000;
                    // The limit is set on the ServicePoint shared by all requests to this endpoint
                    // in the process, not only on this request.
                    req.ServicePoint.ConnectionLimit = 5;

                    // GetResponse throws WebException for HTTP error statuses. The handler below
                    // reads the status from wex.Response.
                    using (var responseStream = req.GetResponse())
                    {
                        if (responseStream != null)
                        {
                            using (var stream = responseStream.GetResponseStream())
                            {
                                if (stream != null)
                                {
                                    using (var sr = new StreamReader(stream))
                                    {
                                        return sr.ReadToEnd();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // A null Response means no HTTP answer arrived, for example after a timeout or a
                // connection failure.
                if (wex.Response != null)
                {
                    HttpWebResponse err = wex.Response as HttpWebResponse;
                    if ((err.StatusCode == System.Net.HttpStatusCode.Forbidden) || (err.StatusCode == System.Net.HttpStatusCode.Unauthorized))
                    {
                        return Constants.Http401Response;
                    }
                    else if (resetConnectionOnError && (err.StatusCode != System.Net.HttpStatusCode.NotFound) && (err.StatusCode != System.Net.HttpStatusCode.InternalServerError))
                    {
                        try
                        {
                            ServicePoint servicePoint = ServicePointManager.FindServicePoint(urlUri);
                            if (servicePoint != null)
                            {
                                servicePoint.CloseConnectionGroup(host);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // The retry uses the default resetConnectionOnError of false, so a failing
                        // retry returns without another attempt.
                        return GetUpdates(url, cwr);
                    }
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        ServicePoint servicePoint = ServicePointManager.FindServicePoint(urlUri);
                        if (servicePoint != null)
                        {
                            servicePoint.CloseConnectionGroup(host);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return GetUpdates(url, cwr);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the HTTP status and sets content only on success. Any failure other than 404
        /// returns 409 Conflict, so 401 and 403 are not told apart from network errors. With
        /// resetConnectionOnError, it retries once after closing the connection group, except on
        /// 404, 401, 500 and 403.
        /// </summary>
        public static HttpStatusCode DownloadString(string url, ref string content, PxtDroidCore.ControlledWebRequest cwr, bool resetConnectionOnError = false)
        {
            HttpStatusCode statusCode = HttpStatusCode.Conflict;
            Uri urlUri = null;
            string host = string.Empty;
            try
            {
                urlUri = new Uri(url);
                host = urlUri.Host;

                var req = WebRequest.Create(url) as HttpWebRequest;
                if (cwr != null)
                {
                    cwr.WebReq = req;
                }
                if (req != null) 
                {
                    req.ConnectionGroupName = host;
                    req.Headers.Add("Accept-Charset", "identity");
                    req.Headers.Add("Accept-Encoding", "identity");
                    req.KeepAlive = true;
                    req.Proxy = null; //saves network calls
                    req.ReadWriteTimeout = 60000;
                    req.Timeout = 60000;
                    req.ServicePoint.ConnectionLimit = 5;

                    using (var responseStream = req.GetResponse())
                    {
                        if (responseStream != null)
                        {
                            using (var stream = responseStream.GetResponseStream())
                            {
                                if (stream != null)
                                {
                                    using (var sr = new StreamReader(stream))
                                    {
                                        content = sr.ReadToEnd();
                                        // The status comes from the response object itself, so a
                                        // successful status other than 200 is returned as-is with
                                        // its body.
                                        return ((HttpWebResponse)responseStream).StatusCode;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    HttpWebResponse err = wex.Response as HttpWebResponse;
                    if (resetConnectionOnError && (err.StatusCode != System.Net.HttpStatusCode.NotFound) && (err.StatusCode != System.Net.HttpStatusCode.Unauthorized) && (err.StatusCode != System.Net.HttpStatusCode.InternalServerError) && (err.StatusCode != System.Net.HttpStatusCode.Forbidden))
                    {
                        try
                        {
                            ServicePoint servicePoint = ServicePointManager.FindServicePoint(urlUri);
                            if (servicePoint != null)
                            {
                                servicePoint.CloseConnectionGroup(host);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        return DownloadString(url, ref content, cwr);
                    }
                    // Only 404 is reported separately. Every other error status leaves the 409
                    // default in place.
                    if (err.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        statusCode = System.Net.HttpStatusCode.NotFound;
                    }
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        ServicePoint servicePoint = ServicePointManager.FindServicePoint(urlUri);
                        if (servicePoint != null)
                        {
                            servicePoint.CloseConnectionGroup(host);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return DownloadString(url, ref content, cwr);
                }
            }
            catch (Exception)
            {
            }

            return statusCode;
        }

        /// <summary>
        /// Downloads to a temporary file named filePath plus TempFileExtension and reports progress
        /// at most once per second. It checks the byte count against Content-Length and, when
        /// fileChksm is given, against the checksum, and only then replaces filePath. It returns
        /// the response status, 404, 409 for a length mismatch or other failure, or 416
        /// (RequestedRangeNotSatisfiable) for a checksum mismatch.
        /// </summary>
        public static HttpStatusCode DownloadFile(string url, string filePath, string postId, OnPostDownloadProgress progressHandler, PxtDroidCore.ControlledWebRequest cwr, bool resetConnectionOnError = false, string fileChksm = "")
        {
            HttpStatusCode statusCode = HttpStatusCode.Conflict;
            // A newly created folder is passed to FileUtils.PreventFolderFromAppearingInGallery.
            // An existing folder is used as-is.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                FileUtils.PreventFolderFromAppearingInGallery(Path.GetDirectoryName(filePath));
            }
            Uri urlUri = null;
            string host = string.Empty;
            string tempFilePath = filePath + Constants.TempFileExtension;
            try
            {
                urlUri = new Uri(url);
                host = urlUri.Host;

                var req = WebRequest.Create(url) as HttpWebRequest;
                if (cwr != null)
                {
                    cwr.WebReq = req;
                }
                if (req != null)
                {
                    req.ConnectionGroupName = host;
                    req.Headers.Add("Accept-Charset", "identity");
                    req.Headers.Add("Accept-Encoding", "identity");
                    req.KeepAlive = true;
                    req.Proxy = null; //saves network calls
                    req.ReadWriteTimeout = 60000;
                    req.Timeout = 60000;
                    req.ServicePoint.ConnectionLimit = 5;

                    using (var responseStream = req.GetResponse())
                    {
                        if (responseStream != null)
                        {
                            // ContentLength is -1 when the response omits it. In that case the
                            // byte count can never match, so the temporary file is deleted and
                            // Conflict is returned.
                            var responseContentLength = responseStream.ContentLength;
                            using (var stream = responseStream.GetResponseStream())
                            {
                                // Each Read call times out after 20 seconds where the stream
                                // supports timeouts, on top of the 60-second request limits.
                                if (stream.CanTimeout) stream.ReadTimeout = 20000;
                                using (FileStream fs = System.IO.File.Create(tempFilePath))
                                {
                                    byte[] buffer = new byte[4096];
                                    int numBytes = 0;
                                    int bytesDownloaded = 0;
                                    int percentageDownloaded = 0;
                                    // Starting five seconds in the past makes the first chunk
                                    // report progress at once instead of after a one-second wait.
                                    DateTime lastProgressTime = DateTime.Now.AddSeconds(-5);
                                    do
                                    {
                                        numBytes = stream.Read(buffer, 0, buffer.Length);
                                        fs.Write(buffer, 0, numBytes);
                                        bytesDownloaded += numBytes;
                                        if ((progressHandler != null) && (responseContentLength > 0))
                                        {
                                            DateTime newProgressTime = DateTime.Now;
                                            if (newProgressTime.Subtract(lastProgressTime).TotalSeconds >= 1)
                                            {
                                                // Multiplying as long avoids int overflow on large
                                                // files. Example: 1,048,576 of 4,194,304 bytes gives
                                                // 104,857,600 / 4,194,304 = 25 percent.
                                                percentageDownloaded = (int)((long)100 * bytesDownloaded / responseContentLength);
                                                progressHandler(postId, percentageDownloaded);
                                                lastProgressTime = newProgressTime;
                                            }
                                        }
                                    } while (numBytes > 0);
                                    fs.Flush();
                                    fs.Close();
                                    // The file stream is closed before the check, so the temporary
                                    // file can be deleted when the count differs from
                                    // Content-Length.
                                    if (bytesDownloaded != responseContentLength)
                                    {
                                        System.IO.File.Delete(tempFilePath);
                                        return HttpStatusCode.Conflict;
                                    }
                                }
                                // Runs only when a checksum was passed in. It compares
                                // FileSyncService.GetFileChecksum of the temporary file with
                                // fileChksm.
                                if (!String.IsNullOrEmpty(fileChksm) && FileSyncService.GetFileChecksum(tempFilePath) != fileChksm)
                                {
                                    System.IO.File.Delete(tempFilePath);
                                    return HttpStatusCode.RequestedRangeNotSatisfiable;
                                }
                                // File.Move throws if the destination exists, so an older file at
                                // filePath is removed first.
                                if (System.IO.File.Exists(filePath))
                                {
                                    System.IO.File.Delete(filePath);
                                }
                                File.Move(tempFilePath, filePath);
                            }
                        }
                        // A success status other than 200 deletes the file that was just moved
                        // into place, yet the method still returns that status.
                        if (((HttpWebResponse)responseStream).StatusCode != HttpStatusCode.OK)
                        {
                            System.IO.File.Delete(filePath);
                        }
                        return ((HttpWebResponse)responseStream).StatusCode;
                    }
                }
            }
            catch (WebException wex)
            {
                // The temporary file is removed on any web error. File.Delete does not throw when
                // the file does not exist.
                System.IO.File.Delete(tempFilePath);
                if (wex.Response != null)
                {
                    HttpWebResponse err = wex.Response as HttpWebResponse;
                    if (resetConnectionOnError && (err.StatusCode != System.Net.HttpStatusCode.NotFound) && (err.StatusCode != System.Net.HttpStatusCode.Unauthorized) && (err.StatusCode != System.Net.HttpStatusCode.InternalServerError) && (err.StatusCode != System.Net.HttpStatusCode.Forbidden))
                    {
                        try
                        {
                            ServicePoint servicePoint = ServicePointManager.FindServicePoint(urlUri);
                            if (servicePoint != null)
                            {
                                servicePoint.CloseConnectionGroup(host);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // The retry passes false explicitly, so it makes at most one more attempt
                        // with the same checksum and progress handler.
                        return DownloadFile(url, filePath, postId, progressHandler, cwr, false, fileChksm);
                    }
                    if (err.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        statusCode = System.Net.HttpStatusCode.NotFound;
                    }
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        ServicePoint servicePoint = ServicePointManager.FindServicePoint(urlUri);
                        if (servicePoint != null)
                        {
                            servicePoint.CloseConnectionGroup(host);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return DownloadFile(url, filePath, postId, progressHandler, cwr, false, fileChksm);
                }
            }
            catch (Exception)
            {
                System.IO.File.Delete(tempFilePath);
            }
            return statusCode;
        }

        /// <summary>
        /// A SaveItem result of 0 means failure and returns false. A result of 1 for an unread post
        /// increments the unread count. Any other non-zero result returns true without changing the
        /// count.
        /// </summary>
        public static bool AddPost(Post post, InstituteDal dal)
        {
            int result = dal.SaveItem<Post>(post);
            if (result == 0)
            {
                return false;
            }
            if ((result == 1) && (!post.IsRead))
            {
                Global.IncrementUnreadMessageCount();
            }
            return true;
        }

        /// <summary>
        /// Uses the total unread count, not just this pass's posts, to build the text prefix +
        /// count + suffix for an ActionShowNotification broadcast. Nothing is sent when the count
        /// is 0.
        /// </summary>
        void AcknowledgeUpdates()
        {
            int unreadMessageCount = Global.GetUnreadMesageCount();
            if (unreadMessageCount > 0)
            {
                Intent notifyEvent = new Intent(Constants.ActionShowNotification);
                notifyEvent.PutExtra(Constants.KeyMessage, Constants.UnreadMessagesTextPrefix + unreadMessageCount + Constants.UnreadMessagesTextSuffix);
                notifyEvent.PutExtra(Constants.KeyMessageType, Constants.MessageTypeUnreadMessages);
                BroadcastCompletion(notifyEvent, 3);
            }
        }

        /// <summary>
        /// A key has the form "postKey;state;..." and the second part selects the action. It
        /// returns 0 when the key is done or dropped, 2 when it should be retried, and 1 when
        /// storage answered with something other than OK or 404. Exceptions from parsing the JSON
        /// or the "t" time are not caught here, so they leave Refresh and are swallowed in
        /// OnHandleIntent.
        /// </summary>
        int GetPendingSyncState(string key)
        {
            if (String.IsNullOrEmpty(key))
            {
                return 0;
            }
            string[] tokenParameters = key.Split(';');
            // A key without a ';' is treated as done.
            if (tokenParameters.Length < 2)
            {
                return 0;
            }
            // The default of 2 survives only on the PostUpdated path with more than two parts, or
            // when saving a post fails.
            int result = 2;
            string updateState = tokenParameters[1];
            if (updateState == Constants.SyncUpdateStatePostReceived)
            {
                if (tokenParameters.Length < 2)
                {
                    result = 0;
                    return result;
                }
                string postKey = tokenParameters[0];
                // A post already stored returns 0 without downloading, so a repeated token is
                // settled cheaply.
                if (mDal.GetItem<Post>(postKey).ID != 0)
                {
                    return 0;
                }
                string fileServerUrl = string.Empty;
                // The URL is a plain concatenation of StorageUrl, MessageStorageId,
                // PostStorageDirectoryName and the post key, with no separators added.
                fileServerUrl = ApplicationState.StorageUrl + ApplicationState.MessageStorageId + Constants.PostStorageDirectoryName + postKey;

                result = 0;
                if (!String.IsNullOrEmpty(fileServerUrl))
                {
                    string content = string.Empty;
                    // Called without resetConnectionOnError, so there is no retry. Network errors
                    // come back as 409 Conflict and lead to state 1.
                    HttpStatusCode responseCode = InstMsgSyncService.DownloadString(fileServerUrl, ref content, ApplicationState.WebRequestSyncService);
                    // 404 means the post no longer exists in storage, so the key is dropped as
                    // done.
                    if (responseCode == HttpStatusCode.NotFound)
                    {
                        result = 0;
                        return result;
                    }
                    if (responseCode == HttpStatusCode.OK)
                    {
                        if (String.IsNullOrEmpty(content))
                        {
                            result = 0;
                            return result;
                        }
                        // A post type that matches none of the three branches leaves result at 0,
                        // so the key is dropped.
                        JsonValue response = PxtDroidCore.JsonValue.Parse(content);
                        string postType = response.Get(Constants.KeyType).AsString();
                        if (postType == Constants.PostTypeText)
                        {
                            Post item = new Post();
                            item.Type = 1;
                            item.Direction = 1;
                            item.Version = response.Get("v").AsString();
                            item.Key = response.Get("k").AsString();
                            // "t" is parsed with the device culture and then converted to UTC.
                            item.PostedAt = DateTime.Parse(response.Get("t").AsString()).ToUniversalTime();

                            item.ReceivedAt = DateTime.UtcNow;
                            item.IsRatingEnabled = false;
                            item.TxtEncoding = response.Get("e").AsString();
                            // A Base64 body is decoded and then read as UTF-8. An empty encoding
                            // uses "b" as-is. Any other encoding leaves Txt unset.
                            if (item.TxtEncoding == Constants.TxtHandlerTypeBase64)
                            {
                                item.Txt = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(response.Get("b").AsString()));
                            }
                            else if (String.IsNullOrEmpty(item.TxtEncoding))
                            {
                                item.Txt = response.Get("b").AsString();
                            }
                            item.State = -2;
                            item.PostedByUser = response.Get("u").AsString();
                            item.PostedBy = response.Get("by").AsString();
                            // A missing "vb" gives null, and the post then gets visibility 1.
                            int? postVisibility = response.Get("vb").AsInteger();
                            item.Visibility = postVisibility.HasValue ? postVisibility.Value : 1;
                            // On a successful save the post counts toward ItemCount and the UI is
                            // told to refresh. A failed save returns 2, so Refresh raises the
                            // retry count.
                            if (AddPost(item, mDal))
                            {
                                ItemCount++;

                                BroadcastCompletion(Constants.ActionRefreshUI, 1, 200);

                                result = 0;
                            }
                            else
                            {
                                result = 2;
                            }
                        }
                        else if (postType == Constants.PostTypeFile)
                        {
                            Post item = new Post();
                            item.Type = 2;
                            item.Direction = 1;
                            item.State = -6;
                            item.Version = response.Get("v").AsString();
                            item.Key = response.Get("k").AsString();
                            item.PostedAt = DateTime.Parse(response.Get("t").AsString()).ToUniversalTime();

                            item.ReceivedAt = DateTime.UtcNow;
                            item.IsRatingEnabled = false;
                            item.TxtEncoding = response.Get("e").AsString();
                            if (item.TxtEncoding == Constants.TxtHandlerTypeBase64)
                            {
                                item.Txt = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(response.Get("b").AsString()));
                            }
                            else if (String.IsNullOrEmpty(item.TxtEncoding))
                            {
                                item.Txt = response.Get("b").AsString();
                            }
                            item.ResId = response.Get("R").AsString();
                            item.ResName = response.Get("rN").AsString();
                            item.FileSizeText = response.Get("S").AsString();
                            int? postVisibility = response.Get("vb").AsInteger();
                            item.Visibility = postVisibility.HasValue ? postVisibility.Value : 1;

                            // A file post without a resource name returns 0, which drops it
                            // without storing anything.
                            if (String.IsNullOrEmpty(item.ResName))
                            {
                                result = 0;
                                return result;
                            }

                            // GetFileName keeps only the last segment, so "a/b/c.pdf" becomes
                            // "c.pdf". Rejecting "." and ".." keeps the file inside
                            // MessageFilesPath.
                            string tempFileName = System.IO.Path.GetFileName(item.ResName);
                            if (String.IsNullOrEmpty(tempFileName) || tempFileName == "." || tempFileName == "..")
                            {
                                result = 0;
                                return result;
                            }
                            string fileName = System.IO.Path.Combine(ApplicationState.MessageFilesPath, tempFileName);
                            // GetUniqueFilePath can change fileName through ref. When it returns
                            // false, the post is dropped as done.
                            if (!FileUtils.GetUniqueFilePath(ref fileName))
                            {
                                result = 0;
                                return result;
                            }
                            item.LocalImageFileName = System.IO.Path.GetFileName(fileName);
                            item.FileExtension = FileUtils.GetFileExtension(fileName);
                            item.PostedByUser = response.Get("u").AsString();
                            item.PostedBy = response.Get("by").AsString();
                            if (AddPost(item, mDal))
                            {
                                ItemCount++;
                                // Auto-download preference: 4 never downloads, 1 downloads on any
                                // connection, 2 only on mobile data, and 3 only on Wi-Fi. The
                                // default when unset is 1. Offline never starts a download.
                                int autoDownloadSelectionType = PlatformUtils.GetIntPreference(Constants.PrefsTagName, Constants.AutoDownloadSelection, 1);
                                if (autoDownloadSelectionType != 4)
                                {
                                    int internetState = Global.GetInternetConnectionType();
                                    if (internetState != Enums.ConnectionType.None)
                                    {
                                        if ((autoDownloadSelectionType == 1) ||
                                            ((autoDownloadSelectionType == 2) && (internetState == Enums.ConnectionType.Mobile)) ||
                                            ((autoDownloadSelectionType == 3) && (internetState == Enums.ConnectionType.Wifi)))
                                        {
                                            // Only queues the download with FileSyncService,
                                            // passing the post key. The file itself is fetched
                                            // there, not in this method.
                                            Intent _intent = new Intent(this, typeof(FileSyncService));
                                            _intent.PutExtra(Constants.KeyServiceCmd, Constants.ServiceCmdProcessPostDownload);
                                            _intent.PutExtra(Constants.KeyPostId, item.Key);
                                            StartService(_intent);
                                        }
                                    }
                                }

                                BroadcastCompletion(Constants.ActionRefreshUI, 1, 200);

                                result = 0;
                            }
                            else
                            {
                                result = 2;
                            }
                        }
                        else if (postType == Constants.PostTypeAudio)
                        {
                            Post item = new Post();
                            item.Type = 3;
                            item.Direction = 1;
                            item.State = -6;
                            item.Version = response.Get("v").AsString();
                            item.Key = response.Get("k").AsString();
                            item.PostedAt = DateTime.Parse(response.Get("t").AsString()).ToUniversalTime();

                            item.ReceivedAt = DateTime.UtcNow;
                            // Audio posts enable rating, unlike text and file posts. Otherwise
                            // they are built like file posts, with Type 3.
                            item.IsRatingEnabled = true;
                            item.TxtEncoding = response.Get("e").AsString();
                            if (item.TxtEncoding == Constants.TxtHandlerTypeBase64)
                            {
                                item.Txt = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(response.Get("b").AsString()));
                            }
                            else if (String.IsNullOrEmpty(item.TxtEncoding))
                            {
                                item.Txt = response.Get("b").AsString();
                            }
                            item.ResId = response.Get("R").AsString();
                            item.ResName = response.Get("rN").AsString();
                            item.FileSizeText = response.Get("S").AsString();
                            int? postVisibility = response.Get("vb").AsInteger();
                            item.Visibility = postVisibility.HasValue ? postVisibility.Value : 1;

                            if (String.IsNullOrEmpty(item.ResName))
                            {
                                result = 0;
                                return result;
                            }

                            string tempFileName = System.IO.Path.GetFileName(item.ResName);
                            if (String.IsNullOrEmpty(tempFileName) || tempFileName == "." || tempFileName == "..")
                            {
                                result = 0;
                                return result;
                            }
                            string fileName = System.IO.Path.Combine(ApplicationState.MessageFilesPath, tempFileName);
                            if (!FileUtils.GetUniqueFilePath(ref fileName))
                            {
                                result = 0;
                                return result;
                            }
                            item.LocalImageFileName = System.IO.Path.GetFileName(fileName);
                            item.FileExtension = FileUtils.GetFileExtension(fileName);
                            item.PostedByUser = response.Get("u").AsString();
                            item.PostedBy = response.Get("by").AsString();
                            // The extension check ignores case, so "MP3" also gets the
                            // pending-duration marker. Other audio extensions keep the default
                            // duration.
                            if (item.FileExtension.ToLower() == "mp3")
                            {
                                item.AudioDurationInMs = -1; //represents pending audio duration
                            }
                            if (AddPost(item, mDal))
                            {
                                ItemCount++;
                                // Follows the same auto-download preference rules as file posts.
                                int autoDownloadSelectionType = PlatformUtils.GetIntPreference(Constants.PrefsTagName, Constants.AutoDownloadSelection, 1);
                                if (autoDownloadSelectionType != 4)
                                {
                                    int internetState = Global.GetInternetConnectionType();
                                    if (internetState != Enums.ConnectionType.None)
                                    {
                                        if ((autoDownloadSelectionType == 1) ||
                                            ((autoDownloadSelectionType == 2) && (internetState == Enums.ConnectionType.Mobile)) ||
                                            ((autoDownloadSelectionType == 3) && (internetState == Enums.ConnectionType.Wifi)))
                                        {
                                            Intent _intent = new Intent(this, typeof(FileSyncService));
                                            _intent.PutExtra(Constants.KeyServiceCmd, Constants.ServiceCmdProcessPostDownload);
                                            _intent.PutExtra(Constants.KeyPostId, item.Key);
                                            StartService(_intent);
                                        }
                                    }
                                }

                                BroadcastCompletion(Constants.ActionRefreshUI, 1, 200);

                                result = 0;
                            }
                            else
                            {
                                result = 2;
                            }
                        }
                    }
                    else
                    {
                        // Any status other than OK or 404 returns 1, which makes Refresh end the
                        // pass with 2.
                        result = 1;
                    }
                }
            }
            else if (updateState == Constants.SyncUpdateStatePostUpdated)
            {
                // For "postKey;state;message[;type]", ActionPostUpdated is broadcast with the
                // third part, plus the fourth part when present. result stays 2, so Refresh passes
                // the key to UpdateProcessingRetryCount.
                if ((tokenParameters.Length > 2))
                {
                    Intent refreshEvent = new Intent(Constants.ActionPostUpdated);
                    refreshEvent.PutExtra(Constants.KeyMessage, tokenParameters[2]);
                    if (tokenParameters.Length >= 4)
                    {
                        refreshEvent.PutExtra(Constants.KeyMessageType, tokenParameters[3]);
                    }
                    BroadcastCompletion(refreshEvent, 4);
                }
                else
                {
                    result = 0;
                }
            }
            else
            {
                // Unknown update states are treated as done, so they are never retried.
                result = 0;
            }
            return result;
        }
    } //end of class
}

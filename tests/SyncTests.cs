/*
 * Integration tests that drive the sync and file download services end to end through a TestHost.
 * xUnit creates a fresh SyncTests, and therefore a fresh TestHost, for each test and disposes it
 * afterwards. A typical test seeds posts on the host's server, runs a sync, then checks the stored
 * rows through host.Dal, the broadcasts the host captured, and the SyncState tokens. Peer stands
 * in for the storage server with scripted raw HTTP answers, one per connection. Download sends the
 * single-post download command to FileSyncService and blocks until Host reports idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using PxtDroidCore;
using Xunit;

namespace AppLib.Tests
{
    public class SyncTests : IDisposable
    {
        readonly TestHost host = new TestHost();

        public void Dispose() { host.Dispose(); }

        Post PostOf(string key) { return host.Dal.GetItem<Post>(key); }

        /// <summary>
        /// Reads the package manager's enabled setting for the InternetChangeBCReceiver component,
        /// which the offline tests expect to be switched on and off.
        /// </summary>
        static ComponentEnabledState ReceiverState()
        {
            var context = Android.App.Application.Context;
            return context.PackageManager.GetComponentEnabledSetting(new ComponentName(context, Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver))));
        }

        int PostCount() { return host.Dal.Database.Table<Post>().Count(); }

        /// <summary>
        /// Sync progress is kept in one SyncState row stored under KeyInstDataBaseSource.
        /// </summary>
        SyncState SyncState() { return host.Dal.GetItem<SyncState>(Constants.KeyInstDataBaseSource); }

        [Fact]
        public void SyncRunStoresEveryPostOnceAndDownloadsTheAttachment()
        {
            // Post keys start with a two-digit year, month, day, hour, minute and second, so
            // "261201100000" is read as 2026-12-01 10:00:00, as the PostedAt check below confirms.
            host.AddPost("261201100000-a", "1", "Exam on Monday");
            host.AddPost("261201110000-b", "1", "Sports day");
            // The attachment's bytes are written to the server's files folder before the post that
            // refers to res1 is added.
            File.WriteAllText(host.ServerPath("files", "res1"), "timetable");
            host.AddPost("261201120000-c", "2", "Timetable", resId: "res1", resName: "timetable.pdf");
            // Passing to: TestHost.Mobile makes this post addressed to the device, which is why it
            // decides the private token below while the other three decide the public one.
            host.AddPost("261201130000-d", "1", "Your fee is due", to: TestHost.Mobile);

            host.RunSync();

            Assert.Equal(4, PostCount());
            var text = PostOf("261201100000-a");
            Assert.Equal("Exam on Monday", text.Txt);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), text.PostedAt);
            Assert.Equal(1, text.Direction);
            Assert.Equal(1, text.Visibility);
            Assert.Equal(-2, text.State);
            Assert.Equal("Your fee is due", PostOf("261201130000-d").Txt);
            var file = PostOf("261201120000-c");
            Assert.Equal(100, file.State);
            Assert.Equal("timetable", File.ReadAllText(Path.Combine(host.State.MessageFilesPath, file.LocalImageFileName)));
            Assert.Equal(4, Global.GetUnreadMesageCount());
            Assert.Contains(Constants.ActionRefreshUI, host.Actions());
            var notice = host.Broadcasts.Single(b => b.Action == Constants.ActionShowNotification);
            Assert.Equal("You have 4 unread messages.", notice.GetStringExtra(Constants.KeyMessage));
            // Each token is the newest key of its kind plus ";1": the private one ends at d
            // (13:00), the public one at c (12:00), even though d is newer.
            Assert.Equal("261201130000-d;1", SyncState().LastSyncToken);
            Assert.Equal("261201120000-c;1", SyncState().PublicLastSyncToken);

            // A second run with nothing new must leave both the row count and the unread count at
            // four, so posts are not stored or counted twice.
            host.RunSync();

            Assert.Equal(4, PostCount());
            Assert.Equal(4, Global.GetUnreadMesageCount());
        }

        [Fact]
        public void LaterRunMovesIndexTokensBackOneDayUnlessTheDateIsUnreadable()
        {
            host.AddPost("261201100000-a", "1", "first", to: TestHost.Mobile);
            host.RunSync();
            // The first run gives the private feed its base index token.
            var baseIndex = SyncState().IndexToken;
            Assert.False(string.IsNullOrEmpty(baseIndex));

            // A key whose date part cannot be read leaves the index token exactly as it was.
            host.AddPost("zzzzzzzzzzzz-x", "1", "no date", to: TestHost.Mobile);
            host.RunSync();
            Assert.Equal(baseIndex, SyncState().IndexToken);

            // The undated post is removed from the server before the next run.
            File.Delete(host.ServerPath("posts", "zzzzzzzzzzzz-x"));
            host.AddPost("261205083000-e", "1", "second", to: TestHost.Mobile);
            host.AddPost("261205093000-p", "1", "public");
            host.RunSync();
            // The newest private key 261205083000 is moved back one day to 261204083000.
            Assert.Equal("261204083000", SyncState().IndexToken);
            Assert.True(SyncState().LastSyncAt > DateTime.UtcNow.AddMinutes(-5));
            Assert.Equal("second", PostOf("261205083000-e").Txt);

            host.AddPost("261206093000-q", "1", "public again");
            host.RunSync();
            // The same one-day step applies to the public token: 261206093000 becomes
            // 261205093000.
            Assert.Equal("261205093000", SyncState().PublicIndexToken);
        }

        [Fact]
        public void AttachmentWithWrongChecksumOrShortBodyLeavesNoFile()
        {
            File.WriteAllText(host.ServerPath("files", "res2"), "report");
            // With the auto-download preference set to 4, the sync run stores the post but leaves
            // the attachment undownloaded, in state -6.
            PlatformUtils.SetIntPreference(Constants.PrefsTagName, Constants.AutoDownloadSelection, 4);
            host.AddPost("261201120000-c", "2", "Report", resId: "res2", resName: "report.txt");
            host.RunSync();
            var post = PostOf("261201120000-c");
            Assert.Equal(-6, post.State);
            var target = Path.Combine(host.State.MessageFilesPath, post.LocalImageFileName);

            // A checksum that does not match the server file makes the download leave no file,
            // keep state -6 and record 416 as the last error.
            host.Dal.SaveItem(new PostFields { Key = post.Key, FileChecksum = "0123" });
            Download(post.Key);
            Assert.False(File.Exists(target));
            Assert.Equal(-6, PostOf(post.Key).State);
            Assert.Equal((int)HttpStatusCode.RequestedRangeNotSatisfiable, PostOf(post.Key).LastErrorCode);

            host.Dal.SaveItem(new PostFields { Key = post.Key, FileChecksum = FileSyncService.GetFileChecksum(host.ServerPath("files", "res2")) });
            // The peer promises 100 bytes but sends only the 6 of "report", so the short body must
            // not produce a file even though the checksum now matches.
            host.State.StorageUrl = Peer("HTTP/1.1 200 OK\r\nContent-Length: 100\r\nConnection: close\r\n\r\nreport");
            Download(post.Key);
            Assert.False(File.Exists(target));
            Assert.Equal(-6, PostOf(post.Key).State);

            // Pointing back at the real storage server lets the download finish, writing "report"
            // and setting state 100.
            host.State.StorageUrl = host.Server.StorageUrl;
            Download(post.Key);
            Assert.Equal("report", File.ReadAllText(target));
            Assert.Equal(100, PostOf(post.Key).State);

            // A failed download again, or a retry that brings other bytes, keeps the good file.
            host.State.StorageUrl = Peer("HTTP/1.1 200 OK\r\nContent-Length: 100\r\nConnection: close\r\n\r\nreport");
            Download(post.Key);
            host.State.StorageUrl = Peer("HTTP/1.1 503 Busy\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", "HTTP/1.1 200 OK\r\nContent-Length: 6\r\nConnection: close\r\n\r\nREPORT");
            Download(post.Key);
            Assert.Equal("report", File.ReadAllText(target));
            Assert.False(File.Exists(target + Constants.TempFileExtension));
            Assert.Equal((int)HttpStatusCode.RequestedRangeNotSatisfiable, PostOf(post.Key).LastErrorCode);
        }

        /// <summary>A storage server that gives these raw answers, one a connection.</summary>
        static string Peer(params string[] answers)
        {
            // Port 0 lets the system choose a free loopback port, which is read back for the
            // returned URL.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            // The background task serves the answers in order, each on its own connection, while
            // the test continues.
            Task.Run(() =>
            {
                foreach (var text in answers)
                {
                    using (var client = peer.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        // The request is read once, up to 4096 bytes, and ignored; the scripted
                        // answer is sent whatever was asked.
                        stream.Read(new byte[4096], 0, 4096);
                        var answer = Encoding.ASCII.GetBytes(text);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                // After the last answer the listener stops, so any further request to this URL has
                // its connection refused.
                peer.Stop();
            });
            return "http://127.0.0.1:" + ((IPEndPoint)peer.LocalEndpoint).Port + "/storage/";
        }

        /// <summary>
        /// Sends FileSyncService the single-post download command for key and asserts that the host
        /// becomes idle, so the checks that follow see the finished result.
        /// </summary>
        void Download(string key)
        {
            var intent = new Intent(Android.App.Application.Context, typeof(FileSyncService));
            intent.PutExtra(Constants.KeyServiceCmd, Constants.ServiceCmdProcessPostDownload);
            intent.PutExtra(Constants.KeyPostId, key);
            Android.App.Application.Context.StartService(intent);
            Assert.True(Host.WaitIdle());
        }

        [Fact]
        public void OfflineRunWaitsForTheConnectivityReceiver()
        {
            host.AddPost("261201100000-a", "1", "Exam on Monday");
            // A null Network makes the host report no connection.
            Host.Network = null;

            // While offline, a run triggered by the connection trigger stores nothing and turns
            // the connectivity receiver on.
            host.RunSync(i => i.PutExtra(Constants.KeyTrigger, Constants.TriggerInternetConn));

            Assert.Equal(0, PostCount());
            Assert.Equal(ComponentEnabledState.Enabled, ReceiverState());

            // A connectivity broadcast that arrives while still offline does not sync.
            Android.App.Application.Context.SendBroadcast(new Intent(ConnectivityManager.ConnectivityAction));
            Assert.True(Host.WaitIdle());
            Assert.Equal(0, PostCount());

            Host.Network = ConnectivityType.Mobile;
            Android.App.Application.Context.SendBroadcast(new Intent(ConnectivityManager.ConnectivityAction));
            Assert.True(Host.WaitIdle());
            Assert.Equal(1, PostCount());
            // Once a run succeeds after the connection returns, the post is stored and the
            // receiver is switched back off.
            Assert.Equal(ComponentEnabledState.Disabled, ReceiverState());
        }

        [Fact]
        public void AppReceiverRelaysTheServiceBroadcasts()
        {
            host.AddPost("261201100000-a", "1", "Exam on Monday");
            var screen = new PxtDroidCore.Activity();
            var seen = new System.Collections.Generic.List<string>();
            // The callback records each action with its code and returns true only for the
            // notification action.
            var receiver = new AppServiceBroadcastReceiver((action, code, intent) => { lock (seen) seen.Add(action + " " + code); return action == Constants.ActionShowNotification; }, screen);
            var filter = new IntentFilter(Constants.ActionShowNotification);
            filter.AddAction(Constants.ActionRefreshUI);
            screen.RegisterReceiver(receiver, filter);

            host.RunSync();

            Assert.Contains(Constants.ActionRefreshUI + " 200", seen);
            Assert.Contains(Constants.ActionShowNotification + " 3", seen);
            // Exactly one toast is shown, carrying the unread count for the single post.
            Assert.Equal(new[] { "You have 1 unread messages." }, Host.Toasts);

            string payload = null;
            receiver = new AppServiceBroadcastReceiver((action, code, intent) => { payload = intent.GetStringExtra("JsonOutput"); return false; }, screen);
            receiver.OnReceive(screen, new Intent(Constants.ActionRefreshUI).PutExtra("JsonOutput", "{\"posts\":2}"));
            Assert.Equal("{\"posts\":2}", payload);
            // When the intent has no JsonOutput extra, the callback receives "{}" instead of null.
            receiver.OnReceive(screen, new Intent(Constants.ActionRefreshUI));
            Assert.Equal("{}", payload);
        }

        [Fact]
        public void RefreshAllAndSyncTargetCommands()
        {
            host.AddPost("261201100000-a", "1", "Exam on Monday");
            Host.Network = null;
            // RefreshAll behaves like a normal run when offline: nothing is stored and the
            // receiver is enabled.
            host.RunSync(i => i.PutExtra(Constants.KeyServiceCmd, Constants.ServiceCmdRefreshAll));
            Assert.Equal(0, PostCount());
            Assert.Equal(ComponentEnabledState.Enabled, ReceiverState());

            Host.Network = ConnectivityType.Wifi;
            host.RunSync(i => i.PutExtra(Constants.KeyServiceCmd, Constants.ServiceCmdRefreshAll));
            Assert.Equal(1, PostCount());

            host.Broadcasts.Clear();
            // The SyncTarget token "1,2" yields one SyncUpdate row per value, keyed as the device
            // number, ";", the value and ";"; a nonzero ID shows that the row was saved.
            host.RunSync(i => { i.PutExtra(Constants.KeyServiceCmd, Constants.ServiceCmdSyncTarget); i.PutExtra(Constants.KeySyncToken, "1,2"); });
            Assert.NotEqual(0, host.Dal.GetItem<SyncUpdate>(TestHost.Mobile + ";1;").ID);
            Assert.NotEqual(0, host.Dal.GetItem<SyncUpdate>(TestHost.Mobile + ";2;").ID);
            Assert.Contains(Constants.ActionRefreshUI, host.Actions());
            Assert.Contains(Constants.ActionPostUpdated, host.Actions());

            host.Broadcasts.Clear();
            // With InstDal cleared, the run must still reset the in-progress flag and send the
            // active-status change twice.
            host.State.InstDal = null;
            host.RunSync();
            Assert.False(host.State.IsMsgSyncCallInProgress);
            Assert.Equal(2, host.Actions().Count(a => a == Constants.ActionMsgSyncActiveStatusChange));
        }

        /// <summary>A private post, and a stored private feed base the backend no longer accepts.</summary>
        string ExpirePrivateFeed()
        {
            host.AddPost("261201100000-a", "1", "Exam on Monday", to: TestHost.Mobile);
            var state = SyncState();
            state.Key = Constants.KeyInstDataBaseSource;
            // The private source is pointed at the server's expired feed path, while the public
            // source is left usable.
            state.Source = host.Server.BaseUrl + "feed/expired/";
            state.PublicSource = host.Server.BaseUrl + "feed/public/";
            host.Dal.SaveItem(state);
            return state.Source;
        }

        [Fact]
        public void RejectedPrivateFeedIsRefetchedAndRetriedOnce()
        {
            var expired = ExpirePrivateFeed();

            host.RunSync();

            Assert.Equal(1, PostCount());
            Assert.DoesNotContain(Constants.ActionTokenUpdateFailed, host.Actions());
            // A successful retry replaces the stored private source, so Source no longer equals
            // the expired path.
            Assert.NotEqual(expired, SyncState().Source);
        }

        [Fact]
        public void RetryThatFailsAgainReportsTheTokenUpdateFailure()
        {
            var expired = ExpirePrivateFeed();
            // Storage is pointed at a port from TestHost.FreePort where this test starts no
            // listener, so the retry fails as well.
            host.State.StorageUrl = "http://127.0.0.1:" + TestHost.FreePort() + "/storage/";

            host.RunSync();

            Assert.Equal(0, PostCount());
            Assert.Contains(Constants.ActionTokenUpdateFailed, host.Actions());
        }

        [Fact]
        public void MissingPostCountsAsDoneAndFailingPostIsRetriedThenDropped()
        {
            // This update names a post that does not exist on the server.
            host.Dal.SaveItem(new SyncUpdate { Key = "261201090000-gone;1", IsPublic = true });
            host.AddPost("261201100000-a", "1", "Exam on Monday");
            host.AddPost("261201110000-bad", "1", "Cannot be stored");
            // The SQLite trigger aborts any insert of the bad key, so storing that one post fails
            // while the others go in.
            host.Dal.Execute("CREATE TRIGGER refuse BEFORE INSERT ON Post WHEN NEW.Key = '261201110000-bad' BEGIN SELECT RAISE(ABORT, 'disk full'); END");

            host.RunSync();

            Assert.Equal(1, PostCount());
            // The missing post counts as done, with no retry, while the failing post's RetryCount
            // rises to 1.
            Assert.Equal(0, host.Dal.GetItem<SyncUpdate>("261201090000-gone;1").RetryCount);
            Assert.Equal(1, host.Dal.GetItem<SyncUpdate>("261201110000-bad;1").RetryCount);
            Assert.Contains(Constants.ActionShowNotification, host.Actions());

            // Once RetryCount is raised to 25, the next run drops that update, and looking it up
            // returns ID 0.
            host.Dal.Execute("UPDATE SyncUpdate SET RetryCount = 25 WHERE Key = ?", "261201110000-bad;1");
            host.RunSync();
            Assert.Equal(0, host.Dal.GetItem<SyncUpdate>("261201110000-bad;1").ID);
        }
    }
}

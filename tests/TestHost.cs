/*
 * Builds a fresh app environment for each test and takes it apart in Dispose. The constructor
 * resets Host and points HOME at a new temporary directory. It writes one user line and copies it
 * to the server, starts a BackendServer on a port from FreePort, and installs an ApplicationState
 * whose URLs come from that server. When registered, the same mobile number and key are also
 * stored as preferences. A Recorder appends each broadcast of six actions to Broadcasts, which
 * Actions reads under the same lock, and RunSync starts the sync service and waits for Host to go
 * idle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Android.App;
using Android.Content;
using AppLib;
using Backend;
using PxtDroidCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppLib.Tests
{
    /// <summary>
    /// What the app and the device do around each test: a temporary HOME, the backend stand-in on
    /// a free port, the app's Application with its state, and a registered user.
    /// </summary>
    public class TestHost : IDisposable
    {
        /// <summary>
        /// One number and key pair feeds both users.txt and, for a registered host, the app
        /// preferences, so both sides hold the same credentials.
        /// </summary>
        public const string Mobile = "5550001";
        public const string UserKey = "k-5550001";
        public readonly string Home;
        public readonly BackendServer Server;
        public readonly ApplicationState State;
        public readonly InstituteDal Dal;
        public readonly List<Intent> Broadcasts = new List<Intent>();

        public TestHost(bool registered = true)
        {
            Host.Reset();
            // The "N" format gives 32 hex digits without dashes, so each host gets its own folder
            // such as applib-<32 hex digits> under the system temp path.
            Home = Path.Combine(Path.GetTempPath(), "applib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Home, "tmp"));
            // HOME is process-wide, so two hosts alive at once would overwrite each other's value;
            // the assembly attribute turns off parallel test runs for that reason.
            Environment.SetEnvironmentVariable("HOME", Home);
            File.WriteAllText(Path.Combine(Home, "users.txt"), Mobile + " " + UserKey + "\n");
            Server = new BackendServer(FreePort(), Path.Combine(Home, "server"));
            // The server folder is created after the BackendServer constructor but before the
            // copy, which needs the target folder to exist; Start runs only once users.txt is in
            // place.
            Directory.CreateDirectory(Path.Combine(Home, "server"));
            File.Copy(Path.Combine(Home, "users.txt"), Path.Combine(Home, "server", "users.txt"));
            Server.Start();
            var app = new PxtDroidCore.Application();
            Dal = new InstituteDal();
            Dal.InitializeDb();
            app.MainAppState = State = new ApplicationState
            {
                ApiUrl = Server.ApiUrl,
                AppInternalVersion = 7,
                TempStoragePath = Path.Combine(Home, "tmp"),
                InstDal = Dal,
                StorageUrl = Server.StorageUrl,
                MessageStorageId = BackendServer.StorageId,
                MessageFilesPath = Path.Combine(Home, "files")
            };
            // With registered false, no uid or password preference is written.
            if (registered)
            {
                PlatformUtils.SetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_UID, Mobile);
                PlatformUtils.SetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_PASSWORD, UserKey);
            }
            var recorder = new Recorder(Broadcasts);
            var filter = new IntentFilter();
            // Only these six actions reach the recorder; any other broadcast is not kept.
            foreach (var action in new[] { Constants.ActionRefreshUI, Constants.ActionShowNotification, Constants.ActionTokenUpdateFailed, Constants.ActionMsgSyncActiveStatusChange, Constants.ActionPostUpdated, Constants.ActionInstDataChanged })
                filter.AddAction(action);
            Android.App.Application.Context.RegisterReceiver(recorder, filter);
        }

        class Recorder : BroadcastReceiver
        {
            readonly List<Intent> seen;
            public Recorder(List<Intent> seen) { this.seen = seen; }
            /// <summary>
            /// The lock pairs with the one in Actions, so reading the list and adding to it never
            /// overlap.
            /// </summary>
            public override void OnReceive(Context context, Intent intent) { lock (seen) seen.Add(intent); }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused loopback port; stopping
            // the listener releases it for the caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// For example, ServerPath("posts", "p1") returns
        /// Home/server/storage/&lt;StorageId&gt;/posts/p1 and creates the posts folder but not the
        /// file.
        /// </summary>
        public string ServerPath(params string[] parts)
        {
            var path = Path.Combine(Home, "server", "storage", BackendServer.StorageId);
            foreach (var p in parts) path = Path.Combine(path, p);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>Puts a post into the backend's storage, as the school publishes it.</summary>
        public string AddPost(string key, string type, string text, string to = null, string resId = null, string resName = null)
        {
            // The text is stored as base64 of its UTF-8 bytes, so "Hi" becomes "SGk=", and "e" is
            // set to "b64" alongside; the timestamp is fixed.
            var post = new JsonObject { ["type"] = type, ["v"] = "02", ["k"] = key, ["t"] = "2026-12-01T10:00:00Z", ["e"] = "b64", ["b"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)), ["u"] = "school", ["by"] = "Office" };
            if (to != null) post["to"] = to;
            // The resource fields go in together only when resId is given; rN is written even if
            // resName is null.
            if (resId != null) { post["R"] = resId; post["rN"] = resName; post["S"] = "1 KB"; }
            File.WriteAllText(ServerPath("posts", key), post.ToJsonString());
            return key;
        }

        /// <summary>Starts the sync service as the app does and waits until every service is done.</summary>
        public void RunSync(Action<Intent> extras = null)
        {
            var intent = new Intent(Android.App.Application.Context, typeof(InstMsgSyncService));
            extras?.Invoke(intent);
            Android.App.Application.Context.StartService(intent);
            // If WaitIdle returns false, the test fails here.
            Assert.True(Host.WaitIdle());
        }

        public List<string> Actions()
        {
            // Returns a copy of the action names, so the caller can read it while broadcasts keep
            // arriving.
            lock (Broadcasts) return Broadcasts.ConvertAll(b => b.Action);
        }

        public void Dispose()
        {
            // Waiting first lets running work finish before the server and database go away.
            Host.WaitIdle();
            Server.Dispose();
            Dal.Database.Close();
            // An IOException leaves the temporary folder in place instead of failing the test.
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}

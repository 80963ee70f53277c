/*
 * Drives the page's plugin actions through the fragment's Cordova plugin manager, in the form
 * cordova.exec sends them, against a fresh TestHost and its backend. Actions are chosen by number
 * through PagePluginStrings and answer with a PluginResult whose Message the tests read. The
 * constructor starts MainScreen, then builds an ErpFragment from the host's URLs and temp path and
 * attaches it, so each test gets its own fragment. Dispose tears the host down.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Android.App;
using Android.Content;
using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;
using PxtDroidCore;
using Xunit;

namespace AppLib.Tests
{
    public class ErpTests : IDisposable
    {
        readonly TestHost host = new TestHost();
        readonly MainScreen main;
        readonly ErpFragment fragment;
        readonly string erpDirectory;

        public ErpTests()
        {
            main = (MainScreen)Host.StartActivity(Android.App.Application.Context, new Intent(Android.App.Application.Context, typeof(MainScreen)), -1);
            fragment = new ErpFragment
            {
                HomePageName = "w3gen.school", ApiUrl = host.State.ApiUrl, AppInternalVersion = 7, TrackingPageId = "page-9",
                StorageUrl = host.State.StorageUrl, VolatileStorageId = "vol", TempStoragePath = host.State.TempStoragePath
            };
            Host.Attach(fragment, main);
            // Local resources are expected under this folder, so tests read and plant files there
            // directly.
            erpDirectory = Path.Combine(FileUtils.GetAppDataDirectoryPath(), "ErpDirectory");
        }

        public void Dispose() { host.Dispose(); }

        /// <summary>What the page's cordova.exec does: runs the action and waits for its answer.</summary>
        PluginResult Exec(int action, params object[] args)
        {
            var plugins = fragment.FragmentView.FindViewById<SystemWebView>(2).CordovaWebView.PluginManager;
            // The arguments travel as one JSON array, the shape the plugin manager receives from
            // the page.
            return plugins.Exec("FilePickerPlugin", PagePluginStrings.Get(action), "cb", JsonSerializer.Serialize(args)).WaitResult();
        }

        static string Pref(int name) { return PlatformUtils.GetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(name), ""); }

        static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        [Fact]
        public void CredentialsAreStoredAndReturnedAndTheSyncStarts()
        {
            // A post is seeded on the backend first so that the sync this action starts has
            // something to store; WaitIdle lets that background work finish before the Post table
            // is counted.
            host.AddPost("261201100000-a", "1", "Exam on Monday");
            Assert.Equal("[]", Exec(1596, "session-guid", "platform-token").Message);
            Assert.True(Host.WaitIdle());
            Assert.Equal(1, host.Dal.Database.Table<Post>().Count());
            Assert.True(PlatformUtils.GetBoolPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(2494), false));

            var values = JsonSerializer.Deserialize<string[]>(Exec(1534).Message);
            // The two stored values come back in the order they were given, followed by the host's
            // API URL.
            Assert.Equal(new[] { "session-guid", "platform-token", host.State.ApiUrl }, values);

            Exec(2018, "stored");
            Assert.Equal("stored", Pref(7158));
            PlatformUtils.SetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(7088), "read me");
            Assert.Equal("[\"read me\"]", Exec(1504).Message);
            PlatformUtils.SetStringPreference(PagePluginStrings.Get(2448), PagePluginStrings.Get(7110), "sid");
            // The session answer is expected as the stored id, a fixed string and the fragment's
            // AppInternalVersion, 7.
            var session = JsonDocument.Parse(Exec(1562).Message).RootElement;
            Assert.Equal("sid", session[0].GetString());
            Assert.Equal(PagePluginStrings.Get(7130), session[1].GetString());
            Assert.Equal(7, session[2].GetInt32());
        }

        [Fact]
        public void TrackingPageIdAndExit()
        {
            Assert.Equal("page-9", Exec(1624).Message);
            // Sent without waiting for a result; Exited is polled instead.
            fragment.FragmentView.FindViewById<SystemWebView>(2).CordovaWebView.PluginManager.Exec("FilePickerPlugin", PagePluginStrings.Get(1486), "cb", "[]");
            Assert.True(Host.WaitFor(() => fragment.Exited));
        }

        [Fact]
        public void LocalDataIsKeptEncryptedAndLegacyFilesAreMoved()
        {
            // The save answers with an empty message, and the file on disk must not contain the
            // plain text, yet reading it back gives the original JSON.
            Assert.Equal("", Exec(1662, "grades", "term1", "{\"maths\":90}").Message);
            var stored = Path.Combine(erpDirectory, "grades", "term1");
            Assert.DoesNotContain("maths", File.ReadAllText(stored));
            Assert.Equal("{\"maths\":90}", Exec(1694, "grades", "term1").Message);

            // A file left directly in the folder, outside any group, is still read when asked for.
            // It is moved under the group and rewritten without the plain text, and a second read
            // finds it in its new place.
            File.WriteAllText(Path.Combine(erpDirectory, "term2"), "legacy");
            Assert.Equal("legacy", Exec(1694, "grades", "term2").Message);
            Assert.False(File.Exists(Path.Combine(erpDirectory, "term2")));
            Assert.NotEqual("legacy", File.ReadAllText(Path.Combine(erpDirectory, "grades", "term2")));
            Assert.Equal("legacy", Exec(1694, "grades", "term2").Message);

            File.WriteAllBytes(Path.Combine(erpDirectory, "grades", "term3"), Encoding.UTF8.GetBytes("0123456789abcdef"));
            // Sixteen bytes that the save action never wrote give an empty answer rather than an
            // error.
            Assert.Equal("", Exec(1694, "grades", "term3").Message);

            // Names that climb out of the folder with .. are neither written nor read; both calls
            // answer empty.
            Assert.Equal("", Exec(1662, "grades", "../../escaped", "x").Message);
            Assert.False(File.Exists(Path.Combine(erpDirectory, "..", "escaped")));
            Assert.Equal("", Exec(1694, "..", "..").Message);

            var callback = new CallbackContext("r");
            // Called directly on the fragment, SetLocalResource leaves the text readable on disk,
            // unlike the plugin's save action above.
            fragment.SetLocalResource("res", "notes", "plain text", callback);
            Assert.Equal("plain text", File.ReadAllText(Path.Combine(erpDirectory, "res", "notes")));
            callback = new CallbackContext("r");
            fragment.GetLocalResource("res", "notes", callback);
            Assert.Equal("plain text", callback.WaitResult().Message);
        }

        [Fact]
        public void LocalResourceIsDownloadedAndOpened()
        {
            var volatileStore = Path.Combine(host.Home, "server", "storage", "vol");
            Directory.CreateDirectory(volatileStore);
            File.WriteAllText(Path.Combine(volatileStore, "photo.png"), "png");
            File.WriteAllText(Path.Combine(volatileStore, "fees.pdf"), "pdf");

            // Each pass trims the argument list to count items and expects one more Photos entry.
            // The entry joins the arguments with |, pads them with empty strings to nine fields
            // and lower-cases the extension; with count 3 it is docs|photo.png|png||||||.
            for (int count = 3; count <= 9; count++)
            {
                var args = new object[] { "docs", "photo.png", "PNG", "s", "t1", "t2", "t3", "t4", "t5" }.Take(count).ToArray();
                Exec(1758, args);
                Assert.True(Host.WaitFor(() => fragment.Photos.Count == count - 2));
                Assert.Equal(string.Join("|", args.Concat(Enumerable.Repeat("", 9 - count))).Replace("PNG", "png"), fragment.Photos.Last());
            }
            Assert.Equal("png", File.ReadAllText(Path.Combine(erpDirectory, "docs", "photo.png")));

            // A pdf is expected to leave the app as an ACTION_VIEW intent on a copy placed under
            // the temp storage path.
            Exec(1758, "docs", "fees.pdf", "pdf");
            Assert.True(Host.WaitFor(() => Host.ExternalIntents.Count == 1));
            var view = Host.ExternalIntents.Single();
            Assert.Equal(Intent.ActionView, view.Action);
            Assert.Equal("pdf", File.ReadAllText(view.Data.Path));
            Assert.StartsWith(host.State.TempStoragePath, view.Data.Path);

            // With StorageUrl moved to another port, the download is expected to fail and toast
            // the no-connection message.
            fragment.StorageUrl = "http://127.0.0.1:" + TestHost.FreePort() + "/";
            Exec(1758, "docs", "other.pdf", "pdf");
            Assert.True(Host.WaitFor(() => Host.Toasts.Contains("No Internet Connection")));
        }

        [Fact]
        public void PageHandsOffToOtherScreensAndApps()
        {
            File.WriteAllText(host.ServerPath("doc.html"), "<p>Circular</p>");
            // Arguments are Base64 text. The invalid one is expected to open nothing, which is why
            // four calls list only three intents.
            Exec(1796, B64("https://example.org/"));
            Exec(1796, "not base64!");
            Exec(1870, B64("See you at 9"));
            Exec(1726);
            Assert.Equal(new[] { Intent.ActionView, Intent.ActionSend, Intent.ActionView }, Host.ExternalIntents.Select(i => i.Action));
            Assert.Equal("https://example.org/", Host.ExternalIntents[0].Data.ToString());
            Assert.Equal("See you at 9", Host.ExternalIntents[1].GetStringExtra(Intent.ExtraText));
            Assert.Equal("market://details?id=" + Host.PackageName, Host.ExternalIntents[2].Data.ToString());

            // Each call is expected to start one screen: DocScreen with the page read from the
            // backend, and the text, gallery and file screens with the decoded text, which
            // TextScreen shows without its trailing space.
            Exec(1830, B64(host.Server.StorageUrl + "inst/doc.html"));
            Exec(1890, B64("Class 5: "));
            Exec(1924, B64("Photo: "));
            Exec(1974, B64("File: "));
            Assert.Equal("<p>Circular</p>", Host.Activities.OfType<DocScreen>().Single().Dv.Content);
            Assert.Equal("Class 5:", Host.Activities.OfType<TextScreen>().Single().TvFor.Text);
            Assert.Single(Host.Activities.OfType<GalleryScreen>());
            Assert.Single(Host.Activities.OfType<FileScreen>());

            Directory.CreateDirectory(Path.Combine(erpDirectory, "grades"));
            File.WriteAllText(Path.Combine(erpDirectory, "grades", "term1"), "x");
            // Clearing must empty the whole folder, subfolders included, answer an empty array and
            // toast a confirmation.
            Assert.Equal("[]", Exec(2044).Message);
            Assert.Empty(Directory.GetFileSystemEntries(erpDirectory));
            Assert.Contains("Cache cleared.", Host.Toasts);
        }
    }
}

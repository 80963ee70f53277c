/*
 * Tests the app's web screens, each on its own TestHost with MainScreen started through Host and
 * fragments attached to it. The first test drives WebFragment through loading, whitelisted and
 * outside navigation, history, load errors and its plugin. Another shows that without a whitelist
 * every link leaves the app, and another starts DocScreen with and without a docUrl extra. The
 * last builds an encrypted pack with the client's own private method, serves it as a zip, and
 * checks how the cached index answers requests. Outside navigation is checked through
 * Host.ExternalIntents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;
using Org.Apache.Cordova.Engine;
using Xunit;

namespace AppLib.Tests
{
    public class WebTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so HOME, the server and the app
        /// state exist before MainScreen is started.
        /// </summary>
        readonly TestHost host = new TestHost();
        readonly MainScreen main;

        public WebTests()
        {
            main = (MainScreen)Host.StartActivity(Android.App.Application.Context, new Intent(Android.App.Application.Context, typeof(MainScreen)), -1);
        }

        /// <summary>
        /// xUnit disposes the class after each test, which stops the server and deletes the
        /// temporary HOME.
        /// </summary>
        public void Dispose() { host.Dispose(); }

        /// <summary>
        /// Looks up a SystemWebView by id in the fragment's view; WebFragment tests use id 1 and
        /// ErpFragment tests use id 2.
        /// </summary>
        static SystemWebView ViewOf(Android.Support.V4.App.Fragment fragment, int id) { return fragment.View.FindViewById<SystemWebView>(id); }

        [Fact]
        public void AppWebFragmentLoadsRoutesAndRunsItsPlugin()
        {
            File.WriteAllText(host.ServerPath("page.html"), "<p>Notices</p>");
            var fragment = new WebFragment { AppUrl = "file:///android_asset/www/index.html", WhiteListedUrls = new List<string> { host.Server.BaseUrl } };
            Host.Attach(fragment, main);
            var view = ViewOf(fragment, 1);
            // The browser stays invisible after attaching until SetBrowserVisibility shows it.
            Assert.Equal(ViewStates.Invisible, view.Visibility);

            fragment.LoadUrl();
            // Loading the app URL must record exactly this order: start, progress 10, progress
            // 100, finish.
            Assert.Equal(new[] { "start " + fragment.AppUrl, "progress 10", "progress 100", "finish " + fragment.AppUrl }, fragment.Events);
            Assert.Contains("School home", view.Content);
            fragment.SetBrowserVisibility(ViewStates.Visible);
            Assert.Equal(ViewStates.Visible, view.Visibility);

            // The file written above is served at StorageUrl + StorageId + "/page.html".
            var page = host.Server.StorageUrl + BackendServer() + "/page.html";
            view.Navigate(page);
            Assert.Equal("<p>Notices</p>", view.Content);
            // Neither this address under BaseUrl nor the outside site loads in the view; both
            // become ActionView intents and the view keeps the page's URL.
            view.Navigate(host.Server.BaseUrl + "doc/Lte|46");
            view.Navigate("https://example.org/");
            Assert.Equal(page, view.Url);
            Assert.Equal(new[] { host.Server.BaseUrl + "doc/Lte|46", "https://example.org/" }, Host.ExternalIntents.Select(i => i.Data.ToString()));
            Assert.All(Host.ExternalIntents, i => Assert.Equal(Intent.ActionView, i.Action));

            // Going back from the page returns to AppUrl, and a second GoBack stays there because
            // nothing precedes it.
            fragment.GoBack();
            Assert.Equal(fragment.AppUrl, view.Url);
            fragment.GoBack();
            Assert.Equal(fragment.AppUrl, view.Url);
            fragment.LoadUrl(page);
            // After ClearHistory, GoBack has nowhere to go, so the page remains loaded.
            fragment.ClearHistory();
            fragment.GoBack();
            Assert.Equal(page, view.Url);
            fragment.Events.Clear();
            fragment.Refresh();
            // Refresh reloads the current page, so its first event is a start for that page.
            Assert.Equal("start " + page, fragment.Events.First());

            // FreePort returns a port with nothing listening, so the load fails and records an
            // error event.
            var unreachable = "http://127.0.0.1:" + TestHost.FreePort() + "/";
            fragment.LoadUrl(unreachable);
            Assert.Contains("error " + unreachable, fragment.Events);
            fragment.SetErrorPage();
            Assert.Equal("Sql|6649C98F25H2B5A4062A51D14EBC6DA9", view.Url);

            // An action other than the one WebPluginStrings returns for 0x8bc leaves LogoutCount
            // at 0; that action raises it to 1.
            view.CordovaWebView.PluginManager.Exec("Whitelist", "other", "1", "[]");
            Assert.Equal(0, fragment.LogoutCount);
            view.CordovaWebView.PluginManager.Exec("Whitelist", WebPluginStrings.Get(0x8bc), "2", "[]");
            Assert.Equal(1, fragment.LogoutCount);
        }

        /// <summary>
        /// Because this method has the type's name, calls to BackendServer() inside the class
        /// resolve here, so the body names the type by its namespace.
        /// </summary>
        static string BackendServer() { return Backend.BackendServer.StorageId; }

        [Fact]
        public void WithoutWhitelistEveryLinkOpensOutside()
        {
            var fragment = new WebFragment { AppUrl = host.Server.BaseUrl };
            Host.Attach(fragment, main);
            ViewOf(fragment, 1).Navigate(host.Server.BaseUrl + "storage/");
            Assert.Equal(host.Server.BaseUrl + "storage/", Host.ExternalIntents.Single().Data.ToString());
            // The link went outside, so the view never loaded anything and its Url stays null.
            Assert.Null(ViewOf(fragment, 1).Url);
        }

        [Fact]
        public void DocViewerLoadsTheGivenAddress()
        {
            var url = host.Server.StorageUrl + "inst/doc.html";
            File.WriteAllText(host.ServerPath("doc.html"), "<p>Circular</p>");
            var screen = (DocScreen)Host.StartActivity(main, new Intent(main, typeof(DocScreen)).PutExtra("docUrl", url), -1);
            Assert.Equal(url, screen.Dv.Url);
            Assert.Equal("<p>Circular</p>", screen.Dv.Content);
            Assert.True(screen.Dv.Settings.JavaScriptEnabled && screen.Dv.Settings.DomStorageEnabled);
            Assert.True(CookieManager.Instance.AcceptsCookies);

            // Without a docUrl extra, nothing is loaded and Url stays null.
            var empty = (DocScreen)Host.StartActivity(main, new Intent(main, typeof(DocScreen)), -1);
            Assert.Null(empty.Dv.Url);
        }

        static WebViewClient ClientOf(ErpAppWebFragment fragment)
        {
            // Reads the private m_webViewClient field by reflection, so renaming that field makes
            // GetField return null and the test fail.
            return (WebViewClient)typeof(ErpAppWebFragment).GetField("m_webViewClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fragment);
        }

        /// <summary>Encrypts with the client's own scheme, as the index packer does.</summary>
        static void Encrypt(WebViewClient client, string text, string path)
        {
            // Calls the client's private EncryptTextToFile, so the test data matches what the
            // client later decrypts.
            client.GetType().GetMethod("EncryptTextToFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, new object[] { text, path });
        }

        ErpFragment CachedIndex(int packVersion)
        {
            var fragment = new ErpFragment { HomePageName = "w3gen.school", PackVersion = packVersion, ApiUrl = host.State.ApiUrl };
            Host.Attach(fragment, main);
            return fragment;
        }

        [Fact]
        public void CachedIndexIsDownloadedPreparedAndServed()
        {
            var fragment = CachedIndex(5);
            var client = ClientOf(fragment);
            var pack = Path.Combine(host.Home, "pack");
            Directory.CreateDirectory(pack);
            // Each manifest line maps a request path to a pack file, and the 5 in the name matches
            // PackVersion 5. f3 is written plain and f4 is never written, so /logo.png and
            // /gone.js later answer empty.
            Encrypt(client, "/index.html|f1\n/app.js|f2\n/logo.png|f3\n/gone.js|f4", Path.Combine(pack, "manifest_5.base64"));
            Encrypt(client, "<html>Home</html>", Path.Combine(pack, "f1"));
            Encrypt(client, "var a = 1;", Path.Combine(pack, "f2"));
            File.WriteAllText(Path.Combine(pack, "f3"), "not encrypted");
            ZipFile.CreateFromDirectory(pack, host.ServerPath("wwwroot.zip"));
            File.WriteAllText(host.ServerPath("theme.css"), "body{color:red}");

            // DAEUP returns this message when the zip is missing and an empty string on success;
            // resources count as prepared only after PrepareResources.
            Assert.Equal("Unable to download server index.html", fragment.DAEUP(host.Server.StorageUrl + "inst/none.zip", "", null).Result);
            Assert.Equal("", fragment.DAEUP(host.Server.StorageUrl + "inst/wwwroot.zip", host.Server.StorageUrl + "inst/theme.css", null).Result);
            Assert.False(fragment.ResourcePrepared);
            fragment.PrepareResources();
            Assert.True(fragment.ResourcePrepared);

            var view = ViewOf(fragment, 2);
            view.LoadUrl("https://w3gen.school/index.html");
            Assert.Equal("<html>Home</html>", view.Content);
            Assert.True(fragment.HomeLoaded);
            // The MIME type follows the extension: text/javascript for app.js and text/html for
            // index.html.
            var js = client.ShouldInterceptRequest(view, "https://w3gen.school/app.js");
            Assert.Equal("text/javascript", js.MimeType);
            Assert.Equal("var a = 1;", new StreamReader(js.Data).ReadToEnd());
            Assert.Equal("text/html", client.ShouldInterceptRequest(view, "https://w3gen.school/index.html").MimeType);
            // The css-override path serves the theme.css passed to DAEUP.
            var css = client.ShouldInterceptRequest(view, "https://w3gen.school/css-override");
            Assert.Equal("text/css", css.MimeType);
            Assert.Equal("body{color:red}", new StreamReader(css.Data).ReadToEnd());
            // A path missing from the manifest, an unencrypted file and a listed but absent file
            // all answer with empty text/html.
            foreach (var empty in new[] { "https://w3gen.school/missing.js", "https://w3gen.school/logo.png", "https://w3gen.school/gone.js" })
            {
                var answer = client.ShouldInterceptRequest(view, empty);
                Assert.Equal("text/html", answer.MimeType);
                Assert.Equal(0, answer.Data.Length);
            }
            // Requests to other hosts get null, which under WebViewClient rules leaves the load to
            // the WebView.
            Assert.Null(client.ShouldInterceptRequest(view, "https://example.org/app.js"));

            view.Navigate("https://w3gen.school/index.html");
            view.Navigate("https://example.org/");
            Assert.Equal("https://example.org/", Host.ExternalIntents.Single().Data.ToString());
            var plugin = new ErpFragmentPG(fragment);
            // The plugin allows the cached host and android_asset files and returns null, meaning
            // no decision, for other sites; it opens https links outside but gives no answer for
            // file URLs.
            Assert.True(plugin.ShouldAllowNavigation("https://w3gen.school/index.html").Value && plugin.ShouldAllowRequest("file:///android_asset/www/app.js").Value);
            Assert.Null(plugin.ShouldAllowNavigation("https://example.org/"));
            Assert.Null(plugin.ShouldAllowRequest("https://example.org/app.js"));
            Assert.True(plugin.ShouldOpenExternalUrl("https://example.org/").Value);
            Assert.Null(plugin.ShouldOpenExternalUrl("file:///sdcard/notes.txt"));
            var handler = new SslErrorHandler();
            client.OnReceivedSslError(view, handler, new Android.Net.Http.SslError("https://w3gen.school/"));
            Assert.True(handler.IsCancelled);

            // The pack holds only manifest_5, so a fragment for version 6 stays unprepared.
            var newer = CachedIndex(6);
            newer.PrepareResources();
            Assert.False(newer.ResourcePrepared);
        }
    }
}

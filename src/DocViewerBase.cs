/*
 * Base activity that turns a WebView into a document viewer. Code elsewhere assigns Dv and then
 * calls InitViewer, which enables cookies, scripts and DOM storage and loads the URL passed in the
 * launching intent.
 */
using Android.App;
using Android.Content;
using Android.OS;

using Android.Support.V7.App;

using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Provider;

using Android.Content.PM;

using PxtCore.Common;

namespace AppLib
{
    public class DocViewerBase : AppCompatActivity
    {
        public WebView Dv { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// Dv must be assigned before this call, because every step below dereferences it.
        /// </summary>
        public void InitViewer()
        {
            Android.Webkit.CookieManager.Instance.SetAcceptCookie(true);
            // Third-party cookie control exists only from API level 21, so older versions skip
            // this call.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
            {
                Android.Webkit.CookieManager.Instance.SetAcceptThirdPartyCookies(Dv, true);
            }

            this.Dv.Settings.JavaScriptEnabled = true;
            this.Dv.Settings.DomStorageEnabled = true;
            // The default WebViewClient keeps link navigation inside this WebView instead of
            // handing it to a browser.
            this.Dv.SetWebViewClient(new WebViewClient());
            this.Dv.SetWebChromeClient(new WebChromeClient());

            // при запуске активности передается адрес файла 
            string FileUrl = this.Intent.GetStringExtra(PxtConstants.AttachmentExtraName);

            // A missing or empty extra leaves the WebView blank.
            if (!string.IsNullOrEmpty(FileUrl))
            {
                this.Dv.LoadUrl(FileUrl);
            }

        }
    }
}

/*
 * Decides which navigations stay inside the Cordova web view and forwards load events to optional
 * delegates. A URL stays inside only when it starts, ignoring case, with one of the whitelisted
 * prefixes and does not end with any of a set of fixed suffixes; every other URL goes to the
 * fragment's OpenExternalUrl and the web view does not load it. Both ShouldOverrideUrlLoading
 * overloads run the same check, and every SSL error cancels the load. AppWebFragment.Initialize
 * fills the settings and handlers.
 */
using System.Collections.Generic;

using Android.Graphics;
using Android.Net.Http;
using Android.Webkit;

using Org.Apache.Cordova.Engine;

using System;

namespace AppLib
{
    internal class AppWebViewClient : SystemWebViewClient
    {
        private string appUrl;
        public OnInternetError InternetErrorHandler;
        private string secUrl;
        private string defDownloadFileName;
        private string fileDownloadTitle;
        private List<string> whiteListedUrls;
        public OnPageStart PageStartHandler;
        public OnPageFinish PageFinishHandler;
        /// <summary>
        /// May be null; blocked URLs are then neither opened externally nor loaded.
        /// </summary>
        public AppWebFragment Fragment;

        public string GetAppUrl()
        {
            return appUrl;
        }

        public void SetAppUrl(string value)
        {
            appUrl = value;
        }

        public string GetSecUrl()
        {
            return secUrl;
        }

        public void SetSecUrl(string value)
        {
            secUrl = value;
        }

        public string GetDefDownloadFileName()
        {
            return defDownloadFileName;
        }

        public void SetDefDownloadFileName(string value)
        {
            defDownloadFileName = value;
        }

        public string GetFileDownloadTitle()
        {
            return fileDownloadTitle;
        }

        public void SetFileDownloadTitle(string value)
        {
            fileDownloadTitle = value;
        }

        public List<string> GetWhiteListedUrls()
        {
            return whiteListedUrls;
        }

        public void SetWhiteListedUrls(List<string> value)
        {
            whiteListedUrls = value;
        }

        public AppWebViewClient(SystemWebViewEngine engine, AppWebFragment fragment)
            : base(engine)
        {
            Fragment = fragment;
        }

        /// <summary>
        /// Android calls this string overload on older versions and the IWebResourceRequest
        /// overload below on newer ones, so the two copies of the check must stay in step.
        /// </summary>
        [Obsolete]
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            var isWhiteListed = false;
            // A null or empty list whitelists nothing, so every navigation goes external.
            if (GetWhiteListedUrls() != null)
            {
                foreach (var prefix in GetWhiteListedUrls())
                {
                    // Plain prefix test: with the prefix "app/" the URL "APP/x" matches, and so
                    // does any longer URL that merely begins with the same characters.
                    if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        isWhiteListed = true;
                        break;
                    }
                }
            }

            if (isWhiteListed)
            {
                // A whitelisted URL ending with any of these fixed strings, compared
                // case-insensitively, is treated as not whitelisted and sent out.
                if (url.EndsWith("Lte|46", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("Lte|48", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("Lte|52", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("31529D7E8AC90E7D94AD39E53793EC13|44", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("CFB706C5A90AE71B010F5784FF013DD6|48", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("Rsa|2038C4E32A66B785AE10B5970AF31522", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("Date|4D57D319F165DA3A2E42168408D183B8", StringComparison.OrdinalIgnoreCase))
                {
                    isWhiteListed = false;
                }
            }

            // Returning true tells the WebView the app handled the URL, so it is not loaded; false
            // lets the WebView load it.
            if (!isWhiteListed)
            {
                if (Fragment != null)
                    Fragment.OpenExternalUrl(url);

                return true;
            }
            else
                return false;
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            // Converted to a string so the same prefix and suffix tests apply as in the overload
            // above.
            string url = request.Url.ToString();
            var isWhiteListed = false;
            if (GetWhiteListedUrls() != null)
            {
                foreach (var prefix in GetWhiteListedUrls())
                {
                    if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        isWhiteListed = true;
                        break;
                    }
                }
            }

            if (isWhiteListed)
            {
                if (url.EndsWith("Lte|46", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("Lte|48", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("Lte|52", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("31529D7E8AC90E7D94AD39E53793EC13|44", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("CFB706C5A90AE71B010F5784FF013DD6|48", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("Rsa|2038C4E32A66B785AE10B5970AF31522", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("Date|4D57D319F165DA3A2E42168408D183B8", StringComparison.OrdinalIgnoreCase))
                {
                    isWhiteListed = false;
                }
            }

            if (!isWhiteListed)
            {
                if (Fragment != null)
                    Fragment.OpenExternalUrl(url);

                return true;
            }
            else
                return false;
        }

        public override void OnReceivedError(WebView view, IWebResourceRequest wrRequest, WebResourceError error)
        {
            // The delegate gets the failing request's URL, which can be a subresource rather than
            // the page itself; the base handler then runs as well.
            if (InternetErrorHandler != null)
                InternetErrorHandler(wrRequest.Url.ToString());

            base.OnReceivedError(view, wrRequest, error);
        }

        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
        {
            // Cancelling stops the load, so no page with a certificate error is shown, and
            // InternetErrorHandler is not called for these.
            handler.Cancel();
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);

            if (PageStartHandler != null)
                PageStartHandler(url);
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            if (PageFinishHandler != null)
                PageFinishHandler(url);
        }

        [Obsolete]
        public override WebResourceResponse ShouldInterceptRequest(WebView view, string url)
        {
            // Returning null lets the WebView fetch every resource itself.
            return null;
        }
    }
}

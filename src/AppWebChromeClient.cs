using Android.Webkit;
using Org.Apache.Cordova.Engine;

namespace AppLib
{
    /// <summary>
    /// Passes the page's loading progress to the fragment's delegate.
    /// </summary>
    class AppWebChromeClient : SystemWebChromeClient
    {
        private readonly OnProgressChanged progressChanged;

        public AppWebChromeClient(SystemWebViewEngine engine, OnProgressChanged delProgressChanged)
            : base(engine)
        {
            progressChanged = delProgressChanged;
        }

        public override void OnProgressChanged(WebView view, int newProgress)
        {
            // The base handler runs first, then the delegate.
            base.OnProgressChanged(view, newProgress);

            // The delegate is optional, so null means progress is only passed to the base handler.
            if (progressChanged != null)
                progressChanged(newProgress);
        }
    }
}

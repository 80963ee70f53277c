/*
 * Declares the delegate types for page-load events (start, progress and finish), URL error
 * reports, home page load completion and newly found servers.
 */
namespace AppLib
{

    public delegate void OnInternetError(string url);
    public delegate void OnNewServerFound(ServerItem server);
    public delegate void OnProgressChanged(int progress);
    public delegate void OnPageFinish(string url);
    public delegate void OnHomePageLoaded();
    public delegate void OnPageStart(string url);
}

using ExplorerLib;
using PxtDroidCore;
using System.Net;

namespace AppLib
{
	/// <summary>
	/// App web API.
	/// </summary>
	public class AppWebApi<TI, TO> : WebApiBase<TI, TO>
    {
		/// <summary>
		/// Initializes a new instance of the <see cref="T:AppLib.AppWebApi`2"/> class.
		/// </summary>
		/// <param name="apiName">API name.</param>
        public AppWebApi(string apiName) : base(apiName)
        {
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:AppLib.AppWebApi`2"/> class.
		/// </summary>
		/// <param name="apiUrl">API URL.</param>
		/// <param name="apiName">API name.</param>
        public AppWebApi(string apiUrl, string apiName) : base(apiName, apiUrl)
        {
        }
        
		/// <summary>
		/// Get the API URL.
		/// </summary>
		/// <returns>The API URL.</returns>
        public override string GetApiUrl()
        {
            return string.Format("{0}{1}2", ApiUrl, ApiName);
        }

		/// <summary>
		/// Raised when preparing request header.
		/// </summary>
		/// <param name="headers">Headers.</param>
        public override void OnPreparingRequestHeader(WebHeaderCollection headers)
        {
        }
    }
}

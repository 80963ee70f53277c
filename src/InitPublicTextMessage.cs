using System;
using System.Linq;
using PxtDroidCore;

namespace AppLib
{
    /// <summary>
    /// Web api call that initializes a public text message.
    /// </summary>
    public class InitPublicMsg : AppWebApi<InitPublicTextMsgInput, InitPublicTextMsgOutput>
    {
        /// <summary>
        /// This passes the same route name to the base as CreateMsgResource; the calls differ only
        /// in their input and output types. The output carries a session key.
        /// </summary>
        public InitPublicMsg(string apiUrl, int version) : base(apiUrl, "createMsgResource")
        {
            this.Input = new InitPublicTextMsgInput { version = version };
            this.Output = new InitPublicTextMsgOutput();
        }
    }

    /// <summary>
    /// Input
    /// </summary>
    public class InitPublicTextMsgInput
    {
        /// <summary>
        /// The operation.
        /// </summary>
        public string op { get; set; } = L.Lpl("getPlan");

        /// <summary>
        /// The version.
        /// </summary>
        public int version { get; set; }

        /// <summary>
        /// The registered mobile number.
        /// </summary>
        public string mobileNo { get; set; }

        /// <summary>
        /// The security key.
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// Reads mobile number and key from the preferences.
        /// </summary>
        public InitPublicTextMsgInput()
        {
            // A missing preference gives an empty string, never null.
            this.mobileNo = PlatformUtils.GetStringPreference(L.Lpl("vfm"), L.Lpl("MobileNumber"), "");
            this.key = PlatformUtils.GetStringPreference(L.Lpl("vfm"), L.Lpl("SecKey"), "");
        }

    }

    /// <summary>
    /// Output
    /// </summary>
    public class InitPublicTextMsgOutput
    {
        /// <summary>
        /// The session key.
        /// </summary>
        public string sessionkey { get; set; }
    }

    #region Get Base Index.

    /// <summary>
    /// Web api call that gets the base index.
    /// </summary>
    public class GetBaseIndex : AppWebApi<GetBaseIndexInput, GetBaseIndexOutput>
    {
        /// <summary>
        /// This input carries only op and version. No mobile number or key is read from
        /// preferences.
        /// </summary>
        public GetBaseIndex(string apiUrl, int version) : base(apiUrl, "createMsgResource")
        {
            this.Input = new GetBaseIndexInput { version = version };
            this.Output = new GetBaseIndexOutput();
        }
    }

    /// <summary>
    /// Input
    /// </summary>
    public class GetBaseIndexInput
    {
        /// <summary>
        /// The operation.
        /// </summary>
        public string op { get; set; } = L.Lpl("getBaseIndexFromApk");

        /// <summary>
        /// The version.
        /// </summary>
        public int version { get; set; }
    }

    /// <summary>
    /// Output
    /// </summary>
    public class GetBaseIndexOutput
    {
        /// <summary>
        /// The base index.
        /// </summary>
        public string bi { get; set; }
    }

    #endregion

    #region Get Updates Url

    /// <summary>
    /// Web api call that gets the updates url.
    /// </summary>
    public class GetUpdatesUrl : AppWebApi<GetUpdatesUrlInput, GetUpdatesUrlOutput>
    {
        /// <summary>
        /// Unlike the other inputs, this one does not read mobileNo or key from preferences. They
        /// stay null unless the caller sets them.
        /// </summary>
        public GetUpdatesUrl(string apiUrl, int version) : base(apiUrl, "createMsgResource")
        {
            this.Input = new GetUpdatesUrlInput { version = version };
            this.Output = new GetUpdatesUrlOutput();
        }
    }

    /// <summary>
    /// Input
    /// </summary>
    public class GetUpdatesUrlInput
    {
        /// <summary>
        /// The operation.
        /// </summary>
        public string op { get; set; }

        /// <summary>
        /// The version.
        /// </summary>
        public int version { get; set; }

        /// <summary>
        /// The registered mobile number.
        /// </summary>
        public string mobileNo { get; set; }

        /// <summary>
        /// The security key.
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// GetUpdatesUrlInput.
        /// </summary>
        public GetUpdatesUrlInput()
        {
            // op is set here and not in an initializer. An object initializer at the call site
            // runs after this constructor and can still override it.
            op = L.Lpl("getLatestApkForRegisteredMobileNo2");
        }

    }

    /// <summary>
    /// Output
    /// </summary>
    public class GetUpdatesUrlOutput
    {
        /// <summary>
        /// The updates url.
        /// </summary>
        public string url { get; set; }

        /// <summary>
        /// The public updates url.
        /// </summary>
        public string publicurl { get; set; }
    }

    #endregion
}

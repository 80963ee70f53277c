using System.Linq;
using System.Net.Http;
using PxtDroidCore;

namespace AppLib
{
    /// <summary>
    /// Web api call that creates a message resource.
    /// </summary>
    public class CreateMsgResource : AppWebApi<CreateMsgResourceInput, CreateMsgResourceOutput>
    {
        /// <summary>
        /// The route name passed to the base is "createMsgResource"; version is supplied by the
        /// caller and copied into the input.
        /// </summary>
        public CreateMsgResource(string apiUrl, int version) : base(apiUrl, "createMsgResource")
        {
            // The input's own constructor runs before the initializer, so the mobile number and
            // key are already read from preferences when version is set.
            this.Input = new CreateMsgResourceInput { version = version };
            this.Output = new CreateMsgResourceOutput();
        }
    }

    /// <summary>
    /// Input
    /// </summary>
    public class CreateMsgResourceInput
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
        /// The base64 encoded data.
        /// </summary>
        public string b64Data { get; set; }

        /// <summary>
        /// Reads mobile number and key from the preferences.
        /// </summary>
        public CreateMsgResourceInput() 
        {
            // A missing preference yields an empty string, never null, so both mobileNo and key
            // always hold a string.
            this.mobileNo = PlatformUtils.GetStringPreference(L.Lpl("vfm"), L.Lpl("MobileNumber"), "");
            this.key = PlatformUtils.GetStringPreference(L.Lpl("vfm"), L.Lpl("SecKey"), "");
        }

    }

    /// <summary>
    /// Output
    /// </summary>
    public class CreateMsgResourceOutput
    {
        /// <summary>
        /// The name of the created resource.
        /// </summary>
        public string postresname { get; set; }
    }
}

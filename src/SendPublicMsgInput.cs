using ExplorerLib;
using PxtDroidCore;


namespace AppLib
{
    /// <summary>
    /// Send public message API.
    /// </summary>
    public class SendPublicMsgInput
    {
        /// <summary>
        /// Gets or sets the opcode.
        /// </summary>
        /// <value>The opcode.</value>
        public string op { get; set; } = "sendmsg";
        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public int version { get; set; }
        /// <summary>
        /// Gets or sets the mobile no.
        /// </summary>
        /// <value>The mobile no.</value>
        public string mobileNo { get; set; }
        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>The key.</value>
        public string key { get; set; }
        /// <summary>
        /// Gets or sets the message header.
        /// </summary>
        /// <value>The message header.</value>
        public string msgHeader { get; set; }
        /// <summary>
        /// Gets or sets the message text base64.
        /// </summary>
        /// <value>The message text base64.</value>
        public string msgTextB64 { get; set; }
        /// <summary>
        /// Gets or sets the type of the message.
        /// </summary>
        /// <value>The type of the message.</value>
        public string msgType { get; set; }
        /// <summary>
        /// Gets or sets the message resource identifier.
        /// </summary>
        /// <value>The message resource identifier.</value>
        public string msgResId { get; set; }
        /// <summary>
        /// Gets or sets the name of the message resource.
        /// </summary>
        /// <value>The name of the message resource.</value>
        public string msgResName { get; set; }
        /// <summary>
        /// Gets or sets the size of the message resource.
        /// </summary>
        /// <value>The size of the message resource.</value>
        public string msgResSize { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AppLib.SendPublicMsgInput"/> class.
        /// </summary>
        public SendPublicMsgInput()
        {
            // Each new instance reads the stored phone number from the settings file, so a request
            // built before the user has saved one carries an empty string rather than null.
            mobileNo = PlatformUtils.GetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_UID, "");
            // The key comes from the same settings file under the password key and falls back to
            // an empty string too, so a value saved after construction is not picked up by an
            // existing instance.
            key = PlatformUtils.GetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_PASSWORD, "");
            // The resource fields start as empty strings rather than null, so a plain text message
            // with no attached resource still sends all three fields with a value.
            msgResId = "";
            msgResName = "";
            msgResSize = "";
        }
    }

    /// <summary>
    /// Send public message output.
    /// </summary>
    public class SendPublicMsgOutput
    {
        /// <summary>
        /// Gets or sets the session key.
        /// </summary>
        /// <value>The session key.</value>
        public string sessionkey { get; set; }
    }
}

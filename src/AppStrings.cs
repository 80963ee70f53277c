namespace AppLib
{
    /// <summary>
    /// Texts of the file message screen.
    /// </summary>
    public static class AppStrings
    {
        public const string TXT_OK = "Ok";
        public const string TXT_CANCEL = "Cancel";
        /// <summary>
        /// The header opens with a newline, and the file name goes between header and tail. For
        /// example, a.pdf gives "\nSend the file \"a.pdf\"?" shown on a new line.
        /// </summary>
        public const string TXT_CONFIRM_SEND_FILE_HEADER = "\nSend the file \"";
        public const string TXT_CONFIRM_SEND_FILE_TAIL = "\"?";
        public const string TXT_ERROR_NETWORK_FILEBROWSER = "Could not open the selected file.";
        public const string TXT_ERROR_FILE_TOO_BIG = "The file is larger than 10 MB, please choose another file.";
        public const string TXT_MSG_CREATE_RESOURCE_1 = "Uploading File...";
        public const string TXT_MSG_CREATE_RESOURCE_2 = "Initializing Messaging Service...";
        public const string TXT_MSG_CREATE_RESOURCE_3 = "Sending Message...";
        /// <summary>
        /// The {0} takes the error code, so 404 gives "Something went wrong! Error Code 404".
        /// </summary>
        public const string TXT_NETWORK_ERROR_N_1 = "Something went wrong! Error Code {0}";
        /// <summary>
        /// The {0} goes between "1|0," and "|1".
        /// </summary>
        public const string TXT_PUBLIC_SESSION_PREFORMATTED = "1|0,{0}|1";
        public const string TXT_MSG_SENDING_FILE_SUCCESS = "File sent.";
    }

    public enum AppLibStrResId
    {
        ext_path
    }

    /// <summary>
    /// Library strings by id; ext_path is the intent extra that carries the web page's Base64 text
    /// to the message screens.
    /// </summary>
    public static class AppLibStr
    {
        public static string GetString(AppLibStrResId id)
        {
            switch (id)
            {
                case AppLibStrResId.ext_path:
                    return "webdata";
            }
            // Any id without a case gives the empty string, not null.
            return string.Empty;
        }
    }

    public static class HttpStatusCodes
    {
        public const int HTTP_STATUS_CODE_OK = 200;
    }
}

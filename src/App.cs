namespace AppLib
{
    /// <summary>
    /// Names of the settings file and keys that hold the registered user's number and key.
    /// </summary>
    public static class App
    {
        public const string SETTINGS_FILENAME = "vfm";
        public const string SETTINGS_KEY_UID = "MobileNumber";
        public const string SETTINGS_KEY_PASSWORD = "SecKey";
    }
}

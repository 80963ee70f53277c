namespace AppLib
{
    /// <summary>
    /// Accessor of the web plugin's hidden strings: an opaque token made from the number alone.
    /// </summary>
    public static class WebPluginStrings
    {
        public static string Get(int id)
        {
            return "s" + unchecked((uint)id * 2654435761u).ToString("x8");
        }
    }

    /// <summary>
    /// Accessor of the page plugin's hidden strings (actions, preference names, intent extras): an
    /// opaque token made from the number alone.
    /// </summary>
    public static class PagePluginStrings
    {
        public static string Get(int id)
        {
            return "r" + unchecked((uint)id * 2654435761u).ToString("x8");
        }
    }
}

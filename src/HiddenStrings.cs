namespace AppLib
{
    /// <summary>
    /// Accessor of the plugin's hidden strings: an opaque token made from the number alone.
    /// </summary>
    public static class BSMvswpm5ViDkK6l4s
    {
        public static string s(int id)
        {
            return "s" + unchecked((uint)id * 2654435761u).ToString("x8");
        }
    }
}

namespace BSMvswpm5ViDkK6l4s
{
    /// <summary>
    /// Accessor of the page plugin's hidden strings (actions, preference names, intent extras): an
    /// opaque token made from the number alone.
    /// </summary>
    public static class Yt7Jqxx2Q9918FeAVu
    {
        public static string Rr4y1jB5kA(int id)
        {
            return "r" + unchecked((uint)id * 2654435761u).ToString("x8");
        }
    }
}

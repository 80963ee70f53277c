namespace AppLib
{
    /// <summary>
    /// Protocol and preference names pass through here unchanged.
    /// </summary>
    public static class L
    {
        public static string Lpl(string text)
        {
            return text;
        }
    }
}

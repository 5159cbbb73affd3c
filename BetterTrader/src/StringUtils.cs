namespace BetterTrader
{
    public static class StringUtils
    {
        /// <summary>
        /// Cuts a text longer than maxLength so that it ends in "..." and is maxLength characters long.
        /// </summary>
        public static string GetWithEllipsis(string text, int maxLength) => text.Length <= maxLength ? text : text.Substring(0, maxLength - 3) + "...";
    }
}

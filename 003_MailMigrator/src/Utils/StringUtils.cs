/*
 * String helpers shared by the parsers.
 */
namespace MailMigrator.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Drops one pair of enclosing double quotes; other strings, null included, come back
        /// unchanged.
        /// </summary>
        public static string UnQuoteString(string text)
        {
            if (text != null && text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }
    }
}

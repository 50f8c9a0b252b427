/*
 * IMAPFlags to and from their IMAP names, e.g. Seen|Flagged and "\Seen \Flagged".
 */
using System;
using System.Collections.Generic;

namespace MailMigrator.Core.Entities.Utils
{
    public static class IMAPFlagsUtils
    {
        private static readonly IMAPFlags[] s_flags = { IMAPFlags.Seen, IMAPFlags.Answered, IMAPFlags.Flagged,
            IMAPFlags.Deleted, IMAPFlags.Draft, IMAPFlags.Forwarded, IMAPFlags.MDNSent };
        private static readonly string[] s_names = { "\\Seen", "\\Answered", "\\Flagged", "\\Deleted", "\\Draft",
            "$Forwarded", "$MDNSent" };

        /// <summary>
        /// Reads flag names separated by spaces, with or without parentheses; unknown names are skipped.
        /// </summary>
        public static IMAPFlags FlagsFromString(string text)
        {
            IMAPFlags flags = IMAPFlags.None;
            foreach (string name in text.Split(new[] { ' ', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = Array.FindIndex(s_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                {
                    flags |= s_flags[i];
                }
            }
            return flags;
        }

        /// <summary>
        /// The names of the flags set, separated by spaces; "" for none.
        /// </summary>
        public static string FlagsToString(IMAPFlags flags)
        {
            var names = new List<string>();
            for (int i = 0; i < s_flags.Length; i++)
            {
                if ((flags & s_flags[i]) != 0)
                {
                    names.Add(s_names[i]);
                }
            }
            return string.Join(" ", names);
        }
    }
}

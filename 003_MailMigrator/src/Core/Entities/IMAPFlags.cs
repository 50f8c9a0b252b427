/*
 * The IMAP system flags and keywords a message can carry. The values are stored as int in the dump,
 * so they must not change.
 */
using System;

namespace MailMigrator.Core.Entities
{
    [Flags]
    public enum IMAPFlags
    {
        None = 0,
        Seen = 1,
        Answered = 2,
        Flagged = 4,
        Deleted = 8,
        Draft = 16,
        Forwarded = 32,
        MDNSent = 64
    }
}

/*
 * The mail server answered a command with an error.
 */
using System;

namespace MailMigrator.Core.Exceptions
{
    public class MailMigratorServerException : MailMigratorException
    {
        public MailMigratorServerException(string message) : base(message)
        {
        }

        public MailMigratorServerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

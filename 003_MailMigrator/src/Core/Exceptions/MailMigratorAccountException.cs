/*
 * The mailbox can't be used: the login, the account or its folders failed.
 */
using System;

namespace MailMigrator.Core.Exceptions
{
    public class MailMigratorAccountException : MailMigratorException
    {
        public MailMigratorAccountException(string message) : base(message)
        {
        }

        public MailMigratorAccountException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

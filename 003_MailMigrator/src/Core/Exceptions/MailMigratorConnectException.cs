/*
 * The mail server can't be reached or refused the connection.
 */
using System;

namespace MailMigrator.Core.Exceptions
{
    public class MailMigratorConnectException : MailMigratorException
    {
        public MailMigratorConnectException(string message) : base(message)
        {
        }

        public MailMigratorConnectException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

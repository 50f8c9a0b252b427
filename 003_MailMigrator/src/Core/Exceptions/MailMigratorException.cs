/*
 * Base of the errors the migrator raises itself.
 */
using System;

namespace MailMigrator.Core.Exceptions
{
    public class MailMigratorException : Exception
    {
        public MailMigratorException(string message) : base(message)
        {
        }

        protected MailMigratorException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

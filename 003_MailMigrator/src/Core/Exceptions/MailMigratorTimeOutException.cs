/*
 * The mail server did not answer in time.
 */
namespace MailMigrator.Core.Exceptions
{
    public class MailMigratorTimeOutException : MailMigratorException
    {
        public MailMigratorTimeOutException(string message) : base(message)
        {
        }
    }
}

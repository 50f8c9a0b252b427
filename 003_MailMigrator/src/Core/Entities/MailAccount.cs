/*
 * A mailbox given as user@domain with its password; UserName is the local part and DomainName the
 * part after the '@' ("" when there is none).
 */
namespace MailMigrator.Core.Entities
{
    public class MailAccount
    {
        public MailAccount(string userNameWithDomain, string userPassword)
        {
            UserNameWithDomain = userNameWithDomain;
            UserPassword = userPassword;
            int at = userNameWithDomain.LastIndexOf('@');
            UserName = at < 0 ? userNameWithDomain : userNameWithDomain.Substring(0, at);
            DomainName = at < 0 ? "" : userNameWithDomain.Substring(at + 1);
        }

        public string UserName { get; private set; }

        public string DomainName { get; private set; }

        public string UserNameWithDomain { get; private set; }

        public string UserPassword { get; private set; }
    }
}

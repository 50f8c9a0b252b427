/*
 * Read access to the program's command line: the names given and the value of each.
 */
namespace MailMigrator.Utils
{
    public interface ICmdArgsParser
    {
        bool Contains(string name);

        string Get(string name);

        string[] GetNames();
    }
}

/*
 * Loads a mail server's own assembly from its install folder, so that the assemblies it depends on
 * are found beside it.
 */
using System.Reflection;

namespace MailMigrator.Utils
{
    public static class AssemblyLoader
    {
        public static Assembly LoadAssembly(string path)
        {
            return Assembly.LoadFrom(path);
        }
    }
}

/*
 * Makes a detector applicable only when the command line names a provider through a "provider"
 * argument.
 */
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
    abstract internal class BaseCommandLineProviderDetector : BaseProviderDetector
    {
        public BaseCommandLineProviderDetector(ICmdArgsParser argparser) : base(argparser)
        {
        }

        public bool IsApplicable()
        {
            return m_argParser.Contains("provider");
        }
    }
}

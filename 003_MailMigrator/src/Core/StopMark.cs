/*
 * Reports a stop request when a marker file exists at the moment of the check; with no file name
 * it never reports one.
 */
using System.IO;

namespace MailMigrator.Core
{
    internal class StopMark
    {
        public StopMark(string filename)
        {
            m_filename = filename;
        }

        public bool isSet()
        {
            if (m_filename == null)
                return false;
            else
                return File.Exists(m_filename);
        }

        private string m_filename;
    }
}

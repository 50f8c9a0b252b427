/*
 * Describes one named provider setting: a description, a value that stays null until it is set,
 * and a flag that keeps the value out of debug logs.
 */
namespace MailMigrator.Core.Provider
{
    public class ProviderParameter
    {
        /// <summary>
        /// The two-argument form leaves HideLog false, so the value is logged when it is set from
        /// the command line.
        /// </summary>
        public ProviderParameter(string name, string description) {
            m_name = name;
            m_description = description;
            m_hideLog = false;
        }
        public ProviderParameter(string name, string description, bool hideLog) {
            m_name = name;
            m_description = description;
            m_hideLog = hideLog;
        }

        public string Name {
            get { return m_name; }
        }

        public string Description {
            get { return m_description; }
        }

        public string Value {
            set { m_value = value; }
            get { return m_value; }
        }

        public bool HideLog {
            get { return m_hideLog; }
        }

        private string m_name;
        private string m_value;
        private string m_description;
        private bool m_hideLog;
    }
}

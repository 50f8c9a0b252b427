/*
 * Parses "--name=value" and "--flag" arguments. Names are kept without their leading dashes and
 * compared case-sensitively; a flag has the value "", a missing name null, and a name given twice
 * keeps its last value.
 */
using System.Collections.Generic;
using System.Linq;

namespace MailMigrator.Utils
{
    public class CmdArgsParser : ICmdArgsParser
    {
        public CmdArgsParser(string[] args)
        {
            foreach (string arg in args)
            {
                string item = arg.TrimStart('-');
                int pos = item.IndexOf('=');
                m_args[pos < 0 ? item : item.Substring(0, pos)] = pos < 0 ? string.Empty : item.Substring(pos + 1);
            }
        }

        public bool Contains(string name)
        {
            return m_args.ContainsKey(name);
        }

        public string Get(string name)
        {
            string value;
            return m_args.TryGetValue(name, out value) ? value : null;
        }

        public string[] GetNames()
        {
            return m_args.Keys.ToArray();
        }

        private Dictionary<string, string> m_args = new Dictionary<string, string>();
    }
}

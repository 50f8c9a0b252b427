/*
 * Splits a text, or the contents of a file, into words for the configuration parsers. White space
 * separates words; each word delimiter is a word of its own; a quoted string is one word with its
 * quotes; a line comment runs to the end of its line. Subclasses widen or narrow these rules
 * through the virtual checks.
 */
using System.IO;

namespace MailMigrator.Utils
{
    public abstract class Parser
    {
        /// <summary>
        /// fromFile tells that text is the path of the file to read.
        /// </summary>
        public Parser(string text, bool fromFile)
        {
            m_data = fromFile ? File.ReadAllText(text) : text;
        }

        /// <summary>
        /// Returns the next word, or null at the end of the data. A quoted string that is not
        /// closed runs to the end of the data.
        /// </summary>
        protected string NextWord()
        {
            while (m_position < m_data.Length)
            {
                if (char.IsWhiteSpace(m_data[m_position]))
                {
                    m_position++;
                }
                else if (IsOpenLineComment(m_data, m_position))
                {
                    while (m_position < m_data.Length && m_data[m_position] != '\n')
                        m_position++;
                }
                else
                {
                    int start = m_position++;
                    if (IsOpenQuote(m_data, start))
                    {
                        while (m_position < m_data.Length && !IsCloseQuote(m_data, start, m_position++))
                            ;
                    }
                    else if (!IsWordDelimiter(m_data, start))
                    {
                        while (m_position < m_data.Length && !char.IsWhiteSpace(m_data[m_position])
                            && !IsWordDelimiter(m_data, m_position) && !IsOpenQuote(m_data, m_position))
                            m_position++;
                    }
                    return m_data.Substring(start, m_position - start);
                }
            }
            return null;
        }

        protected virtual bool IsOpenQuote(string data, int position)
        {
            return data[position] == '"';
        }

        protected virtual bool IsCloseQuote(string data, int startposition, int position)
        {
            return position > startposition && data[position] == data[startposition];
        }

        protected virtual bool IsWordDelimiter(string data, int position)
        {
            return "{}(),".IndexOf(data[position]) >= 0;
        }

        protected virtual bool IsOpenLineComment(string data, int position)
        {
            return data[position] == '#';
        }

        private string m_data;
        private int m_position;
    }
}

/*
 * Reads a stored message row by row, each row ending in CRLF as SMTP and IMAP want it on the wire,
 * whether the message was stored with CRLF or bare LF line ends. Also gives the header fields that
 * providers need: From, Date and the dates of the Received fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MailMigrator.Utils
{
    public class RFC822Reader
    {
        public RFC822Reader(byte[] data)
        {
            m_data = data;
            int start;
            int length;
            while ((length = NextLine(out start)) > 0)
            {
                string line = Encoding.UTF8.GetString(m_data, start, length);
                int colon = line.IndexOf(':');
                if ((line[0] == ' ' || line[0] == '\t') && m_headers.Count > 0)
                {
                    var last = m_headers[m_headers.Count - 1];
                    m_headers[m_headers.Count - 1] = new KeyValuePair<string, string>(last.Key, last.Value + " " + line.Trim());
                }
                else if (colon > 0)
                {
                    m_headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                }
            }
            m_position = 0;
        }

        /// <summary>
        /// The From field, "" when there is none.
        /// </summary>
        public string From
        {
            get { return GetHeader("From") ?? ""; }
        }

        public DateTime? DateAsDateTime
        {
            get
            {
                DateTimeOffset? date = ParseDate(GetHeader("Date"));
                return date.HasValue ? date.Value.LocalDateTime : (DateTime?)null;
            }
        }

        /// <summary>
        /// The dates after the last ';' of each Received field, in header order; unreadable ones are left out.
        /// </summary>
        public List<DateTime> ReceivedDateAsDateTime
        {
            get
            {
                var dates = new List<DateTime>();
                foreach (var header in m_headers)
                {
                    DateTimeOffset? date = string.Equals(header.Key, "Received", StringComparison.OrdinalIgnoreCase) ?
                        ParseDate(header.Value.Substring(header.Value.LastIndexOf(';') + 1)) : null;
                    if (date.HasValue)
                    {
                        dates.Add(date.Value.LocalDateTime);
                    }
                }
                return dates;
            }
        }

        /// <summary>
        /// Starts reading rows from the first one; the id returned ends this read in EndRead.
        /// </summary>
        public int BeginRead()
        {
            m_position = 0;
            return ++m_readId;
        }

        public void EndRead(int readId)
        {
            if (readId == m_readId)
            {
                m_position = m_data.Length;
            }
        }

        /// <summary>
        /// The next row, null at the end. withLineEnd adds CRLF to it, headerOnly ends the rows at the
        /// empty row after the header, and stuffDots doubles a leading '.' as SMTP DATA needs.
        /// </summary>
        public byte[] ReadByteLine(bool withLineEnd, bool headerOnly, bool stuffDots)
        {
            int start;
            int length = NextLine(out start);
            if (length < 0 || (headerOnly && length == 0))
            {
                return null;
            }
            var row = new List<byte>(length + 3);
            if (stuffDots && length > 0 && m_data[start] == '.')
            {
                row.Add((byte)'.');
            }
            row.AddRange(new ArraySegment<byte>(m_data, start, length));
            if (withLineEnd)
            {
                row.Add((byte)'\r');
                row.Add((byte)'\n');
            }
            return row.ToArray();
        }

        /// <summary>
        /// The first field of that name, unfolded, or null.
        /// </summary>
        internal string GetHeader(string name)
        {
            foreach (var header in m_headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads an RFC 2822 date such as "Thu, 17 Dec 2026 10:00:00 +0000 (UTC)"; a zone given by
        /// name counts as +0000. Null when there is no such date.
        /// </summary>
        internal static DateTimeOffset? ParseDate(string text)
        {
            Match m = Regex.Match(text ?? "", @"(\d{1,2})\s+([A-Za-z]{3})[A-Za-z]*\s+(\d{2,4})\s+(\d{1,2}):(\d{2})(?::(\d{2}))?(?:\s*([+-])(\d{2})(\d{2}))?");
            if (!m.Success)
            {
                return null;
            }
            string monthName = m.Groups[2].Value;
            int month = Array.IndexOf(CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames,
                char.ToUpperInvariant(monthName[0]) + monthName.Substring(1).ToLowerInvariant()) + 1;
            int year = int.Parse(m.Groups[3].Value);
            if (year < 100)
            {
                year += year < 50 ? 2000 : 1900;
            }
            var offset = new TimeSpan(m.Groups[7].Success ? int.Parse(m.Groups[8].Value) : 0, m.Groups[7].Success ? int.Parse(m.Groups[9].Value) : 0, 0);
            try
            {
                return new DateTimeOffset(year, month, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[4].Value),
                    int.Parse(m.Groups[5].Value), m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0,
                    m.Groups[7].Value == "-" ? offset.Negate() : offset);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the line at the current position and moves past it: gives its start and its length
        /// without the LF or CRLF that ends it, or -1 at the end of the data.
        /// </summary>
        private int NextLine(out int start)
        {
            start = m_position;
            if (m_position >= m_data.Length)
            {
                return -1;
            }
            int end = Array.IndexOf(m_data, (byte)'\n', m_position);
            m_position = end < 0 ? m_data.Length : end + 1;
            if (end < 0)
            {
                end = m_data.Length;
            }
            if (end > start && m_data[end - 1] == '\r')
            {
                end--;
            }
            return end - start;
        }

        private byte[] m_data;
        private int m_position;
        private int m_readId;
        private List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();
    }
}

/*
 * The message ids already at the destination, compared without regard to case; backups skip them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MailMigrator.Core.Entities
{
    public class MessageIDList : IEnumerable<string>
    {
        public void AddId(string messageId)
        {
            m_ids.Add(messageId);
        }

        public bool ContainsId(string messageId)
        {
            // A null id is never found, so a message with no Message-ID is never excluded. Ids
            // match without regard to case, so "ABC@host" matches "abc@host".
            return messageId != null && m_ids.Contains(messageId);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return m_ids.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Because of the comparer, AddId also drops an id that differs from one already held only
        /// by case.
        /// </summary>
        private HashSet<string> m_ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}

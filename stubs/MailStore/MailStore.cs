/* Stand-in for the mail server's store library MailStore.dll (16.3 API), which SmarterMailProvider loads by
 * reflection from <InstallPath>/Service. Only the members the provider calls are here. The domain list is read
 * from domains.txt beside this file, one "name=directory" a line. Each mailbox is a folder under the path given
 * to MailboxManager ("Inbox", nested folders joined with '/'), holding N.eml with a message's text and N.flags
 * with its IMAP flags. */
using System;
using System.Collections.Generic;
using System.IO;
using IOPath = System.IO.Path;

namespace MailStore
{
    public class DomainInfo
    {
        public string name;
        public string directory;
    }

    public class DomainList
    {
        public List<DomainInfo> DomainsList { get; } = new List<DomainInfo>();
    }

    public static class DataManager
    {
        public static DomainList GetDomainList()
        {
            DomainList list = new DomainList();
            foreach (string line in File.ReadAllLines(IOPath.Combine(IOPath.GetDirectoryName(typeof(DataManager).Assembly.Location), "domains.txt")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    list.DomainsList.Add(new DomainInfo { name = line.Substring(0, eq).Trim(), directory = line.Substring(eq + 1).Trim() });
            }
            return list;
        }
    }
}

namespace MailStore.Mailboxes
{
    public class MailboxManager
    {
        public MailboxManager(string user, string path)
        {
            Path = path;
            Directory.CreateDirectory(IOPath.Combine(path, "Inbox"));
        }

        public string Path { get; }

        public Mailbox Inbox => GetMailbox("Inbox");

        public List<string> MailboxNames
        {
            get
            {
                List<string> names = new List<string>();
                foreach (string dir in Directory.GetDirectories(Path, "*", SearchOption.AllDirectories))
                    names.Add(dir.Substring(Path.Length).Trim(IOPath.DirectorySeparatorChar).Replace(IOPath.DirectorySeparatorChar, '/'));
                names.Sort(StringComparer.Ordinal);
                return names;
            }
        }

        public Mailbox GetMailbox(string name)
        {
            string dir = IOPath.Combine(Path, name);
            return Directory.Exists(dir) ? new Mailbox(name, dir) : null;
        }

        public void CreateMailbox(string name, object options)
        {
            Directory.CreateDirectory(IOPath.Combine(Path, name));
        }

        // Every change is already on disk once a mailbox saves its state.
        public void Save()
        {
        }
    }

    public class Mailbox
    {
        private readonly List<Tuple<string, DateTime, string>> m_appended = new List<Tuple<string, DateTime, string>>();

        public Mailbox(string name, string dir)
        {
            Name = name;
            RootDirectory = dir;
        }

        public string Name { get; }

        public string RootDirectory { get; }

        public Message GetMessage(int index)
        {
            string file = IOPath.Combine(RootDirectory, index + ".eml");
            return File.Exists(file) ? new Message(file) : null;
        }

        public void AppendMessage(string flags, DateTime date, string text)
        {
            m_appended.Add(Tuple.Create(flags, date, text));
        }

        public void SaveState(bool force)
        {
            int n = 1;
            foreach (Tuple<string, DateTime, string> m in m_appended)
            {
                while (File.Exists(IOPath.Combine(RootDirectory, n + ".eml")))
                    n++;
                string file = IOPath.Combine(RootDirectory, n + ".eml");
                File.WriteAllText(IOPath.ChangeExtension(file, ".flags"), m.Item1);
                File.WriteAllText(file, m.Item3);
                File.SetLastWriteTime(file, m.Item2);
            }
            m_appended.Clear();
        }
    }

    public class Message
    {
        private readonly string m_file;

        public Message(string file)
        {
            m_file = file;
        }

        public MessageHeader Header => new MessageHeader(File.ReadAllText(m_file));

        public MessageFlags Flags => new MessageFlags(File.ReadAllText(IOPath.ChangeExtension(m_file, ".flags")));

        public void GetText(ref string text)
        {
            text = File.ReadAllText(m_file);
        }
    }

    public class MessageHeader
    {
        private readonly string m_text;

        public MessageHeader(string text)
        {
            m_text = text;
        }

        // The first header line of that name, or null; the header ends at the first empty line.
        public HeaderField GetField(string name)
        {
            foreach (string line in m_text.Split('\n'))
            {
                string l = line.TrimEnd('\r');
                if (l.Length == 0)
                    break;
                if (l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    return new HeaderField(l.Substring(name.Length + 1).Trim());
            }
            return null;
        }
    }

    public class HeaderField
    {
        public HeaderField(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class MessageFlags
    {
        private readonly string m_flags;

        public MessageFlags(string flags)
        {
            m_flags = " " + flags.ToLowerInvariant() + " ";
        }

        public bool IsSeen => Has("\\seen");
        public bool IsReplied => Has("\\answered");
        public bool IsFlagged => Has("\\flagged");
        public bool IsDraft => Has("\\draft");
        public bool IsDeleted => Has("\\deleted");
        public bool IsForwarded => Has("$forwarded");
        public bool IsReceiptChecked => Has("$mdnsent");

        private bool Has(string flag)
        {
            return m_flags.Contains(" " + flag + " ");
        }
    }
}

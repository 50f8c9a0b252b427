/*
 * Backup provider for CommuniGate Pro, read straight from the server's files under its base folder:
 * Settings/Main.settings names the main domain, whose accounts live in Accounts/, while accounts of
 * other domains live in Domains/<domain>/. An account is the folder <user>.macnt, each mailbox in it
 * a <name>.mbox file of messages that each start with a "From " line, and the mailboxes below a
 * mailbox "a" sit in the folder a.folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;

namespace MailMigrator.Providers.CommuniGatePro
{
    public class CommuniGateProProvider : BaseProvider, IBackupProvider
    {
        private static string BASE_PATH_PARAMETER = "communigate-base-path";
        private static string BASE_PATH_DESC = @"CommuniGate Pro base folder, the one holding Settings, Accounts and Domains";

        private ProviderParameters m_parameters = new ProviderParameters(
            new ProviderParameter[] {
                new ProviderParameter(BASE_PATH_PARAMETER, BASE_PATH_DESC),
            });

        /// <summary>
        /// Name of the main domain, read by Start; null when the settings file is missing.
        /// </summary>
        private string m_mainDomain = null;

        public override ProviderParameters GetParameters()
        {
            return m_parameters;
        }

        private string BasePath
        {
            get { return m_parameters.GetParameterValue(BASE_PATH_PARAMETER); }
        }

        private string SettingsFile
        {
            get { return Path.Combine(Path.Combine(BasePath, "Settings"), "Main.settings"); }
        }

        /// <summary>
        /// Test if source host have required files to process
        /// </summary>
        /// <returns></returns>
        public bool isApplicable()
        {
            return BasePath != null && File.Exists(SettingsFile);
        }

        /// <summary>
        /// Gets the provider identifier.
        /// </summary>
        /// <returns></returns>
        public String GetProviderId()
        {
            return "communigate";
        }

        /// <summary>
        /// Return english source title
        /// </summary>
        /// <returns></returns>
        public String GetShortTitle()
        {
            return "CommuniGate Pro";
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <returns></returns>
        public String GetVersion()
        {
            return "x.x";
        }

        /// <summary>
        /// Get full name (Title + version)
        /// </summary>
        /// <returns></returns>
        public String GetFullTitle()
        {
            return String.Format("{0} v.{1}", this.GetShortTitle(), this.GetVersion());
        }

        /// <summary>
        /// Reads the main domain's name from the settings file; without it every domain is looked
        /// for under Domains, and without a base folder no account is found.
        /// </summary>
        public override void Start()
        {
            m_mainDomain = null;
            if (isApplicable())
            {
                m_mainDomain = new CGParser(SettingsFile).GetValues()["DomainName"] as string;
                Logger.Debug("CommuniGate Pro main domain: {0}", m_mainDomain);
            }
        }

        private string GetAccountDir(MailAccount mailAccount)
        {
            string domainDir = string.Compare(mailAccount.DomainName, m_mainDomain, true) == 0
                ? Path.Combine(BasePath, "Accounts")
                : Path.Combine(Path.Combine(BasePath, "Domains"), mailAccount.DomainName);
            return Path.Combine(domainDir, mailAccount.UserName + ".macnt");
        }

        /// <summary>
        /// Do Backup account messages
        /// </summary>
        /// <param name="mailAccount">Mail account object</param>
        /// <param name="dumpWriter">Dump writer</param>
        public void DoBackupMessages(MailAccount mailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            string accountDir = BasePath != null ? GetAccountDir(mailAccount) : null;
            if (accountDir == null || !Directory.Exists(accountDir))
            {
                throw new MailMigratorAccountException(String.Format("Mailbox {0} path not found!", mailAccount.UserNameWithDomain));
            }

            int msgCount = 0;
            int errCount = 0;
            LoadMailboxes(mailAccount, accountDir, "", dumpWriter, excludeMessageIds, ref msgCount, ref errCount);

            MailMigratorLogger.LogMessageCount(msgCount, mailAccount);

            if (errCount > 0)
            {
                throw new MailMigratorException(String.Format("Errors occured while reading messages for the account {0}.", mailAccount.UserNameWithDomain));
            }
        }

        /// <summary>
        /// Dumps every *.mbox file of dir, then walks each *.folder subfolder; prefix is the
        /// mailbox path of dir with a trailing "/", "" at the account root, where INBOX goes out as "".
        /// A mailbox file that cannot be read counts as one error.
        /// </summary>
        private void LoadMailboxes(MailAccount mailAccount, string dir, string prefix, IDumpWriter dumpWriter,
            MessageIDList excludeMessageIds, ref int msgCount, ref int errCount)
        {
            foreach (string file in Directory.GetFiles(dir, "*.mbox"))
            {
                string mailbox = prefix + Path.GetFileNameWithoutExtension(file);
                string folder = mailbox == "INBOX" ? "" : MailMessageFolderUtils.Pack(mailbox, "/");
                Logger.Debug("Read mailbox {0}", file);
                try
                {
                    foreach (byte[] content in SplitMailbox(File.ReadAllBytes(file)))
                    {
                        msgCount++;
                        try
                        {
                            string messageId = MailMessageUtils.GetNormalizedMessageID(content);
                            if (!excludeMessageIds.ContainsId(messageId))
                            {
                                dumpWriter.DumpFromContents(messageId, folder, IMAPFlags.None, content);
                            }
                        }
                        catch (Exception ex)
                        {
                            MailMigratorLogger.LogMessageBackupFailed(msgCount, mailAccount, ex);
                            errCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                    errCount++;
                }
            }

            foreach (string subDir in Directory.GetDirectories(dir, "*.folder"))
            {
                LoadMailboxes(mailAccount, subDir, prefix + Path.GetFileNameWithoutExtension(subDir) + "/", dumpWriter,
                    excludeMessageIds, ref msgCount, ref errCount);
            }
        }

        /// <summary>
        /// Cuts a mailbox file into its messages: each line beginning with "From " starts a message
        /// and is not part of it; bytes before the first such line are dropped.
        /// </summary>
        private static List<byte[]> SplitMailbox(byte[] data)
        {
            List<byte[]> messages = new List<byte[]>();
            int begin = -1;
            void AddMessage(int end)
            {
                if (begin >= 0)
                {
                    byte[] message = new byte[end - begin];
                    Array.Copy(data, begin, message, 0, message.Length);
                    messages.Add(message);
                }
            }
            for (int line = 0; line < data.Length; )
            {
                int next = Array.IndexOf(data, (byte)'\n', line) + 1;
                if (next == 0)
                {
                    next = data.Length;
                }
                if (data.Length - line >= 5 && Encoding.ASCII.GetString(data, line, 5) == "From ")
                {
                    AddMessage(line);
                    begin = next;
                }
                line = next;
            }
            AddMessage(data.Length);
            return messages;
        }
    }
}

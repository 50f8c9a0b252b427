/*
 * Backs up IMail mailboxes by reading server settings from the Windows registry under HKLM and
 * message stores from disk. The version string under the Global key sets the size of each index
 * record. For each account, the user directory comes either from the domain's TopDir or, when the
 * domain's flags equal 0x20, from an ODBC user table named in the domain's AuthDatabaseDLL value.
 * DoBackupMessages then walks that directory recursively, pairing each .mbx store with its .uid
 * index to cut out single messages and pass each one that is not excluded to the dump writer.
 * Errors are counted over the whole walk and become one exception after the message count is
 * logged.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.IO;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Exceptions;
using Microsoft.Win32;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Dumps;

namespace MailMigrator.Providers.IMail
{
    /// <summary>
    /// Registry-driven IMail source; the version fields are static, so every instance shares one
    /// detected version.
    /// </summary>
    public class IMailProvider : BaseProvider, IBackupProvider
    {
        /// <summary>
        /// Root key whose presence marks an IMail host; domain paths are built beneath it.
        /// </summary>
        private const string IMAIL_PATH = @"SOFTWARE\Ipswitch\IMail";
        private const string IMAIL_VERSION_PATH = @"SOFTWARE\Ipswitch\IMail\Global";

        /// <summary>
        /// Shared by GetVersion and GetMajorVersion; the major version stays 0 until a version
        /// string has been parsed, and 0 selects the older index record size.
        /// </summary>
        private static bool m_versionDetected = false;
        private static string m_versionString = null;
        private static int m_majorVersion = 0;

        /// <summary>
        /// Test if source host have required files to process
        /// </summary>
        /// <returns></returns>
        public bool isApplicable()
        {
            // Opening the key can throw, for example when access is denied; that is logged and
            // reported as not applicable.
            try
            {
                using (RegistryKey IMail = Registry.LocalMachine.OpenSubKey(IMAIL_PATH))
                {
                    return (IMail != null);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Gets the provider identifier.
        /// </summary>
        /// <returns></returns>
        public String GetProviderId()
        {
            return "imail";
        }

        /// <summary>
        /// Return english source title
        /// </summary>
        /// <returns></returns>
        public String GetShortTitle()
        {
            return "IMail";
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <returns></returns>
        public String GetVersion()
        {
            // Null when the Global key or its Version value is absent.
            DetectVersion();
            return m_versionString;
        }

        /// <summary>
        /// Get full name (Title + version)
        /// </summary>
        /// <returns></returns>
        public String GetFullTitle()
        {
            return String.Format("{0} v.{1}", this.GetShortTitle(), this.GetVersion());
        }

        private static int GetMajorVersion()
        {
            DetectVersion();
            return m_majorVersion;
        }

        /// <summary>
        /// Reads the Version value and parses the part before the first dot, so "10.0.3" gives
        /// major version 10; a missing value or a non-numeric first part fails inside the try, is
        /// logged as a warning, and leaves the major version unchanged.
        /// </summary>
        private static void DetectVersion()
        {
            if (!m_versionDetected)
            {
                using (RegistryKey configKey = Registry.LocalMachine.OpenSubKey(IMAIL_VERSION_PATH))
                {
                    if (configKey != null)
                    {
                        m_versionString = (string)configKey.GetValue("Version");
                        Logger.Debug("Detected IMail server version string: {0}", m_versionString);

                        try
                        {
                            var versionParts = m_versionString.Split(new char[] { '.' });
                            if (versionParts.Length < 1)
                            {
                                Logger.Warning("Failed to detect major version of the server: not enough parts of version");
                            }
                            else
                            {
                                m_majorVersion = int.Parse(versionParts[0]);
                                Logger.Debug("Major version of IMail server: {0}", m_majorVersion);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.IgnoreException(ex);
                            Logger.Warning("Failed to detect major version of the server: {0}", ex.Message);
                        }

                        // Returning here skips nothing further; when the key is absent the method
                        // simply ends with the fields unchanged.
                        return;
                    }
                }
            }
        }

        private string GetDomainRegPath()
        {
            return IMAIL_PATH + @"\Domains";
        }

        private string GetDomainRegPath(string domain)
        {
            return GetDomainRegPath() + "\\" + domain;
        }

        /// <summary>
        /// Builds Domains\&lt;domain&gt;\Users\&lt;user&gt; under the IMail root key.
        /// </summary>
        private string GetMailAccountRegPath(MailAccount MailAccount)
        {
            return GetDomainRegPath(MailAccount.DomainName) + string.Format(@"\Users\{0}", MailAccount.UserName);
        }

        private string GetDefaultUserDir(MailAccount MailAccount)
        {
            using (RegistryKey domainKey = Registry.LocalMachine.OpenSubKey(GetDomainRegPath(MailAccount.DomainName)))
            {
                if (domainKey != null)
                {
                    string DomainTopDir = (domainKey.GetValue("TopDir", string.Empty) as string);
                    if (!string.IsNullOrEmpty(DomainTopDir))
                    {
                        return Path.Combine(DomainTopDir, @"users\" + MailAccount.UserName);
                    }
                }
            }
            return null;
        }

        private class UserInfo
        {
            public string UserName;
            public string Password;
            public string UserDir;
        }

        /// <summary>
        /// Finds the ODBC data source and user table for a domain; any failure, including a missing
        /// domain key that makes GetValue throw, is logged at debug level and reported as false
        /// with both outputs null.
        /// </summary>
        private bool ReadOdbcInfo(string domain, out string Dsn, out string TableName)
        {
            Dsn = TableName = null;
            Logger.Debug("IMailsrvprovider load users read odbc settings");

            try
            {
                using (RegistryKey domainKey = Registry.LocalMachine.OpenSubKey(GetDomainRegPath(domain)))
                {
                    String AuthDatabaseDLL = (String)domainKey.GetValue("AuthDatabaseDLL");

                    if (AuthDatabaseDLL == null)
                    {
                        throw new Exception("Can not get AuthDatabaseDLL value!");
                    }

                    // The value is '*'-separated: the second field is the DSN and an optional
                    // third field is the table name, so at least two fields are required.
                    String[] AuthDatabaseDLLSplit = AuthDatabaseDLL.Split('*');
                    if (AuthDatabaseDLLSplit.Length <= 1)
                    {
                        throw new Exception("Invalid AuthDatabaseDLL format");
                    }

                    Dsn = AuthDatabaseDLLSplit[1];

                    if (AuthDatabaseDLLSplit.Length > 2)
                    {
                        TableName = AuthDatabaseDLLSplit[2];
                    }
                    else
                    {
                        // use newer IMail naming convention
                        TableName = domain;
                    }
                    // Turns the table name into an identifier, so a domain "a.b-c" gives table
                    // "a_b_c".
                    TableName = TableName.Replace(".", "_").Replace("-", "_");

                    // The table name is concatenated into the SQL text rather than passed as a
                    // parameter, so only letters, digits and underscores are accepted.
                    foreach (char c in TableName)
                    {
                        if (!char.IsLetterOrDigit(c) && c != '_')
                        {
                            throw new Exception("Invalid table name");
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("IMailsrvprovider::ReadOdbcInfo: {0}", ex.ToString());
            }
            return false;
        }

        private UserInfo ReadUserFromOdbc(MailAccount MailAccount)
        {
            String DSN, TableName;

            if (this.ReadOdbcInfo(MailAccount.DomainName, out DSN, out TableName))
            {
                // An exception from Open or the query is not caught here and propagates out of
                // DoBackupMessages.
                OdbcConnection dbConn = new OdbcConnection("DSN=" + DSN);

                dbConn.Open();
                try
                {
                    // The user id is bound as a parameter; column 3 holds the user directory,
                    // which may be NULL.
                    OdbcCommand cmd = new OdbcCommand("SELECT userid, password, mailaddr, USERDIR " +
                        " FROM " + TableName + " where userid = ?", dbConn);
                    cmd.Parameters.Add("userId", OdbcType.VarChar, 255).Value = MailAccount.UserName;

                    OdbcDataReader reader = cmd.ExecuteReader();

                    if (reader.Read())
                    {
                        UserInfo user = new UserInfo();
                        user.UserName = reader.GetString(0);
                        user.Password = reader.GetString(1);
                        user.UserDir = reader.IsDBNull(3) ? null : reader.GetString(3);

                        // An empty or NULL directory in the table falls back to the domain's
                        // TopDir layout.
                        if (user.UserDir == null || user.UserDir == string.Empty)
                        {
                            user.UserDir = this.GetDefaultUserDir(MailAccount);
                        }

                        return user;
                    }
                }
                finally
                {
                    // The finally closes the connection on every path, including the early return
                    // of a found user.
                    dbConn.Close();
                }
            }

            // Null means either the ODBC settings could not be read or no row matched the user id.
            return null;
        }

        private int ReadFlagValue(RegistryKey domainKey)
        {
            Object val = domainKey.GetValue("Flags");
            int Flags = 0;

            if (val != null)
            {
                // The unboxing cast needs a DWORD value; a value of another registry type throws
                // here.
                Flags = (int)val;
            }

            return Flags & 0x0fff; // flags are low dword before 8.0.2.0 and last word after, so correct answer is here flags & 0x0fff
        }

        /// <summary>
        /// Do Backup account messages
        /// </summary>
        /// <param name="mailAccount">Mail account object</param>
        /// <param name="dumpWriter">Dump writer</param>
        public void DoBackupMessages(MailAccount mailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            using (RegistryKey domainKey = Registry.LocalMachine.OpenSubKey(this.GetDomainRegPath(mailAccount.DomainName)))
            {
                if (domainKey != null)
                {
                    int Flags = this.ReadFlagValue(domainKey);
                    String UserPath = string.Empty;
                    // Only a masked flag value of exactly 0x20 selects the ODBC user table; if
                    // that lookup finds no user, UserPath stays empty and the directory check
                    // below fails.
                    if (Flags == 0x20)
                    {
                        UserInfo User = ReadUserFromOdbc(mailAccount);
                        if (User != null)
                        {
                            UserPath = User.UserDir;
                        }
                    }
                    else
                    {
                        UserPath = this.GetDefaultUserDir(mailAccount);
                    }

                    // A missing directory is only logged, so the account produces no messages and
                    // no exception; a missing domain key likewise does nothing.
                    if (UserPath != null && Directory.Exists(UserPath))
                    {
                        int messageCount = 0;
                        int errorCount = 0;

                        // A null imapPath marks the root folder; messages found directly in it are
                        // dumped with a null folder path.
                        this.ReadUserMsgFolder(UserPath, null, ref messageCount, ref errorCount, mailAccount, dumpWriter, excludeMessageIds);

                        MailMigratorLogger.LogMessageCount(messageCount, mailAccount);

                        // Per-message and per-store failures were counted during the walk instead
                        // of stopping it, so all readable messages are dumped before this one
                        // exception.
                        if (errorCount > 0)
                        {
                            throw new MailMigratorException(String.Format("Errors occured while reading messages for the account {0}.", mailAccount.UserNameWithDomain));
                        }
                    }
                    else
                    {
                        Logger.Debug("User path '{0}' not found!", UserPath);
                    }
                }
            }
        }

        /// <summary>
        /// Only two index bits are mapped: 0x1 becomes Seen and 0x2 becomes Answered; all other
        /// bits are ignored.
        /// </summary>
        private IMAPFlags IntToMailMessageFlags(int imapFlags)
        {
            IMAPFlags res = IMAPFlags.None;

            if ((imapFlags & 0x1) != 0)
            {
                res |= IMAPFlags.Seen;
            }
            if ((imapFlags & 0x2) != 0)
            {
                res |= IMAPFlags.Answered;
            }

            return res;
        }

        /// <summary>
        /// Dumps every .mbx store in a folder, then recurses into each subdirectory, sharing the
        /// message and error counters by reference across the whole tree.
        /// </summary>
        private void ReadUserMsgFolder(String Folder, String imapPath, ref int MsgCount, ref int ErrCount, MailAccount MailAccount,
            IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            Logger.Debug("Read user folder {0}", Folder);
            foreach (String MsgFileName in Directory.GetFiles(Folder, "*.mbx"))
            {
                try
                {
                    // Each store needs a .uid index with the same base name; a missing index
                    // throws and is counted by the outer catch.
                    using (FileStream UidReader = new FileStream(Path.ChangeExtension(MsgFileName, ".uid"), FileMode.Open, FileAccess.Read))
                    {
                        const int IndexCountSize = sizeof(int);
                        byte[] countBytes = new byte[IndexCountSize];

                        // Index records are 64 bytes for major version 10 and later and 48 bytes
                        // otherwise, including when the version is unknown.
                        int recordSize = GetMajorVersion() >= 10 ? 64 /* v10*/ : 48 /* v8-v9 */;

                        UidReader.Read(countBytes, 0, countBytes.Length);

                        // The first four bytes hold the record count, little-endian on the
                        // platforms this runs on.
                        int count = BitConverter.ToInt32(countBytes, 0);

                        // The records are taken to be the last count*recordSize bytes, so a
                        // 196-byte file with count 3 and 64-byte records starts reading at
                        // position 4; a negative count leaves the position just after the count,
                        // and a count too large for the file makes the position negative and
                        // throws.
                        if (count >= 0)
                        {
                            // fast forward to the latest pos
                            UidReader.Position = UidReader.Length - count * recordSize;
                        }

                        Logger.Debug("Index file for {0}: Length={1}, Count={2}, Position={3}", MsgFileName, UidReader.Length, count, UidReader.Position);

                        if (count > 0)
                        {
                            if ((UidReader.Length - UidReader.Position) % recordSize != 0)
                            {
                                throw new Exception("Invalid index file length");
                            }

                            using (FileStream MsgReader = new FileStream(MsgFileName, FileMode.Open, FileAccess.Read))
                            {
                                byte[] buf = new byte[recordSize];
                                int bytesRead = UidReader.Read(buf, 0, buf.Length);
                                while (bytesRead == buf.Length)
                                {
                                    try
                                    {
                                        // Within a record, bytes 0-3 hold the index, 4-7 the
                                        // message offset in the .mbx, 8-11 the uid and 20-23 the
                                        // flags.
                                        Int32 offset = BitConverter.ToInt32(buf, 4);
                                        Int32 Index = BitConverter.ToInt32(buf, 0);
                                        UInt32 uid = (UInt32)BitConverter.ToInt32(buf, 8);
                                        Int32 MessageLength = offset;
                                        int flags = BitConverter.ToInt32(buf, 20);

                                        // The next record is read ahead here so its offset can end
                                        // this message; the loop then continues with that
                                        // already-read record.
                                        bytesRead = UidReader.Read(buf, 0, buf.Length);
                                        if (bytesRead == buf.Length)
                                        {
                                            MessageLength = BitConverter.ToInt32(buf, 4) - offset;
                                        }
                                        else
                                        {
                                            // The last message runs to the end of the store, so
                                            // offsets 0 and 500 in an 800-byte file give lengths
                                            // 500 and 300.
                                            MessageLength = (int)MsgReader.Length - offset;
                                        }

                                        // A zero or negative length, such as from unordered
                                        // offsets, is logged and skipped without counting as a
                                        // message or an error.
                                        if (MessageLength > 0)
                                        {
                                            MsgCount++;
                                            MsgReader.Position = offset;
                                            byte[] Body = new byte[MessageLength];
                                            int bodyRead = MsgReader.Read(Body, 0, Body.Length);

                                            IMAPFlags iFlags = IntToMailMessageFlags(flags);

                                            // Only the bytes actually read are kept, so a store
                                            // shorter than the index claims yields a truncated
                                            // message rather than trailing zeros.
                                            byte[] messageContent = new System.IO.MemoryStream(Body, 0, bodyRead).ToArray();
                                            var messageID = MailMessageUtils.GetNormalizedMessageID(messageContent);

                                            // Messages whose normalized Message-ID is already in
                                            // the exclusion list are counted but not dumped again.
                                            if (!excludeMessageIds.ContainsId(messageID))
                                            {
                                                dumpWriter.DumpFromContents(messageID, imapPath, iFlags, messageContent);
                                            }
                                        }
                                        else
                                        {
                                            Logger.Debug("Invalid message len. Index={0}, Uid={1}, offset={2}, size={3}", Index, uid, offset, MessageLength);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure in one message is counted and the loop goes on
                                        // with the record already read ahead.
                                        ErrCount += 1;
                                        MailMigratorLogger.LogMessageBackupFailed(MsgCount, MailAccount, ex);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure for the whole store, such as an unreadable index, counts once and
                    // moves on to the next .mbx file.
                    ErrCount += 1;
                    Logger.Exception(ex);
                }
            }

            // Subfolder paths are built from directory names: first-level folders use their own
            // name, deeper ones are joined onto the parent path with the platform separator.
            foreach (String SubFolder in Directory.GetDirectories(Folder))
            {
                if (imapPath == null)
                {
                    this.ReadUserMsgFolder(SubFolder, Path.GetFileName(SubFolder), ref MsgCount, ref ErrCount, MailAccount, dumpWriter, excludeMessageIds);
                }
                else
                {
                    this.ReadUserMsgFolder(SubFolder, Path.Combine(imapPath, Path.GetFileName(SubFolder)), ref MsgCount, ref ErrCount, MailAccount, dumpWriter, excludeMessageIds);
                }
            }
        }
    }
}

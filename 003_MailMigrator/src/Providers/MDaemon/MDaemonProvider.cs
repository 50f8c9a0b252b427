/*
 * Backs up MDaemon mailboxes by locating each account's mail folder through MDaemon's COM user
 * objects and reading its .msg files from disk. Start must run first: it resolves the four COM
 * types by ProgID, and isApplicable only reports true when all of them resolved. DoBackupMessages
 * asks the COM user object for the account's MailDir, then LoadMessages walks that folder and its
 * *.IMAP subfolders recursively. Per-folder IMAP flags come from an Imap.mrk file and are matched
 * to messages by lowercase file name, and each message not excluded by Message-ID goes to the dump
 * writer.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Entities.Utils;
using Microsoft.Win32;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Dumps;

namespace MailMigrator.Providers.MDaemon
{
    public class MDaemonProvider: BaseProvider, IBackupProvider
    {
        /// <summary>
        /// Late-bound COM types shared by all instances; each is null when its ProgID is not
        /// registered.
        /// </summary>
        private static Type m_users;
        private static Type m_userInfo;
        private static Type m_listInfo;
        private static Type m_listMemberInfo;

        /// <summary>
        /// Test if source host have required files to process
        /// </summary>
        /// <returns></returns>
        public bool isApplicable()
        {
            return (m_users != null && m_userInfo != null && m_listInfo != null && m_listMemberInfo != null);
        }

        /// <summary>
        /// Gets the provider identifier.
        /// </summary>
        /// <returns></returns>
        public String GetProviderId()
        {
            return "mdaemon";
        }

        /// <summary>
        /// Return english source title
        /// </summary>
        /// <returns></returns>
        public String GetShortTitle()
        {
            return "MDaemon";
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
        /// Read source users to memory
        /// </summary>
        public override void Start()
        {
            // Types are resolved only on the first call, so later calls keep the first result even
            // if it was null.
            if (m_users == null)
            {
                m_users = Type.GetTypeFromProgID("MDUserCOM.MDUser");
                m_userInfo = Type.GetTypeFromProgID("MDUserCOM.MDUserInfo");
                m_listInfo = Type.GetTypeFromProgID("MDUserCOM.MDList");
                m_listMemberInfo = Type.GetTypeFromProgID("MDUserCOM.MDListMember");
            }
        }

        /// <summary>
        /// Every call creates a new COM users object, and its user DLL must load before any lookup;
        /// a false result throws.
        /// </summary>
        private Object GetUsersObject()
        {
            Object usersObject = Activator.CreateInstance(MDaemonProvider.m_users);
            if (!(bool)usersObject.GetType().InvokeMember("LoadUserDll",
                            BindingFlags.InvokeMethod, null, usersObject, null))
            {
                throw new MailMigratorException("Load user dll failed!");
            }
            return usersObject;
        }

        /// <summary>
        /// Gets the mail account dir.
        /// </summary>
        /// <param name="MailAccount">The mail account.</param>
        /// <returns></returns>
        private String GetMailAccountDir(MailAccount MailAccount)
        {            
            // GetByEmail returns -1 for an unknown address, which yields null here.
            Object usersObject = this.GetUsersObject();
            int iUserNum = (int)usersObject.GetType().InvokeMember("GetByEmail",
                           BindingFlags.InvokeMethod, null, usersObject, new Object[] { MailAccount.UserNameWithDomain });

            if (iUserNum != -1) // if user is found
            {
                // The info object must be initialised with InitUserInfo before GetUserInfo fills
                // it, and MailDir is read before GetFree is called with the same user number.
                Object userInfoObj = Activator.CreateInstance(MDaemonProvider.m_userInfo);
                usersObject.GetType().InvokeMember("InitUserInfo",
                        BindingFlags.InvokeMethod, null, usersObject, new Object[] { userInfoObj });
                usersObject.GetType().InvokeMember("GetUserInfo",
                        BindingFlags.InvokeMethod, null, usersObject, new Object[] { iUserNum, userInfoObj });
                String MailDir = MDaemonProvider.m_userInfo.InvokeMember("MailDir",
                                BindingFlags.GetProperty, null, userInfoObj, null) as string;

                usersObject.GetType().InvokeMember("GetFree",
                                BindingFlags.InvokeMethod, null, usersObject, new Object[] { iUserNum });
                return MailDir;
            }

            return null;
        }

        /// <summary>
        /// Do Backup account messages
        /// </summary>
        /// <param name="mailAccount">Mail account object</param>
        /// <param name="dumpWriter">Dump writer</param>
        public void DoBackupMessages(MailAccount mailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            string UserPath = GetMailAccountDir(mailAccount);

            // A missing or empty path throws an account exception, so an account with no mailbox
            // fails outright instead of being skipped.
            if (UserPath != null && UserPath != string.Empty & Directory.Exists(UserPath))
            {
                Int32 errorCount = 0;
                Int32 msgCount = 0;

                try
                {
                    LoadMessages(mailAccount, null, dumpWriter, UserPath, ref msgCount, ref errorCount, excludeMessageIds);
                }
                catch (Exception ex)
                {
                    // A failure that escapes the folder walk, such as a folder that can't be
                    // listed, is logged and counted, so the backup throws after the message count
                    // is recorded.
                    Logger.Exception(ex);
                    errorCount++;
                }

                MailMigratorLogger.LogMessageCount(msgCount, mailAccount);

                if (errorCount > 0)
                {
                    throw new MailMigratorException(String.Format("Errors occured while reading messages for the account {0}.", mailAccount.UserNameWithDomain));
                }
            }
            else
            {
                throw new MailMigratorAccountException(String.Format("Mailbox {0} path not found!", mailAccount.UserNameWithDomain));
            }
        }

        /// <summary>
        /// Builds a map from lowercase message file name to the flag byte of its first record in
        /// the folder's Imap.mrk; a missing file gives an empty map, and a read error is logged and
        /// returns the entries collected so far.
        /// </summary>
        private Hashtable LoadImapFlags(string path)
        {
            Hashtable res = new Hashtable();
            path = Path.Combine(path, "Imap.mrk");

            if (File.Exists(path))
            {
                try
                {
                    //Fields of this file 
                    //[0, 35] =  Filename 
                    //[0, 16] = orig_time,
                    //[17, 22] = actual_time
                    //[23] = Flag (see below)
                    //[24, 35] = MachineName.
                    // The following byte flag values are possible:
                    //0x02 = Deleted         
                    //0x08 = Flagged         
                    //0x10 = Answered         
                    //0x20 = Read         
                    //Combinations of these flags may also occur.

                    const int fnameLen = 24; // filename length
                    const int recLen = 36; //  record length

                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        byte[] buff = new byte[recLen];

                        // A file of one record or less is ignored; otherwise reading starts at
                        // Length mod 36, so a 100-byte file starts at 28 and reads the records at
                        // 28 and 64.
                        if (fs.Length > buff.Length)
                        {
                            //seek to last record
                            long reccnt = fs.Length / buff.Length;
                            fs.Position = fs.Length - reccnt * buff.Length;

                            //read records
                            while (fs.Read(buff, 0, buff.Length) == buff.Length)
                            {
                                string fname = string.Empty;
                                // The name ends at the first zero byte and is capped at the length
                                // of MaxFilename, 22 characters.
                                for (int i = 0; i < MaxFilename.Length; i++)
                                {
                                    if (buff[i] == 0)
                                    {
                                        break;
                                    }
                                    fname += Convert.ToChar(buff[i]).ToString();
                                }
                                fname = fname.ToLower();

                                // When a name occurs more than once, the first record read keeps
                                // its flag byte.
                                if (!res.ContainsKey(fname))
                                {
                                    // The flag byte is taken from offset 23 of the record.
                                    res.Add(fname, buff[fnameLen - 1]);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
            }
            return res;
        }

        /// <summary>
        /// Each set bit adds one flag: 0x02 gives Draft, 0x08 Flagged, 0x10 Answered and 0x20 Seen;
        /// other bits are ignored.
        /// </summary>
        private IMAPFlags GetImapFlagsFromByte(byte flag)
        {
            IMAPFlags res = IMAPFlags.None;

            if ((flag & 0x02) != 0)
            {
                res |= IMAPFlags.Draft;
            }
            if ((flag & 0x08) != 0)
            {
                res |= IMAPFlags.Flagged;
            }
            if ((flag & 0x10) != 0)
            {
                res |= IMAPFlags.Answered;
            }
            if ((flag & 0x20) != 0)
            {
                res |= IMAPFlags.Seen;
            }

            return res;
        }

        /// <summary>
        /// Only its length is used, as the cap on file names read from Imap.mrk.
        /// </summary>
        private const string MaxFilename = "md5000000000000038.msg";
        /// <summary>
        /// Dumps every .msg file in one folder and then recurses into *.IMAP subfolders, sharing
        /// the counters by reference; a null imapPath marks the root folder.
        /// </summary>
        private void LoadMessages(MailAccount MailAccount, string imapPath, 
            IDumpWriter dumpWriter, String path, ref int msgCount, ref int errCount, MessageIDList excludeMessageIds)
        {
            Logger.Debug("Read folder {0}", path);

            //read Imap flags
            Hashtable imapFlags = LoadImapFlags(path);

            foreach (string file in Directory.GetFiles(path, "*.msg"))
            {
                try
                {
                    // Counting before the work lets a failure log report the position of the
                    // message that failed.
                    msgCount++;

                    string folder = "";
                    if (imapPath == null)
                    {
                        // Messages in the root mail directory are dumped into INBOX.
                        folder = "INBOX";
                    }
                    else
                    {
                        folder = imapPath;
                    }

                    IMAPFlags flags = IMAPFlags.None;
                    // Files with no entry in Imap.mrk are dumped with no flags.
                    if ( imapFlags.ContainsKey( Path.GetFileName(file).ToLower() ) )
                    {
                        flags = GetImapFlagsFromByte( (byte)imapFlags[Path.GetFileName(file).ToLower()] );
                    }

                    string messageId = MailMessageUtils.GetNormalizedMessageIDFromFile(file);

                    // Messages whose normalized Message-ID is in the exclusion list are counted
                    // but not dumped.
                    if (!excludeMessageIds.ContainsId(messageId))
                    {
                        dumpWriter.DumpFromFile(messageId, folder, flags, file);
                    }
                }
                catch (Exception ex)
                {
                    MailMigratorLogger.LogMessageBackupFailed(msgCount, MailAccount, ex);
                    // A failure in one message is counted and the walk continues with the next
                    // file.
                    errCount = errCount + 1;
                }
            }

            // go in to IMAP folders
            foreach (string dir in Directory.GetDirectories(path, "*.IMAP"))
            {
                // At the root, and for a folder named "inbox" in any case, the child path is
                // placed under INBOX. Deeper folders nest under the parent's path. The folder
                // name is the directory name without its .IMAP suffix.
                if (imapPath == null || string.Compare(Path.GetFileNameWithoutExtension(dir), "inbox", true) == 0)
                {
                    this.LoadMessages(MailAccount, Path.Combine("INBOX", Path.GetFileNameWithoutExtension(dir)), dumpWriter, dir, ref msgCount,
                                            ref errCount, excludeMessageIds);
                }
                else
                {
                    this.LoadMessages(MailAccount, Path.Combine(imapPath, Path.GetFileNameWithoutExtension(dir)), dumpWriter, dir, ref msgCount,
                                            ref errCount, excludeMessageIds);
                }
            }
        }

    }
    
}

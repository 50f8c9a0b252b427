/*
 * Backs up and restores the messages of a locally installed SmarterMail server by loading the
 * server's own assemblies and calling its mail store types through reflection. Start hooks
 * assembly resolution and finds the install directory, first from the registry install path and
 * then from the service whose ImagePath contains MAILSERVICE.EXE. That lookup also reads the
 * assembly version, which picks the type namespace, the flag member names and the call shapes used
 * everywhere else. Account paths come from the domain list reported by the server's data manager,
 * and one mailbox manager object is cached per account. Backup walks mailboxes and 1-based message
 * indexes into a dump writer. Restore appends each message to the matching folder and saves state,
 * and RegisterRestoredMessages then restarts the running service.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Threading;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Utils;
using Newtonsoft.Json;

namespace MailMigrator.Providers.SmarterMail
{
    /// <summary>
    /// Most state is static, so every instance shares the install directory, version, namespace,
    /// flag names and resolved assemblies; only the mailbox manager cache belongs to one instance.
    /// </summary>
    public sealed class SmarterMailProvider : BaseProvider, IBackupProvider, IRestoreProvider
    {
        /// <summary>
        /// Registry key whose subkeys are scanned for a service ImagePath that contains
        /// MAILSERVICE.EXE.
        /// </summary>
        private const string SERVICE_PATH = @"SYSTEM\CurrentControlSet\Services";
        /// <summary>
        /// Config file read from the install directory to find the rootMailPath element that names
        /// the mail data root.
        /// </summary>
        private const string MAILCONFIG_FILE = "mailConfig.xml";
        /// <summary>
        /// Registry key whose InstallPath value, when it names an existing directory, is tried
        /// first; its Service subdirectory is handed to LoadVersion.
        /// </summary>
        private const string SMARTER_PATH = @"SOFTWARE\SmarterTools\SmarterMail";
        /// <summary>
        /// null means not looked up yet, an empty string means looked up with nothing found, and
        /// any other value is the last directory LoadVersion accepted; ResolveHandler does nothing
        /// while it is null.
        /// </summary>
        private static string m_installDir;
        private static string m_mailRootDir;
        private static string m_version;
        /// <summary>
        /// Parsed version that selects the type names (major below 11), the Mail subfolder (major 8
        /// and up), the SaveState argument (major 6 and up) and the CreateMailbox arity (16.3 and
        /// up).
        /// </summary>
        private static Version m_smarterMailVersion;
        /// <summary>
        /// Namespace prefix for the reflected types; the DataManager and MailboxManager type names
        /// are built on it.
        /// </summary>
        private static string m_smarterMailNamespace;
        /// <summary>
        /// Service display name from the matching service key; it stays null when no service
        /// matched, and then RegisterRestoredMessages does nothing.
        /// </summary>
        private static string m_serviceName;
        /// <summary>
        /// Maps each assembly full name in the install directory to its file path until that
        /// assembly is first resolved, then to the loaded Assembly; built lazily on the first
        /// resolve request.
        /// </summary>
        private static Hashtable m_assemblies;
        /// <summary>
        /// Mailbox manager per UserNameWithDomain, so backup, listing and restore of one account on
        /// this instance reuse one object, and the Save in DoRestoreMessage persists that shared
        /// object.
        /// </summary>
        private Dictionary<string, object> m_mailboxManagers = new Dictionary<string, object>();

        public string GetProviderId()
        {
            return "smartermail";
        }

        /// <summary>
        /// Registers the resolver before the install lookup so that later reflective loads of
        /// server types can pull their dependencies from the install directory; GetInstallDir fills
        /// the static state that every other method reads.
        /// </summary>
        public override void Start()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveHandler;
            GetInstallDir();
        }

        /// <summary>
        /// Walks every mailbox of the account and dumps each message not in excludeMessageIds. A
        /// failing message is logged and counted but does not stop the loop, while a failure to get
        /// a mailbox propagates at once.
        /// </summary>
        public void DoBackupMessages(MailAccount MailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            int error = 0;
            object manager = GetSmarterMailMailboxManagerObject(MailAccount);
            foreach (object mailbox in IterSmarterMailMailboxes(manager, MailAccount))
            {
                // Computed once per mailbox and reused for every message dumped from it; it may be
                // null when neither Name nor RootDirectory gave a value.
                string imapFolder = GetMailboxFolderName(manager, mailbox);

                // index is raised before each message, so a failure is logged under the
                // message's 1-based position, as IMAP counts from one.
                int index = 0;
                foreach (object srcmsg in IterSmarterMailMessages(mailbox))
                {
                    try
                    {
                        index++;
                        DumpMailMessage(srcmsg, imapFolder, excludeMessageIds, dumpWriter);
                    }
                    catch (Exception ex)
                    {
                        MailMigratorLogger.LogMessageBackupFailed(index, MailAccount, ex);
                        error++;
                    }
                }

                // The logged count includes messages skipped by the exclude list and messages that
                // failed, since index rises for every message read.
                MailMigratorLogger.LogMessageCount(index, MailAccount);
            }
            // Errors are counted across all mailboxes and reported once every mailbox is read.
            if (error > 0)
            {
                throw new MailMigratorException(
                    string.Format("Errors occured while reading messages for the account {0}.", MailAccount.UserNameWithDomain));
            }
        }


        /// <summary>
        /// Finds or creates the target folder for one message and appends the text with its flags
        /// and a date taken from its headers. It then saves the mailbox state and the cached
        /// manager; any reflection failure propagates to the caller.
        /// </summary>
        public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage)
        {
            object manager = GetSmarterMailMailboxManagerObject(mailAccount);

            object mbx;
            // An empty folder or any casing of "Inbox" goes to the manager's Inbox property; any
            // other path, joined with "/", is looked up by name and created when absent.
            string folder = mailMessage.GetFolderName("/");
            if (string.IsNullOrEmpty(folder) || folder.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
            {
                mbx = manager.GetType().InvokeMember("Inbox",
                                                      BindingFlags.GetProperty,
                                                      null,
                                                      manager,
                                                       null);
                if (mbx == null)
                    throw new MailMigratorAccountException("Can't get Inbox");
            }
            else
            {
                mbx = manager.GetType().InvokeMember("GetMailbox",
                                                     BindingFlags.InvokeMethod,
                                                     null,
                                                     manager,
                                                     new object[] {folder});

                if (mbx == null)
                {
                    // the specified folder is not found on the destination account
                    // try to create one

                    mbx = CreateMailbox(manager, folder);
                }

                if (mbx == null)
                    throw new MailMigratorAccountException(string.Format("Can't get mailbox '{0}'", folder));
            }

            // The body is decoded as UTF-8, as the backup writes it. The date is taken from that
            // same text.
            string msgtext = Encoding.UTF8.GetString(mailMessage.BodyContent, 0, mailMessage.BodyContent.Length);
            // The arguments are the flag string, the header date and the full message text, in
            // that order.
            mbx.GetType().InvokeMember("AppendMessage",
                                       BindingFlags.InvokeMethod,
                                       null,
                                       mbx,
                                       new object[] { mailMessage.GetFlagsAsString(), GetMessageDate(msgtext), msgtext });

            // SaveState takes an argument only from major version 6 on; SaveMailboxState picks the
            // form.
            SaveMailboxState(mbx);
            // Save manager object
            manager.GetType().InvokeMember("Save",
                                       BindingFlags.InvokeMethod,
                                       null,
                                       manager,
                                       null);
        }

        /// <summary>
        /// Creates a folder, then fetches it again by name and returns whatever GetMailbox gives,
        /// which may be null; the caller throws in that case.
        /// </summary>
        private object CreateMailbox(object mailboxMng, string folder)
        {
            if (m_smarterMailVersion < new Version(16, 3))
            {
                mailboxMng.GetType().InvokeMember("CreateMailbox", BindingFlags.InvokeMethod, null, mailboxMng, new object[] { folder });
            }
            else
            {
                mailboxMng.GetType().InvokeMember("CreateMailbox", BindingFlags.InvokeMethod, null, mailboxMng, new object[] { folder, null });
            }

            return mailboxMng.GetType().InvokeMember("GetMailbox", BindingFlags.InvokeMethod, null, mailboxMng, new object[] { folder });
        }

        /// <summary>
        /// When the service was found and is running, stops it, waits for the server process from
        /// the install directory to exit, and starts the service again. When the service is stopped
        /// or unknown, nothing happens. Every failure is logged at debug level and swallowed, so
        /// the caller never sees an error.
        /// </summary>
        public void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags)
        {
            if (m_serviceName == null)
                return;

            try
            {
                Logger.Debug("check service {0}", m_serviceName);

                using (ServiceController svcController = new ServiceController(m_serviceName))
                {
                    if (svcController.Status == ServiceControllerStatus.Running)
                    {
                        Logger.Debug("stop service {0}", m_serviceName);
                        svcController.Stop();
                        // The TimeSpan arguments are days, hours, minutes and seconds, so the wait
                        // lasts up to thirty minutes; running past it throws into the outer catch,
                        // which skips the restart.
                        svcController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30, 0));

                        try
                        {
                            // Only processes named MAILSERVICE whose main module path contains the
                            // install directory, compared case-insensitively, are waited on; the
                            // loop stops after the first such process.
                            Process[] procs = Process.GetProcessesByName("MAILSERVICE");

                            for (int i = 0; i < procs.Length; i++)
                            {
                                // GetProcessMainModulePath returns an empty string when it cannot
                                // find the path, and an empty string never contains a non-empty
                                // install directory, so such a process is passed over.
                                if (GetProcessMainModulePath(procs[i]).ToLower().IndexOf(GetInstallDir().ToLower()) >= 0)
                                {
                                    Logger.Debug("Wait for shutdown process {0}", m_serviceName);
                                    if (!procs[i].WaitForExit(30000))
                                        break; //max 30 sec to shutdown
                                    else
                                        Logger.Debug("Smarter mail process '{0}' is not still shutdown", m_serviceName);
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("SmarterMailSrvProvider::CloseObjects->check processes: {0}", ex.ToString());
                        }


                        Logger.Debug("start service {0}", m_serviceName);
                        // Start is issued without waiting for the Running status; the fixed
                        // ten-second pause below is the only delay before returning.
                        svcController.Start();
                        Logger.Debug("service started {0}", m_serviceName);

                        // time to server connection set up
                        Thread.Sleep(10000);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("SmarterMailSrvProvider::CloseObjects: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Collects the Message-ID of every message in every mailbox of the account; messages that
        /// yield no ID from either the header or the text are left out.
        /// </summary>
        public void ListMessageIds(MailAccount mailAccount, MessageIDList messageIds)
        {
            object manager = GetSmarterMailMailboxManagerObject(mailAccount);

            foreach (object mailbox in IterSmarterMailMailboxes(manager, mailAccount))
            {
                foreach (object srcmsg in IterSmarterMailMessages(mailbox))
                {
                    string msgid = GetMessageId(srcmsg);
                    if (msgid != null)
                    {
                        messageIds.AddId(msgid);
                    }
                }
            }
        }

        /// <summary>
        /// Answers assembly resolve requests from the install directory. It returns null, so the
        /// runtime goes on with its own handling, when the install directory is unknown or empty,
        /// when no file matches, or when loading throws.
        /// </summary>
        private static Assembly ResolveHandler(object sender, ResolveEventArgs args)
        {
            Logger.Debug("SmarterMailSrvProvider::ResolveHandler: {0}", args.Name);

            if (args.Name != null
                && m_installDir != null
                && GetInstallDir() != string.Empty)
            {
                try
                {
                    if (m_assemblies == null)
                    {
                        //first call, load assemblies
                        m_assemblies = new Hashtable();
                        // Each file in the directory is probed; AssemblyName.GetAssemblyName reads
                        // its metadata without loading it, and files that are not assemblies throw
                        // BadImageFormatException, which is skipped silently.
                        foreach (string f in Directory.GetFiles(GetInstallDir()))
                        {
                            try
                            {
                                // A second file with the same full name makes Hashtable.Add throw,
                                // which goes to IgnoreException, so the first file listed keeps
                                // the entry.
                                m_assemblies.Add(AssemblyName.GetAssemblyName(f).FullName, f);
                            }
                            catch (Exception ex)
                            {
                                if (!(ex is BadImageFormatException))
                                {
                                    Logger.IgnoreException(ex);
                                }
                            }
                        }
                    }

                    if (m_assemblies.Count > 0)
                    {
                        foreach (string name in m_assemblies.Keys)
                        {
                            // Matches when the requested name contains a stored full name as a
                            // substring, so the first such key met in hash order wins.
                            if (args.Name.IndexOf(name) >= 0)
                            {
                                object val = m_assemblies[name];
                                if (val is Assembly)
                                {
                                    return val as Assembly;
                                }

                                //load assembly
                                val = Assembly.LoadFrom(val as string);
                                if (val != null)
                                    m_assemblies[name] = val;
                                return val as Assembly;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug("SmarterMailSrvProvider::ResolveHandler: {0}", ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Maps each migrator flag to the member name read or written on a server flags object.
        /// LoadVersion fills it; before that it is empty, so every flag reads as unset and every
        /// write is skipped.
        /// </summary>
        private static Dictionary<MailMigrator.Core.Entities.IMAPFlags, string> m_smarterMailMessageFlags = new Dictionary<MailMigrator.Core.Entities.IMAPFlags, string>();

        /// <summary>
        /// Cached path of the server assembly; once set it is never reset.
        /// </summary>
        private static string m_assemblyPath = null;
        /// <summary>
        /// Returns MailStore.dll in smpath when present, else MailService.exe, else null. The first
        /// non-null answer is cached and returned for every later call, whatever smpath is passed.
        /// </summary>
        private static string GetSmarterMailAssemblyPath(string smpath)
        {
            if (m_assemblyPath != null)
            {
                return m_assemblyPath;
            }

            //Get Assembly with MailStore.dll
            if (File.Exists(Path.Combine(smpath, "MailStore.dll")))
            {
                m_assemblyPath = Path.Combine(smpath, "MailStore.dll");
            }
            else if (File.Exists(Path.Combine(smpath, "MailService.exe")))
            {
                m_assemblyPath = Path.Combine(smpath, "MailService.exe");
            }

            return m_assemblyPath;
        }

        /// <summary>
        /// Reads the server assembly version from smpath and sets the namespace and flag member
        /// names for that version; on success smpath becomes the install directory. Returns false
        /// when neither candidate file exists, and a file that is not an assembly makes
        /// GetAssemblyName throw to the caller.
        /// </summary>
        private static bool LoadVersion(string smpath)
        {
            string filepath = GetSmarterMailAssemblyPath(smpath);

            if (filepath != null)
            {
                AssemblyName name = AssemblyName.GetAssemblyName(filepath);
                m_version = name.FullName;
                m_smarterMailVersion = name.Version;
                // There are three layouts. Below 11 uses the long namespace and lower-case member
                // names. Versions 11.0 up to 11.6.x use "MailStore" and capitalised names except
                // the receipt flag, and 11.7 and later capitalise that one too.
                if (m_smarterMailVersion.Major < 11)
                {
                    m_smarterMailNamespace = "SmarterTools.SmarterMail.MailStore";

                    m_smarterMailMessageFlags.Clear();
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Seen, "isSeen");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Answered, "isReplied");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Flagged, "isFlagged");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Draft, "isDraft");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Deleted, "isDeleted");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Forwarded, "isForwarded");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.MDNSent, "isReceiptChecked");
                }
                else if (m_smarterMailVersion < new Version(11, 7))
                {
                    m_smarterMailNamespace = "MailStore";

                    m_smarterMailMessageFlags.Clear();
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Seen, "IsSeen");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Answered, "IsReplied");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Flagged, "IsFlagged");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Draft, "IsDraft");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Deleted, "IsDeleted");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Forwarded, "IsForwarded");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.MDNSent, "isReceiptChecked");
                }
                else
                {
                    m_smarterMailNamespace = "MailStore";

                    m_smarterMailMessageFlags.Clear();
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Seen, "IsSeen");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Answered, "IsReplied");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Flagged, "IsFlagged");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Draft, "IsDraft");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Deleted, "IsDeleted");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.Forwarded, "IsForwarded");
                    m_smarterMailMessageFlags.Add(MailMigrator.Core.Entities.IMAPFlags.MDNSent, "IsReceiptChecked");
                }

                // Both the registry path and the service scan may call this method, so the install
                // directory ends up as the last directory that succeeded.
                m_installDir = smpath;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the install directory once per process: first the registry install path, then
        /// the service list. The scan stops at the first service whose ImagePath mentions
        /// MAILSERVICE.EXE and whose directory holds a readable server assembly. Any failure is
        /// logged and the lookup is not retried.
        /// </summary>
        private static string GetInstallDir()
        {
            if (m_installDir == null)
            {
                // Set to empty before searching so that a failed or partial search is not repeated
                // on later calls and the empty value stands for not found.
                m_installDir = string.Empty;

                try
                {
                    // Smarter Mail 5.1.xxxx exists InstallPath to registry
                    using (RegistryKey smarterKey = Registry.LocalMachine.OpenSubKey(SMARTER_PATH, false))
                    {
                        if (smarterKey != null)
                        {
                            string installPath = (smarterKey.GetValue("InstallPath") as string);
                            if (installPath != null && installPath != string.Empty && Directory.Exists(installPath))
                            {
                                //Service directory
                                installPath = Path.Combine(installPath, "Service");
                                LoadVersion(installPath);
                            }
                        }
                    }

                    #region Check services
                    using (RegistryKey servicesKey = Registry.LocalMachine.OpenSubKey(SERVICE_PATH, false))
                    {
                        if (servicesKey != null)
                        {
                            foreach (string keyname in servicesKey.GetSubKeyNames())
                            {
                                try
                                {
                                    using (RegistryKey serviceKey = servicesKey.OpenSubKey(keyname, false))
                                    {
                                        if (serviceKey != null)
                                        {
                                            object value = serviceKey.GetValue("ImagePath");
                                            string imagePath = null;
                                            if (value != null)
                                            {
                                                //imagePath includes path and options on value "ImagePath"
                                                imagePath = value as string;
                                            }

                                            // The match is case-insensitive on the whole ImagePath
                                            // value, which can include quote marks and
                                            // command-line options.
                                            if (imagePath != null && imagePath.ToUpper().IndexOf("MAILSERVICE.EXE") >= 0)
                                            {
                                                // Example: the quoted ImagePath
                                                // "C:\Srv\Service\MailService.exe" -opt loses its
                                                // quote marks, and GetDirectoryName cuts at the last
                                                // backslash, leaving C:\Srv\Service.
                                                imagePath = imagePath.Replace("\"", string.Empty);
                                                imagePath = Path.GetDirectoryName(imagePath);
                                                if (imagePath.Length > 0 && LoadVersion(imagePath))
                                                {
                                                    // The display name is kept for ServiceController,
                                                    // which accepts either a service name or a display
                                                    // name.
                                                    value = serviceKey.GetValue("DisplayName");
                                                    if (value != null)
                                                    {
                                                        m_serviceName = value as string;
                                                    }

                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Debug("SmarterMailSrvProvider::GetInstallDir: {0}", ex.Message);
                                }
                            }
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    Logger.Debug("SmarterMailSrvProvider::GetInstallDir: {0}", ex.Message);
                }
            }

            return m_installDir;
        }

        /// <summary>
        /// Finds the root of the mail data once per process. It uses the first rootMailPath element
        /// in mailConfig.xml that names an existing directory, or a fallback otherwise, and stays
        /// empty when the install directory is unknown or anything throws.
        /// </summary>
        private static string GetMailRootDir()
        {
            if (m_mailRootDir == null)
            {
                m_mailRootDir = string.Empty;

                try
                {
                    string installdir = GetInstallDir();
                    if (installdir != string.Empty)
                    {
                        string path = Path.Combine(installdir, MAILCONFIG_FILE);
                        if (File.Exists(path))
                        {
                            //load MailDomain directory
                            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                            {
                                XmlTextReader xmltext = new XmlTextReader(stream);

                                while (xmltext.Read())
                                {
                                    if (xmltext.NodeType == XmlNodeType.Element
                                        && xmltext.Name == "rootMailPath") //[name = Value]
                                    {
                                        // ReadElementString also moves the reader past the
                                        // element, so the loop goes on with the next node.
                                        installdir = xmltext.ReadElementString();//Value
                                        if (Directory.Exists(installdir))
                                        {
                                            // MailDomain root directory
                                            m_mailRootDir = installdir;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // installdir now holds the last rootMailPath value read, even one that
                        // named no existing directory. It still holds the install directory when
                        // the file had no such element or did not exist.
                        if (m_mailRootDir == string.Empty)
                        {
                            m_mailRootDir = installdir;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug("SmarterMailSrvProvider::GetMailRootDir: {0}", ex.Message);
                }
            }

            return m_mailRootDir;
        }

        /// <summary>
        /// Pairs a domain name with its data directory as reported by the server's data manager.
        /// </summary>
        class SmDomainInfo
        {
            private string m_domain;
            private string m_directory;

            public SmDomainInfo(string name, string dir)
            {
                m_domain = name;
                m_directory = dir;
            }

            public string Domain
            {
                get { return m_domain; }
            }

            public string Directory
            {
                get { return m_directory; }
            }
        }

        /// <summary>
        /// Reloads the whole domain list from the server on every call.
        /// </summary>
        private string GetDomainDir(string domain)
        {
            List<SmDomainInfo> dirs = LoadDomainInfo();
            return GetDomainDir(domain, dirs);
        }

        /// <summary>
        /// Matches case-insensitively and also accepts an entry named after the domain with
        /// ".disabled" appended; for "Example.com", an entry "example.com.disabled" matches. The
        /// first match in list order wins, and no match throws.
        /// </summary>
        private string GetDomainDir(string domain, List<SmDomainInfo> dirs)
        {
            string lowerDomain = domain.ToLower();
            string disabledDomain = lowerDomain + ".disabled";

            if (dirs != null)
            {
                for (int i = 0; i < dirs.Count; i++)
                {
                    if (dirs[i].Domain.ToLower() == lowerDomain || dirs[i].Domain.ToLower() == disabledDomain)
                    {
                        return dirs[i].Directory;
                    }
                }
            }

            throw new MailMigratorException(string.Format("Cannot find domain folder for domain '{0}'!", domain));
        }

        private string GetMailAccountDir(MailAccount MailAccount)
        {
            return Path.Combine(Path.Combine(GetDomainDir(MailAccount.DomainName), "users"), MailAccount.UserName);
        }

        /// <summary>
        /// Applicable only when a mail root was found and the version check passes; the root lookup
        /// also triggers the install lookup.
        /// </summary>
        public bool isApplicable()
        {
            return GetMailRootDir() != string.Empty && IsVersionSupported();
        }

        /// <summary>
        /// Empty until LoadVersion has succeeded.
        /// </summary>
        public string GetVersion()
        {
            if (m_version == null)
                return string.Empty;
            return m_version;
        }

        public string GetShortTitle()
        {
            return "SmarterMail";
        }

        /// <summary>
        /// Gives "SmarterMail v." followed by the whole assembly full name, not just its version
        /// number.
        /// </summary>
        public string GetFullTitle()
        {
            return string.Format("{0} v.{1}", GetShortTitle(), GetVersion());
        }

        /// <summary>
        /// Reads the executable path from the process's main module; when that throws, it falls
        /// back to a WMI query over all processes matched by process ID. Returns an empty string
        /// when neither gives a path.
        /// </summary>
        private String GetProcessMainModulePath(Process process)
        {
            string path;
            try
            {
                path = process.MainModule.FileName;
            }
            catch (Exception)
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ExecutablePath, ProcessID FROM Win32_Process"))
                using (ManagementObjectCollection found = searcher.Get())
                foreach (ManagementObject wmiProcess in found)
                {
                    object processId = wmiProcess["ProcessID"];
                    object executablePath = wmiProcess["ExecutablePath"];
                    if (executablePath != null && processId.ToString() == process.Id.ToString())
                    {
                        return executablePath.ToString();
                    }
                }
                return "";
            }
            return path;
        }

        /// <summary>
        /// Throws a connect exception when no mail root was found; every reflective type lookup
        /// passes through this check.
        /// </summary>
        private void CheckProvider()
        {
            if (GetMailRootDir() == string.Empty)
                throw new MailMigratorConnectException("Can not find SmarterMail dir");
        }

        /// <summary>
        /// Loads the server assembly through AssemblyLoader and gets the type by full name; passing
        /// true makes GetType throw when the type is absent instead of returning null.
        /// </summary>
        private Type GetSmarterMailType(string name)
        {
            CheckProvider();
            return AssemblyLoader.LoadAssembly(GetSmarterMailAssemblyPath(GetInstallDir())).GetType(name, true);
        }

        /// <summary>
        /// Older server API: GetDomainsData is invoked on the type itself, so it binds as a static
        /// member, and the Domain table is then read row by row through Count and Item, taking name
        /// and directory as properties. Returns null only when GetDomainsData gives null. A missing
        /// table yields an empty list, and null rows are logged and skipped.
        /// </summary>
        private List<SmDomainInfo> LoadDomainInfoOldApi(Type dataManagerType)
        {
            object domainsData = dataManagerType.InvokeMember("GetDomainsData",
                                                              BindingFlags.InvokeMethod,
                                                              null,
                                                              dataManagerType,
                                                              null);
            if (domainsData != null)
            {
                List<SmDomainInfo> dirs = new List<SmDomainInfo>();

                // Get Domain (DataSet)
                object domainTable = domainsData.GetType().InvokeMember("Domain",
                                                                        BindingFlags.GetProperty,
                                                                        null,
                                                                        domainsData,
                                                                        null);
                if (domainTable != null)
                {
                    //GetRowCount
                    int count = (int)domainTable.GetType().InvokeMember("Count",
                                                                        BindingFlags.GetProperty,
                                                                        null,
                                                                        domainTable,
                                                                        null);

                    for (int i = 0; i < count; i++)
                    {
                        //GetRow
                        object row = domainTable.GetType().InvokeMember("Item",
                                                                        BindingFlags.GetProperty,
                                                                        null,
                                                                        domainTable,
                                                                        new object[] { i });
                        if (row != null)
                        {
                            //GET Data
                            SmDomainInfo domainInfo = new SmDomainInfo(
                                (string)row.GetType().InvokeMember("name",
                                                                   BindingFlags.GetProperty,
                                                                   null,
                                                                   row,
                                                                   null),
                                (string)row.GetType().InvokeMember("directory",
                                                                   BindingFlags.GetProperty,
                                                                   null,
                                                                   row,
                                                                   null));
                            dirs.Add(domainInfo);
                        }
                        else
                        {
                            Logger.Debug("Get Row[{0}] failed!", i);
                        }
                    }
                }
                else
                {
                    Logger.Debug("Domain Table is null. LoadDomainInfo Failed!");
                }
                return dirs;
            }
            else
            {
                Logger.Debug("GetDomainsData is null. LoadDomainInfo Failed!");
            }
            return null;
        }

        /// <summary>
        /// Newer server API: the same walk as the older one, but it starts from GetDomainList and
        /// its DomainsList property and reads name and directory as fields, not properties.
        /// </summary>
        private List<SmDomainInfo> LoadDomainInfoNewApi(Type dataManagerType)
        {
            object domainsData = dataManagerType.InvokeMember("GetDomainList",
                                                              BindingFlags.InvokeMethod,
                                                              null,
                                                              dataManagerType,
                                                              null);
            if (domainsData != null)
            {
                List<SmDomainInfo> dirs = new List<SmDomainInfo>();
                
                // New API returns DomainsList type object
                object domainTable = domainsData.GetType().InvokeMember("DomainsList",
                                                                        BindingFlags.GetProperty,
                                                                        null,
                                                                        domainsData,
                                                                        null);
                if (domainTable != null)
                {
                    //GetRowCount
                    int count = (int)domainTable.GetType().InvokeMember("Count",
                                                                        BindingFlags.GetProperty,
                                                                        null,
                                                                        domainTable,
                                                                        null);

                    for (int i = 0; i < count; i++)
                    {
                        //GetRow
                        object row = domainTable.GetType().InvokeMember("Item",
                                                                        BindingFlags.GetProperty,
                                                                        null,
                                                                        domainTable,
                                                                        new object[] { i });
                        if (row != null)
                        {
                            //GET Data
                            SmDomainInfo domainInfo = new SmDomainInfo(
                                (string)row.GetType().InvokeMember("name",
                                                                   BindingFlags.GetField,
                                                                   null,
                                                                   row,
                                                                   null),
                                (string)row.GetType().InvokeMember("directory",
                                                                   BindingFlags.GetField,
                                                                   null,
                                                                   row,
                                                                   null));
                            dirs.Add(domainInfo);
                        }
                        else
                        {
                            Logger.Debug("Get Item[{0}] failed!", i);
                        }
                    }
                }
                else
                {
                    Logger.Debug("DomainsList is null. LoadDomainInfo Failed!");
                }
                return dirs;
            }
            else
            {
                Logger.Debug("GetDomainList is null. LoadDomainInfo Failed!");
            }
            return null;
        }

        /// <summary>
        /// Tries the older API first and the newer one only when the older throws or returns null;
        /// an empty list from either is taken as the answer. Member lookup failures, which include
        /// missing methods, properties and fields, are logged as API-change warnings and other
        /// errors at debug level. The result is never null, and an empty list makes GetDomainDir
        /// throw for any domain.
        /// </summary>
        private List<SmDomainInfo> LoadDomainInfo()
        {
            try
            {
                Type dataManagerType = GetSmarterMailType(m_smarterMailNamespace + ".DataManager");
                MemberAccessException oldApiErr = null;
                MemberAccessException newApiErr = null;
                Exception oldApiOther = null;
                Exception newApiOther = null;
                try
                {
                    List<SmDomainInfo> dirs = LoadDomainInfoOldApi(dataManagerType);
                    if (dirs != null)
                    {
                        return dirs;
                    }
                }
                catch (MemberAccessException e)
                {
                    oldApiErr = e;
                }
                catch (Exception e)
                {
                    oldApiOther = e;
                }

                // fallback to new API
                try
                {
                    List<SmDomainInfo> dirs = LoadDomainInfoNewApi(dataManagerType);
                    if (dirs != null)
                    {
                        return dirs;
                    }
                }
                catch (MemberAccessException e)
                {
                    newApiErr = e;
                }
                catch (Exception e)
                {
                    newApiOther = e;
                }

                if (oldApiErr != null)
                {
                    Logger.Warning("SmarterMail API changes detected: {0}", oldApiErr.Message);
                }
                else if (oldApiOther != null)
                {
                    Logger.Debug("SmarterMailProvider::GetDomainsData: {0}", oldApiOther.Message);
                }

                if (newApiErr != null)
                {
                    Logger.Warning("SmarterMail API changes detected: {0}", newApiErr.Message);
                }
                else if (newApiOther != null)
                {
                    Logger.Debug("SmarterMailProvider::LoadDomainInfo: {0}", newApiOther.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("SmarterMailProvider::LoadDomainInfo: {0}", ex.Message);
            }

            return new List<SmDomainInfo>();
        }


        /// <summary>
        /// Creates the mailbox manager on first use for an account and caches it. The type is
        /// MailboxManager in the version's namespace, under a Mailboxes sub-namespace from major
        /// 11. Its constructor gets the user name and the account path, with a Mail subfolder from
        /// major 8.
        /// </summary>
        private object GetSmarterMailMailboxManagerObject(MailAccount mailAccount)
        {
            if (!m_mailboxManagers.ContainsKey(mailAccount.UserNameWithDomain))
            {
                CheckProvider();

                //get type MailboxManager
                Type type = GetSmarterMailType(
                    m_smarterMailVersion.Major < 11
                        ? m_smarterMailNamespace + ".MailboxManager"
                        : m_smarterMailNamespace + ".Mailboxes.MailboxManager");

                object mailboxManager;
                string path = GetMailAccountDir(mailAccount);
                if (m_smarterMailVersion.Major >= 8)
                {
                    path = Path.Combine(path, "Mail");
                }

                //new MailboxManager
                mailboxManager = Activator.CreateInstance(type, new object[] { mailAccount.UserName, path });
                if (mailboxManager == null)
                {
                    throw new MailMigratorAccountException(
                        string.Format("Can not create MailboxManager for account {0}", mailAccount.UserNameWithDomain));
                }

                m_mailboxManagers[mailAccount.UserNameWithDomain] = mailboxManager;
            }

            return m_mailboxManagers[mailAccount.UserNameWithDomain];
        }

        /// <summary>
        /// Reads the mapped bool member from a server flags object; an unmapped flag, a missing
        /// member or any other error yields false after logging.
        /// </summary>
        private bool IsFlagSet(object imapFlags, MailMigrator.Core.Entities.IMAPFlags flag)
        {
            if (!m_smarterMailMessageFlags.ContainsKey(flag))
            {
                Logger.Debug("Unknown SmarterMail message flag '{0}'", flag);
                return false;
            }

            string propName = m_smarterMailMessageFlags[flag];

            try
            {
                // GetField and GetProperty are combined so the member is found whether the server
                // type exposes it as a field or as a property.
                return (bool)imapFlags.GetType().InvokeMember(
                    propName,
                    BindingFlags.GetField | BindingFlags.GetProperty,
                    null,
                    imapFlags,
                    null);
            }
            catch (MemberAccessException)
            {
                Logger.Warning(
                    "SmarterMail API changes detected for type '{0}' when setting property '{1}'",
                    imapFlags.GetType(), propName);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// Writes a bool to the mapped property of a server flags object; unmapped flags are
        /// skipped, and failures are logged instead of thrown.
        /// </summary>
        private void FlagSet(object imapFlags, MailMigrator.Core.Entities.IMAPFlags flag, bool flagValue)
        {
            if (!m_smarterMailMessageFlags.ContainsKey(flag))
            {
                Logger.Debug("Unknown SmarterMail message flag '{0}'", flag);
                return;
            }

            string propName = m_smarterMailMessageFlags[flag];

            try
            {
                imapFlags.GetType().InvokeMember(
                    propName,
                    BindingFlags.SetProperty,
                    null,
                    imapFlags,
                    new object[] { flagValue });
            }
            catch (MemberAccessException ex)
            {
                Logger.Warning(
                    "SmarterMail API changes detected for type '{0}' when setting property '{1}'. Reason: {2}",
                    imapFlags.GetType(), propName, ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
        }

        /// <summary>
        /// Prefers the Message-ID field of the message's Header object, normalized. Without a
        /// header or that field it parses the raw text, and it returns null when there is no text.
        /// </summary>
        private string GetMessageId(object smarterMailMessageObject)
        {
            object header = smarterMailMessageObject.GetType().InvokeMember("Header",
                                        BindingFlags.GetProperty,
                                        null,
                                        smarterMailMessageObject,
                                        null);
            if (header != null)
            {
                object messageIdField = header.GetType().InvokeMember("GetField",
                                                                BindingFlags.InvokeMethod,
                                                                null,
                                                                header,
                                                                new string[1] { "Message-ID" });
                if (messageIdField != null)
                {
                    return MailMessageUtils.NormalizeMessageID(
                        messageIdField.GetType().InvokeMember("Value",
                                                 BindingFlags.GetProperty,
                                                 null,
                                                 messageIdField,
                                                 null).ToString());
                }
            }

            string text = GetMessageText(smarterMailMessageObject);
            if (text != null)
            {
                return MailMessageUtils.GetNormalizedMessageID(text);
            }

            return null;
        }

        /// <summary>
        /// GetText returns the text through a by-reference parameter; InvokeMember writes such
        /// values back into the argument array, so the result is read from param[0] after the call.
        /// </summary>
        private string GetMessageText(object smarterMailMessageObject)
        {
            string text = string.Empty;

            object[] param = new object[] { text };
            smarterMailMessageObject.GetType().InvokeMember("GetText",
                                                            BindingFlags.InvokeMethod,
                                                            null,
                                                            smarterMailMessageObject,
                                                            param);
            return (string)param[0];
        }

        /// <summary>
        /// Combines the mapped flags read from the message's Flags member. When Flags cannot be
        /// read, None is returned after logging; a single unreadable flag only drops that flag,
        /// since IsFlagSet catches its own errors.
        /// </summary>
        private MailMigrator.Core.Entities.IMAPFlags GetMessageFlags(object smarterMailMessageObject)
        {
            MailMigrator.Core.Entities.IMAPFlags mailFlags = MailMigrator.Core.Entities.IMAPFlags.None;

            try
            {
                object imapFlags = smarterMailMessageObject.GetType().InvokeMember("Flags",
                    BindingFlags.GetField | BindingFlags.GetProperty,
                    null,
                    smarterMailMessageObject,
                    null);

                if (imapFlags != null)
                {
                    if (IsFlagSet(imapFlags, MailMigrator.Core.Entities.IMAPFlags.Answered))
                        mailFlags |= MailMigrator.Core.Entities.IMAPFlags.Answered;
                    if (IsFlagSet(imapFlags, MailMigrator.Core.Entities.IMAPFlags.Draft))
                        mailFlags |= MailMigrator.Core.Entities.IMAPFlags.Draft;
                    if (IsFlagSet(imapFlags, MailMigrator.Core.Entities.IMAPFlags.Flagged))
                        mailFlags |= MailMigrator.Core.Entities.IMAPFlags.Flagged;
                    if (IsFlagSet(imapFlags, MailMigrator.Core.Entities.IMAPFlags.Seen))
                        mailFlags |= MailMigrator.Core.Entities.IMAPFlags.Seen;
                    if (IsFlagSet(imapFlags, MailMigrator.Core.Entities.IMAPFlags.Deleted))
                        mailFlags |= MailMigrator.Core.Entities.IMAPFlags.Deleted;
                    if (IsFlagSet(imapFlags, MailMigrator.Core.Entities.IMAPFlags.Forwarded))
                        mailFlags |= MailMigrator.Core.Entities.IMAPFlags.Forwarded;
                    if (IsFlagSet(imapFlags, MailMigrator.Core.Entities.IMAPFlags.MDNSent))
                        mailFlags |= MailMigrator.Core.Entities.IMAPFlags.MDNSent;
                }
                else
                {
                    Logger.Debug("IMAP flags are absent");
                }
            }
            catch (MemberAccessException ex)
            {
                Logger.Warning("SmarterMail API changes detected: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }

            return mailFlags;
        }

        /// <summary>
        /// The ID is read first so excluded messages are skipped before their full text is fetched.
        /// </summary>
        private void DumpMailMessage(object smarterMailMessageObject, string imapFolder, MessageIDList excludeMessageIds, IDumpWriter dumpWriter)
        {
            // Test for this message is in exclude list
            string msgid = GetMessageId(smarterMailMessageObject);
            if (excludeMessageIds.ContainsId(msgid))
                return;

            string src = GetMessageText(smarterMailMessageObject);
            MailMigrator.Core.Entities.IMAPFlags mailFlags = GetMessageFlags(smarterMailMessageObject);
            dumpWriter.DumpFromContents(msgid, imapFolder, mailFlags, src);
        }

        /// <summary>
        /// Yields mailboxes lazily in MailboxNames order; a name for which GetMailbox returns null
        /// throws mid-iteration, after the earlier mailboxes have already been handed out and
        /// processed.
        /// </summary>
        private IEnumerable<object> IterSmarterMailMailboxes(object smarterMailMailboxManagerObject, MailAccount account)
        {
            //Get Mail folder
            IList folders = smarterMailMailboxManagerObject.GetType().InvokeMember("MailboxNames",
                                                                                                BindingFlags.GetProperty,
                                                                                                null,
                                                                                                smarterMailMailboxManagerObject,
                                                                                                null) as IList;
            foreach (var f in folders)
            {
                //get mailbox
                object mailbox = smarterMailMailboxManagerObject.GetType().InvokeMember("GetMailbox",
                                                                                         BindingFlags.InvokeMethod,
                                                                                         null,
                                                                                         smarterMailMailboxManagerObject,
                                                                                         new object[] { f.ToString() });
                if (mailbox != null)
                {
                    yield return mailbox;
                }
                else
                {
                    throw new MailMigratorAccountException(string.Format("Can not create mailboxclass '{0}' for account  {1}"
                        , f, account.UserNameWithDomain));
                }
            }
        }

        /// <summary>
        /// Asks for messages by 1-based index until GetMessage returns null, so the first missing
        /// index ends the mailbox. If index 3 returns null, the iteration stops after two messages,
        /// whatever later indexes would return.
        /// </summary>
        private IEnumerable<object> IterSmarterMailMessages(object smarterMailMailboxObject)
        {
            int messageCount = 1; //the first message in a mailbox has index count = 1

            while (true)
            {
                object message = smarterMailMailboxObject.GetType()
                                                         .InvokeMember("GetMessage",
                                                                      BindingFlags.InvokeMethod,
                                                                      null,
                                                                      smarterMailMailboxObject,
                                                                      new object[] { messageCount });
                if (message == null)
                {
                    break;
                }

                yield return message;
                messageCount++;
            }
        }

        /// <summary>
        /// Derives an IMAP-style folder name: the mailbox Name when readable, else the part of
        /// RootDirectory beyond the manager's Path. Errors from the two attempts are logged only
        /// when neither gave a name. Surrounding backslashes and a leading Mail\ segment are then
        /// removed.
        /// </summary>
        private string GetMailboxFolderName(object smarterMailMailboxManagerObject, object smarterMailMailBox)
        {
            string foldername = null;

            MemberAccessException mailFolderError = null;
            MemberAccessException mailRootFolderError = null;
            Exception mailFolderOther = null;
            Exception mailRootFolderOther = null;

            try
            {
                foldername = smarterMailMailBox.GetType().InvokeMember("Name",
                                                        BindingFlags.GetProperty,
                                                        null,
                                                        smarterMailMailBox,
                                                        null) as string;
            }
            catch (MemberAccessException ex)
            {
                mailFolderError = ex;
            }
            catch (Exception ex)
            {
                mailFolderOther = ex;
            }

            if (foldername == null)
            {
                try
                {
                    // foldername is set only when RootDirectory is longer than Path, else it
                    // stays null.
                    string mailFolderFullName = smarterMailMailBox.GetType().InvokeMember("RootDirectory",
                        BindingFlags.GetProperty,
                        null,
                        smarterMailMailBox,
                        null) as string;

                    string storagePath = smarterMailMailboxManagerObject.GetType().InvokeMember("Path",
                        BindingFlags.GetProperty,
                        null,
                        smarterMailMailboxManagerObject,
                        null) as string;

                    if (mailFolderFullName != null && storagePath != null
                        && mailFolderFullName.Length > storagePath.Length)
                    {
                        foldername = mailFolderFullName.Substring(storagePath.Length);
                    }
                }
                catch (MemberAccessException ex)
                {
                    mailRootFolderError = ex;
                }
                catch (Exception ex)
                {
                    mailRootFolderOther = ex;
                }
            }

            if (foldername == null)
            {
                if (mailFolderError != null)
                {
                    Logger.Warning("SmarterMail API changes detected: {0}", mailFolderError.Message);
                }
                else if (mailFolderOther != null)
                {
                    Logger.Exception(mailFolderOther);
                }

                if (mailRootFolderError != null)
                {
                    Logger.Warning("SmarterMail API changes detected: {0}", mailRootFolderError.Message);
                }
                else if (mailRootFolderOther != null)
                {
                    Logger.Exception(mailRootFolderOther);
                }
            }

            //custom folder from mailbox does contain 'Mail\' in foldername
            if (!string.IsNullOrEmpty(foldername))
            {
                foldername = foldername.Trim('\\');

                string mailFolderPrefix = @"Mail\";

                // The prefix is dropped only when more text follows it: Mail\Sent becomes Sent,
                // while a bare Mail, four characters after trimming, stays Mail.
                if (foldername.Length > mailFolderPrefix.Length
                    && String.Compare(foldername.Substring(0, mailFolderPrefix.Length), mailFolderPrefix, StringComparison.OrdinalIgnoreCase) == 0
                    )
                {
                    foldername = foldername.Substring(mailFolderPrefix.Length);
                    foldername = foldername.Trim('\\');
                }
            }

            return foldername;
        }

        /// <summary>
        /// Parses the headers from an ASCII copy of the text and uses the Date header when it
        /// parses, else the last entry of the Received dates. Any other case falls back to the
        /// local current time.
        /// </summary>
        private DateTime GetMessageDate(string msgtext)
        {
            try
            {
                // ASCII encoding turns each non-ASCII character into a question mark; only header
                // parsing uses this copy, and the appended text keeps its own characters.
                RFC822Reader reader = new RFC822Reader(System.Text.Encoding.ASCII.GetBytes(msgtext));
                var date = reader.DateAsDateTime;
                if (date.HasValue)
                {
                    return date.Value;
                }

                var receivedDates = reader.ReceivedDateAsDateTime;
                if (0 < receivedDates.Count)
                {
                    return receivedDates[receivedDates.Count - 1];
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get message date: {0}", ex.ToString());
            }

            // With this fallback, a restored message without usable dates gets the local time of
            // the restore.
            Logger.Debug("Unable to extract message date from mail headers, use current date instead.");
            return DateTime.Now;
        }

        /// <summary>
        /// Before major 6, SaveState is called with no arguments; from 6 on it is called with a
        /// single true.
        /// </summary>
        private void SaveMailboxState(object mailbox)
        {
            object[] invokeArgs = m_smarterMailVersion.Major < 6 ? null : new object[] { true };

            mailbox.GetType().InvokeMember("SaveState",
                                           BindingFlags.InvokeMethod,
                                           null,
                                           mailbox,
                                           invokeArgs);
        }

        private bool IsVersionSupported()
        {
            try
            {
                int majorVersion;
                Int32.TryParse(GetVersion().Split(',')[1].Split('=')[1].Split('.')[0], out majorVersion);
                //SmarterMail v.100 changed installer and data format
                if (majorVersion >= 100)
                {
                    Logger.Debug("SmarterMail version {0} is not supported", majorVersion);
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Failed to detect SmarterMail version: {0}", e);
            }

            return true;
        }
    }
}

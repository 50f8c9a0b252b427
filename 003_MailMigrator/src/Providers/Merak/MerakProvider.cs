/*
 * Backs up and restores an IceWarp/Merak mail server's mail by reading and writing its on-disk
 * message files, and uses the server's COM objects to find each account's mailbox folder and
 * whether it is an IMAP account. Start must run first: it records the registry key and resolves
 * the COM types that every later lookup relies on. Backup walks the account folder recursively and
 * passes each *.tmp and *.imap file to the dump writer, along with flags read from that folder's
 * imapindex.dat. Restore writes each message as a file into the resolved box folder;
 * RegisterRestoredMessages then rewrites the IMAP flags in the index files. State is shared across
 * instances by a static file-name counter, a cached version and the registry path, and per
 * instance by a cached mail root.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Text;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Dumps;
using MailMigrator.Utils;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Providers.TCP;

namespace MailMigrator.Providers.Merak
{
	public class MerakProvider : BaseProvider, IProvider, IBackupProvider, IRestoreProvider
	{
		#region properties

		/// <summary>
		/// Static and shared by all instances; Start sets it to the first registry key that exists.
		/// If neither key exists it stays null, Start returns before resolving the COM types, and
		/// isApplicable then reports false.
		/// </summary>
		static string s_merakSettingsRegistryPath = null;

		/// <summary>
		/// Type.GetTypeFromProgID returns null for an unregistered ProgID, so any of these three
		/// can stay null; isApplicable checks all of them before the provider is used.
		/// </summary>
		Type apiClass;
		Type accountClass;
		Type domainClass;

		public string GetProviderId() { return "merak"; }

		#endregion

		#region methods

		public override void Start()
		{
			// Checked in order and the first key that opens wins, so when both are present the
			// IceWarp Server key is used.
			string[] subKeys = { @"SOFTWARE\IceWarp\IceWarp Server",
								   @"SOFTWARE\IceWarp\Merak Mail Server"
							   }; //merak10 or merak9
			foreach (var subKey in subKeys)
			{
				using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, false))
				{
					if (registryKey != null)
					{
						s_merakSettingsRegistryPath = subKey;
						break;
					}
				}
			}
			if (s_merakSettingsRegistryPath == null) { return; }

			// GetMerakVersion falls back to 0.0 when the version cannot be read or parsed, so such
			// installs take the MerakCOM branch.
			if(GetMerakVersion().Major < 10)
			{
				apiClass = Type.GetTypeFromProgID("MerakCOM.APIObject");
				accountClass = Type.GetTypeFromProgID("MerakCOM.AccountObject");
				domainClass = Type.GetTypeFromProgID("MerakCOM.DomainObject");
			}
			else
			{
				apiClass = Type.GetTypeFromProgID("IceWarpServer.APIObject");
				accountClass = Type.GetTypeFromProgID("IceWarpServer.AccountObject");
				domainClass = Type.GetTypeFromProgID("IceWarpServer.DomainObject");
			}
		}

		/// <summary>
		/// A missing root is not an error and logs a count of zero. Failures on single messages are
		/// only counted, so the whole tree is walked and the count is logged before one summarizing
		/// exception is raised.
		/// </summary>
		public void DoBackupMessages(MailAccount mailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			bool isImap;
			string root = GetMailAccountFolder(mailAccount, out isImap);
			int messageCount = 0;
			int errorCount = 0;
			if (Directory.Exists(root))
			{
				// A null imapPath marks the account root: its own messages get an empty folder
				// name, and each subfolder is named relative to this root.
				DoBackupMessagesDirectory(root, null, ref messageCount, ref errorCount, mailAccount, dumpWriter, excludeMessageIds);
			}
			MailMigratorLogger.LogMessageCount(messageCount, mailAccount);
			if (errorCount > 0)
			{
				throw new MailMigratorException(string.Format("Errors occured while reading messages for the account {0}.", mailAccount.UserNameWithDomain));
			}
		}

		public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage)
		{
			bool isImap;
			string folder = mailMessage.GetFolderName("/");
			if (string.IsNullOrEmpty(folder))
			{
				folder = "inbox";
			}
			// Also creates the box folder if it is missing; for non-IMAP accounts every folder
			// maps to the account root.
			string path = GetMailAccountBoxFolder(mailAccount, folder, out isImap);

			string fileName = null;
			// With a UID, the file name comes from the UID and the extension follows the account
			// type; an existing file is logged as a duplicate and the message is skipped rather
			// than overwritten.
			if (mailMessage.HasUID)
			{
				fileName = Path.Combine(path, MailMessageFileUtils.GetValidFileNameUID(mailMessage));
				if (isImap)
				{
					fileName += ".imap";
				}
				else
				{
					fileName += ".tmp";
				}
				if (File.Exists(fileName))
				{
					MailMigratorLogger.LogDuplicateMessage(mailMessage, mailAccount);
					return;
				}
			}
			else
			{
				if (fileName == null)
				{
					fileName = Path.Combine(path, GetMessageFileName(isImap));
				}
				// Without a UID, names are generated from the shared counter, which is bumped
				// until an unused name is found. The chosen name without its extension is stored
				// back as the message UID.
				while (File.Exists(fileName))
				{
					m_messageCount++;
					fileName = Path.Combine(path, GetMessageFileName(isImap));
				}
				mailMessage.UID = Path.GetFileNameWithoutExtension(fileName);
			}

			// FileMode.Create would overwrite an existing file, but both branches above return or
			// pick a name that does not exist yet.
			using (FileStream fs = new FileStream(fileName, FileMode.Create))
			{
				fs.Write(mailMessage.BodyContent, 0, mailMessage.BodyContent.Length);
			}

			// Restoring receive date from mail header is needed in Merak for SIEVE rules (domain/user.cfg), app/user/sieve are based on a receive date
			try
			{
				// A missing or unparsable Date header only logs a message, so the file keeps the
				// time it was written.
				DateTime receiveDate = GetDateFromMessageBody(mailMessage.BodyContent);
				File.SetLastWriteTime(fileName, receiveDate);
			}
			catch (Exception e)
			{
				Logger.Exception(e);
				Logger.Info("Failed to restore mail receiving date, the date can be restored incorrectly: {0}", e.Message);
			}
		}

		/// <summary>
		/// The order matters. Flags are merged from the existing index files into the caller's
		/// dictionary before those files are deleted; loading them afterwards would find nothing.
		/// </summary>
		public void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags)
		{
			bool isImap;
			string root = GetMailAccountFolder(mailAccount, out isImap);
			if (isImap)
			{
				LoadAllImapFlags(mailAccount, flags);
			}
			Logger.Debug("Removing mail account '{0}' IMAP index files from '{1}'", mailAccount.UserNameWithDomain, root);
			try
			{
				// Deletes every imapindex.dat in the account tree. A failure here is logged, and
				// registration continues.
				FileUtils.DeleteAllFileEntiresFromTree(root, "imapindex.dat");
			}
			catch (Exception e)
			{
				Logger.Exception(e);
				Logger.Info("Unable to remove some of mail account '{0}' IMAP index files in '{1}'. Reason: {2}", mailAccount.UserNameWithDomain, root, e.Message);
			}

			if (isImap)
			{
				// The IMAP step runs only when the factory's provider is an IMAPProvider;
				// otherwise the flags collected above are never written back.
				IMAPProvider imapProvider = ProviderFactory.Provider_IMAP as IMAPProvider;
				if (imapProvider != null)
				{
					imapProvider.MaxLoginAttempts = 120;
					string[] boxes = imapProvider.LoadFolders(mailAccount).ToArray();
					foreach (string box in boxes)
					{
						string folder = MailMessageFolderUtils.Unpack(box, "/");
						// Matches "Archive" itself or any path under it, ignoring case:
						// "archive/old" is skipped, while "Archives" is processed.
						if ((folder.StartsWith("Archive/", StringComparison.OrdinalIgnoreCase)) || (String.Compare(folder, "Archive", StringComparison.OrdinalIgnoreCase) == 0))
						{
							//We don't need to change Archive flags
							Logger.Debug("Ignoring archive folder '{0}'...", folder);
							continue;
						}
						Logger.Debug("Processing folder '{0}'...", folder);
						// The box is selected over IMAP before its disk folder's imapindex.dat is
						// rewritten. If no index file is present at that point, DoSaveImapFlags
						// logs the read failure and moves on.
						imapProvider.SelectBox(mailAccount, folder);

						root = GetMailAccountBoxFolder(mailAccount, folder, out isImap);
						DoSaveImapFlags(root, flags);
					}
				}
			}
		}

		public void ListMessageIds(MailAccount mailAccount, MessageIDList messageIds)
		{
			bool isImap;
			string root = GetMailAccountFolder(mailAccount, out isImap);
			if (Directory.Exists(root))
			{
				ListMessageIdsDirectory(root, null, messageIds);
			}
		}

		#endregion

		#region Vendor-specific

		/// <summary>
		/// Static, so generated names continue across instances and calls. It starts at 1 and only
		/// grows when a generated name collides with an existing file.
		/// </summary>
		private static int m_messageCount = 1;
		static Version m_merakVersion = null;

		/// <summary>
		/// Cached statically after the first call, including the 0.0 fallback, so a failed read is
		/// never retried. The regex takes the first run of digits that contains at least one dot:
		/// "Server 10.4.5" gives 10.4.5, while a bare "10" does not match and yields 0.0.
		/// </summary>
		private Version GetMerakVersion()
		{
			if (m_merakVersion == null)
			{
				try
				{
					string version = GetVersion();
					if (version == null)
					{
						throw new Exception("Cannot read IceWarp version from registry.");
					}
					Match match = Regex.Match(version, "(\\d+(?:\\.\\d+)+)");
					if (match == null || match.Captures.Count == 0)
					{
						throw new Exception(string.Format("Wrong IceWarp version format in registry: {0}", version));
					}
					m_merakVersion = new Version(match.Captures[0].Value);
				}
				catch (Exception e)
				{
					Logger.Exception(e);
					m_merakVersion = new Version(0, 0);
				}
			}
			return m_merakVersion;
		}

		/// <summary>
		/// Reads the InstallDir value under the key Start chose; it returns null when the key has
		/// gone or the value is absent.
		/// </summary>
		static string GetInstallDir()
		{
			using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(s_merakSettingsRegistryPath))
			{
				return registryKey == null ? null : (string)registryKey.GetValue("InstallDir");
			}
		}

		string m_mailboxDir = null;
		/// <summary>
		/// The result is cached per instance. It tries the C_System_Storage_Dir_MailPath API
		/// property, then C_MailPath, ignoring exceptions from either, and finally falls back to
		/// "&lt;InstallDir&gt;\mail".
		/// </summary>
		private string GetMailDir()
		{
			if (m_mailboxDir != null) { return m_mailboxDir; }

			string mailPath = null;
			object apiInstance = Activator.CreateInstance(apiClass);
			try { mailPath = apiClass.InvokeMember("GetProperty", BindingFlags.InvokeMethod, null, apiInstance, new object[] { "C_System_Storage_Dir_MailPath" }) as string; }
			catch (Exception ex) { Logger.IgnoreException(ex); }
			if (mailPath == null) {
				try { mailPath = apiClass.InvokeMember("GetProperty", BindingFlags.InvokeMethod, null, apiInstance, new object[] { "C_MailPath" }) as string; }
				catch (Exception ex) { Logger.IgnoreException(ex); }
			}
			if (mailPath == null)
			{
				mailPath = GetInstallDir();
				// The fallback requires InstallDir to be an existing directory; otherwise an
				// account exception stops the backup or restore of that account.
				if (mailPath == null || mailPath == string.Empty || !Directory.Exists(mailPath))
				{
					throw new MailMigratorAccountException("Can not find mailbox path (IntstallDir) ");
				}
				if (mailPath != null)
				{
					mailPath = Path.Combine(mailPath, "mail");
				}
			}
			if ((mailPath == null) || (mailPath == string.Empty))
			{
				throw new MailMigratorAccountException("Can not find mailbox path ");
			}
			m_mailboxDir = mailPath;
			return m_mailboxDir;
		}

		/// <summary>
		/// True only when all three COM types resolved and the registry Version value can be read;
		/// any exception is logged at debug level and reported as false.
		/// </summary>
		public bool isApplicable()
		{
			try
			{
				// Check merak COM server object registration
				if (apiClass == null || accountClass == null
					 || domainClass == null)
				{
					return (false);
				}
				return GetVersion() != null;
			}
			catch (Exception e)
			{
				Logger.Debug("MerakMailSrvProvider::Installed: {0}", e.Message);
			}
			return (false);
		}

		public string GetShortTitle()
		{
			return ("MerakMailServer");
		}

		/// <summary>
		/// Returns the raw registry string, which GetMerakVersion parses and GetFullTitle shows as
		/// is.
		/// </summary>
		public string GetVersion()
		{
			using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(s_merakSettingsRegistryPath))
			{
				return registryKey == null ? null : (string)registryKey.GetValue("Version");
			}

		}

		public string GetFullTitle()
		{
			return (string.Format("{0} v.{1}", GetShortTitle(), GetVersion()));
		}

		/// <summary>
		/// Each call creates a new COM domain object. The (bool) cast assumes Open returns a
		/// boolean, and a false result gives null.
		/// </summary>
		protected object OpenDomain(string domainname)
		{
			object domainInstance = null;
			object returnValue = null;
			domainInstance = Activator.CreateInstance(domainClass);
			returnValue = domainClass.InvokeMember("Open", BindingFlags.InvokeMethod, null, domainInstance, new object[] { domainname });
			if (!(bool)returnValue)
			{
				domainInstance = null;
			}
			return domainInstance;
		}

		/// <summary>
		/// Lookup order: if the user's domain opens, the account is tried by user name and then by
		/// full name with domain. Otherwise a standalone account object is opened by user name, and
		/// failing that every domain the API lists is scanned until one opens the user name. Null
		/// means no account was found.
		/// </summary>
		protected object OpenAccount(MailAccount MailAccount)
		{
			object accountInstance = null;
			object domainInstance = OpenDomain(MailAccount.DomainName);
			if (domainInstance != null)
			{
				accountInstance = domainClass.InvokeMember("OpenAccount", BindingFlags.InvokeMethod, null, domainInstance, new object[] { MailAccount.UserName });
				if (accountInstance == null)
				{
					accountInstance = domainClass.InvokeMember("OpenAccount", BindingFlags.InvokeMethod, null, domainInstance, new object[] { MailAccount.UserNameWithDomain });
				}
			}
			else
			{
				bool success = true;
				accountInstance = Activator.CreateInstance(accountClass);
				object returnValue = accountClass.InvokeMember("Open", BindingFlags.InvokeMethod, null, accountInstance, new object[] { MailAccount.UserName });
				if (!(bool)returnValue)
				{
					success = false;
					accountInstance = null;
					object apiInstance = Activator.CreateInstance(apiClass);
					int domainCount = (int)apiClass.InvokeMember("GetDomainCount", BindingFlags.InvokeMethod, null, apiInstance, null);
					string tmpDomainName;
					for (int i = 0; i < domainCount && !success; i++)
					{
						object domain = apiClass.InvokeMember("GetDomain", BindingFlags.InvokeMethod, null, apiInstance, new object[] { i });
						if (domain != null)
						{
							tmpDomainName = (string)domain;
							domainInstance = OpenDomain(tmpDomainName);
							if (domainInstance != null)
							{
								accountInstance = domainClass.InvokeMember("OpenAccount", BindingFlags.InvokeMethod, null, domainInstance, new object[] { MailAccount.UserName });
							}

							if (accountInstance != null)
							{
								success = true;
							}
						}
					}
				}
				if (!success) { accountInstance = null; }
			}
			return (accountInstance);
		}

		private string GetMailAccountFolder(MailAccount MailAccount, out bool IsIMap)
		{
			IsIMap = false;
			string path = GetMailDir();
			object accountInstance = OpenAccount(MailAccount);
			string mailBoxDirectory = string.Empty;
			if (accountInstance != null)
			{
				mailBoxDirectory = (string)accountClass.InvokeMember("GetProperty", BindingFlags.InvokeMethod, null, accountInstance, new object[] { "U_MailBoxPath" });
				int accountType = (int)accountClass.InvokeMember("GetProperty", BindingFlags.InvokeMethod, null, accountInstance, new object[] { "U_AccountType" });
				IsIMap = (accountType == 2) || (accountType == 1); //imap pop imap/pop
			}
			if ((mailBoxDirectory == null) || (mailBoxDirectory == string.Empty))
			{
				path = null;
			}
			else if (Path.IsPathRooted(mailBoxDirectory))
			{
				path = mailBoxDirectory;
			}
			else
			{
				path = Path.Combine(path, mailBoxDirectory);
			}
			if ((path == null) || (path == string.Empty))
			{
				throw new MailMigratorAccountException(string.Format("Can not find mailbox path for account {0} on {1}", MailAccount.UserNameWithDomain, GetFullTitle()));
			}
			return (path);
		}


		private string GetMailAccountBoxFolder(MailAccount MailAccount, string Box, out bool IsIMap)
		{
			// A null, empty or "inbox" box (any case) counts as the inbox.
			bool isInbox = (string.IsNullOrEmpty(Box) || Box.Equals("inbox", StringComparison.OrdinalIgnoreCase));
			string boxPath = GetMailAccountFolder(MailAccount, out IsIMap);
			// Only IMAP accounts use per-folder subdirectories; for other accounts the account
			// root itself is returned.
			if (IsIMap)
			{
				if (isInbox)
				{
					boxPath = Path.Combine(boxPath, "inbox");
				}
				else
				{
					// Imap folder
					string accountRoot = boxPath;
					// An existing "~Box" folder is preferred. Spam and Junk are always created
					// with the tilde; other new folders get a plain name. Both candidates must
					// stay inside the account root, so a box like "../other" is rejected.
					string tildeBoxPath = Path.Combine(boxPath, "~" + Box);
					if (!IsInsideFolder(accountRoot, tildeBoxPath))
					{
						throw new MailMigratorAccountException(string.Format("Invalid mailbox folder name '{0}' for account {1}", Box, MailAccount.UserNameWithDomain));
					}
					if (Directory.Exists(tildeBoxPath))
					{
						return tildeBoxPath;
					}

					if (Box.Equals("spam", StringComparison.OrdinalIgnoreCase) || Box.Equals("junk", StringComparison.OrdinalIgnoreCase))
					{
						Directory.CreateDirectory(tildeBoxPath);
						return tildeBoxPath;
					}


					boxPath = Path.Combine(boxPath, Box);
					if (!IsInsideFolder(accountRoot, boxPath))
					{
						throw new MailMigratorAccountException(string.Format("Invalid mailbox folder name '{0}' for account {1}", Box, MailAccount.UserNameWithDomain));
					}
				}
			}

			// Creating the folder here means a restore into a new box always has a directory to
			// write to.
			if (!Directory.Exists(boxPath))
			{
				Directory.CreateDirectory(boxPath);
			}

			return (boxPath);
		}

		private static bool IsInsideFolder(string basePath, string path)
		{
			string fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Each imapindex.dat line is comma separated, with the UID (lowercased) in field 0 and
		/// integer flags in field 2. Shorter lines are skipped, the first line for a UID wins, and
		/// a non-numeric field 2 is skipped silently. A missing file gives an empty table; for
		/// example, "abc,x,6" maps "abc" to 6.
		/// </summary>
		private Hashtable DoLoadImapFlags(string path)
		{
			var flags = new Hashtable();
			path = Path.Combine(path, "imapindex.dat");
			if (File.Exists(path))
			{
				try
				{
					using (StreamReader sr = new StreamReader(path))
					{
						string line;
						while ((line = sr.ReadLine()) != null)
						{
							string[] fields = line.Split(',');
							if (fields.Length >= 3)
							{
								string uid = fields[0].ToLower();
								if (!flags.Contains(uid))
								{
									try
									{
										flags.Add(uid, int.Parse(fields[2]));
									}
									catch (Exception ex)
									{
										if (!(ex is FormatException))
										{
											Logger.Exception(ex);
										}
									}
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					Logger.Exception(e);
				}
			}
			return flags;
		}

		/// <summary>
		/// Writes a copy to ".new" with field 2 replaced for each UID found in flags;
		/// StringDictionary lookups ignore case. Lines with no entry or fewer than three fields are
		/// copied unchanged. The copy is then swapped in through ".old", and the finally block
		/// removes any leftover ".old" or ".new" file.
		/// </summary>
		private void DoSaveImapFlags(String path, StringDictionary flags)
		{
			string fname = Path.Combine(path, "imapindex.dat");
			try
			{
				using (StreamReader sr = new StreamReader(fname))
				{
					using (StreamWriter sw = new StreamWriter(fname + ".new"))
					{
						String line;
						while ((line = sr.ReadLine()) != null)
						{
							string[] fields = line.Split(',');
							if (fields.Length >= 3)
							{
								string uid = fields[0];
								if (flags.ContainsKey(uid))
								{
									IMAPFlags messageFlags = IMAPFlagsUtils.FlagsFromString(flags[uid]);
									// The flag string is converted to the on-disk bitmask, so any
									// flag that MailMessageFlagsToInt does not map is lost here.
									fields[2] = (MailMessageFlagsToInt(messageFlags)).ToString();
								}
								else
								{
									Logger.Debug("No message #{0} flags in cache", uid);
								}
							}
							line = string.Join(",", fields);
							sw.WriteLine(line);
						}
					}
				}
				if (File.Exists(fname + ".old"))
				{
					File.Delete(fname + ".old");
				}
				File.Move(fname, fname + ".old");
				File.Move(fname + ".new", fname);

			}
			catch (Exception e)
			{
				Logger.Exception(e);
			}
			finally
			{
				if (File.Exists(fname + ".old"))
				{
					File.Delete(fname + ".old");
				}
				if (File.Exists(fname + ".new"))
				{
					File.Delete(fname + ".new");
				}
			}
		}

		private void LoadAllImapFlags(MailAccount mailAccount, StringDictionary flags)
		{
			bool isIMap;
			string root = GetMailAccountFolder(mailAccount, out isIMap);
			if (Directory.Exists(root))
			{
				LoadAllImapFlagsForDirectory(root, mailAccount, flags);
			}
		}

		/// <summary>
		/// Walks the tree depth first and assigns by UID, so a UID that appears in several folders
		/// ends up with the flags from the last folder visited.
		/// </summary>
		private void LoadAllImapFlagsForDirectory(string directory, MailAccount mailAccount,
			StringDictionary flags)
		{
			Hashtable flagsByUid = DoLoadImapFlags(directory);
			foreach (string uid in flagsByUid.Keys)
			{
				flags[uid] = IMAPFlagsUtils.FlagsToString(MailMessageFlagsFromInt((int)flagsByUid[uid]));
			}
			string[] dirs = Directory.GetDirectories(directory);
			foreach (string dir in dirs)
			{
				LoadAllImapFlagsForDirectory(dir, mailAccount, flags);
			}
		}

		/// <summary>
		/// Each folder's index is loaded once and shared by its .tmp and .imap files. The folder
		/// path grows by one segment per level: "&lt;root&gt;\~Sent\Old" is passed as "~Sent\Old".
		/// </summary>
		private void DoBackupMessagesDirectory(string root, string imapPath, ref int msgCount, ref int errCount, MailAccount MailAccount,
			IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			Logger.Debug("Backup folder '{0}'", root);
			var imapFlags = DoLoadImapFlags(root);
			string[] files = Directory.GetFiles(root, "*.tmp");
			if (files.Length > 0)
			{
				DoBackupMessagesFiles(files, imapPath, imapFlags, ref msgCount, ref errCount, MailAccount, dumpWriter,
					excludeMessageIds);
			}
			files = Directory.GetFiles(root, "*.imap");
			if (files.Length > 0)
			{
				DoBackupMessagesFiles(files, imapPath, imapFlags, ref msgCount, ref errCount, MailAccount, dumpWriter,
					excludeMessageIds);
			}
			string[] directories = Directory.GetDirectories(root);
			foreach (string directory in directories)
			{
				if (imapPath == null)
				{
					DoBackupMessagesDirectory(directory, Path.GetFileName(directory), ref msgCount, ref errCount, MailAccount,
						dumpWriter, excludeMessageIds);
				}
				else
				{
					DoBackupMessagesDirectory(directory, Path.Combine(imapPath, Path.GetFileName(directory)), ref msgCount, ref errCount,
						MailAccount, dumpWriter, excludeMessageIds);
				}
			}
		}

		/// <summary>
		/// Bit 2 is Seen, 4 Answered, 8 Flagged, 16 Draft, 32 Deleted, 64 MDNSent and 128
		/// Forwarded; bit 1 and higher bits are ignored. For example, 6 gives Seen|Answered.
		/// </summary>
		private IMAPFlags MailMessageFlagsFromInt(int value)
		{
			IMAPFlags flags = IMAPFlags.None;
			if ((value & 2) != 0)
			{
				flags = (flags | IMAPFlags.Seen);
			}
			if ((value & 4) != 0)
			{
				flags = (flags | IMAPFlags.Answered);
			}
			if ((value & 8) != 0)
			{
				flags = (flags | IMAPFlags.Flagged);
			}
			if ((value & 16) != 0)
			{
				flags = (flags | IMAPFlags.Draft);
			}
			if ((value & 32) != 0)
			{
				flags = (flags | IMAPFlags.Deleted);
			}
			if ((value & 64) != 0)
			{
				flags = (flags | IMAPFlags.MDNSent);
			}
			if ((value & 128) != 0)
			{
				flags = (flags | IMAPFlags.Forwarded);
			}
			return flags;
		}

		/// <summary>
		/// The inverse of MailMessageFlagsFromInt: Seen|Flagged gives 2|8 = 10, and flags outside
		/// the seven mapped ones contribute nothing.
		/// </summary>
		private int MailMessageFlagsToInt(IMAPFlags flags)
		{
			int value = 0;
			if ((flags & IMAPFlags.Seen) != IMAPFlags.None)
			{
				value |= 2;
			}
			if ((flags & IMAPFlags.Answered) != IMAPFlags.None)
			{
				value |= 4;
			}
			if ((flags & IMAPFlags.Flagged) != IMAPFlags.None)
			{
				value |= 8;
			}
			if ((flags & IMAPFlags.Draft) != IMAPFlags.None)
			{
				value |= 16;
			}
			if ((flags & IMAPFlags.Deleted) != IMAPFlags.None)
			{
				value |= 32;
			}
			if ((flags & IMAPFlags.MDNSent) != IMAPFlags.None)
			{
				value |= 64;
			}
			if ((flags & IMAPFlags.Forwarded) != IMAPFlags.None)
			{
				value |= 128;
			}
			return value;
		}

		private void DoBackupMessagesFiles(string[] files, string imapPath, Hashtable imapFlags, ref int msgCount, ref int errCount, MailAccount MailAccount,
			IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			foreach (string fileName in files)
			{
				if (File.Exists(fileName))
				{
					// Counted before the exclusion checks, so skipped files still count toward the
					// logged total and the number given in failure logs.
					msgCount++;
					try
					{
						String key = MailMessageUtils.NormalizeFilename(fileName);
						// A message is skipped if either its normalized file name or its
						// normalized Message-ID is already in the exclude list.
						if (excludeMessageIds.ContainsId(key))
						{
							continue;
						}
						String msgId = MailMessageUtils.GetNormalizedMessageIDFromFile(fileName);
						if (excludeMessageIds.ContainsId(msgId))
						{
							continue;
						}
						using (FileStream fs = new FileStream(fileName, FileMode.Open))
						{
							string folder = "";
							if (!string.IsNullOrEmpty(imapPath))
							{
								// Only the leading tilde of the first segment is removed:
								// "~Sent\Old" becomes "Sent\Old".
								if (imapPath[0] == '~')
								{
									folder = imapPath.Substring(1);
								}
								else
								{
									folder = imapPath;
								}
							}
							// The index key is the lowercased file name up to its first dash:
							// "0001A-00000000.imap" looks up "0001a". A name that starts with a
							// dash keeps its full form.
							string imapIndex = Path.GetFileNameWithoutExtension(fileName).ToLower();
							int dashIndex = imapIndex.IndexOf('-');
							if (dashIndex > 0)
							{
								imapIndex = imapIndex.Substring(0, dashIndex);
							}
							IMAPFlags flags = IMAPFlags.None;
							if (imapFlags.ContainsKey(imapIndex))
							{
								flags = MailMessageFlagsFromInt((int)imapFlags[imapIndex]);
							}

							//skip bad start messages
							fs.Position = 0;
							ArrayList merakLineBytes = new ArrayList(256);
							byte c = 0;
							while (fs.Position < fs.Length && (c = (byte)fs.ReadByte()) != 0x0A)
							{
								merakLineBytes.Add(c);
							}
							if (c == 0x0A)
							{
								string merakLine = new string(Encoding.ASCII.GetChars((byte[])merakLineBytes.ToArray(typeof(byte)), 0, merakLineBytes.Count - 1));
								while (merakLine.StartsWith("0"))
								{
									merakLine = merakLine.Substring(1, merakLine.Length - 1);
								}
								if (merakLine == string.Empty || !key.EndsWith(merakLine.ToLower()))
								{
									fs.Position = 0;
								}
							}

							dumpWriter.DumpFromFile(key, folder, flags, fileName);
						}
					}
					catch (Exception e)
					{
						// The exception is logged with the running count and not rethrown, so the
						// remaining files are still processed.
						MailMigratorLogger.LogMessageBackupFailed(msgCount, MailAccount, e);
						errCount++;
					}
				}
			}
		}

		private string GetMessageBody(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				byte[] binMail = new byte[stream.Length];
				stream.Read(binMail, 0, binMail.Length);
				stream.Close();
				return new string(Encoding.ASCII.GetChars(binMail));
			}
		}

		/// <summary>
		/// Left-pads with zeros up to len; a longer string is returned unchanged.
		/// </summary>
		private string PadWithZeros(string s, int len)
		{
			while (s.Length < len)
			{
				s = "0" + s;
			}
			return s;
		}

		/// <summary>
		/// IMAP names use the counter in hex padded to 5 digits plus "-00000000.imap", and others
		/// use decimal padded to 8 digits plus ".tmp". With counter 26, the IMAP name is the
		/// yyyyMMdd prefix + "0001A-00000000.imap" and the other is the prefix + "00000026.tmp".
		/// </summary>
		private string GetMessageFileName(bool isImap)
		{
			string fileName = DateTime.Today.ToString("yyyyMMdd");
			if (isImap)
			{
				fileName += PadWithZeros(m_messageCount.ToString("X"), 5) + "-00000000.imap";
			}
			else
			{
				fileName += PadWithZeros(m_messageCount.ToString(), 8) + ".tmp";
			}

			return fileName;
		}

		/// <summary>
		/// Walks the same files and folders as the backup and records the same normalized file
		/// names, so these IDs match the keys that DoBackupMessagesFiles checks.
		/// </summary>
		private void ListMessageIdsDirectory(string root, string imapPath, MessageIDList messageIds)
		{
			string[] files = Directory.GetFiles(root, "*.tmp");
			foreach (string file in files)
			{
				messageIds.AddId(MailMessageUtils.NormalizeFilename(file));
			}
			files = Directory.GetFiles(root, "*.imap");
			foreach (string file in files)
			{
				messageIds.AddId(MailMessageUtils.NormalizeFilename(file));
			}
			string[] directories = Directory.GetDirectories(root);
			foreach (string directory in directories)
			{
				if (imapPath == null)
				{
					ListMessageIdsDirectory(directory, Path.GetFileName(directory), messageIds);
				}
				else
				{
					ListMessageIdsDirectory(directory, Path.Combine(imapPath, Path.GetFileName(directory)), messageIds);
				}
			}
		}

		/// <summary>
		/// Takes the first "Date:" text found anywhere in the bytes decoded as ASCII, and keeps the
		/// rest of that line. Trim removes a trailing CR and spaces before the value is parsed.
		/// </summary>
		private DateTime GetDateFromMessageBody(byte[] bodyContent)
		{
			string headerName = "Date:";
			string messageHeader = Encoding.ASCII.GetString(bodyContent);
			int headerIndex = messageHeader.IndexOf(headerName);
			if (headerIndex == -1)
			{
				throw new Exception(@"Cannot find ""Date"" header in the mail");
			}
			int valueStart = headerIndex + headerName.Length;
			int lineEnd = messageHeader.IndexOf("\n", valueStart);
			int count;
			if (lineEnd == -1)
			{
				count = messageHeader.Length - valueStart;
			}
			else
			{
				count = lineEnd - valueStart;
			}

			messageHeader = messageHeader.Substring(valueStart, count).Trim();
			// DateTime.Parse uses the current culture and throws on an unreadable value;
			// DoRestoreMessage catches this and only logs it.
			return DateTime.Parse(messageHeader);
		}


		#endregion
	}
}

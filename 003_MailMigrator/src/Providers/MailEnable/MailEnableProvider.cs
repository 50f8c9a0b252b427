/*
 * Backs up and restores mail stored as .mai files under a MailEnable mail root on disk, with the
 * root located through registry values that are cached in static fields. Backup walks each account
 * folder tree, reads per-folder flag text from _index.xml and hands every message file to an
 * IDumpWriter. Restore writes message bytes into folder files. RegisterRestoredMessages then
 * gathers the existing flags, deletes the index files, selects each folder over IMAP and rewrites
 * the flags into that folder's _index.xml. Start must run before isApplicable can return true,
 * because it resolves the COM type that isApplicable checks.
 */
using System;
using Microsoft.Win32;
using System.Xml;
using System.IO;
using MailMigrator.Utils;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Provider;
using System.Collections.Generic;
using System.Collections.Specialized;
using MailMigrator.Core.Logging;
using MailMigrator.Providers.TCP;


namespace MailMigrator.Providers.MailEnable
{
	public sealed class MailEnableProvider : BaseProvider, IBackupProvider, IRestoreProvider
	{
		const string MAIL_ENABLE_PATH = @"SOFTWARE\Mail Enable\Mail Enable";
		const string MAIL_ENABLE_MAIL_ROOT = @"SOFTWARE\Mail Enable\Mail Enable\connectors\sf";

		public string GetProviderId()
		{
			return "mailenable";
		}

		/// <summary>
		/// Maps lower-cased top-level folder names to dump folder names; a null value means the
		/// folder is skipped, so "contacts" in any letter case is never backed up or listed.
		/// </summary>
		static Dictionary<string, string> s_predifinedImapFoldersMapping = new Dictionary<string, string>();
		/// <summary>
		/// Shared by all instances and never reset: it is the number used for the next generated
		/// importN.mai name during restore.
		/// </summary>
		static int m_messageCount = 1;

		static MailEnableProvider()
		{
			s_predifinedImapFoldersMapping["contacts"] = null;
		}

		public bool isApplicable()
		{
			try
			{
				// mailboxClass is set only by Start, so this is false until Start has resolved the
				// COM ProgID; registry failures are logged and also give false.
				if (mailboxClass == null)
					return false;
				return GetVersion() != null;
			}
			catch (Exception ex)
			{
				Logger.Debug("MailEnableSrvProvider::Installed: {0}", ex.Message);
			}
			return false;
		}

		public string GetShortTitle()
		{
			return "MailEnable";
		}

		public string GetFullTitle()
		{
			return string.Format("{0} v.{1}", GetShortTitle(), GetVersion());
		}

		public string GetVersion()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
			{
				if (key == null)
					return null;
				// Checked in order Enterprise, Professional, then plain Version; the first
				// non-null value wins, and a missing key gives null.
				string version = (string)key.GetValue("Enterprise Version");
				if (version != null)
					return version;
				version = (string)key.GetValue("Professional Version");
				if (version != null)
					return version;
				return (string)key.GetValue("Version");
			}
		}

		Type mailboxClass = null;

		public override void Start()
		{
			mailboxClass = Type.GetTypeFromProgID("MEAOPO.MailBox");
		}

		private void ResetMailboxClass(object mb)
		{
			// Late-bound property sets on the COM mailbox object: the three text properties become
			// empty and the three numeric ones -1.
			mailboxClass.InvokeMember("Host", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
			mailboxClass.InvokeMember("Postoffice", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
			mailboxClass.InvokeMember("RedirectAddress", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
			mailboxClass.InvokeMember("RedirectStatus", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
			mailboxClass.InvokeMember("Size", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
			mailboxClass.InvokeMember("Status", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
		}

		static string s_mailEnableMailRootPath = null;

		private string MailEnableMailRootPath
		{
			get
			{
				if (s_mailEnableMailRootPath == null)
				{
					// Prefers "Mail Root Directory" from the connector key and falls back to "Mail
					// Root" under the main key, throwing only if the main key is missing. A null
					// value is not cached, so the registry is read again on the next access.
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_MAIL_ROOT))
					{
						if (key != null)
							s_mailEnableMailRootPath = (string)key.GetValue("Mail Root Directory");
						else
							using (RegistryKey key2 = Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
							{
								if (key2 != null)
									s_mailEnableMailRootPath = (string)key2.GetValue("Mail Root");
								else
									throw new Exception("Can not get Mail root path");
							}
					}
				}
				return s_mailEnableMailRootPath;
			}
		}

		static string s_mailEnableDataPath = null;

		private string MailEnableDataPath
		{
			get
			{
				if (s_mailEnableDataPath == null)
				{
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
					{
						// Cached for the process like the root path; null when the key or value is
						// absent, in which case GetMailAccountFolder keeps a relative root as it
						// is.
						s_mailEnableDataPath = key != null ? (string)key.GetValue("Data Directory") : null;
					}
				}
				return s_mailEnableDataPath;
			}
		}

		private string GetMailAccountBoxFolder(MailAccount mailAccount, string folderName)
		{
			// A null, empty or "Inbox" name means the Inbox, which must already exist; any other
			// folder is created on demand.
			bool isInbox = string.IsNullOrEmpty(folderName) ||
				folderName.Equals("Inbox", StringComparison.OrdinalIgnoreCase);
			string accountFolder = GetMailAccountFolder(mailAccount);
			string path = Path.Combine(accountFolder, isInbox ? "Inbox" : folderName);
			string accountFolderPrefix = Path.GetFullPath(accountFolder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(path).StartsWith(accountFolderPrefix, StringComparison.OrdinalIgnoreCase))
				throw new Exception(string.Format("Folder {0} of mailbox {1} lies outside the mail account folder",
					folderName, mailAccount.DomainName));
			if (!Directory.Exists(path))
			{
				if (isInbox)
					throw new Exception(string.Format("Mail account folder {0} for mailbox {1} not found",
						path, mailAccount.DomainName));
				else
					Directory.CreateDirectory(path);
			}
			return path;
		}

		private string GetMailAccountFolder(MailAccount mailAccount)
		{
			string root = MailEnableMailRootPath;

			// && binds before ||, so this holds for a root starting with a single backslash or any
			// unrooted root. For example root "\Postoffices" and data directory "C:\ME" give
			// "C:\ME\Postoffices", while a UNC root "\\srv\share" is kept.
			if (root.StartsWith(@"\") && !root.StartsWith(@"\\") || !Path.IsPathRooted(root))
			{
				string emRootFolder = MailEnableDataPath;
				if (emRootFolder != null)
				{
					if (root.StartsWith(@"\"))
						root = root.Substring(1);
					root = Path.Combine(emRootFolder, root);
				}
			}

			string path = Path.Combine(root, mailAccount.DomainName);
			path = Path.Combine(path, @"MAILROOT");
			path = Path.Combine(path, mailAccount.UserName);
			return path;
		}

		private StringDictionary LoadMessageFilesFlags(string path)
		{
			StringDictionary files = new StringDictionary();
			path = Path.Combine(path, "_index.xml");
			if (File.Exists(path))
			{
				try
				{
					using (StreamReader reader = new StreamReader(path))
					{
						XmlTextReader xml = new XmlTextReader(reader);
						// A null resolver stops the reader from fetching any external resources
						// the index refers to.
						xml.XmlResolver = null;
						string currentMailFile = null;
						bool isFlags = false;
						while (xml.Read())
						{
							if (xml.NodeType == XmlNodeType.Element)
							{
								// Reset on every start tag, so only text that comes before any
								// child element of FLAGSTATUS counts, and only while inside an
								// ELEMENT.
								isFlags = false;
								if (xml.Name == "ELEMENT")
								{
									currentMailFile = xml.GetAttribute("ID");
								}
								if (xml.Name == "FLAGSTATUS")
								{
									isFlags = true;
								}
							}
							else if (xml.NodeType == XmlNodeType.EndElement && xml.Name == "ELEMENT")
							{
								currentMailFile = null;
							}
							else if (xml.NodeType == XmlNodeType.Text && isFlags && currentMailFile != null)
							{
								// Several text chunks for one ID are joined with a space; the
								// dictionary keys are the raw ID attribute values.
								if (files.ContainsKey(currentMailFile))
									files[currentMailFile] = files[currentMailFile] + " " + xml.Value;
								else
									files.Add(currentMailFile, xml.Value);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Any read or parse error is swallowed, so the caller gets the flags parsed up
					// to that point, or an empty dictionary.
					Logger.IgnoreException(ex);
				}
			}
			return files;
		}

		private void SaveMessageFlags(string path, StringDictionary flags)
		{
			path = Path.Combine(path, "_index.xml");
			try
			{
				using (StreamReader reader = new StreamReader(path))
				{
					XmlTextReader xml = new XmlTextReader(reader);
					xml.XmlResolver = null;
					using (StreamWriter writer = new StreamWriter(path + ".new"))
					{
						XmlTextWriter xmlWriter = new XmlTextWriter(writer);
						while (xml.Read())
						{
							if (xml.NodeType == XmlNodeType.Element)
							{
								if (xml.Name == "ELEMENT")
								{
									string mailFile = xml.GetAttribute("ID");
									// Lookup key is the ID with no extension, lower-cased, e.g.
									// "ABC12.MAI" gives "abc12".
									mailFile = Path.GetFileNameWithoutExtension(mailFile);
									mailFile = mailFile.ToLowerInvariant();
									xmlWriter.WriteStartElement(xml.Name);
									xmlWriter.WriteAttributes(xml, false);
									if (xml.IsEmptyElement)
										xmlWriter.WriteEndElement();
									else
									{
										// Copies the children of this ELEMENT one node at a time
										// until its end tag. WriteNode and Skip both advance the
										// reader, so the loop always makes progress.
										xml.Read();
										while (xml.NodeType != XmlNodeType.EndElement)
										{
											if (xml.Name == "FLAGSTATUS")
											{
												xmlWriter.WriteStartElement(xml.Name);
												xmlWriter.WriteAttributes(xml, false);
												if (flags.ContainsKey(mailFile) && !string.IsNullOrEmpty(flags[mailFile]))
													xmlWriter.WriteString(flags[mailFile]);
												else
													xmlWriter.WriteString(" ");
												xmlWriter.WriteEndElement();
												xml.Skip();
											}
											else
												xmlWriter.WriteNode(xml, false);
										}
										xmlWriter.WriteEndElement();
									}
								}
								else
								{
									xmlWriter.WriteStartElement(xml.Name);
									xmlWriter.WriteAttributes(xml, false);
									if (xml.IsEmptyElement)
										xmlWriter.WriteEndElement();
								}
							}
							else
								xmlWriter.WriteNode(xml, false);
						}
					}
				}
				// Swap through a .old copy so that a failure between the two moves still leaves an
				// index that the finally block can put back.
				if (File.Exists(path + ".old"))
					File.Delete(path + ".old");
				File.Move(path, path + ".old");
				File.Move(path + ".new", path);
			}
			finally
			{
				// The original index goes back into place when the new one didn't get there.
				if (File.Exists(path + ".old") && !File.Exists(path))
					File.Move(path + ".old", path);
				if (File.Exists(path + ".old"))
					File.Delete(path + ".old");
				if (File.Exists(path + ".new"))
					File.Delete(path + ".new");
			}
		}

		public void DoBackupMessages(MailAccount mailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			foreach (string mailBoxPath in Directory.GetDirectories(GetMailAccountFolder(mailAccount)))
			{
				string mailBoxName = Path.GetFileName(mailBoxPath);

				// Only the top-level folder names go through the mapping; deeper folders keep
				// their disk names.
				if (s_predifinedImapFoldersMapping.ContainsKey(mailBoxName.ToLower()))
					mailBoxName = s_predifinedImapFoldersMapping[mailBoxName.ToLower()];

				if (mailBoxName != null)
					BackupMessageFolder(mailAccount, dumpWriter, mailBoxPath, mailBoxName, excludeMessageIds);
			}
		}

		private void BackupMessageFolder(MailAccount mailAccount, IDumpWriter dumpWriter,
			string path, string imapPath, MessageIDList excludeMessageIds)
		{
			StringDictionary flags = LoadMessageFilesFlags(path);
			foreach (string mailFile in Directory.GetFiles(path, "*.mai"))
			{
				try
				{
					string filename = MailMessageUtils.NormalizeFilename(mailFile);
					// A file is skipped if either its normalized file name or the message ID read
					// from its content is already in the exclusion list.
					if (excludeMessageIds.ContainsId(filename))
						continue;
					string messageId = MailMessageUtils.GetNormalizedMessageIDFromFile(mailFile);
					if (excludeMessageIds.ContainsId(messageId))
						continue;
					IMAPFlags imapFlags = IMAPFlags.None;
					// Flags are looked up by file name with extension, the same form the index ID
					// was stored under.
					if (flags.ContainsKey(Path.GetFileName(mailFile)))
						imapFlags = IMAPFlagsUtils.FlagsFromString(flags[Path.GetFileName(mailFile)]);
					dumpWriter.DumpFromFile(filename, imapPath, imapFlags, mailFile);
				}
				catch (Exception ex)
				{
					// A failing message is logged and the loop continues, so one bad file does not
					// stop the folder.
					Logger.Exception(ex);
					Logger.Error("Failed to backup message of mailbox {0} from file '{1}'. Reason: {2}",
						mailAccount.UserNameWithDomain, mailFile, ex.Message);
				}
			}

			foreach (string subfolderPath in Directory.GetDirectories(path))
			{
				// Child dump paths are joined with the platform separator, e.g. "Inbox" and "Work"
				// give "Inbox\Work".
				BackupMessageFolder(mailAccount, dumpWriter, subfolderPath,
					 Path.Combine(imapPath, Path.GetFileName(subfolderPath)), excludeMessageIds);
			}
		}

		public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage)
		{
			string folderName = GetMailAccountBoxFolder(mailAccount, mailMessage.GetFolderName("/"));
			string mailMessageFile = null;
			if (mailMessage.HasUID)
			{
				mailMessageFile = Path.Combine(folderName, MailMessageFileUtils.GetValidFileNameUID(mailMessage)) + ".mai";
			}
			else
			{
				mailMessageFile = Path.Combine(folderName, GetMessageFileName());
				// The counter is not advanced after use, so the next call starts at the same
				// number and steps past it here. For example, with import1 and import2 present and
				// the counter at 1, the file is import3.mai.
				while (File.Exists(mailMessageFile))
				{
					m_messageCount++;
					mailMessageFile = Path.Combine(folderName, GetMessageFileName());
				}
				// A generated name becomes the message UID so the caller sees which file the
				// message went to.
				mailMessage.UID = Path.GetFileNameWithoutExtension(mailMessageFile);
			}

			// FileMode.Create overwrites an existing file with the same UID name.
			using (FileStream fileStream = new FileStream(mailMessageFile, FileMode.Create))
			{
				fileStream.Write(mailMessage.BodyContent, 0, mailMessage.BodyContent.Length);
			}
		}

		public void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags)
		{
			string folderName = GetMailAccountFolder(mailAccount);
			// Fills the caller's dictionary in place before the index files that hold these flags
			// are deleted below.
			LoadAllImapFlags(mailAccount, flags);
			Logger.Debug("Removing mail account IMAP index files from {0}", folderName);
			try
			{
				FileUtils.DeleteAllFileEntiresFromTree(GetMailAccountFolder(mailAccount), "_index.xml");
			}
			catch (Exception ex)
			{
				Logger.Exception(ex);
				Logger.Error("Unable to remove some of mail account IMAP index files in '{0}'. " +
					"Migrated messages will be inaccessible via IMAP. Reason: {1}", folderName, ex.Message);
			}

			IMAPProvider imap = new IMAPProvider();
			if (imap != null)
			{
				imap.TimeOut = 600;

				foreach (string mailbox in imap.LoadFolders(mailAccount))
				{
					string folder = MailMessageFolderUtils.Unpack(mailbox, "/");
					try
					{
						imap.SelectBox(mailAccount, folder);
					}
					catch (Exception ex)
					{
						// Selection failures for "Public" are skipped without logging; other
						// folders are logged and also skipped.
						if (folder != "Public")
						{
							Logger.Exception(ex);
							Logger.Error("Failed to select folder '{0}' with IMAP. Mail message flags "+
								"could be restored incorrectly for that folder. Reason: {1}", folder, ex.Message);
						}
						continue;
					}

					folderName = GetMailAccountBoxFolder(mailAccount, folder);

					// SaveMessageFlags opens the folder's _index.xml for reading, so a missing
					// index at this point throws out of this method.
					SaveMessageFlags(folderName, flags);

					string fileName = Path.Combine(folderName, "_folder.xml");
					if (File.Exists(fileName))
						File.Delete(fileName);
				}
			}
		}

		private void LoadAllImapFlags(MailAccount mailAccount, StringDictionary flags)
		{
			string emFolder = GetMailAccountFolder(mailAccount);
			foreach (string folderPath in Directory.GetDirectories(emFolder))
			{
				LoadImapFlagsForDirectory(mailAccount, emFolder, flags);
			}
		}

		private void LoadImapFlagsForDirectory(MailAccount mailAccount, string path, StringDictionary flags)
		{
			StringDictionary myFlags = LoadMessageFilesFlags(path);
			foreach (string directoryEntry in myFlags.Keys)
			{
				// Keys are normalized file names, and a later folder overwrites an earlier entry
				// with the same key.
				flags[MailMessageUtils.NormalizeFilename(directoryEntry)] = myFlags[directoryEntry];
			}
			foreach (string subfolderPath in Directory.GetDirectories(path))
			{
				LoadImapFlagsForDirectory(mailAccount, subfolderPath, flags);
			}
		}

		private string GetMessageFileName()
		{
			// For example, a counter of 7 gives "import7.mai".
			return "import" + (m_messageCount.ToString()) + ".mai";
		}

		public void ListMessageIds(MailAccount account, MessageIDList messageIds)
		{
			foreach (string mailBoxPath in Directory.GetDirectories(GetMailAccountFolder(account)))
			{
				string mailBoxName = Path.GetFileName(mailBoxPath);

				if (s_predifinedImapFoldersMapping.ContainsKey(mailBoxName.ToLower()))
					mailBoxName = s_predifinedImapFoldersMapping[mailBoxName.ToLower()];

				if (mailBoxName != null)
					ListFolderMessageIds(account, mailBoxPath, mailBoxName, messageIds);
			}
		}

		private void ListFolderMessageIds(MailAccount account, string path, string imapPath, MessageIDList messageIds)
		{
			// Only normalized file names are added here, unlike backup, which also checks the
			// message ID inside each file.
			foreach (string mailFile in Directory.GetFiles(path, "*.mai"))
			{
				string filename = MailMessageUtils.NormalizeFilename(mailFile);
				messageIds.AddId(filename);
			}

			foreach (string subfolderPath in Directory.GetDirectories(path))
			{
				ListFolderMessageIds(account, subfolderPath,
					 Path.Combine(imapPath, Path.GetFileName(subfolderPath)), messageIds);
			}
		}
	}
}

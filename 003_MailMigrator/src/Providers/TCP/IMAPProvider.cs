/*
 * Backs up each selectable folder of an IMAP mailbox into a dump and restores messages with
 * APPEND, using the line-based client it inherits. Each command carries a tag built from
 * m_commandID. ReadAnswers, CheckAnswer, IsAnswer and CheckGoAhead all match against the tag of
 * the last command sent, so a command's reply has to be read before the next command goes out.
 * Folder names are cached in packed form in m_folders, m_currentFolder picks the folder that count
 * and fetch calls use, and m_folderDelimiter comes from the LIST reply. TryLogin reuses a live
 * session for the same account and logs in again otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Logging;
using MailMigrator.Utils;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Provider;

namespace MailMigrator.Providers.TCP
{
	#region IMAPProvider
	#pragma warning disable 618
	public sealed class IMAPProvider : TCPBackupProvider, IBackupProvider, IRestoreProvider
	{
		public IMAPProvider()
		  : base("localhost", MailMigrator.Providers.TCP.TCPClient.STDPORT_IMAP4)
		{
		}

		#region IBackupProvider Members
		public string GetProviderId()
		{
			return "imap";
		}

		public override string GetShortTitle()
		{
			return "IMAP";
		}
		#endregion

		#region IRestoreProvider Members
		/// <summary>
		/// Any failure clears m_lastMailAccount so the next call logs in again. When a folder was
		/// created, the cache is dropped in finally so the next call reloads it from the server.
		/// </summary>
		public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage)
		{
			bool resetFolders = false;
			TryLogin(mailAccount);

			try
			{
				if (m_folders == null)
				{
					m_folders = LoadFolders();
				}

				string mailFolder = "INBOX";
				String flags = String.Empty;
				String date = String.Empty;

				// The message's stored folder path is rebuilt with this server's delimiter, so
				// restoring to a server with a different separator still maps the hierarchy. It is
				// packed again with that delimiter, as the cached names and FindOrCreateMapFolder want.
				string mapFolderName = mailMessage.GetFolderName(m_folderDelimiter);
				if (!string.IsNullOrEmpty(mapFolderName))
				{
					mailFolder = MailMessageFolderUtils.Pack(mapFolderName, m_folderDelimiter);
				}

				flags = mailMessage.GetFlagsAsString();

				try
				{
					date = mailMessage.GetDate();
				}
				catch (Exception ex)
				{
					Logger.Warning("Cannot get date from mail headers: [{0}].", ex.Message);
				}
				if (date != String.Empty)
				{
					date = "\"" + date + "\" ";
				}

				// When the folder can't be created, the APPEND below goes to INBOX.
				try
				{
					m_currentFolder = FindOrCreateMapFolder(mailFolder, out resetFolders);
				}
				catch (Exception ex)
				{
					Logger.Warning(@"Cannot create IMAP folder '{0}' [{1}].", mailFolder, ex.Message);
					mailFolder = "INBOX";
					m_currentFolder = FindFolder(mailFolder);
				}

				if (flags != String.Empty)
				{
					flags = "(" + flags + ") ";
				}

				// Flags and date each carry their own trailing space, so the command reads APPEND
				// "Box" (F) "D" {120} with both and APPEND "Box" {120} with neither. The braced
				// size comes from GetMessageSize and has to match the bytes the loop below sends.
				SendCommand(string.Format("APPEND {0} {1}{2}{{{3}}}", QuoteString(GetCurrentFolderName(true)), flags, date, GetMessageSize(mailMessage.BodyContent)));
				// The continuation line is read and discarded unless it is the tagged reply that
				// rejects the APPEND. A timeout is only logged, so sending goes on even if the
				// server stays silent.
				CheckGoAhead();

				RFC822Reader bodyReader = new RFC822Reader(mailMessage.BodyContent);
				bodyReader.BeginRead();
				byte[] row;
				// Uses the same reader arguments as GetMessageSize, which keeps the sent bytes
				// equal to the announced literal length.
				while ((row = bodyReader.ReadByteLine(true, false, false)) != null)
				{
					SendBytes(row);
				}
				// This CRLF ends the APPEND command after the literal and is not counted in its
				// size.
				SendLine(String.Empty);
				ReadAnswers("Append message.");
			}
			catch (Exception)
			{
				m_lastMailAccount = null;
				throw;
			}
			finally
			{
				if (resetFolders)
				{
					m_folders = null;
				}
			}			
		}

		/// <summary>
		/// Runs a fresh reader over the body with the same line options as the send loop and sums
		/// the line lengths. An empty body gives 0.
		/// </summary>
		public long GetMessageSize(byte[] bodyContent)
		{
			long Result = 0;
			RFC822Reader bodyReader = new RFC822Reader(bodyContent);
			bodyReader.BeginRead();
			byte[] row;
			while ((row = bodyReader.ReadByteLine(true, false, false)) != null)
			{
				Result += row.Length;
			}
			return Result;
		}

		public void RegisterRestoredMessages(MailAccount mailAccount, System.Collections.Specialized.StringDictionary flags)
		{

		}
		#endregion

		#region IMAPClient
		public void SelectBox(MailAccount MailAccount, string Box)
		{
			TryLogin(MailAccount);
			SendCommand(string.Format("SELECT {0}", QuoteString(Box)));
			ReadAnswers(string.Format("Select \"{0}\" failed.", Box));
		}

		/// <summary>
		/// Makes sure the account's session is live and returns its folders in packed form; the
		/// cached m_folders is left as it is.
		/// </summary>
		public List<string> LoadFolders(MailAccount MailAccount)
		{
			TryLogin(MailAccount);
			return LoadFolders();
		}
		#endregion

		#region ProtocolClient
		/// <summary>
		/// "* OK Server ready" gives the version "Server ready"; any greeting other than OK or
		/// PREAUTH is rejected.
		/// </summary>
		protected override bool GetInstalled(string ServerAnswer)
		{
			if (ServerAnswer.StartsWith(A_OK))
			{
				this.m_VersionString = ServerAnswer.Substring(A_OK.Length, ServerAnswer.Length - A_OK.Length).Trim();
				return true;
			}
			if (ServerAnswer.StartsWith(A_PREAUTH))
			{
				this.m_VersionString = ServerAnswer.Substring(A_PREAUTH.Length, ServerAnswer.Length - A_PREAUTH.Length).Trim();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clears the folder cache and restarts the tags, so the first command is tagged ABCD_2
		/// because SendCommand increments before use. A PREAUTH greeting skips LOGIN. Otherwise
		/// leftover bytes are dropped, and LOGIN is logged with the password masked.
		/// </summary>
		protected override void DoLogin(MailAccount MailAccount)
		{
			m_folders = null;
			m_currentFolder = 0;

			m_commandID = 1;
			base.DoLogin(MailAccount);
			string line = ReadLine();
			if (!IsPreauthString(line))
			{
				EmptyReciveBuffer();
				SendCommandWithAlternativeLog(string.Format("LOGIN {0} {1}", QuoteString(MailAccount.UserNameWithDomain), QuoteString(MailAccount.UserPassword)),
							string.Format("LOGIN {0} {1}", QuoteString(MailAccount.UserNameWithDomain), "*****"));
				ReadAnswers("Login failed");
			}
		}

		/// <summary>
		/// Opens the current folder read-only and parses the untagged EXISTS line: "* 42 EXISTS"
		/// with '*' and EXISTS removed gives 42. A reply without such a line throws.
		/// </summary>
		protected override int DoGetMessagesCount()
		{
			Logger.Debug("Select folder \"{0}\"", GetCurrentFolderName(true));
			SendCommand(string.Format("EXAMINE {0}", QuoteString(GetCurrentFolderName(true))));
			// The UTF-7 decoding is only for the log; a decoding failure costs only a debug entry.
			try
			{
				Logger.Info("Folder {0} is selected for the mailbox {1} on mail server {2}.", System.Text.Encoding.UTF7.GetString(System.Text.Encoding.ASCII.GetBytes(MailMessageFolderUtils.Unpack(GetCurrentFolderName(false)))), LoginAccount.UserName, GetFullTitle());
			}
			catch (Exception e)
			{
				Logger.Debug("IMAP4MailClient::DoGetMessagesCount() UTF-7 encoding: {0}", e.ToString());
			}

			string[] answers = ReadAnswers("Select folder failed.");
			for (int i = 0; i < answers.Length; i++)
			{
				if (answers[i].IndexOf("EXISTS") > 0 && answers[i][0] == '*')
				{
					return int.Parse(answers[i].Replace('*', ' ').Replace("EXISTS", string.Empty).Trim());
				}
			}
			throw new MailMigratorException("Can not determine message count");
		}

		/// <summary>
		/// Runs the base read once per folder, and m_currentFolder selects the folder for
		/// GetCurrentFolderName. Exceptions that IsFatalConnectionException rejects are rethrown at
		/// once. Those it accepts are counted, the loop goes on, and one summary exception is
		/// thrown at the end.
		/// </summary>
		protected override void DoReadMessages(MailAccount MailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			m_folders = LoadFolders();
			for (int i = 0; i < m_folders.Count; i++)
			{
				Logger.Debug("Found folder {0}", m_folders[i]);
			}

			int numOfErrors = 0;

			m_currentFolder = 0;
			while (m_currentFolder < m_folders.Count)
			{
				try
				{
					base.DoReadMessages(MailAccount, dumpWriter, excludeMessageIds);
				}
				catch (Exception E)
				{
					Logger.Exception(E);
					Logger.Warning("IMAP4MailSrvBackupProvider::DoReadMessages: {0}", E.Message);
					if (!IsFatalConnectionException(E))
					{
						throw;
					}
					numOfErrors++;
				}
				m_currentFolder++;
			}
			if (numOfErrors > 0)
			{
				throw new MailMigratorException(string.Format("Error occured while reading messages from the mailbox {0} on mail server {1}.", LoginAccount.UserName, GetFullTitle()));
			}
		}

		protected override void DoListMessagesIds(MailAccount account, MessageIDList messageIDs)
		{
			m_folders = LoadFolders();
			m_currentFolder = 0;
			while (m_currentFolder < m_folders.Count)
			{
				base.DoListMessagesIds(account, messageIDs);
				m_currentFolder++;
			}
		}

		/// <summary>
		/// FETCH is 1-based and MessageNumber 0-based. Reply lines are scanned up to the first
		/// empty line, where the headers end. "Message-ID: &lt;a@b&gt;", matched without case,
		/// gives "&lt;a@b&gt;"; when no such header is found, null goes to NormalizeMessageID.
		/// </summary>
		protected override string RetrieveMessageId(int MessageNumber, MailAccount MailAccount)
		{
			SendCommand(string.Format("FETCH {0} (RFC822)", MessageNumber + 1));
			string msgID_startLine = "message-id:";

			string message_id = null;
			foreach (var row in ReadAnswers("Fetch message failed"))
			{
				if (row == "")
				{
					break;
				}
				if (row.ToLower().StartsWith(msgID_startLine))
				{
					if (row.Length > msgID_startLine.Length) {
						message_id = row.Substring(msgID_startLine.Length + 1).Trim();
					}
				}
            }
			return MailMessageUtils.NormalizeMessageID(message_id);
		}

		/// <summary>
		/// Collects the literal line by line, keeping CRLFs. The untagged first line gives flags
		/// and size. A ")\r\n" line followed by the tagged reply ends the message: those three
		/// bytes are cut, and the message is dumped under the packed folder name unless it is
		/// excluded.
		/// </summary>
		protected override void DoReadMessage(int MessageNumber, MailAccount MailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			SendCommand(string.Format("FETCH {0} (UID FLAGS RFC822)", MessageNumber + 1));
			int RowCount = 0;
			bool InMessageEnd = false;

			MemoryStream messageStream = new MemoryStream();

			int MessageSize = -1;
			int SizeCount = 0;

			IMAPFlags RowFlags = IMAPFlags.None;

			while (true)
			{
				RowCount++;
				byte[] buf = ReadByteLine(false);
				// For "* 3 FETCH (UID 9 FLAGS (\Seen) RFC822 {2048}", the text from '(' up to ')'
				// goes to FlagsFromString, and the digits after RFC822 give 2048. Without RFC822,
				// the digits after BODY are used. Digits that run to the end of the line, or any
				// parse error, leave the size at -1.
				if ((RowCount == 1) && 
					  (buf.Length > 0) &&
					  (buf[0] == 0x2A))
				{
					try
					{
						string RowSt = new string(Encoding.ASCII.GetChars(buf));
						int flgPos = RowSt.IndexOf("FLAGS", 0, RowSt.Length);
						if (flgPos >= 0)
						{
							for (; (flgPos < RowSt.Length) && (RowSt[flgPos] != '('); flgPos++) ;
							int flagsStart = flgPos;
							for (; (flgPos < RowSt.Length) && (RowSt[flgPos] != ')'); flgPos++) ;
							if ((RowSt[flgPos] == ')') &&
								(flagsStart < flgPos))
							{
								RowFlags = IMAPFlagsUtils.FlagsFromString(RowSt.Substring(flagsStart, flgPos - flagsStart));
							}
							Logger.Debug("Message Flags={0}", RowFlags.ToString());
						}

						flgPos = RowSt.IndexOf("RFC822", 0, RowSt.Length);
						if (flgPos < 0)
						{
							flgPos = RowSt.IndexOf("BODY", 0, RowSt.Length);
						}
						else
						{
							flgPos += "RFC822".Length;
						}
						if (flgPos > 0)
						{
							string szString = string.Empty;
							bool digitsFound = false;
							for (; flgPos < RowSt.Length; flgPos++)
							{
								if (char.IsNumber(RowSt, flgPos))
								{
									digitsFound = true;
									szString += RowSt[flgPos];
								}
								else if (digitsFound)
								{
									MessageSize = int.Parse(szString);
									Logger.Debug("Message Len={0}", MessageSize.ToString());
									break;
								}

							}
						}
					}
					catch (Exception E)
					{
						Logger.Debug("Get message length failed: {0}", E.Message);
					}
					Logger.Debug("Start row skipped");
				}
				else
				{
					// The size check stops a ")" line inside the body from ending the message. A
					// line that doesn't end the fetch clears the mark and is kept as data.
					if (InMessageEnd)
					{
						if ((MessageSize < 0) || (SizeCount >= MessageSize))
						{
							if (IsAnswer(buf))
							{
								Logger.Debug("End row found. Check for Ok");
								CheckAnswer(buf, true, "Fetch message failed");
								Logger.Debug("Ok answered");
								messageStream.SetLength(messageStream.Length - 3);
								messageStream.Position = 0;
								byte[] message_data = messageStream.ToArray();
								string msgID = MailMessageUtils.GetNormalizedMessageID(message_data);
								// An excluded message is still read through its tagged reply, so
								// the next command starts on a clean stream.
								if (excludeMessageIds.ContainsId(msgID))
								{
									break;
								}
								Logger.Debug("Dump message");
								dumpWriter.DumpFromContents(msgID, GetCurrentFolderName(false), RowFlags, message_data);
								Logger.Debug("Dump message Ok");
								return;
							}
						}
						InMessageEnd = false;
					}

					// 0x29 is ')'. A line ending in ")\r\n" may close the FETCH response; it is
					// written now and cut later if the tagged reply follows.
					if ((buf.Length >= 3) && (buf[buf.Length - 3] == 0x29))
					{
						InMessageEnd = true;
					}

					messageStream.Write(buf, 0, buf.Length);
					SizeCount += buf.Length;
				}
			}
		}
		#endregion

		#region IMAPProvider
		#region private
		private bool IsPreauthString(string ServerAnswer)
		{
			return ServerAnswer.StartsWith(A_PREAUTH);
		}

		/// <summary>
		/// Takes each name from the end of a "* LIST" line: a quoted name runs back to its opening
		/// quote, an unquoted one back to a space. "* LIST (\HasNoChildren) "/" "Sent Items""
		/// yields "Sent Items" with delimiter "/", taken from the first line that has one. An empty
		/// result becomes INBOX.
		/// </summary>
		private List<string> LoadFolders()
		{
			List<string> Result = new List<string>();
			SendCommand("LIST \"\" *");
			string[] serAns = ReadAnswers("Get folders list failed!");
            m_folderDelimiter = string.Empty;
			for (int i = 0; i < serAns.Length; i++)
			{
				if (serAns[i].StartsWith("* LIST"))
				{
					bool IsNameString = false;
					string row = serAns[i].Trim();
					int pos = row.Length - 1;
					for (; pos >= 0; pos--)
					{
						if (row[pos] == '\"')
						{
							if (pos == (row.Length - 1))
							{
								IsNameString = true;
							}
							else
							{
								pos--;
								break;
							}
						}
						if ((row[pos] == ' ') && !IsNameString)
						{
							break;
						}
					}
					string folderName = row.Substring(pos + 1, row.Length - pos - 1);
                    if (m_folderDelimiter == string.Empty)
                    {
                        string del = string.Empty;
                        IsNameString = false;
                        for (int di = pos; di >= 0; di--)
                        {
                            if (row[di] == '\"')
                            {
                                if (IsNameString)
                                {
                                    break;
                                }
                                else
                                {
                                    IsNameString = true;
                                }
                            }
                            else if (IsNameString)
                            {
                                del = row[di] + del;
                            }
                        }
                        if (del != string.Empty)
                        {
                            m_folderDelimiter = del;
                        }
                        
                    }
					// Searches only the text before the name, so a name containing \Noselect is
					// kept.
					if (row.IndexOf(@"\Noselect", 0, pos, StringComparison.OrdinalIgnoreCase) < 0)
					{
						folderName = MailMessageFolderUtils.Pack(folderName, m_folderDelimiter);
						Result.Add(StringUtils.UnQuoteString(folderName));
					}
				}
			}
			if (Result.Count == 0)
			{
				Result.Add("INBOX");
			}
			return Result;
		}

		/// <summary>
		/// Null becomes "", and a"b becomes "a\"b". CR or LF throws, because a quoted string can't
		/// span lines.
		/// </summary>
		private static string QuoteString(string value)
		{
			if (value == null)
			{
				value = string.Empty;
			}
			if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
			{
				throw new ArgumentException("Quoted string must not contain line breaks.", "value");
			}
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		private void SendCommandWithAlternativeLog(string Command, string LogRecord)
		{
			m_commandID++;
			SendLineWithAlternativeLog(CurrentCommand() + " " + Command, CurrentCommand() + " " + LogRecord);
		}

		/// <summary>
		/// Advances the tag before sending, so CurrentCommand then names the tag whose reply is
		/// awaited.
		/// </summary>
		private void SendCommand(string Command)
		{
			m_commandID++;
			SendLine(CurrentCommand() + " " + Command);
		}

		private string CurrentCommand()
		{
			return string.Format("ABCD_{0}", m_commandID);
		}

		/// <summary>
		/// Consumes the continuation line after an APPEND literal announcement. A tagged reply
		/// refusing the APPEND throws. Any other unexpected reply is logged only when it differs
		/// from the one logged last, so repeated replies don't fill the log.
		/// </summary>
		private void CheckGoAhead()
		{
			try
			{
				string row = ReadLine().Trim();
				if (row.StartsWith("+ go ahead"))
				{
					return;
				}
				else if (row.StartsWith(CurrentCommand() + " "))
				{
					CheckAnswer(row, true, "Append message.");
				}
				else if (m_lastGoAhead == null || m_lastGoAhead != row)
				{
					m_lastGoAhead = row;
					Logger.Debug("Go ahead answer: {0}", row);
				}
			}
			catch (MailMigratorTimeOutException)
			{
				Logger.Debug("Go ahead answer timeout!");
			}
		}

		/// <summary>
		/// Returns every line up to and including the first that starts with the current tag, and
		/// throws unless that line is OK.
		/// </summary>
		private string[] ReadAnswers(string InfoMsg)
		{
			List<string> Result = new List<string>();
			string LastAnswer = CurrentCommand();
			string row;
			do
			{
				row = ReadLine();
				Result.Add(row);
			} while (!row.StartsWith(LastAnswer));
			CheckAnswer(row, true, InfoMsg);
			return Result.ToArray();
		}

		private bool CheckAnswer(byte[] ServerAnswer, bool RaiseError, string InfoMsg)
		{
			return CheckAnswer(new string(Encoding.ASCII.GetChars(ServerAnswer)), RaiseError, InfoMsg);
		}

		/// <summary>
		/// Spaces are stripped first, so "ABCD_3 OK done" becomes "ABCD_3OKdone" and matches
		/// "ABCD_3" + "OK".
		/// </summary>
		private bool CheckAnswer(string ServerAnswer, bool RaiseError, string InfoMsg)
		{
			string SA = ServerAnswer.Replace(" ", string.Empty);
			string OkAnswer = CurrentCommand() + A_OK1;
			bool Ok = SA.StartsWith(OkAnswer);
			if (!Ok && RaiseError)
			{
				if (InfoMsg != null)
				{
					ServerAnswer = string.Format("{0}. Server answer {1}", InfoMsg, ServerAnswer);
				}
				throw new MailMigratorServerException(ServerAnswer);
			}
			return Ok;
		}

		/// <summary>
		/// True only when the line starts with the current tag and is longer than the tag alone.
		/// </summary>
		private bool IsAnswer(byte[] data)
		{
			byte[] answ = Encoding.ASCII.GetBytes(CurrentCommand());
			if (data.Length > answ.Length)
			{
				for (int i = 0; i < answ.Length; i++)
				{
					if (data[i] != answ[i])
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Native unpacks the name with the delimiter into server form. With no list, or an index
		/// out of range, INBOX is used.
		/// </summary>
		private string GetCurrentFolderName(bool Native)
		{
			if (m_folders != null)
			{
				if ((m_currentFolder >= 0) &&
					   (m_currentFolder < m_folders.Count))
				{
					string Result = m_folders[m_currentFolder];
					if (Native)
					{
						Result = MailMessageFolderUtils.Unpack(Result, m_folderDelimiter);
					}
					return Result;
				}
				else
				{
					return "INBOX";
				}
			}
			else
			{
				return "INBOX";
			}
		}

		/// <summary>
		/// Matches the unquoted name against the cached names, ignoring case, and returns -1 when
		/// it isn't found.
		/// </summary>
		private int FindFolder(string folderName)
		{
			if (folderName == null)
			{
				throw new ArgumentNullException("folderName");
			}

			folderName = StringUtils.UnQuoteString(folderName);
			if (m_folders == null ||
				m_folders.Count == 0)
			{
				return -1;
			}

			for (int curInd = 0; curInd < m_folders.Count; curInd++)
			{
				if (String.Compare(m_folders[curInd], folderName, true) == 0)
					return curInd;
			}
			return -1;
		}

		/// <summary>
		/// When the session is still open for the same account, a NOOP probes it, and any failure
		/// leads to a fresh login.
		/// </summary>
		private void TryLogin(MailAccount MailAccount)
		{
			if (m_lastMailAccount == null || (m_lastMailAccount != MailAccount) || !this.Connected)
			{
				this.Login(MailAccount);
				m_lastMailAccount = MailAccount;
			}
			else
			{
				bool noopFailed = false;
				try
				{
					SendCommand("NOOP");
					ReadAnswers("Noop failed!");
				}
				catch (Exception e)
				{
					Logger.IgnoreException(e);
					noopFailed = true;
				}
				if (noopFailed)
				{
					this.Login(MailAccount);
					m_lastMailAccount = MailAccount;
				}
			}
		}

		/// <summary>
		/// Makes sure the parent exists first by recursion, so "A&lt;?FolderDelimiter?&gt;B" with
		/// "/" creates "A" if needed and then "A/B". Each created name is appended to m_folders,
		/// and a refused CREATE throws.
		/// </summary>
		private int FindOrCreateMapFolder(string imapFolder, out bool wasCreated)
		{
			wasCreated = false;
			int folderInd = FindFolder(imapFolder);

			if (folderInd >= 0)
			{
				return folderInd;
			}

			if (imapFolder.IndexOf("<?FolderDelimiter?>") > -1)
			{
				FindOrCreateMapFolder(imapFolder.Substring(0, imapFolder.LastIndexOf("<?FolderDelimiter?>")), out wasCreated);
			}

			wasCreated = true;
			SendCommand(String.Format("CREATE {0}", QuoteString(MailMessageFolderUtils.Unpack(imapFolder, m_folderDelimiter))));
			Logger.Debug("Try to create IMAP folder '{0}'", MailMessageFolderUtils.Unpack(imapFolder, m_folderDelimiter));
			ReadAnswers("Create folder failed.");
			m_folders.Add(imapFolder);
			return FindFolder(imapFolder);
		}
		#endregion

		/// <summary>
		/// Packed names indexed by m_currentFolder; null makes the next user load them again.
		/// </summary>
		private List<string> m_folders = null;
		private int m_commandID = 0;

		private int m_currentFolder = 0;

		/// <summary>
		/// Empty when no LIST line yielded a delimiter.
		/// </summary>
		private string m_folderDelimiter = null;

		private const string A_OK = "* OK";
		private const string A_PREAUTH = "* PREAUTH";
		private const string A_OK1 = "OK";

		private string m_lastGoAhead = null;
		/// <summary>
		/// Null makes the next TryLogin log in.
		/// </summary>
		private MailAccount m_lastMailAccount = null;
		#endregion
	}
	#pragma warning restore 618
	#endregion
}

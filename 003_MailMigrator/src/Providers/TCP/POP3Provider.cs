/*
 * Backs up a POP3 mailbox: logs in with USER and PASS, counts messages with STAT, and downloads
 * each one with RETR until its terminating dot line. Every reply is checked for "+OK", and
 * anything else raises a server exception. Messages have no folder or flags, so they are dumped
 * with an empty folder name and no flags.
 */
using System;
using System.IO;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;

namespace MailMigrator.Providers.TCP
{
    #region POP3Provider
    #pragma warning disable 618
    public class POP3Provider : TCPBackupProvider, IBackupProvider
    {
        const string A_OK = "+OK";

        public POP3Provider()
          : base("localhost", MailMigrator.Providers.TCP.TCPClient.STDPORT_POP3)
        {
        }

        #region IBackupProvider Members
        public string GetProviderId()
        {
            return "pop3"; 
        }
        public override string GetShortTitle()
        {
            return "POP3";
        }
        #endregion

        #region ProtocolClient
		protected override bool GetInstalled(string ServerAnswer)
		{
			if (ServerAnswer.StartsWith(A_OK))
			{
				this.m_VersionString = ServerAnswer.Substring(A_OK.Length, ServerAnswer.Length - A_OK.Length).Trim();
				return true;
			}
			return false;
		}

		/// <summary>
		/// The greeting is checked and any extra bytes dropped before USER. PASS is logged masked,
		/// and any non-OK reply throws.
		/// </summary>
		protected override void DoLogin(MailAccount MailAccount)
		{
			base.DoLogin(MailAccount);
			ReadAnswer(true, "Server helo failed");
			EmptyReciveBuffer();

			SendLine(string.Format("USER {0}", MailAccount.UserNameWithDomain));
			ReadAnswer(true, "User name failed");

			SendLineWithAlternativeLog(string.Format("PASS {0}", MailAccount.UserPassword), "PASS *****");
			ReadAnswer(true, "Login failed");
		}

        protected override void DoLogout()
        {
            SendLine("QUIT");
            EmptyReciveBuffer();
            base.DoLogout();
        }

		/// <summary>
		/// "+OK 5 1200" splits into words, and the second word gives 5.
		/// </summary>
		protected override int DoGetMessagesCount()
		{
			SendLine("STAT");
			return int.Parse(ParseAnswer(ReadAnswer(true, "Get message count failed"))[1]);
		}

		/// <summary>
		/// RETR is 1-based. "+OK 1200 octets" gives the size, and a parse failure leaves -1. A
		/// ".\r\n" line (length 3, starting with '.') ends the message only once the counted bytes
		/// reach the size, or when the size is unknown.
		/// </summary>
		protected override void DoReadMessage(int MessageNumber, MailAccount MailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			SendLine(string.Format("RETR {0}", MessageNumber + 1));
			string[] AnswSt = ParseAnswer(ReadAnswer(true, "Read message failed"));
			int messageSize = -1;
			try
			{
				messageSize = int.Parse(AnswSt[1]);
			}
			catch(Exception E)
			{
				Logger.Debug("Get message length failed: {0}", E.Message);
			}

			int SizeCount = 0;
			MemoryStream mstream = new MemoryStream();
			while (true)
			{
				byte[] row = ReadByteLine(false);
				if ((messageSize < 0) ||
					 (SizeCount >= messageSize))
				{
					if ((row.Length == 3) && (row[0] == 0x2E))
					{
						Logger.Debug("End row found.");
						mstream.Position = 0;
						byte[] message_data = mstream.ToArray();
						string msgID = MailMessageUtils.GetNormalizedMessageID(message_data);
						// An excluded message is read to its end but not dumped.
						if(excludeMessageIds.ContainsId(msgID))
						{
							break;
						}
						Logger.Debug("Dump message");
						dumpWriter.DumpFromContents(msgID, "", IMAPFlags.None, message_data);
						Logger.Debug("Dump message Ok");
						break;
					}
				}
				mstream.Write(row, 0, row.Length);
				SizeCount += row.Length;
			}
			Logger.Debug("Input message Len = {0}, internal count = {1}", messageSize, SizeCount);
		}
		#endregion

		#region POP3Provider
		#region Private
		private string ReadAnswer(bool Check, string InfoMsg)
		{
			string Result = ReadLine();
			if (Check)
			{
				CheckAnswer(Result, true, InfoMsg);
			}
			return Result;
		}

		private bool CheckAnswer(string ServerAnswer, bool RaiseError, string InfoMsg)
		{
			bool Result = ServerAnswer.StartsWith(A_OK);
			if (!Result && RaiseError)
			{
				if (InfoMsg != null)
				{
					ServerAnswer = string.Format("{0}. Server answer {1}", InfoMsg, ServerAnswer);
				}
				throw new MailMigratorServerException(ServerAnswer);
			}
			return Result;
		}

		/// <summary>
		/// Splits on single spaces, so two spaces in a row give an empty entry.
		/// </summary>
		private string[] ParseAnswer(string SeverAnswer)
		{
			return SeverAnswer.Split(new char[] { ' ' });
		}
		#endregion
		#endregion
	}
	#pragma warning restore 618
	#endregion

}

/*
 * Restores messages by delivering each one to an SMTP server as new mail for the account being
 * restored. DoRestoreMessage first runs CheckAccount. That resets or reopens the inherited
 * connection, sends HELO and checks the mailbox with VRFY. It then sends MAIL FROM, RCPT TO and
 * DATA, streams the message lines and ends with a lone dot. After each command, CheckAnswer reads
 * one reply line and throws MailMigratorServerException unless it starts with the expected code.
 * DoConnect and DoDisconnect add the greeting check and QUIT around the base TCP connection.
 */
namespace MailMigrator.Providers.TCP
{
    using System;
    using System.Linq;
    using System.Collections.Specialized;
    using MailMigrator.Core.Entities;
    using MailMigrator.Core.Dumps;
    using MailMigrator.Core.Exceptions;
    using MailMigrator.Utils;
    using MailMigrator.Core.Logging;
    using MailMigrator.Core.Provider;

    /// <summary>
    /// This class provide SMTP client access
    /// </summary>
    public class SMTPProvider : TCPProvider, IRestoreProvider
    {
        /// <summary>
        /// Reply codes are matched as prefixes of the reply line: 220 for the greeting, 354 for
        /// ready to receive DATA content, and 250 for success. VRFY also accepts 551 as a pass.
        /// </summary>
        const string A_220 = "220";
        const string A_354 = "354";
        const string A_250 = "250";
        const string A_551 = "551";

        public SMTPProvider()
            : base("localhost", MailMigrator.Providers.TCP.TCPClient.STDPORT_SMTP)
        {
        }

        public string GetProviderId()
        {
            return "smtp";
        }

        public override string GetShortTitle()
        {
            return "SMTP";
        }

        /// <summary>
        /// If the account check returns false, this throws MailMigratorAccountException before any
        /// mail command is sent. Any later server error escapes as an exception and the message is
        /// not delivered.
        /// </summary>
        public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage)
        {
            if (!CheckAccount(mailAccount))
            {
                throw new MailMigratorAccountException("CheckAccount failed");
            }

            RFC822Reader reader = new RFC822Reader(mailMessage.BodyContent);

            Logger.Debug("Try get From");

            string from = reader.From;
            int iA = from.IndexOf('<');
            int iZ = from.IndexOf('>');

            if ((iA >= 0 && iZ < 0) || (iZ > 0 && iA < 0) || iA > iZ)
            {
                from = String.Empty;
            }
            else if (iA >= 0 && iZ > 0)
            {
                from = from.Substring(iA + 1, iZ - iA - 1);
            }

            // An empty result falls back to the account's own address as sender. This includes
            // "<>", where iA is 0 and iZ is 1, so the cut has length 0.
            if (from == String.Empty)
            {
                from = mailAccount.UserNameWithDomain;
            }

            from = "<" + from + ">";

            string MailFrom = String.Format("MAIL FROM:{0}", from);

            Logger.Debug("Send From '{0}'", MailFrom);

            SendLine(MailFrom);
            CheckAnswer();

            Logger.Debug("From Ok");

            // The recipient is always the account being restored, not the message's original
            // recipients, and the full address is tried first.
            string RcptTo = String.Format("RCPT TO:<{0}>", mailAccount.UserNameWithDomain);

            Logger.Debug("Rcpt with domain '{0}'", RcptTo);

            SendLine(RcptTo);

            try
            {
                CheckAnswer();
            }
            catch (Exception ex)
            {
                Logger.Debug("RCPT with domain failed: {0}", ex.ToString());

                // A second RCPT with the plain user name is tried only when it differs from the
                // full address. Otherwise, or if that also fails, the error becomes
                // MailMigratorAccountException.
                if (mailAccount.UserName != mailAccount.UserNameWithDomain)
                {
                    RcptTo = String.Format("RCPT TO:<{0}>", mailAccount.UserName);

                    Logger.Debug("Rcpt with UserName '{0}'", RcptTo);

                    SendLine(RcptTo);
                    try
                    {
                        CheckAnswer();
                    }
                    catch (Exception ex2)
                    {
                        Logger.Debug("RCPT with UserName failed: {0}", ex2.ToString());

                        throw new MailMigratorAccountException("RCPT failed", ex2);
                    }
                }
                else
                {
                    throw new MailMigratorAccountException("RCPT failed", ex);
                }
            }

            Logger.Debug("Rcpt Ok");

            Logger.Debug("Data ");

            SendLine("DATA");

            CheckAnswer(A_354);

            Logger.Debug("Data Ok");
            Logger.Debug("Send body");

            // The handle from BeginRead must go back to EndRead. The finally block releases it
            // even if sending a line throws.
            int readId = reader.BeginRead();

            try
            {
                byte[] buf;
                while ((buf = reader.ReadByteLine(true, false, false)) != null)
                {
                    SendBytes(buf);
                }
            }
            finally
            {
                reader.EndRead(readId);
            }

            // A line holding only a dot ends the message content, and the 250 reply confirms the
            // server took it.
            SendLine(".");
            CheckAnswer();

            Logger.Debug("Send body Ok");
        }

        public void ListMessageIds(MailAccount mailAccount, MessageIDList messageIds)
        {
            // we don't need MessagesIds
        }

        public void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags)
        {
            // we don't need Register restored messages
        }

        /// <summary>
        /// Recognises an SMTP server by a greeting starting with 220 and keeps the rest as version
        /// text; "220 mail ready" gives "mail ready". The background probe in TCPProvider calls
        /// this.
        /// </summary>
        protected override bool GetInstalled(string ServerAnswer)
        {
            if (ServerAnswer.StartsWith(A_220))
            {
                m_VersionString = ServerAnswer.Substring(A_220.Length, ServerAnswer.Length - A_220.Length).Trim();
                return true;
            }
            else
                return false;
        }

        protected override void DoConnect()
        {
            base.DoConnect();

            // The buffer is emptied after the 220 check so later CheckAnswer calls read replies to
            // their own commands, not leftover greeting text.
            CheckAnswer(A_220);

            EmptyReciveBuffer();
        }

        protected override void DoDisconnect()
        {
            Logger.Debug("Quit ");

            // The reply to QUIT is not checked; the socket is closed whatever the server answers.
            SendLine("QUIT");
            EmptyReciveBuffer();

            base.DoDisconnect();
        }

        private void CheckAnswer()
        {
            CheckAnswer(A_250);
        }

        /// <summary>
        /// Matching is by prefix, so both "250 OK" and "250-more" pass when "250" is expected.
        /// </summary>
        private void CheckAnswer(string waitanswer)
        {
            string Answer = ReadLine();

            if (!Answer.StartsWith(waitanswer))
                throw new MailMigratorServerException("Error! Server answer " + Answer);
        }

        private void CheckAnswer(string[] waitanswer)
        {
            string Answer = ReadLine();

            for (int i = 0; i < waitanswer.Length; i++)
                if (Answer.StartsWith(waitanswer[i]))
                    return;

            throw new MailMigratorServerException("Error! Server answer " + Answer);
        }

        /// <summary>
        /// Prepares the shared connection for a new message and checks that the server knows the
        /// mailbox. It returns false when VRFY fails for both address forms. Connection or HELO
        /// failures throw, and CheckAccount turns them into false.
        /// </summary>
        private bool DoCheckAccount(MailAccount MailAccount)
        {
            // An open connection is reused after RSET clears any half-finished transaction. If
            // RSET fails, the connection is dropped so CheckConnected below opens a new one.
            if (Connected)
            {
                try
                {
                    Logger.Debug("Reset");
                    EmptyReciveBuffer();
                    SendLine("RSET");
                    CheckAnswer();
                }
                catch (Exception ex)
                {
                    Logger.Debug("Can not reset: {0}", ex.ToString());
                    Disconnect();
                }
            }


            CheckConnected(true);

            string Line;

            Line = String.Format("HELO {0}", System.Environment.MachineName);

            Logger.Debug("Say hello '{0}'", Line);

            SendLine(Line);
            CheckAnswer();
            // Emptying the buffer keeps any extra HELO reply text from being read as the VRFY
            // reply.
            EmptyReciveBuffer();

            Logger.Debug("Hello Ok");

            Line = String.Format("VRFY {0}", MailAccount.UserNameWithDomain);

            Logger.Debug("Vrfy with domain '{0}'", Line);

            SendLine(Line);

            try
            {
                CheckAnswer(new String[] { A_250, A_551 });
            }
            catch (Exception ex)
            {
                Logger.Debug("Vrfy with domain failed: {0}", ex.Message);

                if (MailAccount.UserName != MailAccount.UserNameWithDomain)
                {
                    Line = String.Format("VRFY {0}", MailAccount.UserName);

                    Logger.Debug("Vrfy with UserName '{0}", Line);

                    SendLine(Line);

                    try
                    {
                        CheckAnswer(new String[] { A_250, A_551 });
                    }
                    catch (Exception ex2)
                    {
                        Logger.Debug("Vrfy with UserName failed: {0}", ex2.Message);
                        return false;
                    }
                }
                else
                {

                    return false;
                }
            }


            Logger.Debug("Vrfy ok");

            return true;
        }

        /// <summary>
        /// A null account throws ArgumentNullException outside the try, so it reaches the caller.
        /// Every other failure is logged and reported as false.
        /// </summary>
        private bool CheckAccount(MailAccount MailAccount)
        {
            if (MailAccount == null)
            {
                throw new ArgumentNullException("MailAccount");
            }

            try
            {
                Logger.Debug("MailProvider::CheckAccount {0} on Provider {1}", MailAccount.UserNameWithDomain, GetFullTitle());

                return DoCheckAccount(MailAccount);
            }
            catch (Exception ex)
            {
                Logger.Debug("MailProvider::CheckAccount: {0}", ex.ToString());
            }


            return false;
        }

    }
}

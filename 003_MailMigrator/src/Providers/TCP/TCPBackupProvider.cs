/*
 * Provides the login, logout and per-message loop shared by providers that read a mailbox over
 * TCP. DoBackupMessages and ListMessageIds both log in, then keep the account in LoginAccount
 * while a virtual hook runs. Afterwards they log out and clear the account, even if logout throws.
 * Subclasses supply DoGetMessagesCount, DoReadMessage and RetrieveMessageId, which throw
 * NotImplementedException here, and may extend DoLogin and DoLogout. Messages are addressed by
 * number, from 0 up to the count minus 1.
 */
using System;
using System.Threading;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Logging;

namespace MailMigrator.Providers.TCP
{
    public abstract class TCPBackupProvider : TCPProvider
    {
        /// <summary>
        /// Set only between a successful Login and the end of logout, so a DoLogin override sees
        /// null here.
        /// </summary>
        private MailAccount m_loginAccount = null;
        /// <summary>
        /// Defaults to one attempt. With 0 or less, Login makes no attempt and returns without
        /// logging in.
        /// </summary>
        private int m_maxLoginAttempts = 1;

        public TCPBackupProvider(String ServerName, UInt16 ServerPort)
            : base(ServerName, ServerPort)
        {
        }

        public int MaxLoginAttempts
        {
            set
            {
                m_maxLoginAttempts = value;
            }
        }

        public void DoBackupMessages(MailAccount MailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            // Login runs before the try, so a failed login skips DoLogout and never sets the
            // account.
            Login(MailAccount);
            try
            {
                m_loginAccount = MailAccount;
                DoReadMessages(MailAccount, dumpWriter, excludeMessageIds);
            }
            finally
            {
                try
                {
                    DoLogout();
                }
                finally
                {
                    m_loginAccount = null;
                }
            }
        }

        public void ListMessageIds(MailAccount account, MessageIDList messageIDs)
        {
            Login(account);
            try
            {
                m_loginAccount = account;

                DoListMessagesIds(account, messageIDs);

            }
            finally
            {
                try
                {
                    DoLogout();
                }
                finally
                {
                    m_loginAccount = null;
                }
            }
        }
        protected MailAccount LoginAccount
        {
            get
            {
                return m_loginAccount;
            }
        }

        /// <summary>
        /// Each attempt first disconnects so DoLogin starts on a fresh connection. With
        /// MaxLoginAttempts set to 3, failures on attempts 0 and 1 are each followed by a
        /// one-second pause, and a failure on attempt 2 is thrown.
        /// </summary>
        protected void Login(MailAccount MailAccount)
        {
            for (int i = 0; i < m_maxLoginAttempts; i++)
            {
                try
                {
                    Disconnect();
                    DoLogin(MailAccount);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                    Logger.Debug("Cannot conect to mail server {0}. Authentication for mailbox {1} failed. Reason: {2}",
                            GetFullTitle(), MailAccount.UserNameWithDomain, ex.Message);

                    if (i < m_maxLoginAttempts - 1)
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        // Connect errors are rethrown with their own type. Every other final error
                        // is wrapped in MailMigratorAccountException, with the original as inner
                        // exception.
                        if (ex is MailMigratorConnectException)
                        {
                            throw;
                        }
                        else
                        {
                            throw new MailMigratorAccountException(String.Format("Cannot conect to mail server {0}. Authentication for mailbox {1} failed. Reason: {2}",
                                GetFullTitle(), MailAccount.UserNameWithDomain, ex.Message), ex);
                        }
                    }
                }
            }
        }

        protected virtual void DoLogin(MailAccount MailAccount)
        {
            // Reconnects if needed, or throws MailMigratorConnectException when the server cannot
            // be reached.
            CheckConnected(true);
        }

        protected virtual void DoLogout()
        {
            Disconnect();
        }

        protected virtual void DoListMessagesIds(MailAccount account, MessageIDList messageIDs)
        {
            int messageCount = DoGetMessagesCount();

            for (int i = 0; i < messageCount; i++)
            {
                string msgId = RetrieveMessageId(i, account);
                // A null id is skipped, so the list can hold fewer ids than there are messages.
                if (msgId != null)
                {
                    messageIDs.AddId(msgId);
                }
            }
        }

        protected virtual void DoReadMessages(MailAccount MailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            int messageCount = 0;
            // A failure to get the count is wrapped as an account error, which stops the backup
            // before any message is read.
            try
            {
                messageCount = DoGetMessagesCount();
            }
            catch (Exception ex)
            {
                Logger.Debug("TCPMailSrvBackupProvider::DoGetMessagesCount: {0}", ex.ToString());
                throw new MailMigratorAccountException(String.Format("Error when getting message count for {0}", MailAccount.UserNameWithDomain), ex);
            }

            MailMigratorLogger.LogMessageCount(messageCount, LoginAccount);

            int failedCount = 0;

            // i advances only after a read succeeds or a failure is counted. Every other path
            // throws, so no message number is read twice.
            for (int i = 0; i < messageCount;)
            {
                try
                {
                    Logger.Debug("Start read message number {0}", i);

                    DoReadMessage(i, MailAccount, dumpWriter, excludeMessageIds);

                    Logger.Debug("End read message number {0}", i.ToString());

                    ++i;
                }
                catch (Exception ex)
                {
                    MailMigratorLogger.LogMessageBackupFailed(i, LoginAccount, ex);

                    // Despite its name, IsFatalConnectionException is true for everything except
                    // connect and timeout errors. Those two and an account error are rethrown at
                    // once; any other error is counted and reading continues.
                    if (!IsFatalConnectionException(ex))
                    {
                        throw;
                    }

                    if (ex is MailMigratorAccountException)
                    {
                        throw;
                    }

                    ++failedCount;
                    ++i;
                }
            }

            // Messages that failed one by one are reported together after the rest were read, for
            // example "2 out of 10 messages have error".
            if (failedCount > 0)
            {
                throw new MailMigratorException(String.Format("{0} out of {1} messages have error while reading messages from the mailbox {2} on mail server {3}.",
                    failedCount, messageCount, LoginAccount.UserName, GetFullTitle()));
            }
        }

        protected bool IsFatalConnectionException(Exception e)
        {
            return !(e is MailMigratorConnectException) && !(e is MailMigratorTimeOutException);
        }

        protected virtual int DoGetMessagesCount()
        {
            throw new NotImplementedException();
        }

        protected virtual void DoReadMessage(int MessageNumber, MailAccount MailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            throw new NotImplementedException();
        }

        protected virtual String RetrieveMessageId(int MessageNumber, MailAccount MailAccount)
        {
            throw new NotImplementedException();
        }
    }
}

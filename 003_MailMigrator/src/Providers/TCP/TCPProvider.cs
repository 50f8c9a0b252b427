/*
 * Base for providers that talk to a mail server over one TCPClient connection. Host, port and
 * timeout are kept as strings in a ProviderParameters set, and the ServerName, ServerPort and
 * TimeOut properties parse them on every read. Start launches a background thread that opens a
 * separate probe connection and passes the server's first line to the subclass's GetInstalled.
 * isApplicable and GetVersion wait for that thread before reading its results. Session work goes
 * through Connect or CheckConnected, the DoConnect and DoDisconnect hooks that subclasses extend,
 * and send and read helpers that log each line.
 */
using System;
using System.Threading;
using MailMigrator.Utils;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Exceptions;

namespace MailMigrator.Providers.TCP
{
    /// <summary>
    /// This class provide TCP client access
    /// </summary>
    public abstract class TCPProvider : BaseProvider
    {
        #region Const

        static String HOST_PARAMETER = "host";
        static String PORT_PARAMETER = "port";
        static String TIMEOUT_PARAMETER = "timeout";

        #endregion

        #region Member

        /// <summary>
        /// Written by the probe thread and read only after WaitTryConnect has joined it. It stays
        /// false if the probe fails or never runs.
        /// </summary>
        private bool m_installed;
        private Thread m_waitThread;
        /// <summary>
        /// Set by a subclass's GetInstalled during the probe. While null, GetVersion falls back to
        /// DisplayTitle.
        /// </summary>
        protected String m_VersionString;

        #endregion

        public abstract String GetShortTitle();


        /// <summary>
        /// Holds the actual host, port and timeout values; the properties below read and write
        /// through it.
        /// </summary>
        private ProviderParameters m_parameters = new ProviderParameters(new ProviderParameter[] { 
            new ProviderParameter(HOST_PARAMETER, "Host to connect to"),
            new ProviderParameter(PORT_PARAMETER, "TCP port to connect to"),
            new ProviderParameter(TIMEOUT_PARAMETER, "TCP timeout")
        });
        private TCPClient m_tcpClient = null;


        public TCPProvider(String ServerName, UInt16 ServerPort)
        {
            m_tcpClient = new TCPClient();
            this.ServerName = ServerName;
            this.ServerPort = ServerPort;
            this.TimeOut = 60;
        }

        /// <summary>
        /// Get a flag indicate if provider is ok
        /// </summary>
        /// <returns>Flag</returns>
        public bool isApplicable()
        {
            // Blocks until the probe thread started by Start has finished. Without a Start call it
            // returns at once, and the result is false.
            WaitTryConnect();
            
            return m_installed;
        }

        /// <summary>
        /// Get provider version
        /// </summary>
        /// <returns>The version</returns>
        public string GetVersion()
        {
            WaitTryConnect();

            if (m_VersionString != null)
                return m_VersionString;
            else
                return DisplayTitle;
        }

        /// <summary>
        /// Get full title for the provider
        /// </summary>
        /// <returns></returns>
        public string GetFullTitle()
        {
            return ServerName + ":" + ServerPort.ToString();
        }

        public string DisplayTitle
        {
            get
            {
                return ServerDescription;
            }
        }

        /// <summary>
        /// Start provider
        /// </summary>
        public override void Start()
        {
            TryConnect();
        }

        /// <summary>
        /// Shutdown provider
        /// </summary>
        public override void Shutdown()
        {
            Disconnect();
        }

        /// <summary>
        /// Get provider parameters
        /// </summary>
        /// <returns></returns>
        public override ProviderParameters GetParameters()
        {
            return m_parameters;
        }

        /// <summary>
        /// Set or get server name (ip or host) to connect to
        /// </summary>
        public String ServerName
        {
            get
            {
                return m_parameters.GetParameterValue(HOST_PARAMETER);
            }

            set
            {
                m_parameters.SetParameterValue(HOST_PARAMETER, value);
            }
        }

        /// <summary>
        /// Set or get server port to connect to
        /// </summary>
        public UInt16 ServerPort
        {
            get
            {
                // Parsed on every read; if the stored text is not a whole number from 0 to 65535,
                // UInt16.Parse throws.
                return UInt16.Parse(m_parameters.GetParameterValue(PORT_PARAMETER));
            }

            set
            {
                m_parameters.SetParameterValue(PORT_PARAMETER, value.ToString());
            }
        }

        /// <summary>
        /// Set or get timeout value
        /// </summary>
        public int TimeOut
        {
            get
            {
                // The stored value is multiplied by 1000 on read, so the constructor's 60 comes
                // back as 60000.
                return Int32.Parse(m_parameters.GetParameterValue(TIMEOUT_PARAMETER)) * 1000;
            }

            set
            {
                // Values of 10 or less are raised to 10, so 0 or 5 store "10" and read back as
                // 10000.
                if (value <= 10)
                {
                    value = 10;
                }
                m_parameters.SetParameterValue(TIMEOUT_PARAMETER, value.ToString());
            }
        }


        #region Low level functions, wildly used

        /// <summary>
        /// DoDisconnect runs only on an open connection, so overrides such as the SMTP QUIT are
        /// never sent on a closed socket.
        /// </summary>
        protected void Disconnect()
        {
            if (Connected)
            {
                DoDisconnect();
            }
        }

        protected virtual void DoDisconnect()
        {
            LogDisconnect();

            m_tcpClient.Close();
        }

        protected bool Connected
        {
            get
            {
                return ((m_tcpClient != null) && m_tcpClient.Connected);
            }
        }


        protected virtual void DoConnect()
        {
            LogConnectStarted();

            // The timeout is copied to the client on every connect, so a changed TimeOut takes
            // effect at the next connection.
            m_tcpClient.Timeout = TimeOut;

            m_tcpClient.Connect(ServerName, ServerPort);

            LogConnectFinished();
        }

        /// <summary>
        /// Does nothing if already connected. Errors are only logged; callers use CheckConnected to
        /// turn a failed connect into an exception.
        /// </summary>
        protected void Connect()
        {
            if (Connected)
                return;

            try
            {
                DoConnect();
            }
            catch (Exception ex)
            {
                Logger.Debug("TCPMailClient::Connect: {0}", ex.ToString());
            }
        }

        // Restore - if true then try reconnect
        protected void CheckConnected(bool Restore)
        {
            // With Restore false this only checks the connection; with true it first tries one
            // Connect.
            if (!Connected & Restore)
            {
                Connect();
            }

            if (!Connected)
                throw new MailMigratorConnectException(String.Format("Cannot connect to mail server {0}", GetFullTitle()));
        }

        /// <summary>
        /// Uses its own TCPClient so the probe never touches m_tcpClient, and closes that client in
        /// the finally block. Any error is only logged, leaving m_installed unchanged.
        /// </summary>
        private void tryConnectproc()
        {
            try
            {
                TCPClient client = null;

                try
                {
                    client = new TCPClient();
                    client.Timeout = 0;

                    client.Connect(ServerName, ServerPort);

                    m_installed = GetInstalled(client.ReadLine());
                }
                finally
                {
                    if (client != null)
                    {
                        client.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("TCPMailSrvProvider::TryConnectproc: {0}", ex.Message);
            }
        }

        private void TryConnect()
        {
            // Each call starts a new thread and replaces m_waitThread, so WaitTryConnect waits
            // only for the latest probe.
            m_waitThread = new Thread(new ThreadStart(tryConnectproc));

            m_waitThread.Start();
        }

        private void WaitTryConnect()
        {
            if (m_waitThread != null)
            {
                m_waitThread.Join();
            }
        }


        abstract protected bool GetInstalled(String ServerAnswer);

        /// <summary>
        /// Lets a caller log text other than what is sent; SendLine passes the same text for both.
        /// </summary>
        protected void SendLineWithAlternativeLog(String Data, String DataToLog)
        {
            Logger.Debug("{0}: >>> {1}", GetShortTitle(), DataToLog);

            m_tcpClient.SendLine(Data);
        }

        protected void SendLine(String Data)
        {
            SendLineWithAlternativeLog(Data, Data);
        }

        protected void SendBytes(byte[] data)
        {
            // Binary content is logged as a placeholder, not as its bytes.
            Logger.Debug("{0}: >>> {1}", GetShortTitle(), "<<binary data>>");

            m_tcpClient.SendBytes(data);
        }

        protected String ReadLine()
        {
            String Ret;

            Ret = m_tcpClient.ReadLine();

            Logger.Debug("{0}: <<< {1}", GetShortTitle(), Ret);

            return Ret;
        }

        protected void EmptyReciveBuffer()
        {
            m_tcpClient.EmptyReciveBuffer();
        }

        protected byte[] ReadByteLine(bool SkipCLRF)
        {
            Logger.Debug("IMAP: <<< {0}", "<<binary data>>");

            return m_tcpClient.ReadByteLine(SkipCLRF);
        }

        protected bool GetDataAvailable()
        {
            return m_tcpClient.GetDataAvailable();
        }

        #endregion


        #region Log message

        /// <summary>
        /// Add to the log 'connect started' message
        /// </summary>
        protected void LogConnectStarted()
        {

            Logger.Info("Attempting to connect to mail server {0}", ServerDescription);

        }

        /// <summary>
        /// Add to the log 'connect finished' message
        /// </summary>
        protected void LogConnectFinished()
        {

            Logger.Info("Connection to server {0} has been established", ServerDescription);

        }

        /// <summary>
        /// Add to the log 'disconnect' message
        /// </summary>
        protected void LogDisconnect()
        {

            Logger.Info("Disconnecting from server {0}.", ServerDescription);

        }

        private string ServerDescription
        {
            get
            {
                return ServerName + ":" + ServerPort.ToString();
            }
        }
        #endregion


    }

}

/*
 * Reads mailbox data from a mail server through its late-bound COM automation object and writes it
 * to a dump. Start or the mailApp getter creates that object from the ProgID that subclasses
 * supply, and a database check runs right after it is created. DoBackupMessages finds the account
 * through the server's Domains and Accounts collections, then loads folder names and IMAP flags
 * straight from the server database. It then streams each message file that is not excluded into
 * the dump writer. The data path and the database connection are created on first use, cached in
 * fields, and dropped again on re-initialisation or Shutdown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Data;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Exceptions;
using MailMigrator.Utils;
using MailMigrator.Utils.MySqlClient;

namespace MailMigrator.Providers.hMailBase
{
    /// <summary>
    /// Base for version-specific providers, which supply the COM ProgID, the title, the version
    /// check and the service restart; all server calls go through reflection InvokeMember on the
    /// COM object.
    /// </summary>
    public abstract class hMailProvider : BaseProvider
    {
        #region Fields

        /// <summary>
        /// Live COM automation instance; it is null before initialisation or when the ProgID is not
        /// registered.
        /// </summary>
        private object m_hmailApp=null;
        /// <summary>
        /// Message of the last ItemByAddress failure, kept so that the same error repeated for
        /// every domain is logged only once.
        /// </summary>
        private string lastErrorMessageFromItemByAddress;
        /// <summary>
        /// Cached data directory, set only after it has been confirmed to exist.
        /// </summary>
        private string m_datapath=null;
        /// <summary>
        /// Lazily opened database connection, shared by all accounts until DoInit or Shutdown
        /// disposes it.
        /// </summary>
        private IDbConnection m_connection=null;

        #endregion

        #region ProviderParameters

        /// <summary>
        ///  Provider parameters.
        /// </summary>
        private ProviderParameters m_parameters = new ProviderParameters(
            new ProviderParameter[] {
					new ProviderParameter(HMAIL_DATABASE_TYPE_PARAMETER, HMAIL_DATABASE_TYPE_DESC),
                    new ProviderParameter(HMAIL_DATABASE_SERVER_PARAMETER, HMAIL_DATABASE_SERVER_DESC),
                    new ProviderParameter(HMAIL_DATABASE_PORT_PARAMETER, HMAIL_DATABASE_PORT_DESC),
                    new ProviderParameter(HMAIL_DATABASE_FILE_PARAMETER, HMAIL_DATABASE_FILE_DESC),
                    new ProviderParameter(HMAIL_DATABASE_NAME_PARAMETER, HMAIL_DATABASE_NAME_DESC),
                    new ProviderParameter(HMAIL_DATABASE_LOGIN_PARAMETER, HMAIL_DATABASE_LOGIN_DESC),
                    new ProviderParameter(HMAIL_DATABASE_PASSWORD_PARAMETER, HMAIL_DATABASE_PASSWORD_DESC, true),
            });

        /// <summary>
        /// Parameter keys; any value given for one of them overrides the matching setting read from
        /// the server's INI file in GetDbConnection.
        /// </summary>
        protected static string HMAIL_DATABASE_TYPE_PARAMETER = "hmail-database-type";
        protected static string HMAIL_DATABASE_SERVER_PARAMETER = "hmail-database-server";
        protected static string HMAIL_DATABASE_PORT_PARAMETER = "hmail-database-port";
        protected static string HMAIL_DATABASE_FILE_PARAMETER = "hmail-database-file";
        protected static string HMAIL_DATABASE_NAME_PARAMETER = "hmail-database-name";
        protected static string HMAIL_DATABASE_LOGIN_PARAMETER = "hmail-database-login";
        protected static string HMAIL_DATABASE_PASSWORD_PARAMETER = "hmail-database-password";
        protected static string HMAIL_DATABASE_TYPE_DESC = @"hMail database type (MySQL, MSSQL or MSSQLCE) - required for IMAP flags and folders transfer";
        protected static string HMAIL_DATABASE_SERVER_DESC = @"hMail database server hostname (for MySQL and MSSQL) - required for IMAP flags and folders transfer";
        protected static string HMAIL_DATABASE_PORT_DESC = @"hMail database server post (for MySQL only) - required for IMAP flags and folders transfer";
        protected static string HMAIL_DATABASE_FILE_DESC = @"hMail database server file (for MSSQL CE only) - required for IMAP flags and folders transfer";
        protected static string HMAIL_DATABASE_NAME_DESC = @"hMail database name (for MySQL and MSSQL) - required for IMAP flags and folders transfer";
        protected static string HMAIL_DATABASE_LOGIN_DESC = @"hMail database login (for MySQL and MSSQL) - required for IMAP flags and folders transfer";
        protected static string HMAIL_DATABASE_PASSWORD_DESC = @"hMail database password (for MySQL and MSSQL) - required for IMAP flags and folders transfer";

        /// <summary>
        /// Returns the same instance every time, so values set on it are seen later by
        /// GetDbConnection.
        /// </summary>
        public override ProviderParameters GetParameters()
        {
            return m_parameters;
        }

        #endregion

        #region Protected properties

        /// <summary>
        /// Yields a working COM object by probing it first and re-creating it when the probe fails.
        /// </summary>
        protected object mailApp
        {
            get
            {
                try
                {
                    // When m_hmailApp is null the probe throws a NullReferenceException, so an
                    // uninitialised provider also ends up in DoInit.
                    CheckMailObject(m_hmailApp);
                }
                catch (Exception ex)
                {
                    Logger.IgnoreException(ex);
                    // Re-initialisation also disposes the cached database connection; DoInit can
                    // throw, for example when the database check fails, and that exception reaches
                    // the caller.
                    DoInit();
                }
                return m_hmailApp;
            }
        }

        /// <summary>
        /// Probes the object by reading its Version property; any exception means the object is not
        /// usable.
        /// </summary>
        protected virtual void CheckMailObject(object hmailApp)
        {
            hmailApp.GetType().InvokeMember("Version", BindingFlags.GetProperty, null, hmailApp, null);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// True only after a successful instance creation and when the subclass accepts the
        /// reported version string.
        /// </summary>
        public bool isApplicable()
        {
            return m_hmailApp != null && CheckVersion(GetVersion());
        }

        /// <summary>
        /// Clears the old instance and tries a fresh init; failures are swallowed, so isApplicable
        /// decides usability afterwards.
        /// </summary>
        public override void Start()
        {
            // If Init creates the object but the database check then throws, m_hmailApp stays set
            // even though Start swallows the error.
            m_hmailApp = null;
            try
            {
                DoInit();
            }
            catch (Exception e)
            {
                Logger.IgnoreException(e);
            }
        }

        /// <summary>
        /// Goes through mailApp, so it may re-initialise the COM object before it reads Version.
        /// </summary>
        public string GetVersion()
        {
            return (string)mailApp.GetType().InvokeMember(
               "Version", BindingFlags.GetProperty, null, mailApp, null);
        }

        public String GetFullTitle()
        {
            return string.Format("{0}, v.{1}", GetShortTitle(), GetVersion());
        }

        #endregion

        #region Protected virtual services methods

        protected abstract bool CheckVersion(string version);

        #endregion

        #region Abstract methods

        public abstract string GetShortTitle();

        protected abstract string GetClassName();

        protected abstract void RestartService();

        #endregion

        #region Protected copmlex methods

        /// <summary>
        /// Late-bound Count of a COM collection; the loops that use it index items from 0 to
        /// Count-1.
        /// </summary>
        protected int GetCount(Object Object)
        {
            return (int)Object.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, Object, null);
        }

        /// <summary>
        /// Late-bound indexed Item getter; the caller supplies the zero-based index.
        /// </summary>
        protected object GetItem(Object Object, int Index)
        {
            return Object.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, Object, new object[] { Index });
        }

        /// <summary>
        /// Drops the old connection before creating a new COM object, so the next database access
        /// opens a fresh connection; dispose errors are ignored.
        /// </summary>
        protected void DoInit()
        {
            if (m_connection != null)
            {
                try
                {
                    m_connection.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.IgnoreException(ex);
                }
            }
            m_connection = null;

            // An unregistered ProgID makes GetTypeFromProgID return null, which Init turns into a
            // null instance.
            Init(Type.GetTypeFromProgID(GetClassName()));
        }

        void Init(Type type)
        {
            if (type != null)
            {
                // Assigned before the hook and the database check, so a later failure in those
                // still leaves the instance in place.
                m_hmailApp = Activator.CreateInstance(type);
                DoAfterSuccessInit();
                // Throws MailMigratorConnectException when the server reports no usable database.
                CheckDb();
            }
            else
            {
                m_hmailApp = null;
            }
        }

        /// <summary>
        /// Hook for subclasses that need extra setup on a freshly created instance; it does nothing
        /// by default.
        /// </summary>
        protected virtual void DoAfterSuccessInit()
        {
        }

        /// <summary>
        /// Check if can be connected to database
        /// </summary>
        protected void CheckDb()
        {
            try
            {
                DoCheckDb();
            }
            catch (Exception ex)
            {
                Logger.Warning("Cannot get hMail database for '{0}'. Is hMailServer database running? Reason: {1}", GetFullTitle(), ex.Message);
                throw new MailMigratorConnectException(
                    String.Format("Cannot get hmail database for '{0}'. Is hMailServer database running?", GetFullTitle()), ex);
            }
        }

        /// <summary>
        /// Reads Database.CurrentVersion from the server; a value of 0 is treated as no usable
        /// database.
        /// </summary>
        protected virtual void DoCheckDb()
        {
            object db = mailApp.GetType().InvokeMember("Database", BindingFlags.GetProperty, null, mailApp, null);
            if ((int)db.GetType().InvokeMember("CurrentVersion", BindingFlags.GetProperty, null, db, null) == 0)
            {
                throw new InvalidOperationException("Unknown db version");
            }
        }

        /// <summary>
        /// Calls Refresh on a COM collection so that its contents match the server's current state;
        /// failures are only logged as ignored.
        /// </summary>
        private void RefreshObject(object Object)
        {
            try
            {
                Object.GetType().InvokeMember(
                    "Refresh", BindingFlags.InvokeMethod, null, Object, null);
            }
            catch (Exception ex)
            {
                Logger.IgnoreException(ex);
            }
        }

        /// <summary>
        /// Searches every domain for the account: first the server's own ItemByAddress lookup, then
        /// a case-insensitive scan over all accounts. Returns the first match, or null when none is
        /// found.
        /// </summary>
        protected object GetMailAccount(MailAccount MailAccount)
        {
            CheckDb();

            object Domains = mailApp.GetType().InvokeMember(
                "Domains", BindingFlags.GetProperty, null, mailApp, null);
            // The collections are refreshed before they are read, so accounts added on the server
            // since the object was created are included.
            RefreshObject(Domains);
            int domainCount = GetCount(Domains);
            for (int i = 0; i < domainCount; ++i)
            {
                object domain = GetItem(Domains, i);

                object Accounts = domain.GetType().InvokeMember(
                    "Accounts", BindingFlags.GetProperty, null, domain, null);
                RefreshObject(Accounts);

                // ItemByAddress can throw for domains that do not hold the address; that is
                // recorded and the search goes on.
                try
                {
                    object account = Accounts.GetType().InvokeMember(
                        "ItemByAddress", BindingFlags.GetProperty, null, Accounts, new object[] { MailAccount.UserNameWithDomain });
                    if (account != null)
                    {
                        return account;
                    }
                }
                catch (Exception ex)
                {
                    // Logs only when the message differs from the previous one, for example just
                    // once when ten domains throw the same error.
                    if (lastErrorMessageFromItemByAddress == null || lastErrorMessageFromItemByAddress != ex.Message)
                        Logger.IgnoreException(ex);
                    lastErrorMessageFromItemByAddress = ex.Message;
                }
                Logger.Debug("ItemByAddress returns null. Try manuall search.");
                // Fallback scan; it runs whenever ItemByAddress gave no account, whether by
                // returning null or by throwing.
                try
                {
                    int accountCount = GetCount(Accounts);
                    for (int j = 0; j < accountCount; j++)
                    {
                        object account = Accounts.GetType().InvokeMember(
                            "Item", BindingFlags.GetProperty, null, Accounts, new object[] { j });
                        if (account != null)
                        {
                            String address = account.GetType().InvokeMember(
                                "Address", BindingFlags.GetProperty, null, account, null) as String;
                            if (address != null && address.Trim().ToLower() == MailAccount.UserNameWithDomain.ToLower())
                            {
                                return account;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.IgnoreException(ex);
                }

            }
            // Null here makes DoBackupMessages throw an account-not-found exception.
            return null;
        }

        protected String GetDataPath(MailAccount MailAccount)
        {
            return Path.Combine(Path.Combine(GetDataPath(), MailAccount.DomainName), MailAccount.UserName);
        }

        /// <summary>
        /// Resolves the data directory once and then serves it from the cache; any failure is
        /// wrapped in MailMigratorServerException and is retried on the next call.
        /// </summary>
        protected String GetDataPath()
        {
            if (m_datapath != null)
            {
                return m_datapath;
            }
            try
            {
                string dataPath = DoGetDataPath();

                // Checked before caching, so a missing directory is never stored.
                if (!Directory.Exists(dataPath))
                {
                    throw new DirectoryNotFoundException(dataPath);
                }

                m_datapath = dataPath;
            }
            catch (Exception ex)
            {
                throw new MailMigratorServerException("Can not determine hmail data path!", ex);
            }

            return m_datapath;
        }

        /// <summary>
        /// Finds the server's install directory through the registry: ProgID, then CLSID, then the
        /// server binary path, then a sibling Data folder.
        /// </summary>
        protected virtual string DoGetDataPath()
        {
            string classKey = null;
            string serverPath = null;

            // HKCR\<ProgID>\CLSID holds the class GUID as its default value.
            using (var cKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(GetClassName()))
            {
                if (cKey != null)
                {
                    Logger.Debug("Open key: {0}", cKey.Name);

                    using (var clsidKey = cKey.OpenSubKey("CLSID"))
                    {
                        if (clsidKey != null)
                        {
                            Logger.Debug("Open key: {0}", clsidKey.Name);

                            classKey = clsidKey.GetValue(null) as String;
                        }
                    }
                }
            }

            // Looks up HKCR\CLSID\<guid>, preferring the LocalServer32 executable and falling back
            // to InprocServer32.
            if (classKey != null)
            {
                using (var cKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + classKey))
                {
                    if (cKey != null)
                    {
                        Logger.Debug("Open key: {0}", cKey.Name);

                        using (var localServerKey = cKey.OpenSubKey("LocalServer32"))
                        {
                            if (localServerKey != null)
                            {
                                Logger.Debug("Open key: {0}", localServerKey.Name);

                                serverPath = localServerKey.GetValue(null) as String;
                            }
                        }

                        if (serverPath == null)
                        {
                            using (var inprocServerKey = cKey.OpenSubKey("InprocServer32"))
                            {
                                if (inprocServerKey != null)
                                {
                                    Logger.Debug("Open key: {0}", inprocServerKey.Name);

                                    serverPath = inprocServerKey.GetValue(null) as String;
                                }
                            }
                        }
                    }
                }
            }

            // Without a registered binary path the data path cannot be derived; GetDataPath wraps
            // this exception.
            if (serverPath == null)
            {
                throw new ArgumentNullException("getDataPath");
            }

            Logger.Debug("Bin path: {0}", serverPath);

            // Registry server paths may be quoted, and the quotes would break the path functions
            // that follow.
            serverPath = serverPath.Replace("\"", string.Empty);
            // Two directory steps go from the binary to the install root, for example
            // C:\X\Bin\server.exe gives C:\X\Bin and then C:\X, which becomes C:\X\Data.
            serverPath = Path.GetDirectoryName(serverPath);
            serverPath = Path.GetDirectoryName(serverPath);
            serverPath = Path.Combine(serverPath, "Data");

            return serverPath;
        }

        /// <summary>
        /// Opens and caches the server database connection, taking each setting from the provider
        /// parameters when set and from the server INI otherwise. Returns null when the settings
        /// are incomplete or the connection fails, and then folders and flags are skipped.
        /// </summary>
        private IDbConnection GetDbConnection()
        {
            // already inited?
            if (m_connection != null)
                return m_connection;

            try
            {
                string dataPath = GetDataPath();
                // The INI sits in Bin next to Data, for example C:\X\Data gives
                // C:\X\Bin\hMailServer.INI.
                string iniPath = Path.Combine(Path.GetDirectoryName(dataPath), @"Bin\hMailServer.INI");

                string databaseType = null;
                // A parameter counts as set whenever its value is non-null, even when empty.
                if (GetParameters().GetParameterValue(HMAIL_DATABASE_TYPE_PARAMETER) != null)
                {
                    databaseType = GetParameters().GetParameterValue(HMAIL_DATABASE_TYPE_PARAMETER);
                }
                else
                {
                    databaseType = IniFile.GetStringFromIniFile("Database", "type", string.Empty, iniPath).ToLower();
                }
                databaseType = databaseType.ToLower();
                string databaseLogin = null;
                if (GetParameters().GetParameterValue(HMAIL_DATABASE_LOGIN_PARAMETER) != null)
                {
                    databaseLogin = GetParameters().GetParameterValue(HMAIL_DATABASE_LOGIN_PARAMETER);
                }
                else
                {
                    databaseLogin = IniFile.GetStringFromIniFile("Database", "username", string.Empty, iniPath);
                }

                string databasePassword = null;
                if (GetParameters().GetParameterValue(HMAIL_DATABASE_PASSWORD_PARAMETER) != null)
                {
                    databasePassword = GetParameters().GetParameterValue(HMAIL_DATABASE_PASSWORD_PARAMETER);
                }
                else
                {
                    databasePassword = IniFile.GetStringFromIniFile("Database", "password", string.Empty, iniPath);
                    // A passwordencryption value of "1" means the stored password is encrypted, so
                    // it is passed through the server's own Utilities.BlowfishDecrypt.
                    if (IniFile.GetStringFromIniFile("Database", "passwordencryption", string.Empty, iniPath) == "1")
                    {
                        object Utilities = mailApp.GetType().InvokeMember("Utilities", BindingFlags.GetProperty, null, mailApp, null);

                        databasePassword = (string)Utilities.GetType().InvokeMember("BlowfishDecrypt", BindingFlags.InvokeMethod, null, Utilities, new object[] { databasePassword });
                    }
                }

                string databaseServer = null;
                if (GetParameters().GetParameterValue(HMAIL_DATABASE_SERVER_PARAMETER) != null)
                {
                    databaseServer = GetParameters().GetParameterValue(HMAIL_DATABASE_SERVER_PARAMETER);
                }
                else
                {
                    databaseServer = IniFile.GetStringFromIniFile("Database", "server", string.Empty, iniPath);
                }

                string databasePort = null;
                if (GetParameters().GetParameterValue(HMAIL_DATABASE_PORT_PARAMETER) != null)
                {
                    databasePort = GetParameters().GetParameterValue(HMAIL_DATABASE_PORT_PARAMETER);
                }
                else
                {
                    databasePort = IniFile.GetStringFromIniFile("Database", "port", string.Empty, iniPath);
                }

                string databaseName = null;
                if (GetParameters().GetParameterValue(HMAIL_DATABASE_NAME_PARAMETER) != null)
                {
                    databaseName = GetParameters().GetParameterValue(HMAIL_DATABASE_NAME_PARAMETER);
                }
                else
                {
                    databaseName = IniFile.GetStringFromIniFile("Database", "database", string.Empty, iniPath);
                }

                string databaseFile = null;
                if (GetParameters().GetParameterValue(HMAIL_DATABASE_FILE_PARAMETER) != null)
                {
                    databaseFile = GetParameters().GetParameterValue(HMAIL_DATABASE_FILE_PARAMETER);
                }
                else
                {
                    // For SQL Server CE the file is <databasefolder>\<database>.sdf built from the
                    // INI folder and the database name found above.
                    string directory = IniFile.GetStringFromIniFile("Directories", "databasefolder", string.Empty, iniPath);
                    if (directory != null)
                    {
                        databaseFile = directory + @"\" + databaseName + ".sdf";
                    }
                }

                // The type string is compared in lower case with mssql, mssqlce and mysql; any
                // other value leaves the connection null.
                if (databaseType == "mssql")
                {
                    // Each branch opens only when its required settings are non-null; the logged
                    // connection strings mask the password.
                    if (databaseServer != null && databaseName != null && databaseLogin != null && databasePassword != null)
                    {
                        var sqlConnection = new System.Data.SqlClient.SqlConnection();
                        sqlConnection.ConnectionString =
                            "SERVER=" + databaseServer + ";database=" + databaseName + ";UID=" + databaseLogin + ";PWD=" + databasePassword + ";Trusted_Connection=False";
                        Logger.Debug("Connect to hMail MSSQL database '{0}'",
                            "SERVER=" + databaseServer + ";database=" + databaseName + ";UID=" + databaseLogin + ";PWD=******;Trusted_Connection=False");

                        sqlConnection.Open();
                        m_connection = sqlConnection;
                    }
                }
                else if (databaseType == "mssqlce")
                {
                    // SQL Server CE needs only the file path and the password.
                    if (databaseFile != null && databasePassword != null)
                    {
                        var sqlceConnection = new System.Data.SqlServerCe.SqlCeConnection();
                        sqlceConnection.ConnectionString = "Data Source=" + databaseFile + ";Password=" + databasePassword;
                        Logger.Debug("Connect to hMail MSSQLCE database '{0}'", "Data Source=" + databaseFile + ";Password=******");

                        sqlceConnection.Open();
                        m_connection = sqlceConnection;
                    }
                }
                else if (databaseType == "mysql")
                {
                    // The port must parse as an unsigned integer, otherwise uint.Parse throws and
                    // the catch below returns null.
                    if (databaseServer != null && databasePort != null && databaseName != null && databaseLogin != null && databasePassword != null)
                    {
                        var mySQLConnection = new MySqlConnection();
                        mySQLConnection.ConnectionParameters = new MySqlConnectionParameters
                        {
                            host = databaseServer,
                            port = uint.Parse(databasePort),
                            database = databaseName,
                            user = databaseLogin,
                            password = databasePassword
                        };
                        Logger.Debug("Connect to hMail MySQL database '{0}'", string.Format(
                            "SERVER={0};PORT={1};UID={2};PASSWORD={3};Database={4}", databaseServer, databasePort, databaseLogin, "******", databaseName));
                        mySQLConnection.Open();
                        m_connection = mySQLConnection;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failure is logged and the field stays null, so the next call tries to connect
                // again.
                Logger.Exception(ex);
                m_connection = null;
            }

            return m_connection;
        }

        /// <summary>
        /// Per-message record pairing the database folder id with the IMAP flags collected for that
        /// message.
        /// </summary>
        class ImapStruct
        {
            public ImapStruct(int FolderId, IMAPFlags Flags)
            {
                ImapFolderId = FolderId;
                ImapFlags = Flags;
            }

            public int ImapFolderId;
            public IMAPFlags ImapFlags;
        }

        /// <summary>
        /// Fills imapFolders (folder id to full backslash path) and imapFlags (message id to
        /// ImapStruct) for one account from the database. Any failure is logged and leaves the
        /// tables partly filled or empty, so the backup continues without folder and flag data.
        /// </summary>
        private void LoadMessageFlags(object Account, Hashtable imapFolders, Hashtable imapFlags)
        {
            try
            {
                // The account's numeric ID is what the database rows reference in folderaccountid
                // and messageaccountid.
                int account_id = Convert.ToInt32(Account.GetType().InvokeMember(
               "ID", BindingFlags.GetProperty, null, Account, null));

                // A null connection is not an error; only an info message is logged.
                IDbConnection conn = GetDbConnection();
                if (conn != null)
                {
                    Logger.Info("Connected to hMail database to get information about IMAP folders and IMAP flags");

                    IDbCommand command = conn.CreateCommand();
                    try
                    {
                        // The account id is embedded as a quoted literal in the query text.
                        command.CommandText = "SELECT * FROM hm_imapfolders WHERE folderaccountid = '" + account_id.ToString() + "'";
                        Logger.Debug("Execute SQL query on hMail database: {0}", command.CommandText);

                        // Folder id to parent id, kept apart from the names so that full paths can
                        // be rebuilt after all rows are read.
                        Hashtable parentIds = new Hashtable();
                        using (IDataReader dataReader = command.ExecuteReader())
                        {
                            int folder_id_col = dataReader.GetOrdinal("folderid");
                            int folder_name_col = dataReader.GetOrdinal("foldername");
                            int folder_parent_id_col = dataReader.GetOrdinal("folderparentid");

                            while (dataReader.Read())
                            {
                                int folderid = dataReader.GetInt32(folder_id_col);
                                string foldername = dataReader.GetString(folder_name_col);
                                if (foldername == null)
                                {
                                    foldername = string.Empty;
                                }

                                // Hashtable.Add throws on a duplicate folder id, which ends the
                                // folder load through the catch below.
                                imapFolders.Add(folderid, foldername);
                                parentIds.Add(folderid, dataReader.GetInt32(folder_parent_id_col));
                            }

                            // fix folders from the names as read, so a parent already expanded is
                            // not prepended twice
                            Hashtable names = (Hashtable)imapFolders.Clone();
                            foreach (int i in parentIds.Keys)
                            {
                                // Walks up the ancestors and prepends each parent name, stopping
                                // when a folder is its own parent or the parent id is not one of
                                // the account's folders.
                                int parentId = (int)parentIds[i];
                                // while parent id is not equals folder id
                                while (parentId != i && imapFolders.ContainsKey(parentId))
                                {
                                    // An empty name takes the parent's name unchanged, so no
                                    // leading backslash is added.
                                    if (imapFolders[i].ToString() == string.Empty)
                                    {
                                        imapFolders[i] = names[parentId].ToString();
                                    }
                                    else
                                    {
                                        imapFolders[i] = names[parentId].ToString() + @"\" + imapFolders[i].ToString();
                                    }
                                    // Extra exit for a parent that has a name but no parent entry;
                                    // otherwise the walk moves one level up.
                                    if (!parentIds.ContainsKey(parentId))
                                    {
                                        break;
                                    }
                                    parentId = (int)parentIds[parentId];
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Folder errors are caught here on their own, so message flags are still
                        // loaded afterwards.
                        Logger.Exception(ex);
                    }

                    // Reuses the same command object for the message query; exceptions from here
                    // reach the outer catch.
                    command.CommandText = "SELECT * FROM hm_messages WHERE messageaccountid = '" + account_id.ToString() + "'";
                    using (IDataReader dataReader = command.ExecuteReader())
                    {
                        int message_id_col = dataReader.GetOrdinal("messageid");
                        int message_folder_id_col = -1;
                        int message_flag_seen_col = -1;
                        int message_flag_answered_col = -1;
                        int message_flag_flagged_col = -1;
                        int message_flag_draft_col = -1;
                        int message_flags_col = -1;

                        // Columns are found by case-insensitive name, so both separate per-flag
                        // columns and a single combined flags column are handled; a missing column
                        // stays at -1 and is skipped.
                        for (int c = 0; c < dataReader.FieldCount; ++c)
                        {
                            string fieldname = dataReader.GetName(c);
                            if (string.Compare(fieldname, "messagefolderid", true) == 0)
                            {
                                message_folder_id_col = c;
                            }
                            else if (string.Compare(fieldname, "messageflagseen", true) == 0)
                            {
                                message_flag_seen_col = c;
                            }
                            else if (string.Compare(fieldname, "messageflaganswered", true) == 0)
                            {
                                message_flag_answered_col = c;
                            }
                            else if (string.Compare(fieldname, "messageflagflagged", true) == 0)
                            {
                                message_flag_flagged_col = c;
                            }
                            else if (string.Compare(fieldname, "messageflagdraft", true) == 0)
                            {
                                message_flag_draft_col = c;
                            }
                            else if (string.Compare(fieldname, "messageflags", true) == 0)
                            {
                                message_flags_col = c;
                            }
                        }

                        while (dataReader.Read())
                        {
                            // Flags from the per-flag columns and from the combined byte are OR-ed
                            // together, so a flag set in either one counts.
                            IMAPFlags flags = IMAPFlags.None;

                            // -1 marks an unknown folder, which matches no entry in imapFolders.
                            int folderid = -1;
                            if (message_folder_id_col >= 0)
                            {
                                folderid = dataReader.GetInt32(message_folder_id_col);
                            }

                            // Any value greater than 0 in a per-flag column sets that flag.
                            if (message_flag_seen_col >= 0 && dataReader.GetInt16(message_flag_seen_col) > 0)
                            {
                                flags |= IMAPFlags.Seen;
                            }
                            if (message_flag_flagged_col >= 0 && dataReader.GetInt16(message_flag_flagged_col) > 0)
                            {
                                flags |= IMAPFlags.Flagged;
                            }
                            if (message_flag_answered_col >= 0 && dataReader.GetInt16(message_flag_answered_col) > 0)
                            {
                                flags |= IMAPFlags.Answered;
                            }
                            if (message_flag_draft_col >= 0 && dataReader.GetInt16(message_flag_draft_col) > 0)
                            {
                                flags |= IMAPFlags.Draft;
                            }

                            // Bit layout of the combined byte: 0x01 Seen, 0x02 Deleted, 0x04
                            // Flagged, 0x08 Answered, 0x10 Draft; for example 0x05 gives Seen and
                            // Flagged.
                            if (message_flags_col >= 0)
                            {
                                byte mflags = dataReader.GetByte(message_flags_col);
                                if ((mflags & 0x01) != 0)
                                {
                                    flags |= IMAPFlags.Seen;
                                }
                                if ((mflags & 0x02) != 0)
                                {
                                    flags |= IMAPFlags.Deleted;
                                }
                                if ((mflags & 0x04) != 0)
                                {
                                    flags |= IMAPFlags.Flagged;
                                }
                                if ((mflags & 0x08) != 0)
                                {
                                    flags |= IMAPFlags.Answered;
                                }
                                if ((mflags & 0x10) != 0)
                                {
                                    flags |= IMAPFlags.Draft;
                                }
                            }

                            // Keyed by the message id as a 64-bit integer; a duplicate id throws
                            // and ends the loading.
                            imapFlags.Add(dataReader.GetInt64(message_id_col), new ImapStruct(folderid, flags));
                        }
                    }
                }
                else
                {
                    // The backup still runs, with empty folder names and no flags.
                    Logger.Info("There is no connection to hMail database: information about IMAP folders and IMAP flags will not be transferred");
                }
            }
            catch (Exception ex)
            {
                // Catches every failure outside the folder block, including the missing account ID
                // and errors in the message query.
                Logger.Exception(ex);
            }
        }

        /// <summary>
        /// Writes every message of the account to the dump, except those without a file and those
        /// whose id is in the exclude list. One failing message does not stop the rest; the method
        /// throws at the end if any message failed.
        /// </summary>
        public void DoBackupMessages(MailAccount mailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            var Account = GetMailAccount(mailAccount);
            if (Account == null)
            {
                throw new MailMigratorAccountException(
                    String.Format("account {0} not found", mailAccount.UserNameWithDomain));
            }

            Hashtable imapFolders = new Hashtable();
            Hashtable imapFlags = new Hashtable();
            // Must run before the loop; when the database cannot be reached both tables stay empty
            // and every message gets an empty folder and no flags.
            LoadMessageFlags(Account, imapFolders, imapFlags);

            object Messages = Account.GetType().InvokeMember(
                "Messages", BindingFlags.GetProperty, null, Account, null);
            // The count is read once, so messages added during the backup are not included.
            int messageCount = GetCount(Messages);

            MailMigratorLogger.LogMessageCount(messageCount, mailAccount);

            // position is 1-based and used only when reporting which message failed.
            int position = 0;
            int errors = 0;

            for (int i = 0; i < messageCount; i++)
            {
                position++;
                try
                {
                    object message = GetItem(Messages, i);

                    // Messages with no file path have no stored content to copy and are skipped
                    // silently.
                    string filename = (string)message.GetType().InvokeMember(
                        "Filename", BindingFlags.GetProperty, null, message, null);
                    if (String.IsNullOrEmpty(filename))
                    {
                        continue;
                    }

                    // A file named with a GUID uses that GUID as its id, for example {GUID}.eml;
                    // any other name falls back to the normalized Message-ID read from the file.
                    string messageId = Path.GetFileNameWithoutExtension(filename);
                    Guid tstGuid;
                    if (!Guid.TryParse(messageId, out tstGuid))
                    {
                        messageId = MailMessageUtils.GetNormalizedMessageIDFromFile(filename);
                    }

                    // Checked under both the chosen id and the normalized Message-ID, so a message
                    // already migrated under either one is skipped.
                    if (excludeMessageIds.ContainsId(messageId))
                    {
                        continue;
                    }

                    string normalizedMessageId = MailMessageUtils.GetNormalizedMessageIDFromFile(filename);
                    if (excludeMessageIds.ContainsId(normalizedMessageId))
                    {
                        continue;
                    }

                    object messageid_object = message.GetType().InvokeMember(
                        "ID", BindingFlags.GetProperty, null, message, null);
                    string foldername = "";
                    IMAPFlags flags = IMAPFlags.None;
                    // Looks up the flags with the ID object exactly as the COM property returned
                    // it; when nothing is found the message gets an empty folder and no flags.
                    if (imapFlags.ContainsKey(messageid_object))
                    {
                        ImapStruct imapstruct = imapFlags[messageid_object] as ImapStruct;
                        if (imapstruct != null)
                        {
                            flags = imapstruct.ImapFlags;
                            if (imapFolders.ContainsKey(imapstruct.ImapFolderId))
                            {
                                foldername = imapFolders[imapstruct.ImapFolderId].ToString();
                            }
                        }
                    }

                    // The dump receives the id chosen above, the folder path, the flags and the
                    // source file path.
                    dumpWriter.DumpFromFile(messageId, foldername, flags, filename);
                }
                catch (Exception ex)
                {
                    // Failures are logged with their position and counted, and the loop moves on
                    // to the next message.
                    MailMigratorLogger.LogMessageBackupFailed(position, mailAccount, ex);
                    errors++;
                }
            }

            // Throws only after every message has been tried, so the successful ones are already
            // in the dump.
            if (errors > 0)
            {
                throw new MailMigratorException(
                    String.Format("Errors occured while reading messages for the account {0}.",
                        mailAccount.UserNameWithDomain));
            }
        }

        /// <summary>
        /// Closes the cached connection; the COM instance is left untouched.
        /// </summary>
        public override void Shutdown()
        {
            if (m_connection != null)
            {
                try
                {
                    m_connection.Dispose();
                    // Cleared only after a successful dispose; if dispose throws, the field keeps
                    // the old connection.
                    m_connection = null;
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
            }
        }

        #endregion
    }
}

/*
 * Drives hMail server version 4 and later through the inherited mailApp COM object, created from
 * "hMailServer.Application". It extends the database parameters with an administrator login and
 * password, and uses them to authenticate after a successful init. When no admin password is set,
 * both the database check and authentication are skipped. DoGetDataPath can replace the base data
 * path with one read from hMailServer.ini, and RestartService stops and starts the server only
 * while it is running.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers.hMailBase;
using MailMigrator.Providers.hMail;
using System.Reflection;
using MailMigrator.Utils;

namespace MailMigrator.Providers.hMail4
{
    public class hMail4Provider : hMailProvider, IBackupProvider
    {
        private static string HMAIL_LOGIN_PARAMETER = "hmail-login";
        private static string HMAIL_PASSWORD_PARAMETER = "hmail-password";
        private static string HMAIL_LOGIN_DESC = "Administrator login of hMail server";
        private static string HMAIL_PASSWORD_DESC = "Administrator password of hMail server";

        /// <summary>
        /// The database parameter names and descriptions are taken from the base class. The hMail
        /// admin login and password are added last, and the password is passed true just as the
        /// database password is.
        /// </summary>
        private ProviderParameters m_parameters = new ProviderParameters(new ProviderParameter[] {
				// Database type
				new ProviderParameter(HMAIL_DATABASE_TYPE_PARAMETER, HMAIL_DATABASE_TYPE_DESC),
				// Database server
				new ProviderParameter( HMAIL_DATABASE_SERVER_PARAMETER, HMAIL_DATABASE_SERVER_DESC),
				// Database port
				new ProviderParameter( HMAIL_DATABASE_PORT_PARAMETER, HMAIL_DATABASE_PORT_DESC),
				// Database name
				new ProviderParameter( HMAIL_DATABASE_NAME_PARAMETER, HMAIL_DATABASE_NAME_DESC),
				// Database file
				new ProviderParameter( HMAIL_DATABASE_FILE_PARAMETER, HMAIL_DATABASE_FILE_DESC),
				// Database login
				new ProviderParameter( HMAIL_DATABASE_LOGIN_PARAMETER, HMAIL_DATABASE_LOGIN_DESC),
				// Database password
				new ProviderParameter( HMAIL_DATABASE_PASSWORD_PARAMETER, HMAIL_DATABASE_PASSWORD_DESC, true),
				// hMail login
				new ProviderParameter(HMAIL_LOGIN_PARAMETER, HMAIL_LOGIN_DESC),
				// hMail password
				new ProviderParameter(HMAIL_PASSWORD_PARAMETER, HMAIL_PASSWORD_DESC, true)
			});

        public override ProviderParameters GetParameters() { return m_parameters; }

        /// <summary>
        /// Reads and writes go straight to the parameter list, so a value set here is what
        /// GetParameters reports.
        /// </summary>
        public string LoginName
        {
            get
            {
                return m_parameters.GetParameterValue(HMAIL_LOGIN_PARAMETER);
            }
            set
            {
                m_parameters.SetParameterValue(HMAIL_LOGIN_PARAMETER, value);
            }
        }

        public string LoginPassword
        {
            get
            {
                return m_parameters.GetParameterValue(HMAIL_PASSWORD_PARAMETER);
            }
            set
            {
                m_parameters.SetParameterValue(HMAIL_PASSWORD_PARAMETER, value);
            }
        }

        protected override string GetClassName()
        {
            return "hMailServer.Application";
        }

        public string GetProviderId()
        {
            return "hmail4";
        }

        public override string GetShortTitle()
        {
            return "hMail 4 and later";
        }

        protected override bool CheckVersion(string version)
        {
            try
            {
                // "5.6.8" gives major 5 and is accepted. Any parse failure is logged and falls
                // through to false, rejecting the server.
                int vMajor = Convert.ToInt32(version.Split('.')[0]);
                Logger.Debug("hMail server major version: {0}", vMajor);

                if (vMajor >= 4)
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to detect version of hMail server. Version string: {0}", version);
                Logger.Exception(ex);
            }

            return false;
        }

        private const string STD_LOGIN = "Administrator";
        protected override void DoCheckDb()
        {
	        // Without an admin password there is no Connect call and no base check at all.
	        if (string.IsNullOrEmpty(LoginPassword))
	        {
				return;
	        }

            mailApp.GetType()
                .InvokeMember("Connect", BindingFlags.InvokeMethod, null, mailApp, null);

            base.DoCheckDb();
        }
        
        protected override void DoAfterSuccessInit()
        {
	        if (string.IsNullOrEmpty(LoginPassword))
	        {
		        return;
	        }

	        try
	        {
				// An empty login falls back to "Administrator" and is written back into the
				// parameter list.
				if (string.IsNullOrEmpty(LoginName))
				{
					LoginName = STD_LOGIN;
				}

				Logger.Debug("Authenticate settings for hMail 4: {0}: ***hidden***", LoginName);

				// A null result from Authenticate fails initialization; COM errors are only logged
				// below.
				if(mailApp.GetType()
		               .InvokeMember("Authenticate", BindingFlags.InvokeMethod, null, mailApp, new object[] {LoginName, LoginPassword}) == null)
				{
					throw new MailMigratorConnectException("Authentication failed!");
				}
			}
	        catch (Exception ex)
	        {
				// Only the null-result failure propagates to the caller.
				if (ex is MailMigratorConnectException)
				{
					throw;
				}
				// COM errors from Authenticate are logged at debug level, and init still counts as
				// successful.
				if (ex is COMException)
				{
					Logger.Debug("hMail4srvprovider::authenticate: {0}", ex.Message);
				}
				else
				{
					Logger.IgnoreException(ex);
				}
	        }
        }

		protected override string DoGetDataPath()
		{
			// The base path is the fallback, returned whenever the ini lookup fails, finds
			// nothing, or throws.
			string res = base.DoGetDataPath();
			
			// try to find path in hMailServer ini file (v.5.5.0)
			try
			{
				if (res != null && Directory.Exists(res))
				{
					// try to find ini file
					string iniPath = Path.Combine(Path.GetDirectoryName(res), @"bin\hMailServer.ini");
					// The ini sits in a bin folder beside the data folder: a base path of
					// C:\hMail\Data leads to C:\hMail\bin\hMailServer.ini.
					if (File.Exists(iniPath))
					{
						bool parsingPaths = false;
						using (StreamReader reader = new StreamReader(iniPath))
						{
							string line;
							while ((line = reader.ReadLine()) != null)
							{
								// Lines are trimmed and lowercased, so the header and key match in
								// any case and the returned path is lowercase.
								line = line.Trim().ToLower();
								if (parsingPaths)
								{
									if (line.StartsWith("datafolder"))
									{
										// A "datafolder" line with no '=' (or '=' first) is
										// skipped, and the scan continues.
										int eqind = line.IndexOf('=');
										if (eqind > 0)
										{
											line = line.Substring(eqind + 1).Trim();
											// The first value after the [directories] header that
											// names an existing directory wins.
											if (Directory.Exists(line))
											{
												Logger.Debug("Read path from ini file '{0}'", line);
												// done, return founded path
												return line;
											}
										}
									}
								}
								else
								{
									if (line == "[directories]")
									{
										parsingPaths = true;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Read errors are only logged, and the base path is used instead.
				Logger.Exception(ex);
			}

			return res;
		}

        protected override void RestartService()
        {
            // workaround for server state
            // stop if started
            if ((int)(mailApp.GetType().InvokeMember("ServerState", BindingFlags.GetProperty,
                              null, mailApp, null))
                == (int)eMwServerState.MC_SERVER_STATE_RUNNING)
                      
            {
                // make initialize restart
                mailApp.GetType().InvokeMember("Stop", BindingFlags.InvokeMethod, null, mailApp, null);
                // Start follows Stop straight away, and only when ServerState reported running, so
                // a stopped server stays stopped.
                mailApp.GetType().InvokeMember("Start", BindingFlags.InvokeMethod, null, mailApp, null);
            }
        }
    }
}

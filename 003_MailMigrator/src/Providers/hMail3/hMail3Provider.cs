/*
 * Drives an hMail server older than version 4 through the inherited mailApp COM object, created
 * from the class name "hCOM.BaseApp" and called by late binding. CheckVersion decides whether this
 * provider takes the server. RestartService bounces the SMTP service only when it is already
 * started. DoCheckDb connects before the base check runs.
 */
using System;
using System.Reflection;

using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers.hMailBase;
using MailMigrator.Providers.hMail;

namespace MailMigrator.Providers.hMail3
{
	public class hMail3Provider : hMailProvider, IBackupProvider
	{
		public string GetProviderId()
		{
			return "hmail3";
		}

		public override string GetShortTitle()
		{
			return "hMail 3";
		}

		protected override string GetClassName()
		{
			return "hCOM.BaseApp";
		}

		protected override bool CheckVersion(string version)
		{
			try
			{
				// The major version is the text before the first dot, so "3.4.1" gives 3 and is
				// accepted, while "4.0" falls through to false.
				int vMajor = Convert.ToInt32(version.Split('.')[0]);
				Logger.Debug("hMail server major version: {0}", vMajor);

				if (vMajor < 4)
				{
					return true;
				}

			}
			catch (Exception ex)
			{
				// A null or non-numeric version string lands here and is still accepted as an old
				// server.
				Logger.Debug("Failed to detect version of hMail server. Version string: {0}", version);
				Logger.Exception(ex);

				// assume, that version is old
				return true;
			}

			return false;
		}

		protected override void RestartService()
		{
			// workaround for server state
			// stop if started
			if ((int)(mailApp.GetType().InvokeMember("ServiceState", BindingFlags.GetProperty,
									  null, mailApp, new object[] { (int)eMwServiceId.MC_SRVID_SMTP }))
				== (int)eMwServiceState.MC_SVCSTATE_STARTED)
			{
				// make initialize restart
				mailApp.GetType().InvokeMember("Stop", BindingFlags.InvokeMethod,
					null, mailApp, new object[] { (int)eMwServiceId.MC_SRVID_SMTP });
				mailApp.GetType().InvokeMember("Start", BindingFlags.InvokeMethod,
					null, mailApp, new object[] {(int)eMwServiceId.MC_SRVID_SMTP});
			}
		}

		protected override void DoCheckDb()
		{
			// Connect is called first so that the base check works against a connected object.
			mailApp.GetType()
				.InvokeMember("Connect", BindingFlags.InvokeMethod, null, mailApp, null);

			base.DoCheckDb();
		}
	}
}

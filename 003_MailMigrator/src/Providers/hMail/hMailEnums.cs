/*
 * Codes of the hMail automation interface that the providers pass and compare as int: the service
 * to start or stop and the service state (version 3), and the server state (version 4 and later,
 * where a running server reports 3). The version 3 codes are not documented here: they are numbered
 * from 0.
 */
namespace MailMigrator.Providers.hMail
{
    public enum eMwServiceId
    {
        MC_SRVID_SMTP = 0
    }

    public enum eMwServiceState
    {
        MC_SVCSTATE_STARTED = 0
    }

    public enum eMwServerState
    {
        MC_SERVER_STATE_RUNNING = 3
    }
}

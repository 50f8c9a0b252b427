/*
 * Plain settings that MySqlConnection.Open passes to the native connect call.
 */
namespace MailMigrator.Utils.MySqlClient
{
	public class MySqlConnectionParameters
    {
		public string host;
        public uint port;
		public string database;
		public string user;
		public string password;
    }
}

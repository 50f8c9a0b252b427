// Stands in for the migration framework's core library (ForeignMigratorCore), which is not to be had here:
// only the parameters and the dump description that HelmMigrator sets and reads.
namespace ForeignMigratorCore
{
	public class MigrationParameters
	{
	}

	public class DumpDescription
	{
		public MigrationParameters m_MigrationParameters;
		public string m_RemoteNativeDumpDirectory;

		public DumpDescription(string platformId, MigrationParameters parameters)
		{
			m_MigrationParameters = parameters;
		}
	}
}

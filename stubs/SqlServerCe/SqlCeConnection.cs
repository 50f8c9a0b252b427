/*
 * Stands in for System.Data.SqlServerCe (the SQL Server Compact client, which no package registry
 * serves and which has no Linux build). A connection keeps its connection string; Open always
 * fails with a clear message, and the other members are not supported.
 */
namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDbConnection
    {
        public string ConnectionString { get; set; }

        public void Open()
        {
            throw new NotSupportedException("SQL Server Compact databases cannot be opened: this build has no SQL Server Compact client");
        }

        public void Dispose()
        {
        }

        int IDbConnection.ConnectionTimeout { get { throw new NotSupportedException(); } }
        string IDbConnection.Database { get { throw new NotSupportedException(); } }
        ConnectionState IDbConnection.State { get { throw new NotSupportedException(); } }
        IDbTransaction IDbConnection.BeginTransaction() { throw new NotSupportedException(); }
        IDbTransaction IDbConnection.BeginTransaction(IsolationLevel il) { throw new NotSupportedException(); }
        void IDbConnection.ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        void IDbConnection.Close() { throw new NotSupportedException(); }
        IDbCommand IDbConnection.CreateCommand() { throw new NotSupportedException(); }
    }
}

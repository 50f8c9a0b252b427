/*
 * Holds the connection and the SQL text of a query; ExecuteReader runs it through MySqlDataReader.
 * Parameters, transactions and the other IDbCommand members throw NotSupportedException.
 */
using System;
using System.Data;

namespace MailMigrator.Utils.MySqlClient
{
	/// <summary>
	/// Only the parameterless ExecuteReader does any work, and Parameters throws, so any values
	/// must be written into CommandText itself.
	/// </summary>
	public class MySqlCommand : IDbCommand
	{
		/// <summary>
		/// ExecuteReader hands this command to MySqlDataReader with whatever Connection and
		/// CommandText hold at that moment; neither is checked here, so both must be set before it
		/// is called.
		/// </summary>
		public IDbConnection Connection { get; set; }

		public string CommandText { get; set; }

		/// <summary>
		/// Reading these settings throws as well as setting them, so callers cannot ask for a
		/// timeout or a command type.
		/// </summary>
		public int CommandTimeout
        {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public CommandType CommandType
        {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public IDataParameterCollection Parameters
        {
			get { throw new NotSupportedException(); }
		}

		public IDbTransaction Transaction
        {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public UpdateRowSource UpdatedRowSource
        {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public IDataReader ExecuteReader()
        {
			return new MySqlDataReader(this);
        }

		/// <summary>
		/// The behavior flag is not ignored: this overload throws, so callers must use
		/// ExecuteReader().
		/// </summary>
		public IDataReader ExecuteReader(CommandBehavior behavior)
        {
			throw new NotSupportedException();
        }

		public int ExecuteNonQuery()
        {
			throw new NotSupportedException();
        }

		public object ExecuteScalar()
        {
			throw new NotSupportedException();
        }

		public IDbDataParameter CreateParameter()
        {
			throw new NotSupportedException();
        }

		public void Cancel()
        {
			throw new NotSupportedException();
        }

		public void Prepare()
        {
			throw new NotSupportedException();
        }

		/// <summary>
		/// Dispose does nothing and leaves Connection open; the connection is closed through its
		/// own object.
		/// </summary>
		public void Dispose()
        {
        }
	}
}

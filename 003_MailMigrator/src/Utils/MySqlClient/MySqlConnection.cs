/*
 * Wraps a native MariaDB client handle as an ADO.NET-style connection that supports only opening,
 * closing and creating commands; the other IDbConnection members throw NotSupportedException. The
 * constructor allocates the handle with mysql_init. Open connects it with the values in
 * ConnectionParameters and switches the session to utf8. Close or Dispose releases it. The
 * internal helpers give the command and data reader the live handle and its last error code,
 * message and SQLSTATE, and those classes call the native functions declared here directly. Once
 * closed, the object cannot be opened again, because the handle is allocated only in the
 * constructor.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace MailMigrator.Utils.MySqlClient
{
	public class MySqlConnection : IDbConnection, IDisposable
	{
        // internal data

        [StructLayout(LayoutKind.Sequential)]
        internal class MySqlField
        {
            /// <summary>
            /// Only the field name is read from the native field description; data readers use it
            /// to build their name and index maps.
            /// </summary>
            public string name;
        }

        // DllImport declarations

        private const string MARIADB_DLL="libmariadb.dll";
        
        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_init(IntPtr handle);
        
        [DllImport(MARIADB_DLL)]
        internal static extern void mysql_close(IntPtr handle);
        
        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_real_connect(IntPtr handle,
                                                                     string host,
                                                                     string user,
                                                                     string password,
                                                                     string database,
                                                                     uint port,
                                                                     string unix_socket,
                                                                     IntPtr client_flag);

        /// <summary>
        /// Takes a pointer and an explicit byte length rather than a string, so the query text is
        /// passed exactly as UnmanagedString encoded it in UTF-8.
        /// </summary>
        [DllImport(MARIADB_DLL)]
        internal static extern int mysql_real_query(IntPtr handle,
                                                          IntPtr statement,
                                                          IntPtr length);

        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_store_result(IntPtr handle);

        /// <summary>
        /// Streams rows from the server instead of buffering them on the client, so every row must
        /// be read, or the result freed, before the same handle runs another query.
        /// </summary>
        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_use_result(IntPtr handle);

        [DllImport(MARIADB_DLL)]
        internal static extern ulong mysql_affected_rows(IntPtr handle);

        [DllImport(MARIADB_DLL)]
        internal static extern string mysql_character_set_name(IntPtr handle);

        [DllImport(MARIADB_DLL)]
        internal static extern int mysql_set_character_set(IntPtr handle, string csname);

        [DllImport(MARIADB_DLL)]
        internal static extern void mysql_free_result(IntPtr result);

        [DllImport(MARIADB_DLL)]
        internal static extern uint mysql_num_fields(IntPtr result);

        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_fetch_lengths(IntPtr result);

        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_fetch_field_direct(IntPtr result, uint fieldNumber); 

        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_fetch_row(IntPtr result);

        [DllImport(MARIADB_DLL)]
        internal static extern uint mysql_errno(IntPtr handle);

        /// <summary>
        /// Returns a pointer into memory owned by the handle; callers copy it with
        /// UnmanagedString.GetString instead of marshalling it as a string.
        /// </summary>
        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_error(IntPtr handle);

        [DllImport(MARIADB_DLL)]
        internal static extern IntPtr mysql_sqlstate(IntPtr handle);

        // Public API

		public MySqlConnectionParameters ConnectionParameters
        {
			// Defaults to an empty parameter object, so calling Open without setting this passes
			// null strings and port 0 to the native connect call.
			get { return _connectionParameters; }
			set { _connectionParameters = value; }
		}

		public string ConnectionString
        {
			// Connection strings are not parsed; settings reach Open only through
			// ConnectionParameters.
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public int ConnectionTimeout
        {
			get { throw new NotSupportedException(); }
		}

		public ConnectionState State
        {
			get { throw new NotSupportedException(); }
		}

		public string Database
        {
			get { throw new NotSupportedException(); }
		}

        public MySqlConnection()
        {
            _init();
        }

		public MySqlConnection(MySqlConnectionParameters connectionParameters)
        {
            _init();
            ConnectionParameters = connectionParameters;
        }

		public IDbTransaction BeginTransaction(IsolationLevel il)
        {
			throw new NotSupportedException();
        }

		public IDbTransaction BeginTransaction()
        {
			throw new NotSupportedException();
        }

		public void ChangeDatabase(string databaseName)
        {
			throw new NotSupportedException();
        }

		public void Close()
        {
            // Because of the zero-handle guard, only the first of repeated Close, Dispose or
            // finalizer calls reaches mysql_close.
            if(IntPtr.Zero != _handle) {
                mysql_close(_handle);
                _handle = IntPtr.Zero;
            }
        }

		public void Open()
        {
            // Throws InvalidOperationException if the connection was already closed, because
            // _getHandle refuses a zero handle; no Unix socket and no client flags are passed.
            var connectResult = mysql_real_connect(
                _getHandle(),
                _connectionParameters.host,
                _connectionParameters.user,
                _connectionParameters.password,
                _connectionParameters.database,
                _connectionParameters.port,
                null,
                IntPtr.Zero
            );
            // A zero return means the connect failed, and the error is read from the handle before
            // any other native call can replace it.
            if(IntPtr.Zero == connectResult) {
                throw new MySqlException(_getErrorMessage(), _getErrorCode());
            }

            // The character set is set right after connecting, so the text sent and received
            // matches the UTF-8 encoding that UnmanagedString uses on both sides.
            if(0 != mysql_set_character_set(_getHandle(), "utf8")) {
                throw new MySqlException(_getErrorMessage(), _getErrorCode());
            }
        }

		public IDbCommand CreateCommand()
        {
			// MySqlDataReader later casts this Connection back to MySqlConnection to reach the
			// native handle.
			return new MySqlCommand() { Connection = this };
        }

		public void Dispose()
        {
            Close();
        }

        ~MySqlConnection()
        {
            // Closes the native handle if the owner never disposed the connection.
            Dispose();
        }

        private void _init()
        {
            // Passing a zero pointer makes mysql_init allocate a new handle; a zero result means
            // that allocation failed.
            _handle = mysql_init(IntPtr.Zero);
            if(IntPtr.Zero == _handle) {
                throw new OutOfMemoryException("Unable to create a connection object: insufficient memory");
            }
        }

        /* Internal interface */

        internal IntPtr _getHandle()
        {
            // Every native call goes through this check, so using the object after Close raises
            // InvalidOperationException instead of passing a zero handle to the library.
            if(IntPtr.Zero == _handle) {
                throw new InvalidOperationException("Connection already is closed");
            }
            return _handle;
        }

        internal uint _getErrorCode()
        {
            // Reports the error of the most recent native call on this handle, so it must be read
            // before the next native call.
            return mysql_errno(_getHandle());
        }

        internal string _getErrorMessage()
        {
            return UnmanagedString.GetString(mysql_error(_getHandle()));
        }

        internal string _getSqlState()
        {
            return UnmanagedString.GetString(mysql_sqlstate(_getHandle()));
        }

		private MySqlConnectionParameters _connectionParameters = new MySqlConnectionParameters();
		private IntPtr _handle;
    }
}

/*
 * Runs a command's text on the native connection as soon as the reader is constructed, then
 * exposes the streamed result one row at a time as strings. The constructor sends the query, opens
 * an unbuffered result and maps column names to indexes. Each Read fetches the next row and copies
 * every column into a string array, keeping SQL NULL as null. The typed getters parse those
 * strings, and the unsupported IDataReader members throw NotSupportedException. Close frees the
 * native result. The connection must stay open for the reader's whole life, because errors are
 * read from the connection handle.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;

namespace MailMigrator.Utils.MySqlClient
{
	public class MySqlDataReader : IDataReader
	{
        /// <summary>
        /// Built once in _init from the result's field descriptions; when two columns share a name,
        /// the later index wins here, while _fieldsByIndex keeps both.
        /// </summary>
        private Dictionary<string, int> _fieldsByName = new Dictionary<string, int>();
        private Dictionary<int, string> _fieldsByIndex = new Dictionary<int, string>();

        public MySqlDataReader(MySqlCommand command)
        {
            _connection = (MySqlConnection)command.Connection;
            _command = command;
            _init();
        }

		public int Depth
        {
			get { throw new NotSupportedException(); }
		}

		public bool IsClosed
        {
			// When a statement returns no result set, the result stays zero, so the reader reports
			// itself closed from the start.
			get { return IntPtr.Zero == _result; }
		}

		public int RecordsAffected
        {
			get { throw new NotSupportedException(); }
		}

		public int FieldCount
        {
			// Counts columns by position, so two columns of the same name both count.
			get { return _fieldsByIndex.Count; }
		}

		public object this[string name]
        {
			get { throw new NotSupportedException(); }
		}

		public object this[int i]
        {
			get { throw new NotSupportedException(); }
		}

		public void Close()
        {
            // Only the first call frees the result; later calls and the finalizer find zero and do
            // nothing.
            if(IntPtr.Zero != _result) {
                MySqlConnection.mysql_free_result(_result);
                _result = IntPtr.Zero;
            }
        }

		public DataTable GetSchemaTable()
        {
			throw new NotSupportedException();
        }

		public bool NextResult()
        {
			throw new NotSupportedException();
        }

		public bool Read()
        {
            // Throws InvalidOperationException if the reader is closed, which includes a statement
            // that returned no result set.
            var rowPtr = MySqlConnection.mysql_fetch_row(_getResult());
            if(IntPtr.Zero == rowPtr) {
                // A zero row pointer means either the end of the rows or a fetch error, and only a
                // non-zero error code on the connection tells the two apart.
                if(0 != _connection._getErrorCode()) {
                    throw new MySqlException(_connection._getErrorMessage(), _connection._getErrorCode());
                }
                // Clearing the row after the last Read makes later getters fail instead of
                // returning values from the previous row.
                _row = null;
                return false;
            }
            _row = _readRow(rowPtr);
            return true;
        }

		public void Dispose()
        {
            Close();
        }

        ~MySqlDataReader()
        {
            Dispose();
        }

		public bool GetBoolean(int i)
        {
			// The server sends a boolean as the digit 0 or 1; any other number is true too.
			return Int64.Parse(_getNotNullValue(i)) != 0;
        }

		public byte GetByte(int i)
        {
			return Byte.Parse(_getNotNullValue(i));
        }

		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
			throw new NotSupportedException();
		}

		public char GetChar(int i)
        {
            return Char.Parse(_getNotNullValue(i));
        }

		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
			throw new NotSupportedException();
		}

		public IDataReader GetData(int i)
        {
			throw new NotSupportedException();
		}

		public string GetDataTypeName(int i)
        {
			throw new NotSupportedException();
		}

		public DateTime GetDateTime(int i)
        {
			return DateTime.Parse(_getNotNullValue(i));
		}

		public decimal GetDecimal(int i)
        {
            // Decimal, Double and Float parsing use the invariant culture, so a period is always
            // the decimal separator; the integer getters use the current culture.
            return Decimal.Parse(_getNotNullValue(i),
                                 NumberFormatInfo.InvariantInfo);
		}

		public double GetDouble(int i)
        {
            return Double.Parse(_getNotNullValue(i),
                                NumberFormatInfo.InvariantInfo);
		}

		public Type GetFieldType(int i)
        {
			throw new NotSupportedException();
		}

		public float GetFloat(int i)
        {
            return float.Parse(_getNotNullValue(i),
                               NumberFormatInfo.InvariantInfo);
		}

		public Guid GetGuid(int i)
        {
			return Guid.Parse(_getNotNullValue(i));
		}

		public Int16 GetInt16(int i)
        {
			return Int16.Parse(_getNotNullValue(i));
		}

		public Int32 GetInt32(int i)
        {
			return Int32.Parse(_getNotNullValue(i));
		}

		public Int64 GetInt64(int i)
        {
			return Int64.Parse(_getNotNullValue(i));
		}

		public string GetName(int i)
        {
			if(!_fieldsByIndex.ContainsKey(i)) {
				throw new IndexOutOfRangeException(String.Format("Field index {0} is out of range", i));
			}
			return _fieldsByIndex[i];
		}

		public int GetOrdinal(string name)
        {
			if(!_fieldsByName.ContainsKey(name)) {
				throw new IndexOutOfRangeException(String.Format("Field '{0}' does not exist", name));
			}
			return _fieldsByName[name];
		}

		public string GetString(int i)
        {
			return _getNotNullValue(i);
		}

		public object GetValue(int i)
        {
			throw new NotSupportedException();
        }
        
		public int GetValues(object[] values)
        {
			throw new NotSupportedException();
        }

		public bool IsDBNull(int i)
        {
            // A column that came back as a null native pointer is stored as null in the row, so
            // this tells SQL NULL apart from empty text.
            return (null == _getValue(i));
        }

        private void _init()
        {
            // The query text is encoded as UTF-8 and sent with its byte length, and the unmanaged
            // copy is freed as soon as the query call returns.
            using(UnmanagedString ustr = new UnmanagedString(_command.CommandText)) {
                var queryResult = MySqlConnection.mysql_real_query(_connection._getHandle(), ustr.Ptr, (IntPtr)ustr.Length);
                if(0 != queryResult) {
                    throw new MySqlException(
                        _connection._getErrorMessage(),
                        _connection._getErrorCode()
                    );
                }
            }
            // The result is streamed rather than loaded, so no other query may run on this
            // connection until this reader has been read to the end or closed.
            _result = MySqlConnection.mysql_use_result(_connection._getHandle());
            // A zero result with error code zero means the statement produced no result set; the
            // reader then stays closed and has no fields.
            if(IntPtr.Zero == _result) {
                if(0 != _connection._getErrorCode()) {
                    throw new MySqlException(_connection._getErrorMessage(), _connection._getErrorCode());
                }
                return;
            }
            var numFields = MySqlConnection.mysql_num_fields(_result);
            for(uint i = 0; i < numFields; i++) {
                // Field numbers run from 0 to numFields - 1, so the map indexes match the
                // positions in each row array.
                var field = Marshal.PtrToStructure<MySqlConnection.MySqlField>(MySqlConnection.mysql_fetch_field_direct(_result, i));
                _fieldsByName[field.name] = (int) i;
                _fieldsByIndex[(int) i] = field.name;
            }
        }

        private string[] _readRow(IntPtr rowPtr)
        {
            // Column data is copied by byte count rather than up to a NUL byte, so values that
            // contain zero bytes keep their full length.
            var lengths = _readLengths();
            var row = new string[lengths.Length];
            // The native row is an array of pointers, one per column; with 8-byte pointers, column
            // 2 sits at offset 16.
            int size = Marshal.SizeOf(typeof(IntPtr));
            for(int i = 0; i < row.Length; i++) {
                var ptr = Marshal.ReadIntPtr(rowPtr, size * i);
                // A zero pointer marks SQL NULL and leaves that slot null in the returned array.
                if(IntPtr.Zero != ptr) {
                    var value = UnmanagedString.GetString(ptr, (int) lengths[i]);
                    row.SetValue(value, i);
                }
            }
            return row;
        }

        private ulong[] _readLengths()
        {
            // The lengths belong to the row fetched last, so this must run right after
            // mysql_fetch_row.
            var ptr = MySqlConnection.mysql_fetch_lengths(_getResult());
            if(IntPtr.Zero == ptr) {
                throw new MySqlException(_connection._getErrorMessage(), _connection._getErrorCode());
            }
            var lengths = new ulong[_fieldsByIndex.Count];
            int size = Marshal.SizeOf(typeof(IntPtr));
            for(int i = 0; i < lengths.Length; i++) {
                // Each length is read as a pointer-sized value and widened to ulong.
                var value = (ulong)(long)Marshal.ReadIntPtr(ptr, size * i);
                lengths.SetValue(value, i);
            }
            return lengths;
        }

        private string _getValue(int i)
        {
            // Negative indexes and indexes past the current row raise IndexOutOfRangeException.
            if(0 > i || _row.Length <= i) {
                throw new IndexOutOfRangeException(String.Format("Field index {0} is out of range", i));
            }
            return _row[i];
        }

        private string _getNotNullValue(int i)
        {
            var value = _getValue(i);
            if(null == value) {
                // SQL NULL ends here as a NullReferenceException, so callers check IsDBNull before
                // calling a typed getter.
                throw new NullReferenceException(String.Format("Field #{0} has null value", i));
            }
            return value;
        }

        internal IntPtr _getResult()
        {
            if(IntPtr.Zero == _result) {
                throw new InvalidOperationException("Data reader already is closed");
            }
            return _result;
        }

        private IntPtr _result;
        private MySqlConnection _connection;
        private MySqlCommand _command;
        private string[] _row;
	}
}

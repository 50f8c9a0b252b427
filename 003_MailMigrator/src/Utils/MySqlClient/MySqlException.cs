/*
 * Carries the native client's error code along with the message for failures raised by the
 * connection and the data reader.
 */
using System;

namespace MailMigrator.Utils.MySqlClient
{
	public class MySqlException : ApplicationException
	{
        public MySqlException(string message, uint code) : base(message)
        {
            _errorCode = code;
        }

        private uint _errorCode;

        public uint ErrorCode
        {
            get { return _errorCode; }
        }
    }
}

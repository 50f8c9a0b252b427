/*
 * Copies a managed string into a NUL-terminated UTF-8 buffer in unmanaged memory for native calls,
 * and turns native UTF-8 bytes back into strings. Length counts the encoded bytes without the
 * terminator, so "abc" allocates 4 bytes and reports 3; a non-ASCII character adds more than one
 * byte. Dispose or the finalizer frees the buffer once.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MailMigrator.Utils.MySqlClient
{
	internal class UnmanagedString : IDisposable
    {
        public UnmanagedString(string text)
        {
            var raw = Encoding.UTF8.GetBytes(text);
            _ptr = Marshal.AllocHGlobal(raw.Length + 1);
            _length = raw.Length;
            Marshal.Copy(raw, 0, _ptr, raw.Length);
            /* the real string must have NUL terminator */
            Marshal.WriteByte(_ptr, raw.Length, 0);
        }

        public IntPtr Ptr
        {
            get { return _ptr; }
        }

        public int Length
        {
            get { return _length; }
        }

        public void Dispose()
        {
            if(IntPtr.Zero != _ptr) {
                Marshal.FreeHGlobal(_ptr);
                _ptr = IntPtr.Zero;
            }
        }

        ~UnmanagedString()
        {
            Dispose();
        }

        public static string GetString(IntPtr ptr)
        {
            int len = 0;
            // Counts bytes up to the first zero byte, so this overload fits only NUL-terminated
            // text such as error messages.
            while(0 != Marshal.ReadByte(ptr, len)) {
                len++;
            }
            return GetString(ptr, len);
        }

        public static string GetString(IntPtr ptr, int length)
        {
            var buff = new byte[length];
            Marshal.Copy(ptr, buff, 0, length);
            return Encoding.UTF8.GetString(buff);
        }

        private IntPtr _ptr;

        private int _length;
    }
}

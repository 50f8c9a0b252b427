/*
 * Wraps a TcpClient with its own receive buffer, so line reads can look ahead and consume only up
 * to each CRLF. Reads poll DataAvailable and sleep in 100 ms steps until Timeout runs out, and
 * SendBytes writes in chunks no larger than the socket's send buffer. Connect has to come first;
 * otherwise reads and writes throw.
 */
using MailMigrator.Core.Exceptions;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MailMigrator.Providers.TCP
{
	#region TCPClient
	#pragma warning disable 618
	public class TCPClient
	{
		public const string LOCAL_HOST = "localhost";
		public const ushort STDPORT_POP3 = 110;
		public const ushort STDPORT_IMAP4 = 143;
		public const ushort STDPORT_SMTP = 25;

		private MyTcpClient m_tcpClient;
		/// <summary>
		/// Holds received but unconsumed bytes at indices 0 to m_bufferPosition - 1.
		/// </summary>
		private byte[] m_buffer;
		private int m_bufferPosition;
		private int m_reciveBufferSize = 1024;
		private int m_timeout = 60000;

		public TCPClient() { }

		public bool Connected
		{
			get
			{
				return (m_tcpClient != null) && (m_tcpClient.Connected);
			}
		}

		public void Connect(string HostName, ushort Port)
		{
			DoConnect(HostName, Port);
		}


		public void Close()
		{
			Disconnect();
		}

		/// <summary>
		/// Values below 10000 ms are raised to 10000.
		/// </summary>
		public int Timeout
		{
			get { return m_timeout; }
			set
			{
				if (value < 10000)
				{
					value = 10000;
				}
				m_timeout = value;
			}
		}

		/// <summary>
		/// Can't change while bytes are buffered. Values below 512 are raised to 512, and the
		/// buffer is dropped so the next read allocates the new size.
		/// </summary>
		public int ReciveBufferSize
		{
			get { return m_reciveBufferSize; }
			set
			{
				if (m_bufferPosition > 0)
				{
					throw new NotSupportedException("Recive buffer is not empty!");
				}
				if (value < 512)
				{
					value = 512;
				}
				m_reciveBufferSize = value;
				m_buffer = null;
			}
		}

		public bool GetDataAvailable()
		{
			return Connected && m_tcpClient.GetStream().DataAvailable;
		}

		protected void Disconnect()
		{
			if (m_tcpClient != null)
			{
				if (m_tcpClient.Client != null)
				{
					m_tcpClient.Client.Close();
				}
				m_tcpClient.Close();
				m_tcpClient = null;
			}
		}

		protected void DoConnect(string HostName, ushort Port)
		{
			if (Connected)
			{
				Close();
			}

			try
			{
				m_tcpClient = new MyTcpClient();
				m_tcpClient.Connect(HostName, Port);
				m_tcpClient.SendTimeout = this.Timeout;
			}
			catch (Exception E)
			{
				if (m_tcpClient != null)
				{
					m_tcpClient.Close();
				}
				m_tcpClient = null;
				throw new MailMigratorConnectException(string.Format("Can not connect to {0}:{1}.", HostName, Port), E);
			}
		}

		protected void CheckConnected()
		{
			if (m_tcpClient == null)
			{
				throw new NotSupportedException("Call Connect first!");
			}
			if (!this.Connected)
			{
				throw new MailMigratorConnectException("Connestion lost");
			}
		}

		public void SendLine(string Data)
		{
			// Encodes with the platform default encoding and appends CRLF.
			byte[] data = System.Text.Encoding.Default.GetBytes(Data);
			byte[] datac = new byte[data.Length + CLRF.Length];
			System.Array.Copy(data, 0, datac, 0, data.Length);
			System.Array.Copy(CLRF, 0, datac, data.Length, CLRF.Length);
			SendBytes(datac);
		}

		public void SendCLRF()
		{
			SendBytes(CLRF);
		}

		public void SendBytes(byte[] data)
		{
			CheckConnected();
			try
			{
				int dataP = 0;
				while (dataP < data.Length)
				{
					int len = data.Length - dataP;
					if (len > m_tcpClient.SendBufferSize)
					{
						len = m_tcpClient.SendBufferSize;
					}
					m_tcpClient.GetStream().Write(data, dataP, len);
					dataP += len;
				}
			}
			catch (Exception E)
			{
				Core.Logging.Logger.Debug("MigrTcpClient::SendBytes: {0}", E.ToString());
				if (E is MailMigratorServerException)
				{
					throw;
				}
				throw new MailMigratorServerException("Error when writing data to TCP socket", E);
			}
		}

		/// <summary>
		/// Loops until the whole array is filled.
		/// </summary>
		public void ReadBytes(byte[] data)
		{
			int dataP = 0;
			int leng = data.Length;
			while (leng > 0)
			{
				int rc = ReadBytes(data, dataP, leng, false);
				dataP += rc;
				leng -= rc;
			}
		}

		/// <summary>
		/// A count of -1 returns whatever is buffered, or one socket read's worth when the buffer
		/// is empty. A null data only counts or discards bytes. Peek leaves the buffer as it is,
		/// while a real read shifts the remaining bytes to the front. When the buffer falls short,
		/// the socket is read and the rest is taken by recursion.
		/// </summary>
		public int ReadBytes(byte[] data, int offset, int count, bool Peek)
		{
			int Result = 0;
			int remaining = count;
			if (remaining < 0)
			{
				if (data == null)
				{
					remaining = m_bufferPosition;
				}
				else
				{
					remaining = data.Length - offset;
				}
			}

			// From local buffer

			int len;

			if (m_bufferPosition > 0)
			{
				len = remaining;
				if (m_bufferPosition < len)
				{
					len = m_bufferPosition;
				}

				if ((data != null) && (data != m_buffer))
				{
					Array.Copy(m_buffer, 0, data, offset, len);
				}
				remaining -= len;
				offset += len;
				Result += len;

				if (!Peek)
				{
					m_bufferPosition -= len;
					if (m_bufferPosition > 0)
					{
						Array.Copy(m_buffer, len, m_buffer, 0, m_bufferPosition);
					}
				}
				if ((count == -1) ||
					  (remaining <= 0))
				{
					return Result;
				}
			}

			// From Socket
			ReadSocket(count);

			len = ReadBytes(data, offset, count == -1 ? count : remaining, Peek);
			if (len < 0)
			{
				len = 0;
			}
			Result += len;
			return Result;
		}

		/// <summary>
		/// Reads at most the free buffer space. The wait counter goes up by 100 per sleep and is
		/// reset when bytes arrive, so the default 60000 ms allows about 600 empty polls.
		/// </summary>
		protected void ReadSocket(int count)
		{
			CheckConnected();
			try
			{
				if (m_buffer == null)
				{
					m_buffer = new byte[m_reciveBufferSize];
				}
				int remaining = count;
				if ((remaining == -1) ||
					  (remaining > m_buffer.Length - m_bufferPosition))
				{
					remaining = m_buffer.Length - m_bufferPosition;
				}
				int TimeOutCount = 0;
				while (true)
				{
					if (m_tcpClient.GetStream().DataAvailable)
					{
						int rc = m_tcpClient.GetStream().Read(m_buffer, m_bufferPosition, remaining);
						remaining -= rc;
						m_bufferPosition += rc;
						if ((count == -1) ||
							 (remaining <= 0))
						{
							return;
						}
						if (rc > 0)
						{
							TimeOutCount = 0;
						}
					}
					else
					{
						if (TimeOutCount > this.Timeout)
						{
							throw new MailMigratorTimeOutException("Server response timeout exceeded.");
						}
						Thread.Sleep(100);
						TimeOutCount += 100;
					}
				}
			}
			catch (Exception E)
			{
				Core.Logging.Logger.Debug("MigrTcpClient::ReadSocket: {0}", E.ToString());
				if ((E is MailMigratorTimeOutException) || (E is MailMigratorServerException))
				{
					throw;
				}
				throw new MailMigratorServerException("Error when reading data from TCP socket", E);
			}
		}

		/// <summary>
		/// Each round peeks all buffered bytes and appends them, and the CRLF search covers
		/// everything gathered so far, so a CRLF split across reads is still found. With 10 earlier
		/// bytes, rc 20 and CRLF at index 14, it consumes 14+2-10 = 6 bytes of this round and
		/// leaves the rest buffered.
		/// </summary>
		public byte[] ReadByteLine(bool SkipCLRF)
		{
			MemoryStream mstream = new MemoryStream();
			byte[] Result = new byte[0];
			while (true)
			{
				int rc = ReadBytes(null, 0, -1, true);
				mstream.Write(m_buffer, 0, rc);
				int SPos = -1;
				byte[] mbuf = mstream.GetBuffer();
				for (int i = 0; i < mstream.Length - 1; i++)
				{
					if (mbuf[i] == CLRF[0] && mbuf[i + 1] == CLRF[1])
					{
						SPos = i;
						break;
					}
				}
				if (SPos >= 0)
				{
					ReadBytes(null, 0, SPos + CLRF.Length - ((int)mstream.Length - rc), false);
					if (!SkipCLRF)
					{
						SPos += CLRF.Length;
					}
					Result = new byte[SPos];
					mstream.Position = 0;
					mstream.Read(Result, 0, Result.Length);
					break;
				}
				else
				{
					ReadBytes(null, 0, rc, false);
				}
			}
			return Result;
		}

		/// <summary>
		/// Bytes outside ASCII are not kept as they are.
		/// </summary>
		public string ReadLine()
		{
			byte[] data = ReadByteLine(true);
			return new string(Encoding.ASCII.GetChars(data));
		}

		/// <summary>
		/// Passing m_buffer itself skips the copy step, so pending socket data is only dropped.
		/// </summary>
		public void EmptyReciveBuffer()
		{
			m_bufferPosition = 0;
			while (Connected && m_tcpClient.GetStream().DataAvailable)
			{
				Core.Logging.Logger.Debug("Empty socket buffer start");
				ReadBytes(m_buffer, 0, -1, false);
				Core.Logging.Logger.Debug("Empty socket buffer end");
			}
		}

		private static byte[] CLRF = new byte[] { 13, 10 };
	}

	/// <summary>
	/// Exposes the socket, and Connected reads the socket's own state.
	/// </summary>
	internal class MyTcpClient : TcpClient
	{
		public Socket Client
		{
			get
			{
				return base.Client;
			}
		}

		public bool Connected
		{
			get { return Client.Connected; }
		}
	}
	#pragma warning restore 618
	#endregion
}

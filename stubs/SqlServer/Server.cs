// Stand-in for SQL Server, which cannot run here: speaks TDS 7.4 without encryption on 127.0.0.1:PORT,
// takes each user name's first login as its account (later logins, bcp's too, must give the same password)
// and holds its tables in memory (Session.cs carries out the statements).
// Start: dotnet run --project stubs/SqlServer -- PORT [SCRIPT]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
	public class Server
	{
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private readonly TcpListener m_listener;
		/// <summary>
		/// The databases, shared by all connections; names are case-insensitive.
		/// </summary>
		internal readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The password of each user name, set by its first login.
		/// </summary>
		private readonly Dictionary<string, string> m_logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Server(int port)
		{
			m_listener = new TcpListener(IPAddress.Loopback, port);
		}

		public int Port
		{
			get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
		}

		public static void Main(string[] args)
		{
			Server server = new Server(int.Parse(args[0]));
			if(args.Length > 1)
			{
				server.RunScript(File.ReadAllText(args[1]));
			}
			server.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Runs a script whose batches stand between lines GO; stops at the first error.
		/// </summary>
		public void RunScript(string script)
		{
			Session session = new Session(this, "master");
			foreach(string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
			{
				string sErrMsg = session.Execute(batch, new BinaryWriter(new MemoryStream()));
				if(sErrMsg != null)
				{
					throw new InvalidOperationException(sErrMsg);
				}
			}
		}

		public void Start()
		{
			m_listener.Start();
			new Thread(() =>
			{
				while(true)
				{
					TcpClient client = m_listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		private void Serve(TcpClient client)
		{
			using(client)
			{
				Stream stream = client.GetStream();
				Session session = null;
				byte packetId = 1;
				try
				{
					while(true)
					{
						//a message may span packets; the last has status bit 0x01
						MemoryStream message = new MemoryStream();
						byte[] header;
						int first = -1;
						do
						{
							header = Read(stream, 8);
							first = first < 0 ? header[1] : first;
							message.Write(Read(stream, (header[2] << 8 | header[3]) - 8));
						}
						while((header[1] & 0x01) == 0);
						byte[] payload = message.ToArray();
						MemoryStream reply = new MemoryStream();
						BinaryWriter w = new BinaryWriter(reply);
						if(header[0] == 0x12)
						{
							//PRELOGIN: VERSION and ENCRYPTION (not supported)
							w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
						}
						else if(header[0] == 0x10 && !Login(payload))
						{
							Error(w, "Login failed.");
						}
						else if(header[0] == 0x10)
						{
							int offset = BitConverter.ToUInt16(payload, 68);
							string database = Encoding.Unicode.GetString(payload, offset, BitConverter.ToUInt16(payload, 70) * 2);
							session = new Session(this, database.Length == 0 ? "master" : database);
							EnvChange(w, 1, session.Database, "master");
							Token(w, 0xAD, b =>
							{
								b.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
								BVarChar(b, "SQL Server stand-in");
								b.Write(new byte[] { 16, 0, 0, 0 });
							});
							Token(w, 0xE3, b =>
							{
								b.Write(new byte[] { 0x07, 5 });
								b.Write(Collation);
								b.Write((byte)0);
							});
							EnvChange(w, 4, "4096", "4096");
							Done(w, 0, 0);
						}
						else if(header[0] == 0x01)
						{
							//a pooled reuse resets the connection's database to the login's
							if((first & 0x08) != 0)
							{
								session.Reset();
							}
							int headers = BitConverter.ToInt32(payload, 0);
							session.Execute(Encoding.Unicode.GetString(payload, headers, payload.Length - headers), w);
						}
						byte[] data = reply.ToArray();
						for(int offset = 0; offset < data.Length; offset += 4088)
						{
							int n = Math.Min(4088, data.Length - offset);
							stream.Write(new byte[] { 0x04, (byte)(offset + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 });
							stream.Write(data, offset, n);
						}
					}
				}
				catch(IOException)
				{
				}
			}
		}

		/// <summary>
		/// True when the password is the one that the user name's first login gave.
		/// </summary>
		internal bool Login(string user, string password)
		{
			lock(m_logins)
			{
				m_logins.TryAdd(user, password);
				return m_logins[user] == password;
			}
		}

		/// <summary>
		/// LOGIN7's user and password; each byte of the password was nibble-swapped and XORed with 0xA5.
		/// </summary>
		private bool Login(byte[] payload)
		{
			byte[] password = new byte[BitConverter.ToUInt16(payload, 46) * 2];
			for(int i = 0; i < password.Length; i++)
			{
				int b = payload[BitConverter.ToUInt16(payload, 44) + i] ^ 0xA5;
				password[i] = (byte)(b << 4 | b >> 4);
			}
			return Login(Encoding.Unicode.GetString(payload, BitConverter.ToUInt16(payload, 40), BitConverter.ToUInt16(payload, 42) * 2), Encoding.Unicode.GetString(password));
		}

		private static byte[] Read(Stream stream, int count)
		{
			byte[] buffer = new byte[count];
			for(int read = 0, n; read < count; read += n)
			{
				n = stream.Read(buffer, read, count - read);
				if(n == 0)
				{
					throw new EndOfStreamException();
				}
			}
			return buffer;
		}

		#region reply tokens
		private static void BVarChar(BinaryWriter w, string value)
		{
			w.Write((byte)value.Length);
			w.Write(Encoding.Unicode.GetBytes(value));
		}

		/// <summary>
		/// Writes a token whose body follows a two-byte length.
		/// </summary>
		private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
		{
			MemoryStream ms = new MemoryStream();
			body(new BinaryWriter(ms));
			w.Write(token);
			w.Write((ushort)ms.Length);
			w.Write(ms.ToArray());
		}

		internal static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
		{
			Token(w, 0xE3, b =>
			{
				b.Write(type);
				BVarChar(b, newValue);
				BVarChar(b, oldValue);
			});
		}

		/// <summary>
		/// Status 0x0010: the count is valid; 0x0001: more follows; 0x0002: error.
		/// </summary>
		internal static void Done(BinaryWriter w, ushort status, long count)
		{
			w.Write((byte)0xFD);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(count);
		}

		internal static void Error(BinaryWriter w, string message)
		{
			Token(w, 0xAA, b =>
			{
				b.Write(50000);
				b.Write(new byte[] { 1, 16 });
				b.Write((ushort)message.Length);
				b.Write(Encoding.Unicode.GetBytes(message));
				BVarChar(b, "stand-in");
				BVarChar(b, "");
				b.Write(1);
			});
			Done(w, 0x0002, 0);
		}

		/// <summary>
		/// Writes a result; each column's name follows its type: s nvarchar, i int, b bit.
		/// </summary>
		internal static void Result(BinaryWriter w, string[] columns, List<object[]> rows)
		{
			w.Write((byte)0x81);
			w.Write((ushort)columns.Length);
			foreach(string column in columns)
			{
				w.Write(0);
				w.Write((ushort)1);
				if(column[0] == 's')
				{
					w.Write((byte)0xE7);
					w.Write((ushort)8000);
					w.Write(Collation);
				}
				else
				{
					w.Write(column[0] == 'i' ? new byte[] { 0x26, 4 } : new byte[] { 0x68, 1 });
				}
				BVarChar(w, column.Substring(1));
			}
			foreach(object[] row in rows)
			{
				w.Write((byte)0xD1);
				for(int i = 0; i < columns.Length; i++)
				{
					if(columns[i][0] == 'i')
					{
						w.Write((byte)4);
						w.Write(Convert.ToInt32(row[i]));
					}
					else if(columns[i][0] == 'b')
					{
						w.Write(new byte[] { 1, (bool)row[i] ? (byte)1 : (byte)0 });
					}
					else if(row[i] == null)
					{
						w.Write((ushort)0xFFFF);
					}
					else
					{
						byte[] text = Encoding.Unicode.GetBytes((string)row[i]);
						w.Write((ushort)text.Length);
						w.Write(text);
					}
				}
			}
		}
		#endregion
	}
}

// Stand-in for SQL Server (no T-SQL engine exists here): SqlServer.exe PORT LOGIN PASSWORD listens on
// 127.0.0.1:PORT, speaks just enough TDS 7.4 for SqlClient to log in with that SQL login only, prints each
// SQL batch it receives followed by a GO line, and answers it as done. While it runs,
// <temp dir>/MSSQLSERVER.pid names its process, so the Service Control Manager stand-in sees MSSQLSERVER running.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace CMRC
{
	class SqlServer
	{
		string _login;
		string _password;

		static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("usage: SqlServer.exe PORT LOGIN PASSWORD");
				return -1;
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			File.WriteAllText(Path.Combine(Path.GetTempPath(), "MSSQLSERVER.pid"), Process.GetCurrentProcess().Id.ToString());
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", args[0]);
			SqlServer server = new SqlServer();
			server._login = args[1];
			server._password = args[2];
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(delegate() { server.Serve(client); }).Start();
			}
		} // Main

		void Serve(TcpClient client)
		{
			try
			{
				using (NetworkStream stream = client.GetStream())
				{
					byte type;
					byte[] message;
					while ((message = ReadMessage(stream, out type)) != null)
					{
						if (type == 0x12) // PRELOGIN
							Send(stream, new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
								14, 0, 0, 0, 0, 0, 0x02, 0, 0 });
						else if (type == 0x10) // LOGIN7
						{
							if (!Login(stream, message))
								return;
						}
						else if (type == 0x01) // SQL batch, after ALL_HEADERS
						{
							int headers = BitConverter.ToInt32(message, 0);
							Console.WriteLine(Encoding.Unicode.GetString(message, headers, message.Length - headers));
							Console.WriteLine("GO");
							Send(stream, Done(0));
						}
					}
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				client.Close();
			}
		} // Serve

		bool Login(NetworkStream stream, byte[] login)
		{
			string user = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 40), 2 * BitConverter.ToUInt16(login, 42));
			byte[] pwd = new byte[2 * BitConverter.ToUInt16(login, 46)];
			for (int i = 0; i < pwd.Length; i++)
			{
				int b = login[BitConverter.ToUInt16(login, 44) + i] ^ 0xA5;
				pwd[i] = (byte)((b >> 4) | (b << 4));
			}
			MemoryStream reply = new MemoryStream();
			if (user != _login || Encoding.Unicode.GetString(pwd) != _password)
			{
				string text = string.Format("Login failed for user '{0}'.", user);
				Console.WriteLine(text);
				byte[] error = Concat(BitConverter.GetBytes(18456), new byte[] { 1, 14 }, BitConverter.GetBytes((ushort)text.Length), Encoding.Unicode.GetBytes(text),
					BVarChar("localhost"), BVarChar(""), BitConverter.GetBytes(1));
				Token(reply, 0xAA, error);
				reply.Write(Done(0x0002), 0, 13);
				Send(stream, reply.ToArray());
				return false;
			}
			Token(reply, 0xE3, Concat(new byte[] { 1 }, BVarChar("master"), BVarChar("master")));
			Token(reply, 0xE3, new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
			Token(reply, 0xAD, Concat(new byte[] { 1, 0x74, 0, 0, 0x04 }, BVarChar("SqlServer stand-in"), new byte[] { 16, 0, 0, 0 }));
			reply.Write(Done(0), 0, 13);
			Send(stream, reply.ToArray());
			return true;
		} // Login

		// a whole message, which may span several packets; null when the client has gone
		static byte[] ReadMessage(NetworkStream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadFully(stream, header))
					return null;
				type = header[0];
				byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadFully(stream, payload))
					return null;
				message.Write(payload, 0, payload.Length);
			} while ((header[1] & 0x01) == 0);
			return message.ToArray();
		} // ReadMessage

		static bool ReadFully(NetworkStream stream, byte[] buffer)
		{
			for (int read = 0, n; read < buffer.Length; read += n)
				if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
					return false;
			return true;
		} // ReadFully

		// one reply packet of type 0x04, the last of its message
		static void Send(NetworkStream stream, byte[] payload)
		{
			int length = payload.Length + 8;
			stream.Write(Concat(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, payload), 0, length);
		} // Send

		static void Token(MemoryStream reply, byte token, byte[] data)
		{
			reply.WriteByte(token);
			reply.Write(BitConverter.GetBytes((ushort)data.Length), 0, 2);
			reply.Write(data, 0, data.Length);
		} // Token

		static byte[] Done(ushort status)
		{
			return Concat(new byte[] { 0xFD }, BitConverter.GetBytes(status), new byte[10]);
		} // Done

		static byte[] BVarChar(string s)
		{
			return Concat(new byte[] { (byte)s.Length }, Encoding.Unicode.GetBytes(s));
		} // BVarChar

		static byte[] Concat(params byte[][] parts)
		{
			MemoryStream all = new MemoryStream();
			foreach (byte[] part in parts)
				all.Write(part, 0, part.Length);
			return all.ToArray();
		} // Concat
	} // SqlServer
}

// A stand-in for Microsoft SQL Server, for running and testing the loader where no SQL Server can be had. It speaks
// the part of TDS 7.4 that the loader's SqlClient uses, with no TLS and no password check, and hands the storing on
// to SQLite: one database, the file <database>.db, made with the schema scripts named after it. With -instance it
// also answers the SQL Server Browser for that instance name, and takes Windows logins without checking them.
// Usage: SqlServer <database>.db [schema.sql ...] [-port N] [-instance NAME]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace QUALANIX.Stubs
{
	class SqlServer {
		static string dbFile, dbName, instance;
		static int port = 1433;
		// PRELOGIN answer: VERSION 15.0.2000, ENCRYPTION 0x02 (not supported).
		static readonly byte[] preLogin = {0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2};

		static void Main(string[] args) {
			List<string> schemas = new List<string>();
			for (int i = 0; i < args.Length; i++) {
				if (args[i] == "-port")
					port = int.Parse(args[++i]);
				else if (args[i] == "-instance")
					instance = args[++i];
				else if (dbFile == null)
					dbFile = args[i];
				else
					schemas.Add(args[i]);
			}
			dbName = Path.GetFileNameWithoutExtension(dbFile);
			if (!File.Exists(dbFile)) {
				using (SqliteConnection db = Open())
					foreach (string schema in schemas)
						Run(new BinaryWriter(Stream.Null), db, File.ReadAllText(schema), new Dictionary<string, object>(), false);
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			if (instance != null)
				Task.Run(Browse);
			Console.WriteLine("SQL Server stand-in: database " + dbName + " on 127.0.0.1," + port);
			while (true) {
				TcpClient client = listener.AcceptTcpClient();
				Task.Run(() => Serve(client));
			}
		}

		static SqliteConnection Open() {
			SqliteConnection db = new SqliteConnection("Data Source=" + dbFile);
			db.Open();
			return db;
		}

		static void Serve(TcpClient client) {
			try {
				using (client)
				using (NetworkStream net = client.GetStream())
				using (SqliteConnection db = Open()) {
					while (true) {
						byte type;
						byte[] msg = Read(net, out type);
						MemoryStream reply = new MemoryStream();
						BinaryWriter w = new BinaryWriter(reply);
						try {
							if (type == 0x12)
								w.Write(preLogin);
							else if (type == 0x10 && !Login(w, msg)) {
								Send(net, reply);
								return;
							}
							else if (type == 0x11)
								LoginAck(w);
							else if (type == 1)
								Run(w, db, Encoding.Unicode.GetString(msg.AsSpan(Headers(msg))), new Dictionary<string, object>(), false);
							else if (type == 3)
								Rpc(w, db, msg);
						} catch (Exception e) {
							Error(w, Number(e), e.Message);
							Done(w, 0xFD, 2, 0);
						}
						Send(net, reply);
					}
				}
			} catch (EndOfStreamException) {
			} catch (IOException) {
			}
		}

		// Reads one message, which may span several packets.
		static byte[] Read(Stream net, out byte type) {
			MemoryStream msg = new MemoryStream();
			byte[] head = new byte[8];
			do {
				net.ReadExactly(head);
				byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
				net.ReadExactly(body);
				msg.Write(body);
			} while ((head[1] & 1) == 0);
			type = head[0];
			return msg.ToArray();
		}

		static void Send(Stream net, MemoryStream reply) {
			int length = (int)reply.Length + 8;
			net.Write(new byte[] {4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0});
			reply.WriteTo(net);
		}

		// The length of ALL_HEADERS, which comes first in a batch or RPC request.
		static int Headers(byte[] msg) {
			return BitConverter.ToInt32(msg, 0);
		}

		static bool Login(BinaryWriter w, byte[] msg) {
			string database = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
			if (database != "" && !database.Equals(dbName, StringComparison.OrdinalIgnoreCase)) {
				Error(w, 4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
				Done(w, 0xFD, 2, 0);
				return false;
			}
			if ((msg[25] & 0x80) != 0) {
				// integrated security: the SSPI data is SPNEGO carrying an NTLM NEGOTIATE
				byte[] token = Der(0xA1, Der(0x30, Der(0xA0, new byte[] {0x0A, 1, 1}), Der(0xA1, Der(6, ntlmOid)),
					Der(0xA2, Der(4, Challenge(msg.Skip(BitConverter.ToUInt16(msg, 78)).Take(BitConverter.ToUInt16(msg, 80)).ToArray())))));
				w.Write((byte)0xED);
				w.Write((ushort)token.Length);
				w.Write(token);
			} else
				LoginAck(w);
			return true;
		}

		static readonly byte[] ntlmOid = {0x2B, 6, 1, 4, 1, 0x82, 0x37, 2, 2, 0x0A};

		static byte[] Der(byte tag, params byte[][] parts) {
			byte[] content = parts.SelectMany(part => part).ToArray();
			byte[] length = content.Length < 0x80 ? new byte[] {(byte)content.Length} : new byte[] {0x82, (byte)(content.Length >> 8), (byte)content.Length};
			return new byte[] {tag}.Concat(length).Concat(content).ToArray();
		}

		// An NTLM CHALLENGE with the client's NEGOTIATE flags, Unicode rather than OEM, target type domain and target info.
		static byte[] Challenge(byte[] negotiate) {
			int at = Encoding.ASCII.GetString(negotiate).IndexOf("NTLMSSP\0");
			byte[] domain = Encoding.Unicode.GetBytes("WORKGROUP");
			byte[] info = AvPair(2, "WORKGROUP").Concat(AvPair(1, Environment.MachineName)).Concat(new byte[4]).ToArray();
			MemoryStream challenge = new MemoryStream();
			BinaryWriter w = new BinaryWriter(challenge);
			w.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"));
			w.Write(2);
			w.Write((ushort)domain.Length);
			w.Write((ushort)domain.Length);
			w.Write(56);
			w.Write(BitConverter.ToUInt32(negotiate, at + 12) & ~2u | 0x810000);
			w.Write(BitConverter.GetBytes(Random.Shared.NextInt64()));
			w.Write(0L);
			w.Write((ushort)info.Length);
			w.Write((ushort)info.Length);
			w.Write(56 + domain.Length);
			w.Write(new byte[] {10, 0, 0x63, 0x45, 0, 0, 0, 15});
			w.Write(domain);
			w.Write(info);
			return challenge.ToArray();
		}

		static byte[] AvPair(ushort id, string value) {
			return BitConverter.GetBytes(id).Concat(BitConverter.GetBytes((ushort)(value.Length * 2))).Concat(Encoding.Unicode.GetBytes(value)).ToArray();
		}

		// SQL Server Browser: a request 0x04, the instance name, 0x00 gets the instance's TCP port.
		static void Browse() {
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
			while (true) {
				IPEndPoint client = null;
				byte[] request = udp.Receive(ref client);
				if (request[0] != 4 || !Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0').Equals(instance, StringComparison.OrdinalIgnoreCase))
					continue;
				byte[] answer = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance + ";IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
				udp.Send(new byte[] {5, (byte)answer.Length, (byte)(answer.Length >> 8)}.Concat(answer).ToArray(), answer.Length + 3, client);
			}
		}

		static void LoginAck(BinaryWriter w) {
			byte[] name = Encoding.Unicode.GetBytes(dbName);
			w.Write((byte)0xE3);
			w.Write((ushort)(3 + name.Length));
			w.Write((byte)1);
			w.Write((byte)dbName.Length);
			w.Write(name);
			w.Write((byte)0);
			// ENVCHANGE collation: Latin1_General_CI_AS
			w.Write(new byte[] {0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0});
			w.Write((byte)0xAD);
			w.Write((ushort)(1 + 4 + 1 + 20 + 4));
			w.Write(new byte[] {1, 0x74, 0, 0, 4, 10});
			w.Write(Encoding.Unicode.GetBytes("SQL Server"));
			w.Write(new byte[] {15, 0, 7, 0xD0});
			Done(w, 0xFD, 0, 0);
		}

		// sp_executesql: the statement, the parameter declarations, then the named values (INTN or NULL).
		static void Rpc(BinaryWriter w, SqliteConnection db, byte[] msg) {
			int p = Headers(msg);
			p += (BitConverter.ToUInt16(msg, p) == 0xFFFF ? 4 : 2 + BitConverter.ToUInt16(msg, p) * 2) + 2;
			string sql = null;
			Dictionary<string, object> parms = new Dictionary<string, object>();
			while (p < msg.Length) {
				string name = Encoding.Unicode.GetString(msg, p + 1, msg[p] * 2);
				p += 2 + msg[p] * 2;
				byte type = msg[p++];
				if (type == 0xE7) {
					// NVARCHAR: maximum length, collation, length, text
					int length = BitConverter.ToUInt16(msg, p + 7);
					sql = sql ?? Encoding.Unicode.GetString(msg, p + 9, length);
					p += 9 + length;
				} else if (type == 0x26) {
					// INTN: maximum length, length (0 for NULL), value
					int length = msg[p + 1];
					parms[name] = length == 0 ? DBNull.Value : length == 1 ? msg[p + 2] : BitConverter.ToInt32(msg, p + 2);
					p += 2 + length;
				} else
					throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
			}
			Run(w, db, sql, parms, true);
		}

		// Runs each statement of a T-SQL batch in turn: T-SQL lets them follow one another without semicolons.
		static void Run(BinaryWriter w, SqliteConnection db, string sql, Dictionary<string, object> parms, bool rpc) {
			string[] statements = Regex.Split(sql, @";|(?=\b(?:INSERT|TRUNCATE|DELETE|UPDATE|CREATE|DROP)\b)", RegexOptions.IgnoreCase)
				.Where(s => s.Trim() != "").ToArray();
			for (int i = 0; i < statements.Length; i++) {
				SqliteCommand cmd = db.CreateCommand();
				cmd.CommandText = Regex.Replace(statements[i], @"^\s*TRUNCATE\s+TABLE\b", "DELETE FROM", RegexOptions.IgnoreCase);
				foreach (KeyValuePair<string, object> p in parms)
					cmd.Parameters.AddWithValue(p.Key, p.Value);
				int count = cmd.ExecuteNonQuery();
				Done(w, (byte)(rpc ? 0xFF : 0xFD), (ushort)(rpc || i < statements.Length - 1 ? 0x11 : 0x10), count);
			}
			if (rpc)
				Done(w, 0xFE, 0, 0);
		}

		static void Done(BinaryWriter w, byte token, ushort status, long count) {
			w.Write(token);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(count);
		}

		static void Error(BinaryWriter w, int number, string message) {
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
			w.Write(number);
			w.Write((byte)1);
			w.Write((byte)16);
			w.Write((ushort)message.Length);
			w.Write(Encoding.Unicode.GetBytes(message));
			w.Write((ushort)0);
			w.Write(1);
		}

		static int Number(Exception e) {
			if (e.Message.Contains("no such table"))
				return 208;
			if (e.Message.Contains("no such column"))
				return 207;
			if (e.Message.Contains("syntax error"))
				return 102;
			return 50000;
		}
	}
}

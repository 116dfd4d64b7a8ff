// Stand-in for the Infiniti SQL Server database: a small TDS server that System.Data.SqlClient
// connects to unchanged. It listens on the address of the connection string it is given, answers
// PRELOGIN (encryption not supported) and LOGIN7, and carries out spPayWay_CreatePayment and
// spPayWay_GetPayment as src/PayWayConnector/PayWay.sql defines them, on a PayWay_Payment table
// held in memory. The columns that PayWay's notification sets later are written by neither
// procedure, so they come back NULL. Any other request gets a TDS ERROR token.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
	public class TdsServer
	{
		private const int PacketSize = 4096;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		// spPayWay_CreatePayment's parameters; those ending in '=' default to NULL.
		private static readonly string[] CreateParameters = { "RequestPaymentId", "PayWaySingleUseToken", "Description",
			"PaymentReference=", "CustomerAddress=", "CustomerAddress2=", "CustomerReceiptAddress=", "SurchargeRates=",
			"Log_Guid", "TransactionStatus", "BusinessUnitGuid", "Portal", "PortalSave" };
		private static readonly string[] UniqueIdentifiers = { "RequestPaymentId", "Log_Guid", "BusinessUnitGuid" };
		// spPayWay_GetPayment's columns and their TDS types: nvarchar(n) as its byte length, else decimal(18, 2) and datetime.
		private static readonly object[] GetColumns = { "PaymentReference", 510, "PaymentAmount", new byte[] { 0x6A, 9, 18, 2 },
			"SettlementDate", 100, "ResponseCode", 20, "ResponseText", 510, "SummaryCode", 20, "SummaryText", 510,
			"ProcessedDateUTC", new byte[] { 0x6F, 8 }, "ReceiptNumber", 100, "TransactionStatus", 100 };

		private readonly TcpListener _listener;
		private readonly string _database;
		private readonly Dictionary<Guid, Dictionary<string, object>> _payments = new Dictionary<Guid, Dictionary<string, object>>();

		public TdsServer(string connectionString)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			var dataSource = ((string)builder["Data Source"]).Split(',');
			_database = (string)builder["Initial Catalog"];
			_listener = new TcpListener(IPAddress.Parse(dataSource[0]), int.Parse(dataSource[1]));
			_listener.Start();
			new Thread(() => { while (true) { var client = _listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			try
			{
				var reader = new BinaryReader(stream);
				byte type;
				byte[] request;
				while ((request = ReadMessage(reader, out type)) != null)
				{
					var response = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
					try
					{
						if (type == 0x12) PreLogin(response);
						else if (type == 0x10) Login(response);
						else if (type == 0x03) Rpc(new BinaryReader(new MemoryStream(request), Encoding.Unicode), response);
						else throw new NotSupportedException("The stand-in takes only the PayWay stored procedures.");
					}
					catch (Exception ex)
					{
						response.BaseStream.SetLength(0);
						Error(response, ex.Message);
					}
					WriteMessage(stream, ((MemoryStream)response.BaseStream).ToArray());
				}
			}
			catch (IOException)
			{
				// the client dropped the connection
			}
		}

		private static byte[] ReadMessage(BinaryReader reader, out byte type)
		{
			var message = new MemoryStream();
			byte[] header;
			do
			{
				header = reader.ReadBytes(8);
				if (header.Length < 8) { type = 0; return null; }
				var body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
				message.Write(body, 0, body.Length);
			} while ((header[1] & 1) == 0);
			type = header[0];
			return message.ToArray();
		}

		private static void WriteMessage(Stream stream, byte[] message)
		{
			int offset = 0;
			do
			{
				int length = Math.Min(message.Length - offset, PacketSize - 8);
				bool last = offset + length == message.Length;
				stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
				stream.Write(message, offset, length);
				offset += length;
			} while (offset < message.Length);
		}

		private static void PreLogin(BinaryWriter w)
		{
			// VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte): not supported, so LOGIN7 comes in clear.
			w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
		}

		/// <summary>
		/// Any LOGIN7 is accepted without being read, so the user name, password and requested
		/// database are never checked. SQL Server verifies the login and opens the database the
		/// client names, but here the reported database is always the connection string's Initial
		/// Catalog.
		/// </summary>
		private void Login(BinaryWriter w)
		{
			EnvChange(w, 1, BVarChar(_database), BVarChar("master"));
			EnvChange(w, 7, Concat(new byte[] { 5 }, Collation), new byte[] { 0 });
			EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
			// LOGINACK: T-SQL interface, TDS 7.4, program name and version
			Token(w, 0xAD, Concat(new byte[] { 1, 0x74, 0, 0, 0x04 }, BVarChar("StandIns.TdsServer"), new byte[] { 15, 0, 0x07, 0xD0 }));
			Done(w, 0xFD, 0, 0);
		}

		private void Rpc(BinaryReader r, BinaryWriter w)
		{
			// ALL_HEADERS, including any transaction descriptor, is skipped unread. A transaction
			// manager request (packet type 0x0E) already fails in Serve, so each row is stored at
			// once and nothing can roll it back, unlike SQL Server.
			r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
			int nameLength = r.ReadUInt16();
			string procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : new string(r.ReadChars(nameLength));
			r.ReadUInt16(); // option flags
			var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				string name = new string(r.ReadChars(r.ReadByte())).TrimStart('@');
				r.ReadByte(); // status flags
				byte type = r.ReadByte();
				if (type == 0xE7) // NVARCHAR, or NVARCHAR(MAX) sent in chunks
				{
					int maxLength = r.ReadUInt16();
					r.ReadBytes(Collation.Length);
					byte[] text = null;
					if (maxLength != 0xFFFF)
					{
						int length = r.ReadUInt16();
						if (length != 0xFFFF) text = r.ReadBytes(length);
					}
					else if (r.ReadUInt64() != ulong.MaxValue)
					{
						var chunks = new MemoryStream();
						for (int chunk; (chunk = r.ReadInt32()) > 0; ) chunks.Write(r.ReadBytes(chunk), 0, chunk);
						text = chunks.ToArray();
					}
					parameters[name] = text == null ? null : Encoding.Unicode.GetString(text);
				}
				else if (type == 0x68 || type == 0x24) // BITN, GUIDN
				{
					r.ReadByte();
					var value = r.ReadBytes(r.ReadByte());
					parameters[name] = value.Length == 0 ? null : type == 0x68 ? (object)(value[0] != 0) : new Guid(value);
				}
				else throw new NotSupportedException("Parameter @" + name + " has TDS type 0x" + type.ToString("X2") + ", which the stand-in does not read.");
			}
			if (procedure.Equals("spPayWay_CreatePayment", StringComparison.OrdinalIgnoreCase)) CreatePayment(parameters, w);
			else if (procedure.Equals("spPayWay_GetPayment", StringComparison.OrdinalIgnoreCase)) GetPayment(parameters, w);
			else throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
		}

		private void CreatePayment(Dictionary<string, object> parameters, BinaryWriter w)
		{
			var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (var parameter in CreateParameters)
			{
				string name = parameter.TrimEnd('=');
				if (!parameters.ContainsKey(name) && name == parameter)
					throw new ArgumentException("Procedure or function 'spPayWay_CreatePayment' expects parameter '@" + name + "', which was not supplied.");
				row[name] = parameters.ContainsKey(name) ? parameters[name] : null;
			}
			foreach (var name in parameters.Keys)
				if (!row.ContainsKey(name)) throw new ArgumentException("@" + name + " is not a parameter for procedure spPayWay_CreatePayment.");
			foreach (var name in UniqueIdentifiers) row[name] = ToGuid(row[name]);
			lock (_payments)
			{
				if (_payments.ContainsKey((Guid)row["RequestPaymentId"]))
					throw new ArgumentException("Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object 'dbo.PayWay_Payment'.");
				_payments.Add((Guid)row["RequestPaymentId"], row);
			}
			Done(w, 0xFE, 0, 0);
		}

		private void GetPayment(Dictionary<string, object> parameters, BinaryWriter w)
		{
			if (parameters.Count != 1 || !parameters.ContainsKey("RequestPaymentId"))
				throw new ArgumentException("Procedure or function 'spPayWay_GetPayment' takes exactly the parameter '@RequestPaymentId'.");
			Dictionary<string, object> row;
			lock (_payments) _payments.TryGetValue(ToGuid(parameters["RequestPaymentId"]) ?? Guid.Empty, out row);

			var columns = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
			columns.Write((ushort)(GetColumns.Length / 2));
			for (int i = 0; i < GetColumns.Length; i += 2)
			{
				columns.Write(0); // user type
				columns.Write((ushort)1); // nullable
				if (GetColumns[i + 1] is int) { columns.Write((byte)0xE7); columns.Write((ushort)(int)GetColumns[i + 1]); columns.Write(Collation); }
				else columns.Write((byte[])GetColumns[i + 1]);
				columns.Write(BVarChar((string)GetColumns[i]));
			}
			w.Write((byte)0x81); // COLMETADATA
			w.Write(((MemoryStream)columns.BaseStream).ToArray());
			if (row != null)
			{
				w.Write((byte)0xD1); // ROW
				for (int i = 0; i < GetColumns.Length; i += 2)
				{
					object value;
					row.TryGetValue((string)GetColumns[i], out value);
					if (!(GetColumns[i + 1] is int)) w.Write((byte)0); // NULL decimal or datetime
					else if (value == null) w.Write((ushort)0xFFFF);
					else { var text = Encoding.Unicode.GetBytes((string)value); w.Write((ushort)text.Length); w.Write(text); }
				}
			}
			Done(w, 0xFE, 0x10, row == null ? 0 : 1);
		}

		private static Guid? ToGuid(object value)
		{
			try
			{
				return value == null ? (Guid?)null : value is Guid ? (Guid)value : new Guid((string)value);
			}
			catch (FormatException)
			{
				throw new FormatException("Conversion failed when converting from a character string to uniqueidentifier.");
			}
		}

		/// <summary>
		/// Every error goes out as number 50000, with StandIns.TdsServer as the server name and an
		/// empty procedure name. SQL Server gives each failure its own number, such as 2627 for a
		/// primary key violation, so code that tests SqlException.Number sees only 50000 here.
		/// </summary>
		private static void Error(BinaryWriter w, string message)
		{
			var body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
			body.Write(50000); // number
			body.Write((byte)1); // state
			body.Write((byte)16); // class: an error the client raises
			body.Write((ushort)message.Length);
			body.Write(Encoding.Unicode.GetBytes(message));
			body.Write(BVarChar("StandIns.TdsServer"));
			body.Write(BVarChar(""));
			body.Write(1); // line number
			Token(w, 0xAA, ((MemoryStream)body.BaseStream).ToArray());
			Done(w, 0xFD, 0x02, 0);
		}

		private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
		{
			Token(w, 0xE3, Concat(new[] { type }, newValue, oldValue));
		}

		private static void Token(BinaryWriter w, byte token, byte[] body)
		{
			w.Write(token);
			w.Write((ushort)body.Length);
			w.Write(body);
		}

		private static void Done(BinaryWriter w, byte token, ushort status, long rowCount)
		{
			w.Write(token);
			w.Write(status);
			w.Write((ushort)0); // current command
			w.Write(rowCount);
		}

		private static byte[] BVarChar(string value)
		{
			return Concat(new[] { (byte)value.Length }, Encoding.Unicode.GetBytes(value));
		}

		private static byte[] Concat(params byte[][] parts)
		{
			var all = new MemoryStream();
			foreach (var part in parts) all.Write(part, 0, part.Length);
			return all.ToArray();
		}
	}
}

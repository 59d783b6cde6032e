// Stand-in for Microsoft SQL Server, for running FactoryTalk2Nimbus on a machine without one.
// It listens on a loopback port and speaks just enough of the TDS protocol for the service's
// SqlClient: PRELOGIN (no encryption), LOGIN7 (any login is accepted) and the RPC of
// sp_executesql that SqlCommand sends. Each statement runs unchanged on a SQLite database file
// through Microsoft.Data.Sqlite; a new database gets the alarm table of AllEvent.sql.
// Usage: SqlServerStub [port] [database file]   (defaults: 14330 and alarms.db)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public class TdsServer
    {
        private const byte PRELOGIN = 0x12, LOGIN7 = 0x10, RPC = 0x03, TABULAR_RESULT = 0x04;
        private const ushort SP_EXECUTESQL = 10;
        private const byte INTN = 0x26, BITN = 0x68, NVARCHAR = 0xE7;
        private const int PACKET_SIZE = 4096;
        private const string ServerName = "SqlServerStub";
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        private readonly TcpListener listener;
        private readonly string sConnectionString;

        public TdsServer(int iPort, string sDatabaseFile)
        {
            bool bNewDatabase = !File.Exists(sDatabaseFile);
            sConnectionString = new SqliteConnectionStringBuilder { DataSource = sDatabaseFile }.ToString();
            if (bNewDatabase)
            {
                using (var db = new SqliteConnection(sConnectionString))
                {
                    db.Open();
                    var cmd = db.CreateCommand();
                    cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AllEvent.sql"));
                    cmd.ExecuteNonQuery();
                }
            }
            listener = new TcpListener(IPAddress.Loopback, iPort);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // the listener was stopped
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        public static void Main(string[] args)
        {
            string sDatabase = args.Length > 1 ? args[1] : "alarms.db";
            var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 14330, sDatabase);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", server.Port, Path.GetFullPath(sDatabase));
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] message;
                    byte type;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        // Any LOGIN7 gets a LOGINACK here, whatever the user name and password,
                        // whereas SQL Server checks the login and refuses a bad one. Any other
                        // message type, such as a SQL batch, gets an error here, though SQL Server
                        // runs it.
                        if (type == PRELOGIN) WritePreLogin(w);
                        else if (type == LOGIN7) WriteLoginAck(w);
                        else if (type == RPC) WriteRpcResult(w, message);
                        else WriteError(w, "The stand-in does not answer TDS messages of type " + type);
                        SendMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        // A message is one or more packets, each with an 8 byte header; the last has status bit 1 (EOM).
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, header.Length, false) < header.Length) return null;
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - header.Length];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static void SendMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(PACKET_SIZE - 8, data.Length - offset);
                byte status = (byte)(offset + n == data.Length ? 1 : 0);
                stream.Write(new byte[] { TABULAR_RESULT, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 });
                stream.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
        }

        private static void WritePreLogin(BinaryWriter w)
        {
            // options VERSION, ENCRYPTION, INSTOPT and MARS, each as token, offset and length (big endian)
            byte[] tokens = { 0, 1, 2, 4 }, lengths = { 6, 1, 1, 1 };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                w.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, lengths[i] });
                offset += lengths[i];
            }
            w.Write((byte)0xFF);
            w.Write(new byte[] { 16, 0, 0, 0, 0, 0 }); // version 16.0
            w.Write(new byte[] { 2, 0, 0 });           // ENCRYPT_NOT_SUP, default instance, no MARS
        }

        private static void WriteLoginAck(BinaryWriter w)
        {
            w.Write((byte)0xE3);                       // ENVCHANGE: SQL collation
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);

            w.Write((byte)0xAD);                       // LOGINACK
            w.Write((ushort)(1 + 4 + 1 + ServerName.Length * 2 + 4));
            w.Write((byte)1);                          // SQL_TSQL
            w.Write(new byte[] { 0x74, 0, 0, 4 });     // TDS 7.4
            WriteBVarChar(w, ServerName);
            w.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(w, 0, 0);
        }

        private void WriteRpcResult(BinaryWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = r.ReadUInt32();    // past ALL_HEADERS
            // Only an RPC to sp_executesql is run. SQL Server runs calls to any stored procedure,
            // and those get an error here.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != SP_EXECUTESQL)
            {
                WriteError(w, "The stand-in runs only sp_executesql");
                return;
            }
            r.ReadUInt16();                            // option flags

            // the statement, the parameter list (both without names), then the parameters
            var parameters = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < message.Length)
            {
                string sName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();                          // status flags
                byte type = r.ReadByte();
                object value;
                if (type == NVARCHAR)
                {
                    bool bMax = r.ReadUInt16() == 0xFFFF;
                    r.ReadBytes(Collation.Length);
                    value = bMax ? ReadPlpText(r) : ReadText(r);
                }
                else if (type == INTN)
                {
                    r.ReadByte();
                    int iLength = r.ReadByte();
                    value = iLength == 0 ? null : iLength == 4 ? r.ReadInt32() : (object)r.ReadInt64();
                }
                else
                {
                    WriteError(w, "The stand-in takes no parameters of TDS type " + type);
                    return;
                }
                parameters.Add(new KeyValuePair<string, object>(sName, value));
            }

            byte[] result;
            try
            {
                // The statement text goes to SQLite as it stands, so it is parsed as SQLite SQL
                // and not as T-SQL. Any failure comes back as error 50000 with the SQLite message,
                // where SQL Server would give its own error number.
                result = RunStatement((string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2));
            }
            catch (Exception e)
            {
                WriteError(w, e.Message);
                return;
            }
            w.Write(result);
        }

        private static string ReadText(BinaryReader r)
        {
            int iLength = r.ReadUInt16();
            return iLength == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(iLength));
        }

        private static string ReadPlpText(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new MemoryStream();
            for (uint n; (n = r.ReadUInt32()) != 0;) text.Write(r.ReadBytes((int)n));
            return Encoding.Unicode.GetString(text.ToArray());
        }

        // Runs the statement on SQLite and gives COLMETADATA, a ROW for each row and DONE.
        private byte[] RunStatement(string sStatement, List<KeyValuePair<string, object>> parameters)
        {
            var result = new MemoryStream();
            var w = new BinaryWriter(result);
            using (var db = new SqliteConnection(sConnectionString))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = sStatement;
                foreach (var parameter in parameters) cmd.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    var types = new byte[reader.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((ushort)types.Length);
                    for (int i = 0; i < types.Length; i++)
                    {
                        w.Write(0u);                   // user type
                        w.Write((ushort)1);            // nullable
                        // Column types come from SQLite's declared type names. Only BIGINT, INT,
                        // INTEGER and BIT keep an integer or bit type, and every other column, a
                        // date or float among them, is sent as nvarchar(max) text, unlike SQL
                        // Server, which sends each column's own type.
                        switch (reader.GetDataTypeName(i).ToUpperInvariant())
                        {
                            case "BIGINT": types[i] = 8; w.Write(new byte[] { INTN, 8 }); break;
                            case "INT": case "INTEGER": types[i] = 4; w.Write(new byte[] { INTN, 4 }); break;
                            case "BIT": types[i] = 1; w.Write(new byte[] { BITN, 1 }); break;
                            default: types[i] = 0; w.Write(new byte[] { NVARCHAR, 0xFF, 0xFF }); w.Write(Collation); break;
                        }
                        WriteBVarChar(w, reader.GetName(i));
                    }

                    long iRows = 0;
                    for (; reader.Read(); iRows++)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < types.Length; i++)
                        {
                            object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            if (types[i] == 0)
                            {
                                WritePlpText(w, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
                            }
                            else if (value == null)
                            {
                                w.Write((byte)0);
                            }
                            else
                            {
                                w.Write(types[i]);
                                if (types[i] == 8) w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                                else if (types[i] == 4) w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                                else w.Write(Convert.ToBoolean(value, CultureInfo.InvariantCulture));
                            }
                        }
                    }
                    // The DONE count is the number of rows read back. A statement that returns no
                    // rows, an INSERT among them, therefore reports 0 here, whereas SQL Server
                    // reports the rows it changed.
                    WriteDone(w, 0x10, iRows);         // DONE_COUNT
                }
            }
            return result.ToArray();
        }

        private static void WritePlpText(BinaryWriter w, string sText)
        {
            if (sText == null)
            {
                w.Write(ulong.MaxValue);
                return;
            }
            byte[] data = Encoding.Unicode.GetBytes(sText);
            w.Write((ulong)data.Length);
            if (data.Length > 0)
            {
                w.Write((uint)data.Length);
                w.Write(data);
            }
            w.Write(0u);
        }

        private static void WriteError(BinaryWriter w, string sMessage)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + sMessage.Length * 2 + 1 + ServerName.Length * 2 + 1 + 4));
            w.Write(50000);                            // number
            w.Write((byte)1);                          // state
            w.Write((byte)16);                         // class: an error in the statement
            w.Write((ushort)sMessage.Length);
            w.Write(Encoding.Unicode.GetBytes(sMessage));
            WriteBVarChar(w, ServerName);
            w.Write((byte)0);                          // no procedure name
            w.Write(1);                                // line number
            WriteDone(w, 2, 0);                        // DONE_ERROR
        }

        private static void WriteBVarChar(BinaryWriter w, string sText)
        {
            w.Write((byte)sText.Length);
            w.Write(Encoding.Unicode.GetBytes(sText));
        }

        private static void WriteDone(BinaryWriter w, ushort status, long iRowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(iRowCount);
        }
    }
}

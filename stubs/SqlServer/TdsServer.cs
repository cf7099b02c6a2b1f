// Stand-in for SQL Server, which can't be had here: it speaks as much TDS on 127.0.0.1 as
// Microsoft.Data.SqlClient needs for plain batches and stored procedures, and runs each statement
// on SQLite, in one database file. A batch "CREATE PROCEDURE name AS body" is kept, not run, and an
// RPC of that name runs its body.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        // The DONE token's current command for the statements whose rows affected are counted.
        private static readonly Dictionary<string, ushort> Counted = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
        {
            ["insert"] = 0xC3, ["delete"] = 0xC4, ["update"] = 0xC5,
        };

        private readonly SqliteConnection database;
        private readonly ConcurrentDictionary<string, string> procedures = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public TdsServer(string file)
        {
            database = new SqliteConnection("Data Source=" + file);
            database.Open();
        }

        /// <summary>
        /// Listens on 127.0.0.1:port, a free port when port is 0, and returns the port.
        /// </summary>
        public int Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var (type, message) = Receive(stream);
                    var reply = new Reply();
                    // Batches and RPCs begin with ALL_HEADERS, whose first field is its own length.
                    var start = type == 0x01 || type == 0x03 ? BitConverter.ToInt32(message, 0) : 0;
                    switch (type)
                    {
                        case 0x12: reply.PreLogin(); break;
                        case 0x10: reply.LoginAck(); break;
                        case 0x06: reply.Done(0x20, 0, 0); break;
                        case 0x01: Batch(reply, Encoding.Unicode.GetString(message, start, message.Length - start)); break;
                        case 0x03:
                            var name = Encoding.Unicode.GetString(message, start + 2, BitConverter.ToUInt16(message, start) * 2);
                            if (procedures.TryGetValue(name, out var body))
                                Run(reply, body);
                            else
                                reply.Error(2812, "Could not find stored procedure '" + name + "'.");
                            break;
                    }
                    reply.Send(stream);
                }
            }
            catch (IOException)
            {
                // The client closed the connection.
            }
        }

        /// <summary>
        /// Reads one message, its packets joined, and its packet type.
        /// </summary>
        private static (byte, byte[]) Receive(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        private void Batch(Reply reply, string sql)
        {
            var create = Regex.Match(sql, @"^\s*create\s+proc(?:edure)?\s+(\S+)\s+as\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (create.Success)
            {
                procedures[create.Groups[1].Value] = create.Groups[2].Value;
                reply.Done(0, 0, 0);
            }
            else
            {
                Run(reply, sql);
            }
        }

        /// <summary>
        /// Runs each statement of sql in turn: rows for a statement with columns, the rows affected
        /// for insert, update and delete, and a SQLite error ends the batch.
        /// </summary>
        private void Run(Reply reply, string sql)
        {
            lock (database)
            {
                var db = database.Handle;
                while (!string.IsNullOrWhiteSpace(sql))
                {
                    if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt statement, out sql) != raw.SQLITE_OK)
                    {
                        reply.Error(1, raw.sqlite3_errmsg(db).utf8_to_string());
                        return;
                    }
                    using (statement)
                    {
                        // Only a comment was left.
                        if (statement.IsInvalid)
                            continue;

                        var columns = raw.sqlite3_column_count(statement);
                        if (columns > 0)
                            reply.Columns(statement, columns);

                        int rows = 0, result;
                        for (; (result = raw.sqlite3_step(statement)) == raw.SQLITE_ROW; rows++)
                            reply.Row(statement, columns);
                        if (result != raw.SQLITE_DONE)
                        {
                            reply.Error(1, raw.sqlite3_errmsg(db).utf8_to_string());
                            return;
                        }

                        if (columns > 0)
                            reply.Done(0x10, 0xC1, rows);
                        else if (Counted.TryGetValue(Regex.Match(raw.sqlite3_sql(statement).utf8_to_string(), @"^(?:\s|--.*|/\*[\s\S]*?\*/)*(\w+)").Groups[1].Value, out var command))
                            reply.Done(0x10, command, raw.sqlite3_changes(db));
                        else
                            reply.Done(0, 0, 0);
                    }
                }
                if (reply.IsEmpty)
                    reply.Done(0, 0, 0);
            }
        }
    }

    /// <summary>
    /// The tokens of one reply, sent in packets of type 0x04.
    /// </summary>
    internal class Reply
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;
        private long lastDone = -1;

        public Reply()
        {
            writer = new BinaryWriter(buffer);
        }

        public bool IsEmpty => buffer.Length == 0;

        public void PreLogin()
        {
            // VERSION at 16, ENCRYPTION at 22 (2: not supported), MARS at 23 (0: off).
            writer.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0 });
        }

        public void LoginAck()
        {
            var program = Encoding.Unicode.GetBytes("SQL Server stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + program.Length));
            writer.Write(new byte[] { 0x01, 0x74, 0, 0, 0x04 });
            Text8(program);
            writer.Write(new byte[] { 16, 0, 0, 0 });
            Done(0, 0, 0);
        }

        public void Columns(sqlite3_stmt statement, int count)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                // User type, flags (nullable), NVARCHAR(4000) and its collation.
                writer.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                Text8(Encoding.Unicode.GetBytes(raw.sqlite3_column_name(statement, i).utf8_to_string()));
            }
        }

        public void Row(sqlite3_stmt statement, int count)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < count; i++)
            {
                if (raw.sqlite3_column_type(statement, i) == raw.SQLITE_NULL)
                {
                    writer.Write((ushort)0xFFFF);
                    continue;
                }
                var text = raw.sqlite3_column_text(statement, i).utf8_to_string();
                var value = Encoding.Unicode.GetBytes(text.Substring(0, Math.Min(text.Length, 4000)));
                writer.Write((ushort)value.Length);
                writer.Write(value);
            }
        }

        public void Error(int number, string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + text.Length));
            writer.Write(number);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)(text.Length / 2));
            writer.Write(text);
            // No server name, no procedure name, line 0.
            writer.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
            Done(0x02, 0, 0);
        }

        /// <summary>
        /// Adds a DONE token and marks the one before it as followed by more.
        /// </summary>
        public void Done(ushort status, ushort command, long count)
        {
            if (lastDone >= 0)
                buffer.GetBuffer()[lastDone + 1] |= 0x01;
            lastDone = buffer.Position;
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        public void Send(Stream stream)
        {
            var data = buffer.ToArray();
            byte id = 1;
            for (int at = 0; at < data.Length; at += 4088)
            {
                var size = Math.Min(4088, data.Length - at);
                var last = at + size == data.Length ? 1 : 0;
                stream.Write(new byte[] { 0x04, (byte)last, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
                stream.Write(data, at, size);
            }
        }

        private void Text8(byte[] text)
        {
            writer.Write((byte)(text.Length / 2));
            writer.Write(text);
        }
    }
}

// Stand-in for SQL Server: a small TDS server that takes what System.Data.SqlClient sends for the
// connector's calls (login, statements with @p1... parameters, transactions) and hands each statement
// on to PostgreSQL through Npgsql, logging in there with the user, password and database of the TDS
// login, so PostgreSQL checks them and does all the SQL work.
// Start: mono SqlServer.exe <port> <PostgreSQL host:port>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer
{
    public static class TdsServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on port " + args[0]);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client.GetStream(), args[1]).Run()) { IsBackground = true }.Start();
            }
        }

        private class Session
        {
            private readonly Stream stream;
            private readonly string postgres;
            private NpgsqlConnection connection;
            private NpgsqlTransaction transaction;
            private long transactionId;
            private readonly MemoryStream response = new MemoryStream();
            private readonly BinaryWriter writer;

            public Session(Stream stream, string postgres)
            {
                this.stream = stream;
                this.postgres = postgres;
                writer = new BinaryWriter(response, Encoding.Unicode);
            }

            public void Run()
            {
                try
                {
                    while (true)
                    {
                        byte[] message = ReadMessage(out byte type);
                        int start = type == 0x01 || type == 0x03 || type == 0x0E ? BitConverter.ToInt32(message, 0) : 0; // after ALL_HEADERS
                        try
                        {
                            switch (type)
                            {
                                // This reply is sent whatever the client's prelogin asked for.
                                case 0x12: writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 }); break; // PRELOGIN: encryption not supported
                                case 0x10: Login(message); break;
                                case 0x01: Execute(new NpgsqlCommand(Encoding.Unicode.GetString(message, start, message.Length - start), connection), 0xFD); break;
                                case 0x03: Rpc(message, start); break;
                                case 0x0E: TransactionRequest(BitConverter.ToUInt16(message, start)); break;
                                // Any other packet type closes the session with no reply,
                                // including an attention (cancel) request, which SQL Server
                                // acknowledges with a DONE token.
                                default: return;
                            }
                        }
                        catch (Exception e) when (e is NpgsqlException || e is InvalidOperationException)
                        {
                            response.SetLength(0);
                            Error(e.Message, type == 0x03 ? (byte)0xFE : (byte)0xFD);
                        }
                        Send();
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    stream.Close();
                    connection?.Close();
                }
            }

            private byte[] ReadMessage(out byte type)
            {
                MemoryStream message = new MemoryStream();
                byte[] header;
                do
                {
                    header = ReadExactly(8);
                    byte[] payload = ReadExactly((header[2] << 8 | header[3]) - 8);
                    message.Write(payload, 0, payload.Length);
                }
                while ((header[1] & 1) == 0);
                type = header[0];
                return message.ToArray();
            }

            private byte[] ReadExactly(int count)
            {
                byte[] buffer = new byte[count];
                for (int read = 0, n; read < count; read += n)
                {
                    if ((n = stream.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
                }
                return buffer;
            }

            // the response as tabular-result packets of at most 4096 bytes
            private void Send()
            {
                byte[] data = response.ToArray();
                response.SetLength(0);
                byte packetId = 1;
                for (int offset = 0, length; offset < data.Length; offset += length, packetId++)
                {
                    length = Math.Min(4088, data.Length - offset);
                    bool last = offset + length == data.Length;
                    stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId, 0 }, 0, 8);
                    stream.Write(data, offset, length);
                }
            }

            private void Login(byte[] login)
            {
                string Text(int at) => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);

                // the password's bytes are sent with their nibbles swapped and XORed with 0xA5
                int passwordAt = BitConverter.ToUInt16(login, 44);
                for (int i = passwordAt; i < passwordAt + BitConverter.ToUInt16(login, 46) * 2; i++)
                {
                    int b = login[i] ^ 0xA5;
                    login[i] = (byte)(b << 4 | b >> 4);
                }

                connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
                {
                    Host = postgres.Split(':')[0],
                    Port = int.Parse(postgres.Split(':')[1]),
                    Username = Text(40),
                    Password = Text(44),
                    Database = Text(68)
                }.ConnectionString);
                connection.Open();

                EnvChange(7, Collation, new byte[0]);

                writer.Write((byte)0xAD); // LOGINACK, TDS 7.4
                writer.Write((ushort)(1 + 4 + 1 + 2 * "PostgreSQL".Length + 4));
                // The LOGINACK always claims TDS 7.4, whatever version the client offered, where
                // SQL Server answers with a version both sides support.
                writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                BVarChar("PostgreSQL");
                writer.Write(new byte[] { 15, 0, 0, 0 });
                Done(0xFD, 0, 0);
            }

            // sp_executesql: the statement, the declarations, then @p1, @p2 ...
            private void Rpc(byte[] rpc, int at)
            {
                // The procedure name or id is skipped, so every RPC is run as sp_executesql,
                // unlike SQL Server.
                at += BitConverter.ToUInt16(rpc, at) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(rpc, at);
                at += 2; // option flags

                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                while (at < rpc.Length)
                {
                    string name = Encoding.Unicode.GetString(rpc, at + 1, rpc[at] * 2);
                    at += 1 + rpc[at] * 2 + 1; // name, status
                    byte type = rpc[at];
                    int maxLength = BitConverter.ToUInt16(rpc, at + 1);
                    at += type == 0xE7 ? 8 : 3; // type, max length, the collation of NVARCHAR

                    MemoryStream value = new MemoryStream();
                    bool isNull;
                    if (maxLength == 0xFFFF)
                    {
                        isNull = BitConverter.ToUInt64(rpc, at) == ulong.MaxValue;
                        at += 8;
                        for (int chunk; !isNull && (chunk = BitConverter.ToInt32(rpc, at)) > 0; at += chunk)
                        {
                            value.Write(rpc, at += 4, chunk);
                        }
                        at += isNull ? 0 : 4;
                    }
                    else
                    {
                        int length = BitConverter.ToUInt16(rpc, at);
                        isNull = length == 0xFFFF;
                        value.Write(rpc, at + 2, isNull ? 0 : length);
                        at += 2 + (isNull ? 0 : length);
                    }

                    object parameter = isNull ? DBNull.Value
                        : type == 0xE7 ? Encoding.Unicode.GetString(value.ToArray())
                        : (object)value.ToArray();
                    parameters.Add(new KeyValuePair<string, object>(name, parameter));
                }

                NpgsqlCommand command = new NpgsqlCommand((string)parameters[0].Value, connection);
                for (int i = 2; i < parameters.Count; i++)
                {
                    // strings and nulls go untyped, so that PostgreSQL infers their type
                    object value = parameters[i].Value;
                    command.Parameters.Add(new NpgsqlParameter(parameters[i].Key, value is byte[] ? NpgsqlDbType.Bytea : NpgsqlDbType.Unknown) { Value = value });
                }
                Execute(command, 0xFE);
            }

            private void Execute(NpgsqlCommand command, byte doneToken)
            {
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        writer.Write((byte)0x81); // COLMETADATA
                        writer.Write((ushort)reader.FieldCount);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            writer.Write(0);
                            writer.Write((ushort)1); // nullable
                            Type type = reader.GetFieldType(i);
                            // Only int, bigint, datetime, varbinary(max) and nvarchar(max) columns
                            // are described. Every other PostgreSQL type, such as numeric or
                            // boolean, goes to the client as text, where SQL Server sends its own
                            // type.
                            if (type == typeof(int) || type == typeof(long)) writer.Write(new byte[] { 0x26, (byte)(type == typeof(int) ? 4 : 8) });
                            else if (type == typeof(DateTime)) writer.Write(new byte[] { 0x2A, 7 });
                            else if (type == typeof(byte[])) writer.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                            else
                            {
                                writer.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                                writer.Write(Collation);
                            }
                            BVarChar(reader.GetName(i));
                        }

                        while (reader.Read())
                        {
                            writer.Write((byte)0xD1); // ROW
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                Value(reader.GetFieldType(i), reader.GetValue(i));
                            }
                        }
                    }
                    reader.Close();
                    Done(doneToken, reader.RecordsAffected >= 0 ? 0x10 : 0, Math.Max(reader.RecordsAffected, 0));
                }
            }

            private void Value(Type type, object value)
            {
                bool isNull = value is DBNull;
                if (type == typeof(int) || type == typeof(long))
                {
                    writer.Write((byte)(isNull ? 0 : type == typeof(int) ? 4 : 8));
                    if (value is int) writer.Write((int)value);
                    else if (!isNull) writer.Write((long)value);
                }
                else if (type == typeof(DateTime))
                {
                    writer.Write((byte)(isNull ? 0 : 8));
                    if (isNull) return;
                    DateTime timestamp = (DateTime)value;
                    writer.Write(BitConverter.GetBytes(timestamp.TimeOfDay.Ticks), 0, 5);
                    writer.Write(BitConverter.GetBytes(timestamp.Date.Ticks / TimeSpan.TicksPerDay), 0, 3);
                }
                else if (isNull)
                {
                    writer.Write(ulong.MaxValue); // PLP null
                }
                else
                {
                    byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    writer.Write((ulong)data.Length);
                    writer.Write(data.Length);
                    writer.Write(data);
                    writer.Write(0);
                }
            }

            // transaction manager requests: 5 begin, 7 commit, 8 rollback
            private void TransactionRequest(ushort request)
            {
                byte[] id = BitConverter.GetBytes(request == 5 ? ++transactionId : transactionId);
                if (request == 5)
                {
                    transaction = connection.BeginTransaction();
                    EnvChange(8, id, new byte[0]);
                }
                else if (request == 7 || request == 8)
                {
                    if (request == 7) transaction.Commit();
                    else transaction.Rollback();
                    EnvChange((byte)(request + 2), new byte[0], id);
                }
                Done(0xFD, 0, 0);
            }

            private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                writer.Write((byte)0xE3);
                writer.Write((ushort)(3 + newValue.Length + oldValue.Length));
                writer.Write(type);
                writer.Write((byte)newValue.Length);
                writer.Write(newValue);
                writer.Write((byte)oldValue.Length);
                writer.Write(oldValue);
            }

            private void Error(string message, byte doneToken)
            {
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 4));
                // Every failure carries error number 50000, state 1 and class 16 with the
                // PostgreSQL message text, unlike SQL Server, which gives each error its own
                // number.
                writer.Write(50000);
                writer.Write(new byte[] { 1, 16 }); // state, class
                writer.Write((ushort)message.Length);
                writer.Write(Encoding.Unicode.GetBytes(message));
                writer.Write(new byte[] { 0, 0 }); // server name, procedure name
                writer.Write(1);
                Done(doneToken, 0x02, 0);
            }

            private void Done(byte token, int status, long count)
            {
                writer.Write(token);
                writer.Write((ushort)status);
                writer.Write((ushort)0);
                writer.Write(count);
            }

            private void BVarChar(string text)
            {
                writer.Write((byte)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
            }
        }
    }
}

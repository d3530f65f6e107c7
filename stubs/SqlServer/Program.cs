// A stand-in for SQL Server, for the tests and the example (not SQL Server): it listens on 127.0.0.1
// and speaks as much TDS as Mono's SqlClient needs, with the work done by Engine on SQLite.
// Usage: mono SqlServer.exe PORT [SCRIPT ...]; port 0 takes a free one. Each script is split on GO lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs the scripts, then serves each connection on a thread of its own
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Engine engine = new Engine();
            int affected;
            foreach (string script in args.Skip(1))
            {
                foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0))
                {
                    engine.Execute(batch, new Dictionary<string, object>(), out affected);
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1,{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, engine)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answer the messages of one connection until the client closes it
        /// </summary>
        private static void Serve(TcpClient client, Engine engine)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12: // pre-login: version 14.0, encryption not supported
                                writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
                                break;
                            case 0x10: // login: any login is accepted, TDS 7.4, collation Latin1_General_CI_AS
                                string name = "SQLite stand-in";
                                writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                                writer.Write((byte)0xAD);
                                writer.Write((ushort)(10 + name.Length * 2));
                                writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)name.Length });
                                writer.Write(name.ToCharArray());
                                writer.Write(new byte[] { 14, 0, 0, 0 });
                                Done(writer, 0, 0);
                                break;
                            case 0x01: // SQL batch
                            case 0x03: // RPC: sp_executesql with the text, the declarations and the values
                                BinaryReader reader = new BinaryReader(new MemoryStream(message));
                                reader.ReadBytes(reader.ReadInt32() - 4);
                                if (type == 0x01)
                                {
                                    Run(writer, engine, Encoding.Unicode.GetString(reader.ReadBytes(message.Length)), new Dictionary<string, object>());
                                    break;
                                }
                                ushort procedure = reader.ReadUInt16();
                                // the procedure's number or name, then the option flags
                                reader.ReadBytes(procedure == 0xFFFF ? 4 : procedure * 2 + 2);
                                List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
                                while (reader.BaseStream.Position < reader.BaseStream.Length)
                                {
                                    string parameter = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                                    reader.ReadByte();
                                    values.Add(new KeyValuePair<string, object>(parameter, ReadValue(reader)));
                                }
                                Run(writer, engine, (string)values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value));
                                break;
                            default: // attention and the rest: done
                                Done(writer, type == 0x06 ? 0x20 : 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }

        /// <summary>
        /// Read one message, the payloads of its packets joined; null at the end of the stream
        /// </summary>
        private static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header, 8))
                {
                    type = 0;
                    return null;
                }
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                ReadFully(stream, payload, payload.Length);
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Read count bytes; false at the end of the stream
        /// </summary>
        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Send a reply as tabular result packets of at most 4096 bytes
        /// </summary>
        private static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                int length = Math.Min(4088, reply.Length - offset);
                byte[] header = { 0x04, (byte)(offset + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(reply, offset, length);
                offset += length;
            }
            while (offset < reply.Length);
        }

        /// <summary>
        /// Read the type and value of an RPC parameter: nvarchar, or a number or datetime of the fixed-length kinds
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0xE7)
            {
                ushort size = reader.ReadUInt16();
                reader.ReadBytes(5);
                if (size != 0xFFFF)
                {
                    ushort length = reader.ReadUInt16();
                    return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
                }
                // nvarchar(max) comes in chunks
                if (reader.ReadUInt64() == ulong.MaxValue)
                {
                    return DBNull.Value;
                }
                MemoryStream text = new MemoryStream();
                for (uint chunk; (chunk = reader.ReadUInt32()) != 0;)
                {
                    text.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
                }
                return Encoding.Unicode.GetString(text.ToArray());
            }
            reader.ReadByte();
            byte[] data = reader.ReadBytes(reader.ReadByte());
            if (data.Length == 0)
            {
                return DBNull.Value;
            }
            switch (type)
            {
                case 0x6F: // datetime: days since 1900 and 1/300 seconds
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToUInt32(data, 4) / 0.3).ToString("yyyy-MM-dd HH:mm:ss");
                case 0x6D:
                    return data.Length == 8 ? BitConverter.ToDouble(data, 0) : BitConverter.ToSingle(data, 0);
                default:
                    return data.Length == 8 ? BitConverter.ToInt64(data, 0) : data.Length == 4 ? BitConverter.ToInt32(data, 0) : data.Length == 2 ? BitConverter.ToInt16(data, 0) : data[0];
            }
        }

        /// <summary>
        /// Run a batch and write what it selects, or its error
        /// </summary>
        private static void Run(BinaryWriter writer, Engine engine, string sql, Dictionary<string, object> parameters)
        {
            List<ResultSet> results;
            int affected;
            try
            {
                results = engine.Execute(sql, parameters, out affected);
            }
            catch (Exception ex)
            {
                // error 50000, state 1, class 16: the client throws SqlException
                string message = ex.Message.Replace("\n", " "), server = Environment.MachineName;
                writer.Write((byte)0xAA);
                writer.Write((ushort)(14 + message.Length * 2 + server.Length * 2));
                writer.Write(50000);
                writer.Write(new byte[] { 1, 16 });
                writer.Write((ushort)message.Length);
                writer.Write(message.ToCharArray());
                writer.Write((byte)server.Length);
                writer.Write(server.ToCharArray());
                writer.Write((byte)0);
                writer.Write(1);
                Done(writer, 0x02, 0);
                return;
            }
            foreach (ResultSet result in results)
            {
                writer.Write((byte)0x81);
                writer.Write((ushort)result.Names.Length);
                for (int i = 0; i < result.Names.Length; i++)
                {
                    // user type, flags (nullable), type: int, bigint, float, date or nvarchar(max)
                    writer.Write(0);
                    writer.Write((ushort)1);
                    Type type = result.Types[i];
                    if (type == typeof(int) || type == typeof(long) || type == typeof(double))
                    {
                        writer.Write(new byte[] { (byte)(type == typeof(double) ? 0x6D : 0x26), (byte)(type == typeof(int) ? 4 : 8) });
                    }
                    else if (type == typeof(DateTime))
                    {
                        writer.Write((byte)0x28);
                    }
                    else
                    {
                        writer.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                    }
                    writer.Write((byte)result.Names[i].Length);
                    writer.Write(result.Names[i].ToCharArray());
                }
                foreach (object[] row in result.Rows)
                {
                    writer.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        WriteValue(writer, result.Types[i], row[i]);
                    }
                }
                Done(writer, 0x11, result.Rows.Count);
            }
            Done(writer, 0x10, affected);
        }

        /// <summary>
        /// Write a value of a row in the form of its column's type
        /// </summary>
        private static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (type == typeof(int) || type == typeof(long) || type == typeof(double))
            {
                writer.Write((byte)(isNull ? 0 : type == typeof(int) ? 4 : 8));
                if (!isNull)
                {
                    writer.Write(type == typeof(double) ? BitConverter.GetBytes(Convert.ToDouble(value)) : type == typeof(int) ? BitConverter.GetBytes(Convert.ToInt32(value)) : BitConverter.GetBytes(Convert.ToInt64(value)));
                }
            }
            else if (type == typeof(DateTime))
            {
                // date: days since 0001-01-01 in three bytes
                writer.Write((byte)(isNull ? 0 : 3));
                if (!isNull)
                {
                    writer.Write(BitConverter.GetBytes(((DateTime)value).Date.Ticks / TimeSpan.TicksPerDay), 0, 3);
                }
            }
            else if (isNull)
            {
                writer.Write(ulong.MaxValue);
            }
            else
            {
                byte[] text = Encoding.Unicode.GetBytes(value.ToString());
                writer.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    writer.Write(text.Length);
                    writer.Write(text);
                }
                writer.Write(0);
            }
        }

        /// <summary>
        /// Write a done token: status, current command, row count
        /// </summary>
        private static void Done(BinaryWriter writer, int status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(count);
        }
    }
}

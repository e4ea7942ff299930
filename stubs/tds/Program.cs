// Stand-in for SQL Server, for running and testing mc7webpush on a machine without one: a small TDS
// server on a loopback port that hands each statement on to SQLite (Microsoft.Data.Sqlite). It speaks
// what Mono's SqlClient sends: prelogin with no encryption, login, SQL batches and sp_executesql RPCs.
// Usage: dotnet tds.dll <port> <database file> <schema file>; a new database file is made from the schema.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Accepts any login without checking credentials or the database name, unlike SQL Server, and lets
// only one statement run at a time through a lock on its single SQLite connection.
int port = int.Parse(args[0]);
bool isNew = !File.Exists(args[1]);
SqliteConnection db = new SqliteConnection("Data Source=" + args[1]);
db.Open();
if (isNew)
{
    using SqliteCommand create = db.CreateCommand();
    create.CommandText = ToSqlite(File.ReadAllText(args[2]));
    create.ExecuteNonQuery();
}
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("TDS stand-in listening on 127.0.0.1," + port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

// What the schema's T-SQL says that SQLite reads otherwise.
static string ToSqlite(string sql) => Regex.Replace(sql, @"\bint IDENTITY\(1,1\) PRIMARY KEY", "INTEGER PRIMARY KEY", RegexOptions.IgnoreCase);

void Serve(TcpClient client)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();
        try
        {
            while (true)
            {
                (byte type, byte[] message) = ReadMessage(stream);
                BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                if (type == 0x12)       // PRELOGIN: VERSION 15.0, ENCRYPTION not supported
                    Send(stream, [0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02]);
                else if (type == 0x10)  // LOGIN7
                    Send(stream, LoginAck());
                else if (type == 0x01)  // SQL batch
                {
                    r.BaseStream.Position = r.ReadInt32();
                    Send(stream, Execute(Encoding.Unicode.GetString(r.ReadBytes(message.Length)), new Dictionary<string, object>()));
                }
                else if (type == 0x03)  // RPC: sp_executesql(@stmt, @params, named values...)
                {
                    r.BaseStream.Position = r.ReadInt32();
                    // Any procedure given by ID is run as sp_executesql without reading the ID,
                    // and a call by name throws. SQL Server would run the procedure it names.
                    if (r.ReadUInt16() == 0xFFFF)
                        r.ReadUInt16();
                    else
                        throw new NotSupportedException("RPC by name");
                    r.ReadUInt16();
                    List<(string, object)> values = new List<(string, object)>();
                    while (r.BaseStream.Position < message.Length)
                    {
                        string name = new string(r.ReadChars(r.ReadByte()));
                        r.ReadByte();
                        values.Add((name, ReadValue(r)));
                    }
                    Send(stream, Execute((string)values[0].Item2, values.Skip(2).ToDictionary(v => v.Item1, v => v.Item2)));
                }
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
    }
}

static (byte, byte[]) ReadMessage(Stream stream)
{
    MemoryStream message = new MemoryStream();
    byte[] header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(data);
        message.Write(data);
    } while ((header[1] & 0x01) == 0);
    return (header[0], message.ToArray());
}

// A reply goes back as TABULAR RESULT packets of at most 4096 bytes.
static void Send(Stream stream, byte[] payload)
{
    int offset = 0;
    byte packetID = 1;
    do
    {
        // Cuts packets at 4096 bytes whatever packet size the login asked for, where SQL Server
        // uses the size it negotiated.
        int size = Math.Min(4088, payload.Length - offset);
        int length = size + 8;
        byte status = (byte)(offset + size == payload.Length ? 0x01 : 0x00);
        stream.Write([0x04, status, (byte)(length >> 8), (byte)length, 0, 0, packetID++, 0]);
        stream.Write(payload, offset, size);
        offset += size;
    } while (offset < payload.Length);
}

static byte[] LoginAck()
{
    MemoryStream ms = new MemoryStream();
    BinaryWriter w = new BinaryWriter(ms, Encoding.Unicode);
    string name = "sqlite";
    w.Write((byte)0xAD);
    w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
    w.Write((byte)1);
    w.Write(new byte[] { 0x74, 0, 0, 0x04 });   // TDS 7.4
    WriteBVarChar(w, name);
    w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
    w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });   // ENVCHANGE: the default collation
    WriteDone(w, 0, 0);
    return ms.ToArray();
}

static void WriteBVarChar(BinaryWriter w, string text)
{
    w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}

static void WriteDone(BinaryWriter w, ushort status, long count)
{
    w.Write((byte)0xFD);
    w.Write(status);
    w.Write((ushort)0);
    w.Write(count);
}

// A parameter value in the form SQLite stores it: GUIDs and datetimes as text.
static object ReadValue(BinaryReader r)
{
    // Parameter types other than NVARCHAR, INTN, GUIDN and DATETIMN throw, where SQL Server
    // accepts them.
    byte type = r.ReadByte();
    if (type == 0xE7)   // NVARCHAR
    {
        r.ReadBytes(7);
        ushort length = r.ReadUInt16();
        return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
    }
    r.ReadByte();
    byte size = r.ReadByte();
    if (size == 0)
        return null;
    return type switch
    {
        0x26 => size == 8 ? r.ReadInt64() : (long)r.ReadInt32(),     // INTN
        0x24 => new Guid(r.ReadBytes(16)).ToString(),                 // GUIDN
        0x6F => new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0)
                    .ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),     // DATETIMN
        _ => throw new NotSupportedException("parameter type 0x" + type.ToString("X2"))
    };
}

byte[] Execute(string sql, Dictionary<string, object> values)
{
    MemoryStream ms = new MemoryStream();
    BinaryWriter w = new BinaryWriter(ms, Encoding.Unicode);
    lock (db)
    {
        try
        {
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = ToSqlite(sql);
            foreach (KeyValuePair<string, object> value in values)
                cmd.Parameters.AddWithValue(value.Key, value.Value ?? DBNull.Value);
            using SqliteDataReader reader = cmd.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                WriteDone(w, (ushort)(reader.RecordsAffected < 0 ? 0 : 0x10), Math.Max(reader.RecordsAffected, 0));
                return ms.ToArray();
            }
            // Columns go back with the type that the schema declares for them.
            char[] kinds = new char[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                string declared = reader.GetDataTypeName(i).ToLowerInvariant();
                // Describes every column as nullable and as one of five types, with any other
                // declared type sent as NVARCHAR. SQL Server sends each column's own type.
                kinds[i] = declared.StartsWith("uniqueidentifier") ? 'g' : declared == "int" || declared == "integer" ? 'i'
                         : declared == "bigint" ? 'l' : declared == "datetime" ? 'd' : 's';
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write(kinds[i] switch
                {
                    'g' => new byte[] { 0x24, 16 },
                    'i' => new byte[] { 0x26, 4 },
                    'l' => new byte[] { 0x26, 8 },
                    'd' => new byte[] { 0x6F, 8 },
                    _ => new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }
                });
                WriteBVarChar(w, reader.GetName(i));
            }
            long rows = 0;
            while (reader.Read())
            {
                rows++;
                w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object value = reader.GetValue(i);
                    if (value == DBNull.Value)
                        w.Write(kinds[i] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                    else if (kinds[i] == 'g')
                    {
                        w.Write((byte)16);
                        w.Write(Guid.Parse((string)value).ToByteArray());
                    }
                    else if (kinds[i] == 'i')
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(value));
                    }
                    else if (kinds[i] == 'l')
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToInt64(value));
                    }
                    else if (kinds[i] == 'd')
                    {
                        DateTime time = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                        w.Write((byte)8);
                        w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            WriteDone(w, 0x10, rows);
        }
        catch (SqliteException ex)
        {
            // An ERROR token of class 16 makes SqlClient throw a SqlException.
            ms.SetLength(0);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + ex.Message.Length * 2 + 1 + 1 + 4));
            // Every SQLite failure comes back as error 50000, class 16, whatever its cause, where
            // SQL Server sends the error's own number.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)ex.Message.Length);
            w.Write(Encoding.Unicode.GetBytes(ex.Message));
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(0);
            WriteDone(w, 0x02, 0);
        }
    }
    return ms.ToArray();
}

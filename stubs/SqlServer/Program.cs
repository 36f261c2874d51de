// 替身（stand-in）：Microsoft SQL Server。SQL Server 在这里不能运行，也没有包能做它的事。
// 在 127.0.0.1:<端口> 上讲 TDS 7.4（Mono 的 System.Data.SqlClient 用到的部分：PRELOGIN、LOGIN7、SQL 批、
// RPC 存储过程、事务请求、SqlBulkCopy），把 SQL 交给一个内存中的 SQLite 数据库。
// 启动时执行 <MES.sql>；其中 “CREATE PROCEDURE [名] AS ... GO” 块存为存储过程，过程体是用 @参数 的 SQLite SQL，
// OUTPUT 参数取过程体最后一个结果行中同名列的值。
// 用法：dotnet SqlServer.dll <端口> <MES.sql>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var db = new SqliteConnection("Data Source=:memory:");
db.Open();
var procs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
foreach (string block in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
{
    Match m = Regex.Match(block, @"^\s*CREATE\s+PROCEDURE\s+\[?([^\]\s]+)\]?\s+AS\b(.*)", RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnoreCase);
    if (m.Success)
        procs[m.Groups[1].Value] = m.Groups[2].Value;
    else if (block.Trim() != "")
        new SqliteCommand(block, db).ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server 替身：127.0.0.1:" + args[0]);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new Session(client.GetStream(), db, procs).Run()) { IsBackground = true }.Start();
}

/// <summary>列或参数的 TDS 类型：Type 为类型字节，Len 为最大长度（0xFFFF 为 nvarchar(max)）</summary>
record struct Col(string Name, byte Type, int Len);

/// <summary>
/// 一个客户端连接
/// </summary>
class Session(Stream stream, SqliteConnection db, Dictionary<string, string> procs)
{
    const byte NVARCHAR = 0xE7, INTN = 0x26, FLTN = 0x6D;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static long transactions;
    long transaction;
    readonly MemoryStream output = new();
    BinaryWriter w;
    string bulkTable;

    public void Run()
    {
        try
        {
            while (true)
            {
                (byte type, byte[] payload) = Receive();
                var r = new BinaryReader(new MemoryStream(payload));
                w = new BinaryWriter(output);
                lock (db)
                {
                    try
                    {
                        switch (type)
                        {
                            case 0x12: Prelogin(); break;
                            // The LOGIN7 payload is never read, so this stub accepts any user name
                            // and password, whereas SQL Server checks them and rejects a failed
                            // login.
                            case 0x10: LoginAck(); break;
                            case 0x01: SkipHeaders(r); Batch(Encoding.Unicode.GetString(r.ReadBytes(payload.Length))); break;
                            case 0x03: SkipHeaders(r); Rpc(r); break;
                            case 0x0E: SkipHeaders(r); Transaction(r.ReadUInt16()); break;
                            case 0x07: BulkLoad(r); break;
                            default: Done(0xFD, 0x20, 0); break;
                        }
                    }
                    catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
                    {
                        Error(ex.Message);
                    }
                }
                Send();
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException) { }
        stream.Dispose();
    }

    /// <summary>读一条消息（可能分成多个包）</summary>
    (byte, byte[]) Receive()
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    /// <summary>把回复切成不超过 4096 字节的包发出</summary>
    void Send()
    {
        byte[] data = output.ToArray();
        output.SetLength(0);
        int pos = 0, id = 1;
        do
        {
            int n = Math.Min(4088, data.Length - pos);
            stream.Write(new byte[] { 0x04, (byte)(pos + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
            stream.Write(data, pos, n);
            pos += n;
        } while (pos < data.Length);
    }

    static void SkipHeaders(BinaryReader r) => r.BaseStream.Position = r.ReadUInt32();

    static string Str(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));

    void BVarChar(string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    void Done(byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    void Error(string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
        // Each error goes out as number 50000, state 1, class 16 with SQLite's message text,
        // whereas SQL Server reports the error's own number.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(text);
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(0);
        Done(0xFD, 0x02, 0);
    }

    /// <summary>PRELOGIN 回复：版本，加密=不支持</summary>
    void Prelogin()
    {
        // Encryption is reported as not supported, so no TLS is negotiated; SQL Server can encrypt
        // the connection.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
    }

    /// <summary>LOGIN7 回复：默认排序规则（ENVCHANGE），LOGINACK（TDS 7.4）</summary>
    void LoginAck()
    {
        const string name = "SQLite";
        w.Write((byte)0xE3);
        w.Write((ushort)8);
        w.Write((byte)7);
        w.Write((byte)5);
        w.Write(Collation);
        w.Write((byte)0);
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0, 0, 0x04 });
        BVarChar(name);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        Done(0xFD, 0, 0);
    }

    /// <summary>SQL 批：SqlBulkCopy 的元数据查询、insert bulk、truncate table、EXEC，其余直接交给 SQLite</summary>
    void Batch(string sql)
    {
        Match m = Regex.Match(sql, @"SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase);
        if (m.Success)
            sql = $"select 0 AS trancount; select * from {m.Groups[1].Value} where 0; " +
                  $"select cid AS colid, name, NULL AS tds_collation, NULL AS collation_name from pragma_table_info('{m.Groups[1].Value.Trim('[', ']')}')";
        if ((m = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase)).Success)
        {
            bulkTable = m.Groups[1].Value;
            Done(0xFD, 0, 0);
            return;
        }
        if ((m = Regex.Match(sql, @"^\s*EXEC(UTE)?\s+\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
            sql = Procedure(m.Groups[2].Value);
        sql = Regex.Replace(sql, @"\btruncate\s+table\b", "DELETE FROM", RegexOptions.IgnoreCase);
        (_, int count) = Execute(sql, new List<(Col, object)>(), 0xFD);
        Done(0xFD, (ushort)(count >= 0 ? 0x10 : 0), Math.Max(count, 0));
    }

    string Procedure(string name) => procs.TryGetValue(name.Trim('[', ']'), out string body) ? body
        : throw new InvalidOperationException($"找不到存储过程 '{name}'。");

    /// <summary>RPC：执行存储过程，回传返回状态与 OUTPUT 参数</summary>
    void Rpc(BinaryReader r)
    {
        string name = Str(r, r.ReadUInt16());
        r.ReadUInt16();
        var parameters = new List<(Col, object)>();
        var outputs = new List<(int, Col)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string paramName = Str(r, r.ReadByte());
            byte status = r.ReadByte();
            Col col = ReadType(r, paramName);
            if ((status & 1) != 0)
                outputs.Add((parameters.Count, col));
            parameters.Add((col, ReadValue(r, col)));
        }
        (Dictionary<string, object> last, int count) = Execute(Procedure(name), parameters, 0xFF);
        w.Write((byte)0x79);
        w.Write(0);
        foreach ((int ordinal, Col col) in outputs)
        {
            w.Write((byte)0xAC);
            w.Write((ushort)ordinal);
            BVarChar(col.Name);
            w.Write((byte)1);
            w.Write(0);
            w.Write((ushort)0);
            WriteType(col);
            // An OUTPUT value is taken from the same-named column of the last result row, or else
            // is the value that was sent, not from assignments in the procedure body as in SQL
            // Server.
            WriteValue(col, last.TryGetValue(col.Name.TrimStart('@'), out object v) ? v : parameters[ordinal].Item2);
        }
        Done(0xFE, (ushort)(count >= 0 ? 0x10 : 0), Math.Max(count, 0));
    }

    /// <summary>执行 SQL，写出每个结果集；返回最后一行（列名→值）与影响行数</summary>
    (Dictionary<string, object>, int) Execute(string sql, List<(Col, object)> parameters, byte doneToken)
    {
        using var cmd = new SqliteCommand(sql, db);
        foreach ((Col col, object value) in parameters)
            cmd.Parameters.AddWithValue(col.Name, value ?? DBNull.Value);
        var last = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        using SqliteDataReader reader = cmd.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
                continue;
            var rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }
            // Result columns are typed only as bigint, float or nvarchar(max) from the values
            // returned, not from declared column types as SQL Server reports them.
            Col[] cols = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnOf(reader.GetName(i), rows.Select(v => v[i]).Where(v => v is not DBNull).ToList())).ToArray();
            WriteColMetadata(cols);
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < cols.Length; i++)
                    WriteValue(cols[i], row[i]);
            }
            Done(doneToken, 0x11, rows.Count);
            if (rows.Count > 0)
                for (int i = 0; i < cols.Length; i++)
                    last[cols[i].Name] = rows[^1][i];
        } while (reader.NextResult());
        return (last, reader.RecordsAffected);
    }

    /// <summary>按值定列类型：全为整数→bigint，全为数字→float，否则（或无值）nvarchar(max)</summary>
    static Col ColumnOf(string name, List<object> values) =>
        values.Count == 0 ? new Col(name, NVARCHAR, 0xFFFF)
        : values.All(v => v is long) ? new Col(name, INTN, 8)
        : values.All(v => v is long or double) ? new Col(name, FLTN, 8)
        : new Col(name, NVARCHAR, 0xFFFF);

    void WriteColMetadata(Col[] cols)
    {
        w.Write((byte)0x81);
        w.Write((ushort)cols.Length);
        foreach (Col col in cols)
        {
            w.Write(0);
            w.Write((ushort)0x0009);
            WriteType(col);
            BVarChar(col.Name);
        }
    }

    void WriteType(Col col)
    {
        w.Write(col.Type);
        if (col.Type == NVARCHAR)
        {
            w.Write((ushort)col.Len);
            w.Write(Collation);
        }
        else
            w.Write((byte)col.Len);
    }

    void WriteValue(Col col, object value)
    {
        bool isNull = value == null || value is DBNull;
        if (col.Type != NVARCHAR)
        {
            w.Write((byte)(isNull ? 0 : col.Len));
            if (!isNull && col.Type == FLTN)
                w.Write(Convert.ToDouble(value));
            else if (!isNull)
                w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, col.Len);
            return;
        }
        byte[] text = isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        if (col.Len != 0xFFFF)
        {
            w.Write((ushort)(isNull ? 0xFFFF : text.Length));
            if (!isNull) w.Write(text);
            return;
        }
        w.Write(isNull ? ulong.MaxValue : (ulong)text.Length);
        if (isNull) return;
        if (text.Length > 0)
        {
            w.Write(text.Length);
            w.Write(text);
        }
        w.Write(0);
    }

    static Col ReadType(BinaryReader r, string name)
    {
        byte type = r.ReadByte();
        if (type != NVARCHAR)
            return new Col(name, type, r.ReadByte());
        var col = new Col(name, type, r.ReadUInt16());
        r.ReadBytes(5);
        return col;
    }

    static object ReadValue(BinaryReader r, Col col)
    {
        if (col.Type == NVARCHAR && col.Len == 0xFFFF)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new MemoryStream();
            for (int n; (n = r.ReadInt32()) > 0;)
                text.Write(r.ReadBytes(n));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        if (col.Type == NVARCHAR)
        {
            int n = r.ReadUInt16();
            return n == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(n));
        }
        byte[] b = r.ReadBytes(r.ReadByte());
        if (b.Length == 0) return null;
        if (col.Type == FLTN) return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
        return b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
    }

    /// <summary>事务请求：5 开始、7 提交、8 回滚；回 ENVCHANGE 事务描述符</summary>
    void Transaction(ushort request)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)11);
        // Transaction requests only hand out or clear a descriptor and open no SQLite transaction,
        // so a rollback leaves earlier changes in place, whereas SQL Server undoes them.
        if (request == 5)
        {
            w.Write((byte)8);
            w.Write((byte)8);
            w.Write(transaction = Interlocked.Increment(ref transactions));
            w.Write((byte)0);
        }
        else
        {
            w.Write((byte)(request == 7 ? 9 : 10));
            w.Write((byte)0);
            w.Write((byte)8);
            w.Write(transaction);
            transaction = 0;
        }
        Done(0xFD, 0, 0);
    }

    /// <summary>BULK LOAD：COLMETADATA 与各 ROW，在一个 SQLite 事务里插入 insert bulk 所指的表</summary>
    void BulkLoad(BinaryReader r)
    {
        r.ReadByte();
        var cols = new Col[r.ReadUInt16()];
        for (int i = 0; i < cols.Length; i++)
        {
            r.ReadBytes(6);
            Col type = ReadType(r, "");
            cols[i] = type with { Name = Str(r, r.ReadByte()) };
        }
        using SqliteTransaction tx = db.BeginTransaction();
        using var cmd = new SqliteCommand($"INSERT INTO {bulkTable} ({string.Join(",", cols.Select(c => "[" + c.Name + "]"))}) VALUES ({string.Join(",", cols.Select((c, i) => "@p" + i))})", db, tx);
        int count = 0;
        while (r.ReadByte() == 0xD1)
        {
            cmd.Parameters.Clear();
            for (int i = 0; i < cols.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, ReadValue(r, cols[i]) ?? DBNull.Value);
            count += cmd.ExecuteNonQuery();
        }
        tx.Commit();
        Done(0xFD, 0x10, count);
    }
}

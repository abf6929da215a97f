// Stand-in for Microsoft SQL Server (see Program.cs): the TDS 7.4 wire format that System.Data.SqlClient speaks.
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Reads whole TDS messages (which may span several packets) and writes replies split into packets.</summary>
class TdsStream(Stream stream)
{
    public int PacketSize = 4096;

    public (byte type, byte status, byte[] payload)? ReadMessage()
    {
        var payload = new MemoryStream();
        byte type = 0, firstStatus = 0;
        bool first = true;
        while (true)
        {
            byte[] header = ReadExactly(8);
            if (header == null) return null;
            int length = (header[2] << 8) | header[3];
            byte[] body = ReadExactly(length - 8);
            if (body == null) return null;
            if (first) { type = header[0]; firstStatus = header[1]; first = false; }
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (type, firstStatus, payload.ToArray());
        }
    }

    byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }

    public void WriteMessage(byte type, byte[] payload)
    {
        int chunk = PacketSize - 8, offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(chunk, payload.Length - offset);
            bool last = offset + length >= payload.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            // Header bytes 4 and 5 (the SPID) and byte 7 (the window) stay zero here, whereas SQL
            // Server puts the session's process id into the SPID field of the packets it sends.
            packet[6] = packetId++;
            Array.Copy(payload, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < payload.Length);
        stream.Flush();
    }
}

/// <summary>Builds the token stream of a reply.</summary>
class TokenWriter
{
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneInXact = 0x04, DoneCount = 0x10, DoneAttn = 0x20;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    readonly MemoryStream buffer = new();
    readonly BinaryWriter w;

    public TokenWriter() { w = new BinaryWriter(buffer, Encoding.Unicode); }
    public byte[] ToArray() => buffer.ToArray();
    public bool IsEmpty => buffer.Length == 0;

    void BVarChar(string s) { s ??= ""; w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { s ??= ""; w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)newValue.Length); w.Write(newValue);
        w.Write((byte)oldValue.Length); w.Write(oldValue);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        byte[] n = Encoding.Unicode.GetBytes(newValue), o = Encoding.Unicode.GetBytes(oldValue);
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + n.Length + o.Length));
        w.Write(type);
        w.Write((byte)newValue.Length); w.Write(n);
        w.Write((byte)oldValue.Length); w.Write(o);
    }

    public void LoginAck()
    {
        byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write((byte)(name.Length / 2)); w.Write(name);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
    }

    public void Error(string message, int number = 50000, byte severity = 16)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        byte[] server = Encoding.Unicode.GetBytes("velvoVel");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        w.Write(number); w.Write((byte)1); w.Write(severity);
        w.Write((ushort)message.Length); w.Write(text);
        w.Write((byte)(server.Length / 2)); w.Write(server);
        w.Write((byte)0);
        w.Write(1);
    }

    public void Done(byte token, ushort status, ushort curCmd, long rowCount)
    {
        w.Write(token); w.Write(status); w.Write(curCmd); w.Write(rowCount);
    }

    public void ReturnStatus(int value) { w.Write((byte)0x79); w.Write(value); }

    public void ColMetadata(IList<Column> columns)
    {
        w.Write((byte)0x81);
        w.Write((ushort)columns.Count);
        foreach (Column c in columns)
        {
            w.Write(0); // user type
            w.Write((ushort)0x0009); // nullable, read/write unknown
            switch (c.Kind)
            {
                case ColumnKind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                case ColumnKind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                case ColumnKind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case ColumnKind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                case ColumnKind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                case ColumnKind.Decimal: w.Write((byte)0x6A); w.Write((byte)17); w.Write(c.Precision); w.Write(c.Scale); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
            BVarChar(c.Name);
        }
    }

    public void Row(IList<Column> columns, object[] values)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            object v = values[i];
            Column c = columns[i];
            if (c.Kind == ColumnKind.NVarChar)
            {
                if (v == null || v is DBNull) { w.Write(ulong.MaxValue); continue; }
                byte[] text = Encoding.Unicode.GetBytes(v is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                w.Write((ulong)text.Length);
                if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                w.Write(0);
                continue;
            }
            if (v == null || v is DBNull) { w.Write((byte)0); continue; }
            switch (c.Kind)
            {
                case ColumnKind.Int: w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
                case ColumnKind.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(v)); break;
                case ColumnKind.Bit: w.Write((byte)1); w.Write((byte)(ToBool(v) ? 1 : 0)); break;
                case ColumnKind.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)); break;
                case ColumnKind.DateTime:
                    DateTime dt = v is string s ? DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDateTime(v);
                    w.Write((byte)8); w.Write((dt.Date - new DateTime(1900, 1, 1)).Days); w.Write((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3)); break;
                case ColumnKind.Decimal:
                    decimal m = Math.Round(Convert.ToDecimal(v is string t ? decimal.Parse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) : v, System.Globalization.CultureInfo.InvariantCulture), c.Scale, MidpointRounding.AwayFromZero);
                    BigInteger units = new BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, c.Scale));
                    byte[] bytes = new byte[16];
                    units.TryWriteBytes(bytes, out _, isUnsigned: true);
                    w.Write((byte)17); w.Write((byte)(m < 0 ? 0 : 1)); w.Write(bytes); break;
            }
        }
    }

    static bool ToBool(object v) => v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(v) != 0;
}

enum ColumnKind { Int, BigInt, Bit, Decimal, Float, DateTime, NVarChar }

class Column
{
    public string Name;
    public ColumnKind Kind;
    public byte Precision = 38, Scale = 8;

    /// <summary>The column type of a declared SQL type such as "decimal(19,4)", or null when the name is not known.</summary>
    public static Column FromDeclared(string name, string declared)
    {
        if (string.IsNullOrEmpty(declared)) return null;
        string d = declared.Trim().ToLowerInvariant();
        if (d.StartsWith("decimal_") || d.StartsWith("numeric_")) d = d.Split('_')[0] + "(" + string.Join(",", d.Split('_').Skip(1)) + ")";
        string baseName = d.Split('(')[0].Trim();
        Column c = new() { Name = name };
        // Declared types are folded into fewer wire types than SQL Server reports. Smallint and
        // tinyint go out as 4-byte int, smalldatetime and datetime2 as datetime, money as
        // decimal(19,4), and every character type as nvarchar(max). SQL Server keeps each declared
        // type's own TDS type, length and collation.
        switch (baseName)
        {
            case "int": case "integer": case "smallint": case "tinyint": c.Kind = ColumnKind.Int; break;
            case "bigint": c.Kind = ColumnKind.BigInt; break;
            case "bit": c.Kind = ColumnKind.Bit; break;
            case "float": case "real": case "double": c.Kind = ColumnKind.Float; break;
            case "datetime": case "smalldatetime": case "datetime2": c.Kind = ColumnKind.DateTime; break;
            case "decimal": case "numeric": case "money":
                c.Kind = ColumnKind.Decimal;
                string[] ps = d.Contains('(') ? d[(d.IndexOf('(') + 1)..d.IndexOf(')')].Split(',') : new[] { baseName == "money" ? "19" : "18", baseName == "money" ? "4" : "0" };
                c.Precision = byte.Parse(ps[0].Trim());
                c.Scale = ps.Length > 1 ? byte.Parse(ps[1].Trim()) : (byte)0;
                break;
            case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": c.Kind = ColumnKind.NVarChar; break;
            default: return null;
        }
        return c;
    }

    /// <summary>The column type of a computed column, from the values it holds.</summary>
    public static Column FromValues(string name, IEnumerable<object> values)
    {
        Column c = new() { Name = name, Kind = ColumnKind.NVarChar };
        var present = values.Where(v => v != null && v is not DBNull).ToList();
        if (present.Count == 0) return c;
        if (present.All(v => v is long)) c.Kind = present.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? ColumnKind.Int : ColumnKind.BigInt;
        else if (present.All(v => v is long || v is double)) c.Kind = ColumnKind.Decimal;
        return c;
    }
}

/// <summary>Reads the fields of a request payload (little-endian, UCS-2 text).</summary>
class PayloadReader(byte[] data, int position = 0)
{
    public int Position = position;
    public bool AtEnd => Position >= data.Length;
    public byte Byte() => data[Position++];
    public ushort UShort() { ushort v = BitConverter.ToUInt16(data, Position); Position += 2; return v; }
    public int Int() { int v = BitConverter.ToInt32(data, Position); Position += 4; return v; }
    public long Long() { long v = BitConverter.ToInt64(data, Position); Position += 8; return v; }
    public byte[] Bytes(int n) { byte[] b = data[Position..(Position + n)]; Position += n; return b; }
    public string Unicode(int chars) { string s = Encoding.Unicode.GetString(data, Position, chars * 2); Position += chars * 2; return s; }
    public void SkipAllHeaders() { Position += BitConverter.ToInt32(data, Position); }

    /// <summary>Reads one RPC parameter value with its TYPE_INFO; returns DBNull for NULL.</summary>
    public object TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                Byte();
                int len = Byte();
                return len switch { 0 => DBNull.Value, 1 => (long)Byte(), 2 => (long)(short)UShort(), 4 => (long)Int(), _ => Long() };
            }
            case 0x68: // BITN
            {
                Byte();
                int len = Byte();
                return len == 0 ? DBNull.Value : (long)Byte();
            }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                Byte(); Byte(); byte scale = Byte();
                int len = Byte();
                if (len == 0) return DBNull.Value;
                bool positive = Byte() == 1;
                BigInteger units = new BigInteger(Bytes(len - 1), isUnsigned: true);
                double value = (double)units / Math.Pow(10, scale);
                return positive ? value : -value;
            }
            case 0x6D: // FLTN
            {
                Byte();
                int len = Byte();
                if (len == 0) return DBNull.Value;
                return len == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8));
            }
            case 0x6F: // DATETIMN
            {
                Byte();
                int len = Byte();
                if (len == 0) return DBNull.Value;
                int days = Int(); uint ticks = (uint)Int();
                return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(ticks / 0.3).ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: // NVARCHAR, VARCHAR, NCHAR, CHAR
            {
                ushort max = UShort();
                Bytes(5);
                bool unicode = type == 0xE7 || type == 0xEF;
                byte[] raw;
                if (max == 0xFFFF)
                {
                    ulong total = (ulong)Long();
                    if (total == ulong.MaxValue) return DBNull.Value;
                    var ms = new MemoryStream();
                    for (int chunk = Int(); chunk != 0; chunk = Int()) ms.Write(Bytes(chunk));
                    raw = ms.ToArray();
                }
                else
                {
                    ushort len = UShort();
                    if (len == 0xFFFF) return DBNull.Value;
                    raw = Bytes(len);
                }
                return unicode ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
            }
            case 0x63: case 0x23: // NTEXT, TEXT
            {
                Int(); Bytes(5);
                int len = Int();
                if (len == -1) return DBNull.Value;
                byte[] raw = Bytes(len);
                return type == 0x63 ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
            }
            default:
                // Any parameter type other than the integer, bit, decimal, float, datetime and
                // character types above makes the request fail. SQL Server also accepts types such
                // as uniqueidentifier, date and varbinary.
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
        }
    }
}

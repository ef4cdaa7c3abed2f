// Part of the SQL Server stand-in: a stand-in for Microsoft SQL Server used on machines where it
// does not run. This file reads and writes the TDS 7.4 payloads: tokens of a response, typed
// values of RPC parameters, and rows in SQL Server's wire types.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>One result column: its name and SQL Server type (null until known from the values).</summary>
sealed class Col(string name, SqlType? type)
{
    public string Name { get; set; } = name;
    public SqlType? Type { get; set; } = type;
}

static class Tds
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort More = 0x1, Error = 0x2, Count = 0x10, Attn = 0x20;
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static Encoding? ansi;
    public static Encoding Ansi => ansi ??= Encoding.GetEncoding(1252);
    static Tds() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
}

/// <summary>Builds the tokens of one response message.</summary>
sealed class TdsWriter
{
    readonly MemoryStream ms = new();
    int lastDone = -1;

    public byte[] ToArray() => ms.ToArray();

    public void U8(byte v) => ms.WriteByte(v);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); ms.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); ms.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); ms.Write(b); }
    public void Raw(ReadOnlySpan<byte> b) => ms.Write(b);
    public void BVarChar(string s) { s = s.Length > 255 ? s[..255] : s; U8((byte)s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token with a 2-byte length prefix filled in after the body is written.</summary>
    void Sized(byte token, Action body)
    {
        U8(token);
        long at = ms.Position;
        U16(0);
        body();
        long end = ms.Position;
        ms.Position = at;
        U16((int)(end - at - 2));
        ms.Position = end;
    }

    public void Message(SqlError e, string server, bool info = false) => Sized(info ? (byte)0xAB : (byte)0xAA, () =>
    {
        I32(e.Number); U8(e.State); U8(e.Severity);
        UsVarChar(e.Message); BVarChar(server); BVarChar(""); I32(1);
    });

    public void EnvChange(byte type, string newValue, string oldValue) => Sized(0xE3, () => { U8(type); BVarChar(newValue); BVarChar(oldValue); });

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Sized(0xE3, () =>
    {
        U8(type); U8((byte)newValue.Length); Raw(newValue); U8((byte)oldValue.Length); Raw(oldValue);
    });

    public void LoginAck(string program) => Sized(0xAD, () =>
    {
        U8(1); Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(program); Raw(new byte[] { 16, 0, 0x03, 0xE8 });
    });

    public void ReturnStatus(int value) { U8(0x79); I32(value); }

    public void Done(byte token, ushort status, ushort curCmd, long count)
    {
        lastDone = (int)ms.Position;
        U8(token); U16(status | Tds.More); U16(curCmd); I64(count);
    }

    /// <summary>Clears the MORE bit of the last DONE so that it ends the response.</summary>
    public void Finish(byte token)
    {
        if (lastDone < 0 || lastDone + 13 != ms.Length || ms.GetBuffer()[lastDone] != token) Done(token, 0, 0, 0);
        ms.GetBuffer()[lastDone + 1] &= unchecked((byte)~Tds.More);
    }

    // ---- result sets ----

    /// <summary>Fixes the wire type of each column from its values, then writes COLMETADATA and the rows.</summary>
    public void Result(List<Col> cols, List<object?[]> rows)
    {
        for (int c = 0; c < cols.Count; c++)
        {
            var t = cols[c].Type;
            if (t == null)
            {
                foreach (var r in rows) if (r[c] is not (null or DBNull)) { t = Merge(t, SqlType.OfValue(r[c])); }
                t ??= SqlType.Int;
            }
            // char, varchar, nchar, text, ntext and xml columns all go out as nvarchar
            // (nvarchar(max) for the large types), so a client sees nvarchar where SQL Server
            // would report the declared type.
            if (t.Kind is TypeKind.Char or TypeKind.VarChar or TypeKind.NChar or TypeKind.Text or TypeKind.NText or TypeKind.Xml)
                t = new SqlType(TypeKind.NVarChar, t.Kind is TypeKind.Text or TypeKind.NText or TypeKind.Xml ? -1 : t.Length);
            // binary goes out as varbinary, smalldatetime as datetime, datetimeoffset as datetime2
            // (losing the offset) and money as decimal(19,4), unlike SQL Server, which keeps each
            // type.
            if (t.Kind == TypeKind.Binary) t = t with { Kind = TypeKind.VarBinary };
            if (t.Kind is TypeKind.SmallDateTime) t = SqlType.DateTime;
            if (t.Kind is TypeKind.DateTimeOffset) t = SqlType.DateTime2;
            if (t.Kind is TypeKind.Money) t = new SqlType(TypeKind.Decimal, 0, 19, 4);
            if (t.Kind is TypeKind.NVarChar or TypeKind.VarBinary && t.Length >= 0)
            {
                int max = t.Length;
                foreach (var r in rows)
                    if (r[c] is not (null or DBNull)) max = Math.Max(max, t.Kind == TypeKind.VarBinary ? (r[c] as byte[] ?? Array.Empty<byte>()).Length : SqlType.ToText(r[c]!).Length);
                // The reported length is the longest value in this result (1 if all are empty, max
                // past 4000 characters or 8000 bytes), not the declared column length that SQL
                // Server reports.
                t = t with { Length = max == 0 ? 1 : max > (t.Kind == TypeKind.VarBinary ? 8000 : 4000) ? -1 : max };
            }
            cols[c].Type = t;
        }
        U8(0x81); U16(cols.Count);
        foreach (var col in cols)
        {
            // Every column is flagged nullable here, whatever its definition, unlike SQL Server,
            // which reports each column's own nullability.
            I32(0); U16(0x09);
            TypeInfo(col.Type!);
            BVarChar(col.Name);
        }
        foreach (var r in rows)
        {
            U8(0xD1);
            for (int c = 0; c < cols.Count; c++) Value(cols[c].Type!, r[c]);
        }
    }

    static SqlType Merge(SqlType? a, SqlType b) =>
        a == null ? b : a.Kind == b.Kind ? a : a.IsNumeric && b.IsNumeric ? SqlType.Merge(a, b)! : SqlType.NVarCharMax;

    static int DecimalBytes(int p) => p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17;

    void TypeInfo(SqlType t)
    {
        switch (t.Kind)
        {
            case TypeKind.TinyInt: U8(0x26); U8(1); break;
            case TypeKind.SmallInt: U8(0x26); U8(2); break;
            case TypeKind.Int: U8(0x26); U8(4); break;
            case TypeKind.BigInt: U8(0x26); U8(8); break;
            case TypeKind.Bit: U8(0x68); U8(1); break;
            case TypeKind.Decimal: U8(0x6A); U8((byte)DecimalBytes(t.Precision)); U8((byte)t.Precision); U8((byte)t.Scale); break;
            case TypeKind.Real: U8(0x6D); U8(4); break;
            case TypeKind.Float: U8(0x6D); U8(8); break;
            case TypeKind.DateTime: U8(0x6F); U8(8); break;
            // datetime2 and time columns always carry scale 7, whereas SQL Server sends the
            // column's declared scale.
            case TypeKind.DateTime2: U8(0x2A); U8(7); break;
            case TypeKind.Date: U8(0x28); break;
            case TypeKind.Time: U8(0x29); U8(7); break;
            case TypeKind.Guid: U8(0x24); U8(16); break;
            case TypeKind.VarBinary: U8(0xA5); U16(t.Length < 0 ? 0xFFFF : t.Length); break;
            default: U8(0xE7); U16(t.Length < 0 ? 0xFFFF : t.Length * 2); Raw(Tds.Collation); break;
        }
    }

    void Plp(byte[]? data)
    {
        if (data == null) { I64(-1); return; }
        I64(data.Length);
        if (data.Length > 0) { I32(data.Length); Raw(data); }
        I32(0);
    }

    void Value(SqlType t, object? v)
    {
        if (v is DBNull) v = null;
        switch (t.Kind)
        {
            case TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int or TypeKind.BigInt:
                if (v == null) { U8(0); break; }
                long l = SqlType.ToLong(v);
                switch (t.Kind)
                {
                    case TypeKind.TinyInt: U8(1); U8((byte)l); break;
                    case TypeKind.SmallInt: U8(2); U16((short)l); break;
                    case TypeKind.Int:
                        if (l is < int.MinValue or > int.MaxValue) throw new SqlError(8115, "Arithmetic overflow error converting expression to data type int.");
                        U8(4); I32((int)l); break;
                    default: U8(8); I64(l); break;
                }
                break;
            case TypeKind.Bit:
                if (v == null) { U8(0); break; }
                U8(1); U8(SqlType.ToLong(v) != 0 ? (byte)1 : (byte)0); break;
            case TypeKind.Decimal:
                if (v == null) { U8(0); break; }
                WriteDecimal(SqlType.ToDecimal(v), t.Precision, t.Scale); break;
            case TypeKind.Real or TypeKind.Float:
                if (v == null) { U8(0); break; }
                double d = v is string ds ? double.Parse(ds, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (t.Kind == TypeKind.Real) { U8(4); Raw(BitConverter.GetBytes((float)d)); }
                else { U8(8); Raw(BitConverter.GetBytes(d)); }
                break;
            case TypeKind.DateTime or TypeKind.DateTime2 or TypeKind.Date or TypeKind.Time:
                var dt = SqlType.ParseDate(v);
                if (dt == null) { U8(0); break; }
                WriteDate(t.Kind, dt.Value); break;
            case TypeKind.Guid:
                if (v == null) { U8(0); break; }
                U8(16); Raw((v is byte[] gb && gb.Length == 16 ? new Guid(gb) : Guid.Parse(SqlType.ToText(v))).ToByteArray()); break;
            case TypeKind.VarBinary:
                byte[]? bytes = v == null ? null : v as byte[] ?? Encoding.UTF8.GetBytes(SqlType.ToText(v));
                if (t.Length < 0) Plp(bytes);
                else if (bytes == null) U16(0xFFFF);
                else { U16(bytes.Length); Raw(bytes); }
                break;
            default:
                byte[]? text = v == null ? null : Encoding.Unicode.GetBytes(SqlType.ToText(v));
                if (t.Length < 0) Plp(text);
                else if (text == null) U16(0xFFFF);
                else { U16(text.Length); Raw(text); }
                break;
        }
    }

    void WriteDecimal(decimal m, int precision, int scale)
    {
        m = Math.Round(m, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
        var bits = decimal.GetBits(m);
        var mag = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
        int have = (bits[3] >> 16) & 0xFF;
        mag *= BigInteger.Pow(10, scale - have);
        int n = DecimalBytes(precision);
        var buf = new byte[n - 1];
        mag.TryWriteBytes(buf, out _, isUnsigned: true);
        U8((byte)n); U8(m < 0 ? (byte)0 : (byte)1); Raw(buf);
    }

    void WriteDate(TypeKind kind, DateTime d)
    {
        Span<byte> b = stackalloc byte[8];
        switch (kind)
        {
            case TypeKind.DateTime:
                int days = (d.Date - new DateTime(1900, 1, 1)).Days;
                long ticks300 = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                if (ticks300 >= 300L * 86400) { days++; ticks300 = 0; }
                U8(8); I32(days); I32((int)ticks300); break;
            case TypeKind.Date:
                U8(3); BinaryPrimitives.WriteInt32LittleEndian(b, d.Date.Subtract(DateTime.MinValue).Days); Raw(b[..3]); break;
            case TypeKind.Time:
                U8(5); BinaryPrimitives.WriteInt64LittleEndian(b, d.TimeOfDay.Ticks); Raw(b[..5]); break;
            default:
                U8(8); BinaryPrimitives.WriteInt64LittleEndian(b, d.TimeOfDay.Ticks); Raw(b[..5]);
                BinaryPrimitives.WriteInt32LittleEndian(b, d.Date.Subtract(DateTime.MinValue).Days); Raw(b[..3]); break;
        }
    }
}

/// <summary>Reads a request payload: ALL_HEADERS, strings and the typed values of RPC parameters.</summary>
sealed class TdsReader(byte[] data, int pos = 0)
{
    public int Pos = pos;
    public bool AtEnd => Pos >= data.Length;
    public byte U8() => data[Pos++];
    public byte Peek() => data[Pos];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Pos)); Pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Pos)); Pos += 4; return v; }
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = data.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(data, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Unicode(U8());
    public string UsVarChar() => Unicode(U16());
    public void SkipAllHeaders() { if (data.Length - Pos >= 4) Pos += BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Pos)); }

    long UInt(int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)data[Pos + i] << (8 * i); Pos += n; return v; }

    byte[]? Plp()
    {
        long total = I64();
        if (total == -1) return null;
        var ms = new MemoryStream();
        for (int len; (len = I32()) != 0;) ms.Write(Bytes(len));
        return ms.ToArray();
    }

    static TimeSpan Time(long units, int scale) => TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
    static int TimeBytes(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    /// <summary>Reads TYPE_INFO and a value. The value comes back in the form kept in SQLite.</summary>
    public (SqlType Type, object? Value) TypedValue()
    {
        byte t = U8();
        switch (t)
        {
            case 0x30: return (new SqlType(TypeKind.TinyInt), (long)U8());
            case 0x34: return (new SqlType(TypeKind.SmallInt), (long)(short)U16());
            case 0x38: return (SqlType.Int, (long)I32());
            case 0x7F: return (SqlType.BigInt, I64());
            case 0x32: return (SqlType.Bit, (long)U8());
            case 0x3B: return (new SqlType(TypeKind.Real), (double)BitConverter.ToSingle(Bytes(4)));
            case 0x3E: return (SqlType.Float, BitConverter.ToDouble(Bytes(8)));
            case 0x3D: return (SqlType.DateTime, OldDate(8));
            case 0x3A: return (SqlType.DateTime, OldDate(4));
            // Money values become doubles here, so digits past a double's precision can be lost;
            // SQL Server keeps money exact.
            case 0x3C: return (new SqlType(TypeKind.Money, 0, 19, 4), Money(8));
            case 0x7A: return (new SqlType(TypeKind.Money, 0, 19, 4), Money(4));
            case 0x1F: return (SqlType.Int, null);
            case 0x26:
            {
                int max = U8(), len = U8();
                var type = max switch { 1 => new SqlType(TypeKind.TinyInt), 2 => new SqlType(TypeKind.SmallInt), 8 => SqlType.BigInt, _ => SqlType.Int };
                if (len == 0) return (type, null);
                long v = UInt(len);
                v = len switch { 2 => (short)v, 4 => (int)v, _ => v };
                return (type, v);
            }
            case 0x68: { U8(); int len = U8(); return (SqlType.Bit, len == 0 ? null : (long)U8()); }
            case 0x6D:
            {
                int max = U8(), len = U8();
                return (max == 4 ? new SqlType(TypeKind.Real) : SqlType.Float, len == 0 ? null : len == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8)));
            }
            case 0x6E: { U8(); int len = U8(); return (new SqlType(TypeKind.Money, 0, 19, 4), len == 0 ? null : Money(len)); }
            case 0x6F: { U8(); int len = U8(); return (SqlType.DateTime, len == 0 ? null : OldDate(len)); }
            case 0x6A or 0x6C or 0x37 or 0x3F:
            {
                U8(); int p = U8(), s = U8(), len = U8();
                var type = new SqlType(TypeKind.Decimal, 0, p, s);
                if (len == 0) return (type, null);
                bool positive = U8() == 1;
                var mag = new BigInteger(Bytes(len - 1), isUnsigned: true);
                // Decimal parameters become doubles, so values with more than about 15 significant
                // digits lose precision; SQL Server keeps them exact.
                double v = (double)mag / Math.Pow(10, s);
                return (type, positive ? v : -v);
            }
            case 0x28: { int len = U8(); return (SqlType.Date, len == 0 ? null : SqlType.FormatDate(DateTime.MinValue.AddDays(UInt(3)))); }
            case 0x29:
            {
                int scale = U8(), len = U8();
                return (SqlType.Time, len == 0 ? null : SqlType.FormatTime(Time(UInt(TimeBytes(scale)), scale)));
            }
            case 0x2A or 0x2B:
            {
                int scale = U8(), len = U8();
                if (len == 0) return (SqlType.DateTime2, null);
                var time = Time(UInt(TimeBytes(scale)), scale);
                var d = DateTime.MinValue.AddDays(UInt(3)) + time;
                // A datetimeoffset parameter becomes a datetime2 in the offset's local time, and
                // the offset itself is dropped, unlike SQL Server, which keeps it.
                if (t == 0x2B) d = d.AddMinutes((short)U16());
                return (SqlType.DateTime2, SqlType.FormatDate(d));
            }
            case 0x24: { U8(); int len = U8(); return (SqlType.Guid, len == 0 ? null : new Guid(Bytes(16)).ToString("D").ToUpperInvariant()); }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD:
            {
                int max = U16();
                bool chars = t is not (0xA5 or 0xAD), unicode = t is 0xE7 or 0xEF;
                if (chars) Bytes(5);
                byte[]? raw;
                if (max == 0xFFFF) raw = Plp();
                else { int len = U16(); raw = len == 0xFFFF ? null : Bytes(len); }
                int n = max == 0xFFFF ? -1 : unicode ? max / 2 : max;
                if (!chars) return (new SqlType(TypeKind.VarBinary, n), raw);
                var type = new SqlType(unicode ? TypeKind.NVarChar : TypeKind.VarChar, n);
                return (type, raw == null ? null : (unicode ? Encoding.Unicode : Tds.Ansi).GetString(raw));
            }
            case 0x23 or 0x63 or 0x22:
            {
                I32();
                if (t != 0x22) Bytes(5);
                int len = I32();
                byte[]? raw = len == -1 ? null : Bytes(len);
                if (t == 0x22) return (new SqlType(TypeKind.VarBinary, -1), raw);
                return (new SqlType(t == 0x63 ? TypeKind.NText : TypeKind.Text, -1), raw == null ? null : (t == 0x63 ? Encoding.Unicode : Tds.Ansi).GetString(raw));
            }
            case 0xF1:
            {
                if (U8() != 0) { BVarChar(); BVarChar(); UsVarChar(); }
                var raw = Plp();
                if (raw == null) return (new SqlType(TypeKind.Xml), null);
                string s = raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE ? Encoding.Unicode.GetString(raw, 2, raw.Length - 2) : Encoding.Unicode.GetString(raw);
                return (new SqlType(TypeKind.Xml), s);
            }
            default:
                // sql_variant, table-valued and other type codes not listed above fail here,
                // though SQL Server accepts them.
                throw new SqlError(8009, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Type 0x{t:X2} is not supported by the stand-in.");
        }
    }

    string OldDate(int len)
    {
        if (len == 4) { int days = U16(), minutes = U16(); return SqlType.FormatDate(new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes)); }
        int d = I32(); uint ticks = (uint)I32();
        return SqlType.FormatDate(new DateTime(1900, 1, 1).AddDays(d).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0))));
    }

    double Money(int len) => len == 4 ? I32() / 10000.0 : (((long)I32() << 32) | (uint)I32()) / 10000.0;
}

// Part of the SQL Server stand-in: a stand-in for Microsoft SQL Server used on machines where it
// does not run. This file holds the SQL Server type model: declared column types, the types of
// expressions, and how a value kept in SQLite is read back as one of them.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

enum TypeKind
{
    Binary, VarBinary, Char, VarChar, NChar, NVarChar, Guid, Xml, Text, NText,
    Bit, TinyInt, SmallInt, Int, BigInt, Money, Decimal, Real, Float,
    Time, Date, SmallDateTime, DateTime, DateTime2, DateTimeOffset,
}

/// <summary>A SQL Server type. Length is in characters (bytes for binary), -1 for MAX.</summary>
sealed record SqlType(TypeKind Kind, int Length = 0, int Precision = 0, int Scale = 0)
{
    public static readonly SqlType Int = new(TypeKind.Int), BigInt = new(TypeKind.BigInt), Bit = new(TypeKind.Bit),
        Float = new(TypeKind.Float), DateTime = new(TypeKind.DateTime), DateTime2 = new(TypeKind.DateTime2, 0, 0, 7),
        Date = new(TypeKind.Date), Time = new(TypeKind.Time, 0, 0, 7), Guid = new(TypeKind.Guid),
        NVarCharMax = new(TypeKind.NVarChar, -1), Identity = new(TypeKind.Decimal, 0, 38, 0);

    /// <summary>
    /// A length of zero or less, or above 4000, becomes MAX here, while SQL Server rejects an
    /// nvarchar length above 4000 with an error.
    /// </summary>
    public static SqlType NVarChar(int n) => new(TypeKind.NVarChar, n <= 0 || n > 4000 ? -1 : n);

    public bool IsString => Kind is TypeKind.Char or TypeKind.VarChar or TypeKind.NChar or TypeKind.NVarChar
        or TypeKind.Text or TypeKind.NText or TypeKind.Xml;
    public bool IsInteger => Kind is TypeKind.Bit or TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int or TypeKind.BigInt;
    public bool IsNumeric => Kind >= TypeKind.Bit && Kind <= TypeKind.Float;
    public bool IsDateTime => Kind is TypeKind.SmallDateTime or TypeKind.DateTime or TypeKind.DateTime2 or TypeKind.DateTimeOffset;
    public bool IsTemporal => Kind >= TypeKind.Time;

    /// <summary>Column affinity used for this type in the SQLite file.</summary>
    public string Affinity => IsInteger ? "INTEGER" : Kind is TypeKind.Real or TypeKind.Float or TypeKind.Decimal or TypeKind.Money ? "REAL"
        : Kind is TypeKind.Binary or TypeKind.VarBinary ? "BLOB" : IsString || Kind == TypeKind.Guid ? "TEXT COLLATE NOCASE" : "TEXT";

    public string Name => Kind switch
    {
        TypeKind.Guid => "uniqueidentifier",
        _ => Kind.ToString().ToLowerInvariant(),
    };

    public override string ToString() => Kind switch
    {
        TypeKind.Char or TypeKind.VarChar or TypeKind.NChar or TypeKind.NVarChar or TypeKind.Binary or TypeKind.VarBinary
            => $"{Name}({(Length < 0 ? "max" : Length.ToString(CultureInfo.InvariantCulture))})",
        TypeKind.Decimal => $"decimal({Precision},{Scale})",
        _ => Name,
    };

    /// <summary>Type from a stored catalog row (name, length, precision, scale).</summary>
    public static SqlType FromCatalog(string name, int length, int precision, int scale)
    {
        var kind = name == "uniqueidentifier" ? TypeKind.Guid : Enum.Parse<TypeKind>(name, true);
        return new SqlType(kind, length, precision, scale);
    }

    public static SqlType FromDataType(DataTypeReference dt)
    {
        if (dt is XmlDataTypeReference) return new SqlType(TypeKind.Xml);
        if (dt is not SqlDataTypeReference s)
        {
            string n = dt.Name.BaseIdentifier.Value.ToLowerInvariant();
            // Every named type other than sysname becomes nvarchar(max) here, whereas SQL Server
            // resolves an alias type to its declared base type.
            return n == "sysname" ? NVarChar(128) : NVarCharMax;
        }
        int P(int i, int dflt) => s.Parameters.Count > i ? s.Parameters[i] is MaxLiteral ? -1 : int.Parse(s.Parameters[i].Value, CultureInfo.InvariantCulture) : dflt;
        return s.SqlDataTypeOption switch
        {
            SqlDataTypeOption.Int => Int,
            SqlDataTypeOption.BigInt => BigInt,
            SqlDataTypeOption.SmallInt => new(TypeKind.SmallInt),
            SqlDataTypeOption.TinyInt => new(TypeKind.TinyInt),
            SqlDataTypeOption.Bit => Bit,
            SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric => new(TypeKind.Decimal, 0, P(0, 18), P(1, 0)),
            SqlDataTypeOption.Money or SqlDataTypeOption.SmallMoney => new(TypeKind.Money, 0, 19, 4),
            SqlDataTypeOption.Float => Float,
            SqlDataTypeOption.Real => new(TypeKind.Real),
            SqlDataTypeOption.Char => new(TypeKind.Char, P(0, 1)),
            SqlDataTypeOption.VarChar => new(TypeKind.VarChar, P(0, 30)),
            SqlDataTypeOption.NChar => new(TypeKind.NChar, P(0, 1)),
            SqlDataTypeOption.NVarChar => new(TypeKind.NVarChar, P(0, 30)),
            SqlDataTypeOption.Text => new(TypeKind.Text, -1),
            SqlDataTypeOption.NText => new(TypeKind.NText, -1),
            SqlDataTypeOption.Binary => new(TypeKind.Binary, P(0, 1)),
            SqlDataTypeOption.VarBinary or SqlDataTypeOption.Image or SqlDataTypeOption.Timestamp or SqlDataTypeOption.Rowversion
                => new(TypeKind.VarBinary, s.SqlDataTypeOption == SqlDataTypeOption.VarBinary ? P(0, 30) : -1),
            SqlDataTypeOption.UniqueIdentifier => Guid,
            SqlDataTypeOption.DateTime => DateTime,
            SqlDataTypeOption.SmallDateTime => new(TypeKind.SmallDateTime),
            SqlDataTypeOption.DateTime2 => DateTime2,
            SqlDataTypeOption.DateTimeOffset => new(TypeKind.DateTimeOffset, 0, 0, 7),
            SqlDataTypeOption.Date => Date,
            SqlDataTypeOption.Time => Time,
            _ => NVarCharMax,
        };
    }

    /// <summary>
    /// xml ranks below uniqueidentifier, text and ntext here, while SQL Server gives xml a higher
    /// precedence than every other system type.
    /// </summary>
    static int Rank(TypeKind k) => k switch
    {
        TypeKind.Guid => 7, TypeKind.Xml => 6, TypeKind.Text => 8, TypeKind.NText => 9,
        TypeKind.NVarChar => 5, TypeKind.NChar => 4, TypeKind.VarChar => 3, TypeKind.Char => 2,
        TypeKind.VarBinary => 1, TypeKind.Binary => 0,
        _ => 10 + (int)k,
    };

    static (int P, int S) Digits(SqlType t) => t.Kind switch
    {
        TypeKind.Decimal or TypeKind.Money => (t.Precision, t.Scale),
        TypeKind.BigInt => (19, 0), TypeKind.Int => (10, 0), TypeKind.SmallInt => (5, 0), TypeKind.TinyInt => (3, 0),
        _ => (1, 0),
    };

    static SqlType Dec(int p, int s)
    {
        if (p > 38) { int whole = p - s; s = Math.Max(38 - whole, Math.Min(s, 6)); p = 38; }
        return new SqlType(TypeKind.Decimal, 0, p, s);
    }

    /// <summary>The type of CASE, COALESCE or UNION over two types (SQL Server's precedence).</summary>
    public static SqlType? Merge(SqlType? a, SqlType? b)
    {
        if (a == null || b == null) return a ?? b;
        if (a.IsString && b.IsString)
        {
            var k = Rank(a.Kind) >= Rank(b.Kind) ? a.Kind : b.Kind;
            return new SqlType(k, a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length));
        }
        if (a.Kind == TypeKind.Decimal && (b.Kind == TypeKind.Decimal || b.IsInteger) || b.Kind == TypeKind.Decimal && a.IsInteger)
        {
            var (p1, s1) = Digits(a); var (p2, s2) = Digits(b);
            int s = Math.Max(s1, s2);
            return Dec(Math.Max(p1 - s1, p2 - s2) + s, s);
        }
        return Rank(a.Kind) >= Rank(b.Kind) ? a : b;
    }

    /// <summary>The type of a + - * / % b on numbers.</summary>
    public static SqlType? Arithmetic(SqlType? a, BinaryExpressionType op, SqlType? b)
    {
        if (a == null || b == null) return a ?? b;
        bool dec = a.Kind == TypeKind.Decimal || b.Kind == TypeKind.Decimal;
        if (!dec || a.Kind is TypeKind.Float or TypeKind.Real || b.Kind is TypeKind.Float or TypeKind.Real || a.IsTemporal || b.IsTemporal)
        {
            var m = Merge(a, b)!;
            return m.Kind == TypeKind.Bit ? Int : m;
        }
        var (p1, s1) = Digits(a); var (p2, s2) = Digits(b);
        return op switch
        {
            BinaryExpressionType.Multiply => Dec(p1 + p2 + 1, s1 + s2),
            BinaryExpressionType.Divide => Dec(p1 - s1 + s2 + Math.Max(6, s1 + p2 + 1), Math.Max(6, s1 + p2 + 1)),
            _ => Dec(Math.Max(s1, s2) + Math.Max(p1 - s1, p2 - s2) + 1, Math.Max(s1, s2)),
        };
    }

    /// <summary>SUM and AVG keep int for the small integer types and widen decimals to 38 digits.</summary>
    public static SqlType? Aggregate(string fn, SqlType? a) => fn switch
    {
        "COUNT" => Int,
        "COUNT_BIG" => BigInt,
        "SUM" or "AVG" when a != null => a.Kind switch
        {
            TypeKind.Bit or TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int => Int,
            TypeKind.Decimal => new SqlType(TypeKind.Decimal, 0, 38, fn == "AVG" ? Math.Max(a.Scale, 6) : a.Scale),
            TypeKind.Real => Float,
            _ => a,
        },
        _ => a,
    };

    // ---- values kept in SQLite ----

    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    static readonly string[] DateFormats =
    {
        DateFormat, "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyyMMdd",
        "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm",
    };

    public static DateTime? ParseDate(object? v)
    {
        switch (v)
        {
            case null or DBNull: return null;
            case DateTime d: return d;
            case long l: return new System.DateTime(1900, 1, 1).AddDays(l);
            case double f: return new System.DateTime(1900, 1, 1).AddDays(f);
        }
        string s = Convert.ToString(v, CultureInfo.InvariantCulture)!.Trim();
        if (System.DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var r)) return r;
        if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var t) && s.Contains(':')) return new System.DateTime(1900, 1, 1) + t;
        if (System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out r)) return r;
        throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
    }

    public static string FormatDate(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);
    public static string FormatTime(TimeSpan t) => new System.DateTime(t.Ticks % TimeSpan.TicksPerDay).ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    public static long ToLong(object v) => v switch
    {
        long l => l,
        double d => (long)Math.Truncate(d),
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
        string s when s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) => 1,
        string s when s.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) => 0,
        string s when decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m) => (long)Math.Truncate(m),
        _ => throw new SqlError(245, $"Conversion failed when converting the value '{v}' to data type int."),
    };

    public static decimal ToDecimal(object v) => v switch
    {
        long l => l,
        double d => (decimal)d,
        string s when decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m) => m,
        _ => throw new SqlError(8114, $"Error converting data type nvarchar to numeric."),
    };

    public static string ToText(object v) => v switch
    {
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        byte[] b => "0x" + Convert.ToHexString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)!,
    };

    /// <summary>A T-SQL type for a value whose expression had no known type.</summary>
    public static SqlType OfValue(object? v) => v switch
    {
        long l => l is >= int.MinValue and <= int.MaxValue ? Int : BigInt,
        double => Float,
        byte[] => new SqlType(TypeKind.VarBinary, -1),
        null or DBNull => Int,
        _ => NVarCharMax,
    };
}

/// <summary>An error sent to the client as an ERROR token; Message becomes SqlException.Message.</summary>
sealed class SqlError(int number, string message, byte severity = 16, byte state = 1) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
    public byte State { get; } = state;
}

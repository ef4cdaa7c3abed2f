// Part of the SQL Server stand-in: a stand-in for Microsoft SQL Server used on machines where it
// does not run. This file holds one database: its SQLite file, shared by every client connection
// behind one lock, the catalog of declared column types kept in the file, the T-SQL functions
// that SQLite lacks (the xml type's methods among them), and the sys.* and INFORMATION_SCHEMA views.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class ColumnInfo
{
    public required string Name;
    public required SqlType Type;
    public bool Nullable = true, Identity;
    /// <summary>The default as written in T-SQL, its SQLite translation, and its constraint name.</summary>
    public string? Default, DefaultSql, DefaultName;
}

sealed class TableInfo
{
    public required string Name;
    /// <summary>The name in SQLite: the table itself, or a temporary view for sys.* and INFORMATION_SCHEMA.</summary>
    public required string SqliteName;
    public List<ColumnInfo> Columns = new();
    public ColumnInfo? Find(string name) => Columns.Find(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    public bool HasIdentity => Columns.Exists(c => c.Identity);
}

sealed class Database : IDisposable
{
    public string Name { get; }
    public SqliteConnection Conn { get; }
    public SemaphoreSlim Lock { get; } = new(1, 1);
    /// <summary>The connection whose transaction is open on the shared SQLite connection, if any.</summary>
    public Session? TransactionOwner;
    public Dictionary<string, TableInfo> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Procedures ('P') and foreign keys ('F'): name → (type, parent table, definition).</summary>
    public Dictionary<string, (string Type, string? Parent, string? Definition)> Objects { get; } = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, TableInfo> views = new(StringComparer.OrdinalIgnoreCase);

    public Database(string name, string path)
    {
        Name = name;
        Conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        Conn.Open();
        Conn.CreateCollation("NOCASE", (a, b) => string.Compare(a, b, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase));
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;" +
             "CREATE TABLE IF NOT EXISTS __standin_columns (tbl TEXT COLLATE NOCASE, ord INTEGER, name TEXT COLLATE NOCASE, type_name TEXT, length INTEGER," +
             " prec INTEGER, scale INTEGER, nullable INTEGER, ident INTEGER, dflt TEXT, dflt_sql TEXT, dflt_name TEXT COLLATE NOCASE);" +
             "CREATE TABLE IF NOT EXISTS __standin_objects (name TEXT COLLATE NOCASE PRIMARY KEY, type TEXT, parent TEXT COLLATE NOCASE, definition TEXT);");
        Functions.Register(this);
        CreateViews();
        Reload();
    }

    public void Dispose() { Conn.Dispose(); Lock.Dispose(); }

    public SqliteCommand Command(string sql, IEnumerable<KeyValuePair<string, object?>>? args = null)
    {
        var cmd = Conn.CreateCommand();
        cmd.CommandText = sql;
        if (args != null) foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }

    public int Exec(string sql, params object?[] args)
    {
        using var cmd = Command(sql, args.Select((a, i) => new KeyValuePair<string, object?>("$" + (i + 1), a)));
        return cmd.ExecuteNonQuery();
    }

    public object? Scalar(string sql, params object?[] args)
    {
        using var cmd = Command(sql, args.Select((a, i) => new KeyValuePair<string, object?>("$" + (i + 1), a)));
        return cmd.ExecuteScalar();
    }

    public TableInfo? FindTable(string name) => Tables.GetValueOrDefault(name) ?? views.GetValueOrDefault(name);

    /// <summary>Reads the catalog kept in the file; also after a failed DDL statement.</summary>
    public void Reload()
    {
        Tables.Clear();
        Objects.Clear();
        using (var r = Command("SELECT tbl, name, type_name, length, prec, scale, nullable, ident, dflt, dflt_sql, dflt_name FROM __standin_columns ORDER BY tbl, ord").ExecuteReader())
            while (r.Read())
            {
                string tbl = r.GetString(0);
                if (!Tables.TryGetValue(tbl, out var t)) Tables[tbl] = t = new TableInfo { Name = tbl, SqliteName = tbl };
                t.Columns.Add(new ColumnInfo
                {
                    Name = r.GetString(1), Type = SqlType.FromCatalog(r.GetString(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5)),
                    Nullable = r.GetInt32(6) != 0, Identity = r.GetInt32(7) != 0,
                    Default = r.IsDBNull(8) ? null : r.GetString(8), DefaultSql = r.IsDBNull(9) ? null : r.GetString(9), DefaultName = r.IsDBNull(10) ? null : r.GetString(10),
                });
            }
        using (var r = Command("SELECT name, type, parent, definition FROM __standin_objects").ExecuteReader())
            while (r.Read()) Objects[r.GetString(0)] = (r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3));
    }

    /// <summary>Writes a table's columns to the catalog kept in the file.</summary>
    public void SaveTable(TableInfo t)
    {
        Exec("DELETE FROM __standin_columns WHERE tbl = $1", t.Name);
        for (int i = 0; i < t.Columns.Count; i++)
        {
            var c = t.Columns[i];
            Exec("INSERT INTO __standin_columns VALUES ($1,$2,$3,$4,$5,$6,$7,$8,$9,$10,$11,$12)", t.Name, i + 1, c.Name, c.Type.Name,
                c.Type.Length, c.Type.Precision, c.Type.Scale, c.Nullable ? 1 : 0, c.Identity ? 1 : 0, c.Default, c.DefaultSql, c.DefaultName);
        }
        Tables[t.Name] = t;
    }

    public void DropTable(string name)
    {
        Exec("DELETE FROM __standin_columns WHERE tbl = $1", name);
        Exec("DELETE FROM __standin_objects WHERE parent = $1", name);
        Tables.Remove(name);
        foreach (var k in Objects.Where(o => name.Equals(o.Value.Parent, StringComparison.OrdinalIgnoreCase)).Select(o => o.Key).ToList()) Objects.Remove(k);
    }

    public void SetObject(string name, string type, string? parent, string? definition)
    {
        Exec("INSERT OR REPLACE INTO __standin_objects VALUES ($1,$2,$3,$4)", name, type, parent, definition);
        Objects[name] = (type, parent, definition);
    }

    public bool RemoveObject(string name)
    {
        Exec("DELETE FROM __standin_objects WHERE name = $1", name);
        return Objects.Remove(name);
    }

    /// <summary>The object_id of a name: a stable hash, the same in every view and function.</summary>
    public static int ObjectHash(string name)
    {
        // Object ids are a hash of the lowercased name, not numbers SQL Server allocates. An id
        // therefore follows the name: dropping and recreating an object gives it the same id
        // again, where SQL Server gives it a new one. The last step keeps each id positive and
        // odd.
        uint h = 2166136261;
        foreach (char ch in name.ToLowerInvariant()) h = (h ^ ch) * 16777619;
        return (int)(h & 0x7FFFFFFF) | 1;
    }

    /// <summary>The last part of a possibly qualified, bracketed name such as dbo.[Table].</summary>
    public static string BaseName(string name)
    {
        var m = Regex.Match(name.Trim(), @"(?:\[((?:[^\]]|\]\])*)\]|""([^""]*)""|([^.\[\]""]+))\s*$");
        return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value.Trim()) : name;
    }

    /// <summary>OBJECT_ID(name [, type]): tables ('U'), procedures ('P'), foreign keys ('F'), defaults ('D').</summary>
    public object? ObjectId(string name, string? type)
    {
        // Only the last part of a qualified name counts, so a database or schema prefix is ignored
        // where SQL Server would look the object up in that database or schema.
        string n = BaseName(name);
        string? found = Tables.ContainsKey(n) ? "U" : Objects.TryGetValue(n, out var o) ? o.Type
            : Tables.Values.Any(t => t.Columns.Any(c => n.Equals(c.DefaultName, StringComparison.OrdinalIgnoreCase))) ? "D" : null;
        if (found == null || type != null && !type.Trim().Equals(found, StringComparison.OrdinalIgnoreCase)) return null;
        return (long)ObjectHash(n);
    }

    // ---- sys.* and INFORMATION_SCHEMA as temporary views ----

    static readonly (string Name, string Columns, string Select)[] ViewDefs =
    {
        ("sys.tables", "name nvarchar(128), object_id int, schema_id int, type char(2), type_desc nvarchar(60), create_date datetime, modify_date datetime",
            "SELECT name, objhash(name), 1, 'U', 'USER_TABLE', '2000-01-01 00:00:00.0000000', '2000-01-01 00:00:00.0000000' FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name NOT LIKE '!_!_standin!_%' ESCAPE '!'"),
        ("sys.procedures", "name nvarchar(128), object_id int, schema_id int, type char(2), type_desc nvarchar(60)",
            "SELECT name, objhash(name), 1, 'P', 'SQL_STORED_PROCEDURE' FROM __standin_objects WHERE type = 'P'"),
        ("sys.objects", "name nvarchar(128), object_id int, schema_id int, parent_object_id int, type char(2), type_desc nvarchar(60)",
            "SELECT name, object_id, 1, 0, 'U', 'USER_TABLE' FROM sys_tables UNION ALL " +
            "SELECT name, objhash(name), 1, CASE WHEN parent IS NULL THEN 0 ELSE objhash(parent) END, type, CASE type WHEN 'P' THEN 'SQL_STORED_PROCEDURE' ELSE 'FOREIGN_KEY_CONSTRAINT' END FROM __standin_objects UNION ALL " +
            "SELECT dflt_name, objhash(dflt_name), 1, objhash(tbl), 'D', 'DEFAULT_CONSTRAINT' FROM __standin_columns WHERE dflt_name IS NOT NULL"),
        ("sys.sql_modules", "object_id int, definition nvarchar(max)", "SELECT objhash(name), definition FROM __standin_objects WHERE type = 'P'"),
        ("sys.indexes", "object_id int, name nvarchar(128), index_id int, type tinyint, type_desc nvarchar(60), is_unique bit, is_primary_key bit",
            "SELECT objhash(tbl_name), name, rowid, 2, 'NONCLUSTERED', sql LIKE 'CREATE UNIQUE%', 0 FROM sqlite_master WHERE type = 'index' AND name NOT LIKE 'sqlite!_%' ESCAPE '!'"),
        ("sys.columns", "object_id int, name nvarchar(128), column_id int, max_length smallint, precision tinyint, scale tinyint, is_nullable bit, is_identity bit, default_object_id int",
            "SELECT objhash(tbl), name, ord, CASE WHEN length < 0 THEN -1 WHEN type_name LIKE 'n%char' THEN length * 2 ELSE length END, prec, scale, nullable, ident, CASE WHEN dflt_name IS NULL THEN 0 ELSE objhash(dflt_name) END FROM __standin_columns"),
        ("sys.default_constraints", "name nvarchar(128), object_id int, parent_object_id int, parent_column_id int, definition nvarchar(max), type char(2)",
            "SELECT dflt_name, objhash(dflt_name), objhash(tbl), ord, '(' || dflt || ')', 'D' FROM __standin_columns WHERE dflt_name IS NOT NULL"),
        ("sys.foreign_keys", "name nvarchar(128), object_id int, parent_object_id int, referenced_object_id int, type char(2)",
            "SELECT name, objhash(name), objhash(parent), objhash(definition), 'F' FROM __standin_objects WHERE type = 'F'"),
        ("sys.schemas", "name nvarchar(128), schema_id int", "SELECT 'dbo', 1"),
        ("INFORMATION_SCHEMA.TABLES", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME nvarchar(128), TABLE_TYPE varchar(10)",
            "SELECT $db, 'dbo', name, 'BASE TABLE' FROM sys_tables"),
        ("INFORMATION_SCHEMA.COLUMNS", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME nvarchar(128), COLUMN_NAME nvarchar(128), ORDINAL_POSITION int, " +
            "COLUMN_DEFAULT nvarchar(4000), IS_NULLABLE varchar(3), DATA_TYPE nvarchar(128), CHARACTER_MAXIMUM_LENGTH int, NUMERIC_PRECISION tinyint, NUMERIC_SCALE int",
            "SELECT $db, 'dbo', tbl, name, ord, CASE WHEN dflt IS NULL THEN NULL ELSE '(' || dflt || ')' END, CASE nullable WHEN 1 THEN 'YES' ELSE 'NO' END, type_name, " +
            "CASE WHEN type_name LIKE '%char' OR type_name LIKE '%binary' THEN length END, CASE WHEN prec > 0 THEN prec END, CASE WHEN prec > 0 THEN scale END FROM __standin_columns"),
    };

    /// <summary>
    /// The views give fixed values where SQL Server reports real ones. Every table has the same
    /// fixed create_date and modify_date, and sys.schemas holds only dbo. sys.indexes reports each
    /// index as nonclustered and never as a primary key, with SQLite's rowid as index_id, where SQL
    /// Server reports clustered indexes and primary keys and numbers the indexes of each table
    /// itself.
    /// </summary>
    void CreateViews()
    {
        var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql170Parser(true);
        foreach (var (name, columns, select) in ViewDefs)
        {
            string sqlite = name.Replace('.', '_').ToLowerInvariant();
            var t = new TableInfo { Name = name, SqliteName = sqlite };
            foreach (var part in columns.Split(", "))
            {
                int sp = part.IndexOf(' ');
                var dt = parser.ParseScalarDataType(new StringReader(part[(sp + 1)..]), out _);
                t.Columns.Add(new ColumnInfo { Name = part[..sp], Type = SqlType.FromDataType(dt) });
            }
            views[name] = t;
            string cols = string.Join(", ", t.Columns.Select(c => $"\"{c.Name}\""));
            string body = select.Replace("$db", "'" + Name.Replace("'", "''") + "'");
            Exec($"CREATE TEMP VIEW \"{sqlite}\" ({cols}) AS SELECT * FROM ({body})");
        }
    }
}

/// <summary>The T-SQL functions that SQLite lacks, registered on each database connection.</summary>
static class Functions
{
    static void F(SqliteConnection c, string name, Func<object?[], object?> f) =>
        c.CreateFunction(name, (object?[] a) => { for (int i = 0; i < a.Length; i++) if (a[i] is DBNull) a[i] = null; return f(a); });

    static string? Str(object? v) => v == null ? null : SqlType.ToText(v);

    public static void Register(Database db)
    {
        var c = db.Conn;
        F(c, "getdate", _ => SqlType.FormatDate(DateTime.Now));
        F(c, "getutcdate", _ => SqlType.FormatDate(DateTime.UtcNow));
        F(c, "newid", _ => Guid.NewGuid().ToString("D").ToUpperInvariant());
        F(c, "lower", a => Str(a[0])?.ToLowerInvariant());
        F(c, "upper", a => Str(a[0])?.ToUpperInvariant());
        F(c, "tsdt", a => SqlType.ParseDate(a[0]) is { } d ? SqlType.FormatDate(d) : null);
        F(c, "tsdate", a => SqlType.ParseDate(a[0]) is { } d ? SqlType.FormatDate(d.Date) : null);
        F(c, "tstime", a => SqlType.ParseDate(a[0]) is { } d ? SqlType.FormatTime(d.TimeOfDay) : null);
        F(c, "tsbit", a => a[0] == null ? null : SqlType.ToLong(a[0]!) != 0 ? 1L : 0L);
        F(c, "tsguid", a => a[0] == null ? null : Guid.Parse(Str(a[0])!).ToString("D").ToUpperInvariant());
        F(c, "tsdec", a => a[0] == null ? null : (double)Math.Round(SqlType.ToDecimal(a[0]!), (int)(long)a[1]!, MidpointRounding.AwayFromZero));
        // Matching is always case-insensitive here, where SQL Server's LIKE follows the collation
        // of its operands.
        F(c, "tslike", a => a[0] == null || a[1] == null ? null : Like(Str(a[1])!, a.Length > 2 ? Str(a[2]) : null).IsMatch(Str(a[0])!) ? 1L : 0L);
        F(c, "tscontains", a => a[0] == null || a[1] == null ? 0L : Contains(Str(a[0])!, Str(a[1])!) ? 1L : 0L);
        // The search is always case-insensitive here, where SQL Server's CHARINDEX follows the
        // collation of its arguments.
        F(c, "charindex", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            string hay = Str(a[1])!;
            int start = a.Length > 2 && a[2] != null ? Math.Max((int)SqlType.ToLong(a[2]!), 1) - 1 : 0;
            return start > hay.Length ? 0L : (long)(hay.IndexOf(Str(a[0])!, start, StringComparison.OrdinalIgnoreCase) + 1);
        });
        F(c, "tssplit", a => a[0] == null ? "[]" : System.Text.Json.JsonSerializer.Serialize(Str(a[0])!.Split(Str(a[1]) ?? ",")));
        F(c, "xmlvalue", a => a[0] == null ? null : XPath(Str(a[0])!, Str(a[1])!).FirstOrDefault() switch
        {
            null => null, XElement e => e.Value, XDocument d => d.Root?.Value, XAttribute x => x.Value, XText x => x.Value, var v => SqlType.ToText(v),
        });
        F(c, "xmlnodes", a => System.Text.Json.JsonSerializer.Serialize(a[0] == null ? new List<string>()
            : XPath(Str(a[0])!, Str(a[1])!).OfType<XElement>().Select(e => e.ToString(SaveOptions.DisableFormatting)).ToList()));
        F(c, "xmlreplace", a =>
        {
            if (a[0] == null || a[2] == null) return a[0];
            var doc = XDocument.Parse(Str(a[0])!, LoadOptions.PreserveWhitespace);
            switch (XPath(doc, Str(a[1])!).FirstOrDefault())
            {
                case XElement e: e.Value = Str(a[2])!; break;
                case XAttribute x: x.Value = Str(a[2])!; break;
                case XText x: x.Value = Str(a[2])!; break;
            }
            return doc.ToString(SaveOptions.DisableFormatting);
        });
        // A negative count gives an empty string here, where SQL Server's REPLICATE gives NULL.
        F(c, "replicate", a => a[0] == null || a[1] == null ? null : string.Concat(Enumerable.Repeat(Str(a[0]), (int)Math.Max(0, SqlType.ToLong(a[1]!)))));
        F(c, "dateadd", a => a[1] == null || a[2] == null ? null : SqlType.FormatDate(DateAdd(Str(a[0])!, SqlType.ToLong(a[1]!), SqlType.ParseDate(a[2])!.Value)));
        F(c, "datediff", a => a[1] == null || a[2] == null ? null : DateDiff(Str(a[0])!, SqlType.ParseDate(a[1])!.Value, SqlType.ParseDate(a[2])!.Value));
        F(c, "datepart", a => a[1] == null ? null : DatePart(Str(a[0])!, SqlType.ParseDate(a[1])!.Value));
        F(c, "objhash", a => a[0] == null ? null : (long)Database.ObjectHash(Str(a[0])!));
        F(c, "object_id", a => a[0] == null ? null : db.ObjectId(Str(a[0])!, a.Length > 1 ? Str(a[1]) : null));
        F(c, "object_name", a => a[0] == null ? null : db.Tables.Keys.Concat(db.Objects.Keys).FirstOrDefault(n => Database.ObjectHash(n) == SqlType.ToLong(a[0]!)));
        F(c, "col_name", a => a[0] == null || a[1] == null ? null
            : db.Tables.Values.FirstOrDefault(t => Database.ObjectHash(t.Name) == SqlType.ToLong(a[0]!))?.Columns.ElementAtOrDefault((int)SqlType.ToLong(a[1]!) - 1)?.Name);
        F(c, "quotename", a =>
        {
            if (a[0] == null) return null;
            // SQL Server's QUOTENAME gives NULL for input over 128 characters or for a quote
            // character other than brackets, quotes, parentheses, angle brackets, braces or a
            // backtick. Here any length and any character are taken.
            string q = a.Length > 1 && a[1] != null ? Str(a[1])! : "[";
            string close = q switch { "[" or "]" => "]", "(" or ")" => ")", "<" or ">" => ">", "{" or "}" => "}", _ => q };
            return (q == "]" ? "[" : q) + Str(a[0])!.Replace(close, close + close) + close;
        });
    }

    /// <summary>The nodes or value an XPath selects in an XML text (the xml type's value(), nodes() and modify()).</summary>
    static IEnumerable<object> XPath(string xml, string path) => XPath(XDocument.Parse(xml, LoadOptions.PreserveWhitespace), path);

    static IEnumerable<object> XPath(XDocument doc, string path) =>
        doc.XPathEvaluate(path) switch { string v => new[] { v }, System.Collections.IEnumerable nodes => nodes.Cast<object>(), var v => new[] { v } };

    static readonly Dictionary<string, Regex> likeCache = new();

    /// <summary>A T-SQL LIKE pattern (%, _, [set], [^set], ESCAPE) as a case-insensitive regex.</summary>
    static Regex Like(string pattern, string? escape)
    {
        string key = pattern + "\0" + escape;
        lock (likeCache)
        {
            if (likeCache.TryGetValue(key, out var r)) return r;
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char ch = pattern[i];
                if (escape is { Length: 1 } && ch == escape[0] && i + 1 < pattern.Length) sb.Append(Regex.Escape(pattern[++i].ToString()));
                else if (ch == '%') sb.Append(".*");
                else if (ch == '_') sb.Append('.');
                else if (ch == '[' && pattern.IndexOf(']', i + 1) is int end and > 0)
                {
                    string set = pattern[(i + 1)..end];
                    bool neg = set.StartsWith('^');
                    if (neg) set = set[1..];
                    sb.Append(neg ? "[^" : "[").Append(set.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                    i = end;
                }
                else sb.Append(Regex.Escape(ch.ToString()));
            }
            r = new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (likeCache.Count > 1000) likeCache.Clear();
            return likeCache[key] = r;
        }
    }

    /// <summary>CONTAINS(cols, '"term*" AND word'): each term a word, or a word prefix when it ends with *.</summary>
    static bool Contains(string text, string search)
    {
        // Unlike full-text CONTAINS, this needs no full-text index, a term without * matches any
        // substring rather than whole words or phrases, and a single OR anywhere makes all terms
        // alternatives.
        var words = Regex.Split(text, @"\W+").Where(w => w.Length > 0).ToList();
        var terms = Regex.Matches(search, @"""([^""]*)""|(\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Where(t => !t.Equals("AND", StringComparison.OrdinalIgnoreCase)).ToList();
        bool any = terms.RemoveAll(t => t.Equals("OR", StringComparison.OrdinalIgnoreCase)) > 0;
        bool Match(string t) => t.EndsWith('*')
            ? words.Any(w => w.StartsWith(t.TrimEnd('*'), StringComparison.OrdinalIgnoreCase))
            : text.Contains(t, StringComparison.OrdinalIgnoreCase);
        return terms.Count > 0 && (any ? terms.Any(Match) : terms.All(Match));
    }

    static string Part(string p) => p.ToLowerInvariant() switch
    {
        "yy" or "yyyy" => "year", "qq" or "q" => "quarter", "mm" or "m" => "month", "dy" or "y" or "dayofyear" => "dayofyear",
        "dd" or "d" => "day", "wk" or "ww" => "week", "dw" or "w" => "weekday", "hh" => "hour", "mi" or "n" => "minute",
        "ss" or "s" => "second", "ms" => "millisecond", "mcs" => "microsecond", "ns" => "nanosecond", var x => x,
    };

    static DateTime DateAdd(string part, long n, DateTime d) => Part(part) switch
    {
        "year" => d.AddYears((int)n),
        "quarter" => d.AddMonths((int)n * 3),
        "month" => d.AddMonths((int)n),
        "day" or "dayofyear" or "weekday" => d.AddDays(n),
        "week" => d.AddDays(7 * n),
        "hour" => d.AddHours(n),
        "minute" => d.AddMinutes(n),
        "second" => d.AddSeconds(n),
        "millisecond" => d.AddMilliseconds(n),
        "microsecond" => d.AddTicks(n * 10),
        "nanosecond" => d.AddTicks(n / 100),
        var p => throw new SqlError(155, $"'{p}' is not a recognized dateadd option."),
    };

    /// <summary>DATEDIFF counts the boundaries crossed, as SQL Server does.</summary>
    static long DateDiff(string part, DateTime a, DateTime b)
    {
        long Floor(DateTime d, long unit) => d.Ticks / unit;
        // Results are long and never overflow into an error, where SQL Server's DATEDIFF returns
        // int and fails when the count does not fit.
        return Part(part) switch
        {
            "year" => b.Year - a.Year,
            "quarter" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
            "month" => (b.Year - a.Year) * 12 + b.Month - a.Month,
            "day" or "dayofyear" or "weekday" => (b.Date - a.Date).Days,
            "week" => (b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).Days / 7,
            "hour" => Floor(b, TimeSpan.TicksPerHour) - Floor(a, TimeSpan.TicksPerHour),
            "minute" => Floor(b, TimeSpan.TicksPerMinute) - Floor(a, TimeSpan.TicksPerMinute),
            "second" => Floor(b, TimeSpan.TicksPerSecond) - Floor(a, TimeSpan.TicksPerSecond),
            "millisecond" => Floor(b, TimeSpan.TicksPerMillisecond) - Floor(a, TimeSpan.TicksPerMillisecond),
            "microsecond" => Floor(b, 10) - Floor(a, 10),
            "nanosecond" => (b.Ticks - a.Ticks) * 100,
            var p => throw new SqlError(155, $"'{p}' is not a recognized datediff option."),
        };
    }

    /// <summary>
    /// Week and weekday always count weeks from Sunday here, where SQL Server's DATEPART follows
    /// the SET DATEFIRST setting.
    /// </summary>
    static long DatePart(string part, DateTime d) => Part(part) switch
    {
        "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "day" => d.Day,
        "week" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
        "weekday" => (int)d.DayOfWeek + 1, "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, "millisecond" => d.Millisecond,
        "microsecond" => d.Ticks % TimeSpan.TicksPerSecond / 10, "nanosecond" => d.Ticks % TimeSpan.TicksPerSecond * 100,
        var p => throw new SqlError(155, $"'{p}' is not a recognized datepart option."),
    };
}

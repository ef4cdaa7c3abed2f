// Part of the SQL Server stand-in: a stand-in for Microsoft SQL Server used on machines where it
// does not run. This file turns one parsed T-SQL statement (ScriptDom's tree) into SQLite SQL,
// and works out the SQL Server type of each result column on the way.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>A table or derived table in a FROM clause: the name that qualifies its columns, and the columns.</summary>
sealed class Source(string exposed, List<Col>? columns, TableInfo? table = null)
{
    public string Exposed = exposed;
    public List<Col>? Columns = columns;
    public TableInfo? Table = table;
}

sealed class Scope(Scope? parent)
{
    public readonly List<Source> Sources = new();
    public readonly Scope? Parent = parent;
    /// <summary>Select-list aliases, which ORDER BY may name.</summary>
    public readonly Dictionary<string, SqlType?> Aliases = new(StringComparer.OrdinalIgnoreCase);
}

sealed class Variable(SqlType? type, object? value = null)
{
    public SqlType? Type = type;
    public object? Value = value;
    /// <summary>A table variable: its table, a temporary one in SQLite.</summary>
    public TableInfo? Table;
}

/// <summary>The variables an expression reads.</summary>
sealed class VariableNames : TSqlFragmentVisitor
{
    public readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase);
    public override void Visit(VariableReference node) => Names.Add(node.Name);
}

/// <summary>A translated statement, ready to run on SQLite.</summary>
sealed class Plan
{
    public string Sql = "";
    public List<Col>? Columns;
    public bool ReturnsRows;
    public ushort CurCmd = Tds.CmdSelect;
    public TableInfo? InsertTable;
    public long Affected;
    /// <summary>For SELECT @v = ...: the variables given the values of the last row.</summary>
    public List<string>? Assignments;
    /// <summary>SELECT @s = @s + x ...: the assignments read the variables they set, so they run row by row.</summary>
    public bool RowByRow;
    public HashSet<string> Used = new();
}

sealed class Translator(Database db, Session session, Dictionary<string, Variable> vars)
{
    readonly HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<Col>> ctes = new(StringComparer.OrdinalIgnoreCase);
    List<string>? assignments;
    bool rowByRow;

    public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    public static string ParamName(string var) => "@v" + Regex.Replace(var.TrimStart('@'), @"[^A-Za-z0-9_]", m => "_" + ((int)m.Value[0]).ToString("x"));
    static SqlError Unsupported(string what) => new(40000, $"The SQL Server stand-in does not support {what}.");
    static string Id(Identifier i) => i.Value;
    static string Last(MultiPartIdentifier m) => m.Identifiers[^1].Value;

    Plan Done(Plan p) { p.Used = new HashSet<string>(used, StringComparer.OrdinalIgnoreCase); return p; }

    // ---- statements ----

    public Plan Select(SelectStatement st)
    {
        if (st.Into != null) throw Unsupported("SELECT INTO");
        string with = Ctes(st.WithCtesAndXmlNamespaces);
        assignments = null;
        string sql = Query(st.QueryExpression, null, out var cols);
        var p = new Plan { Sql = with + sql, Columns = cols, ReturnsRows = true, Assignments = assignments, RowByRow = rowByRow };
        return Done(p);
    }

    string Ctes(WithCtesAndXmlNamespaces? w)
    {
        if (w == null || w.CommonTableExpressions.Count == 0) return "";
        var parts = new List<string>();
        foreach (var cte in w.CommonTableExpressions)
        {
            string name = Id(cte.ExpressionName);
            var first = cte.QueryExpression is BinaryQueryExpression b ? b.FirstQueryExpression : cte.QueryExpression;
            Query(first, null, out var anchor);
            ctes[name] = Rename(anchor, cte.Columns);
            string q = Query(cte.QueryExpression, null, out var cols);
            ctes[name] = Rename(cols, cte.Columns);
            parts.Add($"{Q(name)}({string.Join(", ", ctes[name].Select(c => Q(c.Name)))}) AS ({q})");
        }
        return "WITH RECURSIVE " + string.Join(", ", parts) + " ";
    }

    static List<Col> Rename(List<Col> cols, IList<Identifier> names) =>
        cols.Select((c, i) => new Col(i < names.Count ? names[i].Value : c.Name, c.Type)).ToList();

    public Plan Insert(InsertStatement st)
    {
        var spec = st.InsertSpecification;
        string with = Ctes(st.WithCtesAndXmlNamespaces);
        if (spec.OutputIntoClause != null) throw Unsupported("OUTPUT INTO");
        var table = UserTable(spec.Target);
        var cols = spec.Columns.Count > 0
            ? spec.Columns.Select(c => table.Find(Last(c.MultiPartIdentifier)) ?? throw InvalidColumn(Last(c.MultiPartIdentifier))).ToList()
            : table.Columns.Where(c => !c.Identity).ToList();
        var extra = table.Columns.Where(c => c.DefaultSql != null && !cols.Contains(c)).ToList();
        string source;
        switch (spec.InsertSource)
        {
            case ValuesInsertSource { IsDefaultValues: true }:
                source = extra.Count == 0 ? " DEFAULT VALUES" : $" VALUES ({string.Join(", ", extra.Select(e => e.DefaultSql))})";
                break;
            case ValuesInsertSource v:
                source = " VALUES " + string.Join(", ", v.RowValues.Select(r =>
                {
                    // Any mismatch between the values and the named columns raises error 110 here.
                    // SQL Server raises 110 only when a row has more values than there are
                    // columns, and raises 109 when it has fewer.
                    if (r.ColumnValues.Count != cols.Count)
                        throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                    var values = r.ColumnValues.Select((x, i) => x is DefaultLiteral ? cols[i].DefaultSql ?? "NULL" : Coerce(Expr(x, null, out var tx), tx, cols[i].Type));
                    return "(" + string.Join(", ", values.Concat(extra.Select(e => e.DefaultSql))) + ")";
                }));
                break;
            case SelectInsertSource s:
                string q = Query(s.Select, null, out _);
                source = extra.Count == 0 ? " " + q : $" SELECT *, {string.Join(", ", extra.Select(e => e.DefaultSql))} FROM ({q})";
                break;
            default: throw Unsupported("INSERT ... EXEC");
        }
        var all = cols.Concat(extra).ToList();
        var p = new Plan { CurCmd = Tds.CmdInsert, InsertTable = table };
        p.Sql = with + $"INSERT INTO {Q(table.SqliteName)}" + (all.Count > 0 ? $" ({string.Join(", ", all.Select(c => Q(c.Name)))})" : "") + source
            + Returning(spec.OutputClause, table, p);
        return Done(p);
    }

    public Plan Update(UpdateStatement st)
    {
        var spec = st.UpdateSpecification;
        string with = Ctes(st.WithCtesAndXmlNamespaces);
        if (spec.WhereClause?.Cursor != null) throw Unsupported("WHERE CURRENT OF");
        var scope = new Scope(null);
        var conds = new List<BooleanExpression>();
        var (table, alias, from) = DmlTarget(spec.Target, spec.FromClause, scope, conds);
        var sets = new List<string>();
        foreach (var sc in spec.SetClauses)
        {
            if (sc is FunctionCallSetClause { MutatorFunction: { CallTarget: MultiPartIdentifierCallTarget xt } mf } && mf.FunctionName.Value.Equals("modify", StringComparison.OrdinalIgnoreCase))
            {
                var xcol = table.Find(Last(xt.MultiPartIdentifier)) ?? throw InvalidColumn(Last(xt.MultiPartIdentifier));
                sets.Add($"{Q(xcol.Name)} = {XmlModify(Q(xcol.Name), mf.Parameters[0])}");
                continue;
            }
            if (sc is not AssignmentSetClause a || a.Column == null) throw Unsupported("assigning a variable in UPDATE");
            var col = table.Find(Last(a.Column.MultiPartIdentifier)) ?? throw InvalidColumn(Last(a.Column.MultiPartIdentifier));
            SqlType? tv = col.Type;
            string v = a.NewValue is DefaultLiteral ? col.DefaultSql ?? "NULL" : Expr(a.NewValue, scope, out tv);
            if (a.AssignmentKind != AssignmentKind.Equals)
            {
                string op = a.AssignmentKind switch
                {
                    AssignmentKind.AddEquals => col.Type.IsString ? "||" : "+", AssignmentKind.SubtractEquals => "-",
                    AssignmentKind.MultiplyEquals => "*", AssignmentKind.DivideEquals => "/", AssignmentKind.ModEquals => "%",
                    AssignmentKind.BitwiseAndEquals => "&", AssignmentKind.BitwiseOrEquals => "|", _ => throw Unsupported(a.AssignmentKind.ToString()),
                };
                v = $"({Q(col.Name)} {op} {v})";
                tv = col.Type;
            }
            sets.Add($"{Q(col.Name)} = {Coerce(v, tv, col.Type)}");
        }
        string where = Where(spec.WhereClause?.SearchCondition, conds, scope);
        if (spec.TopRowFilter != null)
        {
            // SQL Server accepts UPDATE TOP together with a FROM clause, but here that combination
            // is rejected.
            if (from.Length > 0) throw Unsupported("UPDATE TOP with FROM");
            where = $" WHERE rowid IN (SELECT rowid FROM {Q(table.SqliteName)}{where} LIMIT {Expr(spec.TopRowFilter.Expression, null, out _)})";
        }
        var p = new Plan { CurCmd = Tds.CmdUpdate };
        p.Sql = with + $"UPDATE {Q(table.SqliteName)}" + (alias != null ? " AS " + Q(alias) : "") + " SET " + string.Join(", ", sets) + from + where
            + Returning(spec.OutputClause, table, p);
        return Done(p);
    }

    public Plan Delete(DeleteStatement st)
    {
        var spec = st.DeleteSpecification;
        string with = Ctes(st.WithCtesAndXmlNamespaces);
        if (spec.WhereClause?.Cursor != null) throw Unsupported("WHERE CURRENT OF");
        var scope = new Scope(null);
        var conds = new List<BooleanExpression>();
        var (table, alias, from) = DmlTarget(spec.Target, spec.FromClause, scope, conds);
        string where = Where(spec.WhereClause?.SearchCondition, conds, scope);
        var p = new Plan { CurCmd = Tds.CmdDelete };
        if (from.Length > 0 || alias != null || spec.TopRowFilter != null)
        {
            string self = Q(table.SqliteName) + (alias != null ? " AS " + Q(alias) : "");
            string limit = spec.TopRowFilter != null ? " LIMIT " + Expr(spec.TopRowFilter.Expression, null, out _) : "";
            string rows = from.Length > 0 ? $"{self}, {from[6..]}" : self;
            where = $" WHERE rowid IN (SELECT {Q(alias ?? table.SqliteName)}.rowid FROM {rows}{where}{limit})";
        }
        p.Sql = with + $"DELETE FROM {Q(table.SqliteName)}{where}" + Returning(spec.OutputClause, table, p);
        return Done(p);
    }

    /// <summary>
    /// The target of UPDATE or DELETE and its FROM clause. T-SQL may name the target by an alias of
    /// FROM; SQLite wants it first, with the other tables after and the inner-join conditions in WHERE.
    /// </summary>
    (TableInfo Table, string? Alias, string From) DmlTarget(TableReference target, FromClause? fromClause, Scope scope, List<BooleanExpression> conds)
    {
        string? targetName = (target as NamedTableReference)?.SchemaObject.BaseIdentifier.Value;
        var refs = new List<TableReference>();
        if (fromClause != null) foreach (var r in fromClause.TableReferences) Flatten(r, refs, conds);
        var inFrom = refs.OfType<NamedTableReference>().FirstOrDefault(r => (r.Alias?.Value ?? r.SchemaObject.BaseIdentifier.Value).Equals(targetName, StringComparison.OrdinalIgnoreCase));
        if (inFrom != null) { refs.Remove(inFrom); target = inFrom; }
        var table = UserTable(target);
        string? alias = (target as TableReferenceWithAlias)?.Alias?.Value;
        scope.Sources.Add(new Source(alias ?? table.SqliteName, Columns(table), table));
        string from = refs.Count > 0 ? " FROM " + string.Join(", ", refs.Select(r => Table(r, scope))) : "";
        return (table, alias, from);
    }

    static void Flatten(TableReference r, List<TableReference> refs, List<BooleanExpression> conds)
    {
        switch (r)
        {
            case QualifiedJoin { QualifiedJoinType: QualifiedJoinType.Inner } j:
                Flatten(j.FirstTableReference, refs, conds); Flatten(j.SecondTableReference, refs, conds); conds.Add(j.SearchCondition); break;
            case UnqualifiedJoin { UnqualifiedJoinType: UnqualifiedJoinType.CrossJoin } u:
                Flatten(u.FirstTableReference, refs, conds); Flatten(u.SecondTableReference, refs, conds); break;
            case JoinParenthesisTableReference p: Flatten(p.Join, refs, conds); break;
            // Outer joins in the FROM clause of UPDATE or DELETE are rejected here, although SQL
            // Server allows them.
            case JoinTableReference: throw Unsupported("outer joins in the FROM of UPDATE or DELETE");
            default: refs.Add(r); break;
        }
    }

    string Where(BooleanExpression? where, List<BooleanExpression> conds, Scope scope)
    {
        var all = conds.Select(c => Pred(c, scope)).ToList();
        if (where != null) all.Add(Pred(where, scope));
        return all.Count == 0 ? "" : " WHERE " + string.Join(" AND ", all);
    }

    /// <summary>OUTPUT INSERTED.x / DELETED.x as RETURNING (SQLite returns the new row for UPDATE).</summary>
    string Returning(OutputClause? output, TableInfo table, Plan p)
    {
        if (output == null) return "";
        var scope = new Scope(null);
        scope.Sources.Add(new Source("", Columns(table), table));
        var parts = new List<string>();
        p.Columns = new List<Col>();
        foreach (var el in output.SelectColumns)
        {
            if (el is SelectStarExpression)
                foreach (var c in table.Columns) { parts.Add(Q(c.Name)); p.Columns.Add(new Col(c.Name, c.Type)); }
            else if (el is SelectScalarExpression s)
            {
                parts.Add(Expr(s.Expression, scope, out var t));
                p.Columns.Add(new Col(s.ColumnName?.Value ?? (s.Expression is ColumnReferenceExpression c ? Last(c.MultiPartIdentifier) : ""), t));
            }
        }
        p.ReturnsRows = true;
        return " RETURNING " + string.Join(", ", parts);
    }

    /// <summary>An expression alone, for DECLARE, SET, RETURN and the like.</summary>
    public Plan Scalar(ScalarExpression e)
    {
        string sql = Expr(e, null, out var t);
        return Done(new Plan { Sql = "SELECT " + sql, Columns = new() { new Col("", t) }, ReturnsRows = true });
    }

    public Plan Test(BooleanExpression b) => Done(new Plan { Sql = $"SELECT CASE WHEN {Pred(b, null)} THEN 1 ELSE 0 END", ReturnsRows = true });

    /// <summary>A predicate over one table's columns, unqualified (filtered indexes).</summary>
    public string TablePredicate(BooleanExpression b, TableInfo t)
    {
        var scope = new Scope(null);
        scope.Sources.Add(new Source("", Columns(t), t));
        return Pred(b, scope);
    }

    // ---- queries ----

    static List<Col> Columns(TableInfo t) => t.Columns.Select(c => new Col(c.Name, c.Type)).ToList();

    TableInfo UserTable(TableReference r)
    {
        if (r is VariableTableReference v) return TableVariable(v.Variable);
        if (r is not NamedTableReference n) throw Unsupported("derived tables as a target");
        var t = FindTable(n.SchemaObject);
        return t != null && t.SqliteName == t.Name ? t : throw InvalidObject(n.SchemaObject.BaseIdentifier.Value);
    }

    TableInfo? FindTable(SchemaObjectName n)
    {
        string name = n.BaseIdentifier.Value;
        if (name.StartsWith('#')) return session.Temp.GetValueOrDefault(name);
        string? schema = n.SchemaIdentifier?.Value;
        return schema != null && !schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? db.FindTable(schema + "." + name) : db.Tables.GetValueOrDefault(name);
    }

    TableInfo TableVariable(VariableReference v) =>
        vars.GetValueOrDefault(v.Name.ToLowerInvariant())?.Table ?? throw new SqlError(1087, $"Must declare the table variable \"{v.Name}\".");

    public static SqlError InvalidObject(string name) => new(208, $"Invalid object name '{name}'.");
    static SqlError InvalidColumn(string name) => new(207, $"Invalid column name '{name}'.");

    string Query(QueryExpression q, Scope? outer, out List<Col> cols)
    {
        switch (q)
        {
            case QuerySpecification qs:
                return Spec(qs, outer, out cols);
            case QueryParenthesisExpression p:
                string inner = Query(p.QueryExpression, outer, out cols);
                return p.OrderByClause == null && p.OffsetClause == null ? inner : $"SELECT * FROM ({inner})" + OrderAndOffset(p, Output(cols));
            case BinaryQueryExpression b:
                string l = Part(b.FirstQueryExpression, outer, out cols), r = Part(b.SecondQueryExpression, outer, out var rc);
                for (int i = 0; i < cols.Count && i < rc.Count; i++) cols[i] = new Col(cols[i].Name, SqlType.Merge(cols[i].Type, rc[i].Type));
                string op = b.BinaryQueryExpressionType switch
                {
                    BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                    BinaryQueryExpressionType.Except => "EXCEPT",
                    _ => "INTERSECT",
                };
                return $"{l} {op} {r}" + OrderAndOffset(b, Output(cols));
            default: throw Unsupported(q.GetType().Name);
        }
    }

    static Scope Output(List<Col> cols)
    {
        var s = new Scope(null);
        s.Sources.Add(new Source("", cols));
        return s;
    }

    /// <summary>One side of UNION: SQLite allows ORDER BY and LIMIT there only in a subquery.</summary>
    string Part(QueryExpression q, Scope? outer, out List<Col> cols)
    {
        string sql = Query(q, outer, out cols);
        bool wrap = q.OrderByClause != null || q.OffsetClause != null || q is QuerySpecification { TopRowFilter: not null };
        return wrap ? $"SELECT * FROM ({sql})" : sql;
    }

    string OrderAndOffset(QueryExpression q, Scope scope, string? limit = null)
    {
        string sql = "";
        if (q.OrderByClause != null)
            sql = " ORDER BY " + string.Join(", ", q.OrderByClause.OrderByElements.Select(o =>
            {
                string e = OrderTerm(o.Expression, scope, out var t);
                return e + (t?.IsString == true ? " COLLATE NOCASE" : "") + (o.SortOrder == SortOrder.Descending ? " DESC" : "");
            }));
        if (q.OffsetClause != null)
            sql += $" LIMIT {(q.OffsetClause.FetchExpression != null ? Expr(q.OffsetClause.FetchExpression, scope, out _) : "-1")} OFFSET {Expr(q.OffsetClause.OffsetExpression, scope, out _)}";
        else if (limit != null) sql += " LIMIT " + limit;
        return sql;
    }

    /// <summary>ORDER BY names a select-list alias before a column of the tables.</summary>
    string OrderTerm(ScalarExpression e, Scope scope, out SqlType? t)
    {
        if (e is ColumnReferenceExpression { MultiPartIdentifier.Count: 1 } c && scope.Aliases.TryGetValue(Last(c.MultiPartIdentifier), out t))
            return Q(Last(c.MultiPartIdentifier));
        return Expr(e, scope, out t);
    }

    string Spec(QuerySpecification qs, Scope? outer, out List<Col> cols)
    {
        var scope = new Scope(outer);
        string from = qs.FromClause == null ? "" : " FROM " + string.Join(", ", qs.FromClause.TableReferences.Select(r => Table(r, scope)));
        var parts = new List<string>();
        cols = new List<Col>();
        foreach (var el in qs.SelectElements)
        {
            switch (el)
            {
                case SelectStarExpression star:
                    string? qual = star.Qualifier == null ? null : Last(star.Qualifier);
                    var sources = scope.Sources.Where(s => qual == null || s.Exposed.Equals(qual, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (sources.Count == 0) throw new SqlError(107, $"The column prefix '{qual}' does not match with a table name or alias name used in the query.");
                    foreach (var s in sources)
                    {
                        if (s.Columns == null) throw Unsupported("SELECT * over a source of unknown columns");
                        foreach (var c in s.Columns) { parts.Add(Q(s.Exposed) + "." + Q(c.Name)); cols.Add(new Col(c.Name, c.Type)); }
                    }
                    break;
                case SelectScalarExpression s:
                    string e = Expr(s.Expression, scope, out var t);
                    string name = s.ColumnName?.Value ?? (s.Expression is ColumnReferenceExpression cr && cr.ColumnType == ColumnType.Regular ? Last(cr.MultiPartIdentifier) : "");
                    parts.Add(s.ColumnName != null ? e + " AS " + Q(name) : e);
                    if (s.ColumnName != null) scope.Aliases[name] = t;
                    cols.Add(new Col(name, t));
                    break;
                case SelectSetVariable sv:
                    string var = sv.Variable.Name.ToLowerInvariant();
                    if (!vars.ContainsKey(var)) throw UndeclaredVariable(sv.Variable.Name);
                    string ve = Expr(sv.Expression, scope, out var vt);
                    // Compound assignments such as SELECT @v += x are rejected here, although SQL
                    // Server runs them.
                    if (sv.AssignmentKind != AssignmentKind.Equals) throw Unsupported("compound assignment in SELECT");
                    parts.Add(ve);
                    cols.Add(new Col("", vt));
                    (assignments ??= new()).Add(var);
                    var reads = new VariableNames();
                    sv.Expression.Accept(reads);
                    rowByRow |= qs.SelectElements.OfType<SelectSetVariable>().Any(x => reads.Names.Contains(x.Variable.Name));
                    break;
            }
        }
        string sql = "SELECT " + (qs.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", parts) + from;
        if (qs.WhereClause != null) sql += " WHERE " + Pred(qs.WhereClause.SearchCondition, scope);
        // SQL Server also groups by ROLLUP, CUBE and GROUPING SETS. Here only plain expressions
        // are accepted in GROUP BY.
        if (qs.GroupByClause != null)
            sql += " GROUP BY " + string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g =>
                g is ExpressionGroupingSpecification eg ? Expr(eg.Expression, scope, out _) : throw Unsupported("ROLLUP, CUBE and GROUPING SETS")));
        if (qs.HavingClause != null) sql += " HAVING " + Pred(qs.HavingClause.SearchCondition, scope);
        string? limit = qs.TopRowFilter == null ? null : Expr(qs.TopRowFilter.Expression, scope, out _);
        return sql + OrderAndOffset(qs, scope, limit);
    }

    string Table(TableReference r, Scope scope)
    {
        switch (r)
        {
            case NamedTableReference n:
            {
                string name = n.SchemaObject.BaseIdentifier.Value;
                string? alias = n.Alias?.Value;
                if (n.SchemaObject.SchemaIdentifier == null && ctes.TryGetValue(name, out var cte))
                {
                    scope.Sources.Add(new Source(alias ?? name, cte));
                    return Q(name) + (alias != null ? " AS " + Q(alias) : "");
                }
                var t = FindTable(n.SchemaObject) ?? throw InvalidObject(name);
                string exposed = alias ?? name;
                scope.Sources.Add(new Source(exposed, Columns(t), t));
                return Q(t.SqliteName) + (exposed != t.SqliteName ? " AS " + Q(exposed) : "");
            }
            case VariableTableReference v:
            {
                var t = TableVariable(v.Variable);
                string exposed = v.Alias?.Value ?? t.Name;
                scope.Sources.Add(new Source(exposed, Columns(t), t));
                return Q(t.SqliteName) + " AS " + Q(exposed);
            }
            case VariableMethodCallTableReference m when m.MethodName.Value.Equals("nodes", StringComparison.OrdinalIgnoreCase):
            {
                string column = m.Columns.Count > 0 ? m.Columns[0].Value : "c";
                scope.Sources.Add(new Source(m.Alias.Value, new List<Col> { new(column, new SqlType(TypeKind.Xml, -1)) }));
                return $"(SELECT value AS {Q(column)} FROM json_each(xmlnodes({Variable(m.Variable.Name, out _)}, {Expr(m.Parameters[0], scope.Parent, out _)}))) AS {Q(m.Alias.Value)}";
            }
            case QualifiedJoin j:
            {
                string left = Table(j.FirstTableReference, scope), right = Table(j.SecondTableReference, scope);
                string kind = j.QualifiedJoinType switch
                {
                    QualifiedJoinType.LeftOuter => "LEFT JOIN", QualifiedJoinType.RightOuter => "RIGHT JOIN",
                    QualifiedJoinType.FullOuter => "FULL JOIN", _ => "JOIN",
                };
                return $"{left} {kind} {right} ON {Pred(j.SearchCondition, scope)}";
            }
            case UnqualifiedJoin { UnqualifiedJoinType: UnqualifiedJoinType.CrossJoin } u:
                return $"{Table(u.FirstTableReference, scope)} CROSS JOIN {Table(u.SecondTableReference, scope)}";
            case JoinParenthesisTableReference p:
                return "(" + Table(p.Join, scope) + ")";
            case QueryDerivedTable d:
            {
                string q = Query(d.QueryExpression, scope.Parent, out var cols);
                string alias = d.Alias.Value;
                scope.Sources.Add(new Source(alias, Rename(cols, d.Columns)));
                // A column list after a derived table's alias is rejected here, although SQL
                // Server uses it to rename the derived table's columns.
                if (d.Columns.Count > 0) throw Unsupported("column names after a derived table alias");
                return $"({q}) AS {Q(alias)}";
            }
            case InlineDerivedTable v:
            {
                var cols = new List<Col>();
                var rows = v.RowValues.Select(row => string.Join(", ", row.ColumnValues.Select((x, i) =>
                {
                    string e = Expr(x, scope.Parent, out var t);
                    if (cols.Count <= i) cols.Add(new Col(i < v.Columns.Count ? v.Columns[i].Value : $"column{i + 1}", t));
                    return e;
                }))).ToList();
                string alias = v.Alias.Value;
                scope.Sources.Add(new Source(alias, cols));
                string select = string.Join(", ", cols.Select((c, i) => $"column{i + 1} AS {Q(c.Name)}"));
                return $"(SELECT {select} FROM (VALUES {string.Join(", ", rows.Select(x => "(" + x + ")"))})) AS {Q(alias)}";
            }
            case GlobalFunctionTableReference { Name.Value: var fn } g when fn.Equals("STRING_SPLIT", StringComparison.OrdinalIgnoreCase):
            {
                string alias = g.Alias?.Value ?? "value";
                scope.Sources.Add(new Source(alias, new List<Col> { new("value", SqlType.NVarChar(4000)) }));
                return $"(SELECT value FROM json_each(tssplit({Expr(g.Parameters[0], scope.Parent, out _)}, {Expr(g.Parameters[1], scope.Parent, out _)}))) AS {Q(alias)}";
            }
            default: throw Unsupported(r.GetType().Name);
        }
    }

    // ---- expressions ----

    string Column(ColumnReferenceExpression c, Scope? scope, out SqlType? t)
    {
        t = null;
        if (c.ColumnType == ColumnType.Wildcard) return "*";
        if (c.MultiPartIdentifier == null) throw Unsupported("$IDENTITY and $ROWGUID");
        string col = Last(c.MultiPartIdentifier);
        string? qual = c.MultiPartIdentifier.Count > 1 ? c.MultiPartIdentifier.Identifiers[^2].Value : null;
        bool pseudo = qual != null && (qual.Equals("inserted", StringComparison.OrdinalIgnoreCase) || qual.Equals("deleted", StringComparison.OrdinalIgnoreCase));
        for (var s = scope; s != null; s = s.Parent)
            foreach (var src in s.Sources)
            {
                if (qual != null && !src.Exposed.Equals(qual, StringComparison.OrdinalIgnoreCase) && !(pseudo && src.Exposed == "")
                    && !(src.Table != null && src.Table.Name.Equals(qual, StringComparison.OrdinalIgnoreCase) && src.Exposed == src.Table.Name)) continue;
                var found = src.Columns?.Find(x => x.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
                if (found == null) continue;
                t = found.Type;
                return (src.Exposed == "" ? "" : Q(src.Exposed) + ".") + Q(found.Name);
            }
        throw InvalidColumn(col);
    }

    static SqlError UndeclaredVariable(string name) => new(137, $"Must declare the scalar variable \"{name}\".");

    string Variable(string name, out SqlType? t)
    {
        string key = name.ToLowerInvariant();
        if (!vars.TryGetValue(key, out var v)) throw UndeclaredVariable(name);
        used.Add(key);
        t = v.Type;
        return ParamName(key);
    }

    string Identity(out SqlType? t)
    {
        t = SqlType.Identity;
        return session.Identity?.ToString(CultureInfo.InvariantCulture) ?? "NULL";
    }

    public string Expr(ScalarExpression e, Scope? s, out SqlType? t)
    {
        string sql = ExprCore(e, s, out t);
        // Only the _CI marker of a collation name is read. Case-insensitive names map to NOCASE
        // and every other name maps to BINARY, so accent sensitivity and the other parts of a SQL
        // Server collation have no effect.
        if (e is PrimaryExpression { Collation: not null } pe)
            sql += pe.Collation.Value.Contains("_CI", StringComparison.OrdinalIgnoreCase) ? " COLLATE NOCASE" : " COLLATE BINARY";
        return sql;
    }

    string ExprCore(ScalarExpression e, Scope? s, out SqlType? t)
    {
        t = null;
        switch (e)
        {
            case ColumnReferenceExpression c: return Column(c, s, out t);
            case IntegerLiteral i:
                t = long.TryParse(i.Value, out var l) && l is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.BigInt;
                return i.Value;
            case NumericLiteral n:
            {
                int dot = n.Value.IndexOf('.'), digits = n.Value.Count(char.IsDigit);
                t = new SqlType(TypeKind.Decimal, 0, Math.Max(digits, 1), dot < 0 ? 0 : n.Value.Length - dot - 1);
                return n.Value.StartsWith('.') ? "0" + n.Value : n.Value;
            }
            case RealLiteral r: t = SqlType.Float; return r.Value;
            case MoneyLiteral m: t = new SqlType(TypeKind.Money, 0, 19, 4); return m.Value.TrimStart('$');
            case StringLiteral str:
                t = new SqlType(str.IsNational ? TypeKind.NVarChar : TypeKind.VarChar, Math.Max(str.Value.Length, 1));
                return Lit(str.Value);
            case NullLiteral or DefaultLiteral: return "NULL";
            case BinaryLiteral b: t = new SqlType(TypeKind.VarBinary, -1); return "X'" + b.Value[2..] + "'";
            case IdentifierLiteral il: t = SqlType.NVarChar(il.Value.Length); return Lit(il.Value);
            case VariableReference v: return Variable(v.Name, out t);
            case GlobalVariableExpression g:
                switch (g.Name.ToUpperInvariant())
                {
                    // This gives the same session value as SCOPE_IDENTITY. In SQL Server,
                    // SCOPE_IDENTITY leaves out identity values created by triggers and other
                    // scopes, while @@IDENTITY includes them.
                    case "@@IDENTITY": return Identity(out t);
                    case "@@ROWCOUNT": t = SqlType.Int; return session.RowCount.ToString(CultureInfo.InvariantCulture);
                    case "@@TRANCOUNT": t = SqlType.Int; return session.TranCount.ToString(CultureInfo.InvariantCulture);
                    case "@@FETCH_STATUS": t = SqlType.Int; return session.FetchStatus.ToString(CultureInfo.InvariantCulture);
                    case "@@SPID": t = new SqlType(TypeKind.SmallInt); return session.Spid.ToString(CultureInfo.InvariantCulture);
                    // @@ERROR is always 0 here. SQL Server gives the error number of the statement
                    // just run, and 0 only when that statement succeeded.
                    case "@@ERROR": t = SqlType.Int; return "0";
                    // This is fixed text. SQL Server reports its actual build, edition and
                    // operating system.
                    case "@@VERSION": t = SqlType.NVarChar(300); return Lit("Microsoft SQL Server 2022 (SQL Server stand-in over SQLite)");
                    // The server name is fixed here, whereas SQL Server gives the name of the
                    // local server.
                    case "@@SERVERNAME": t = SqlType.NVarChar(128); return Lit("standin");
                    default: throw Unsupported(g.Name);
                }
            case ParenthesisExpression p: return "(" + Expr(p.Expression, s, out t) + ")";
            case UnaryExpression u:
            {
                string x = Expr(u.Expression, s, out t);
                return u.UnaryExpressionType switch { UnaryExpressionType.Negative => $"(-{x})", UnaryExpressionType.BitwiseNot => $"(~{x})", _ => x };
            }
            case BinaryExpression b: return Binary(b, s, out t);
            case FunctionCall f: return Function(f, s, out t);
            case LeftFunctionCall lf:
            {
                string a = Expr(lf.Parameters[0], s, out t), n = Expr(lf.Parameters[1], s, out _);
                return $"substr({a}, 1, {n})";
            }
            case RightFunctionCall rf:
            {
                string a = Expr(rf.Parameters[0], s, out t), n = Expr(rf.Parameters[1], s, out _);
                // A length of zero or less yields an empty string here. SQL Server returns an
                // empty string for zero but raises an error for a negative length.
                return $"CASE WHEN {n} <= 0 THEN '' ELSE substr({a}, -({n})) END";
            }
            case CastCall cc: return Cast(cc.DataType, cc.Parameter, s, out t);
            case ConvertCall cv: return Cast(cv.DataType, cv.Parameter, s, out t);
            case TryCastCall tc: return Cast(tc.DataType, tc.Parameter, s, out t);
            case TryConvertCall tv: return Cast(tv.DataType, tv.Parameter, s, out t);
            case CoalesceExpression co:
            {
                var parts = new List<string>();
                foreach (var x in co.Expressions) { parts.Add(Expr(x, s, out var xt)); t = SqlType.Merge(t, xt); }
                return $"coalesce({string.Join(", ", parts)})";
            }
            case NullIfExpression ni:
                return $"nullif({Expr(ni.FirstExpression, s, out t)}, {Expr(ni.SecondExpression, s, out _)})";
            case IIfCall ii:
            {
                string a = Expr(ii.ThenExpression, s, out var ta), b = Expr(ii.ElseExpression, s, out var tb);
                t = SqlType.Merge(ta, tb);
                return $"CASE WHEN {Pred(ii.Predicate, s)} THEN {a} ELSE {b} END";
            }
            case SearchedCaseExpression sc:
            {
                var sb = new System.Text.StringBuilder("CASE");
                foreach (var w in sc.WhenClauses) { sb.Append($" WHEN {Pred(w.WhenExpression, s)} THEN {Expr(w.ThenExpression, s, out var wt)}"); t = SqlType.Merge(t, wt); }
                if (sc.ElseExpression != null) { sb.Append(" ELSE ").Append(Expr(sc.ElseExpression, s, out var et)); t = SqlType.Merge(t, et); }
                return sb.Append(" END").ToString();
            }
            case SimpleCaseExpression sce:
            {
                string input = Expr(sce.InputExpression, s, out var it);
                var sb = new System.Text.StringBuilder("CASE " + input + (it?.IsString == true ? " COLLATE NOCASE" : ""));
                foreach (var w in sce.WhenClauses) { sb.Append($" WHEN {Expr(w.WhenExpression, s, out _)} THEN {Expr(w.ThenExpression, s, out var wt)}"); t = SqlType.Merge(t, wt); }
                if (sce.ElseExpression != null) { sb.Append(" ELSE ").Append(Expr(sce.ElseExpression, s, out var et)); t = SqlType.Merge(t, et); }
                return sb.Append(" END").ToString();
            }
            case ScalarSubquery sq:
            {
                string q = Query(sq.QueryExpression, s, out var cols);
                t = cols.Count > 0 ? cols[0].Type : null;
                return "(" + q + ")";
            }
            // CURRENT_TIMESTAMP becomes getdate(). Every other parameterless call, such as USER,
            // SESSION_USER or SYSTEM_USER, yields the fixed text 'dbo', while SQL Server returns
            // the actual user or login name.
            case ParameterlessCall pc:
                if (pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp) { t = SqlType.DateTime; return "getdate()"; }
                t = SqlType.NVarChar(128);
                return "'dbo'";
            default: throw Unsupported("the expression " + e.GetType().Name);
        }
    }

    string Binary(BinaryExpression b, Scope? s, out SqlType? t)
    {
        string l = Expr(b.FirstExpression, s, out var tl), r = Expr(b.SecondExpression, s, out var tr);
        if (b.BinaryExpressionType == BinaryExpressionType.Add && (tl?.IsString == true && tr?.IsString != false || tr?.IsString == true && tl == null))
        {
            var k = tl?.Kind == TypeKind.NVarChar || tr?.Kind == TypeKind.NVarChar || tl?.Kind == TypeKind.NText || tr?.Kind == TypeKind.NText ? TypeKind.NVarChar : TypeKind.VarChar;
            int len = tl?.Length < 0 || tr?.Length < 0 ? -1 : (tl?.Length ?? 0) + (tr?.Length ?? 0);
            t = new SqlType(k, len > (k == TypeKind.NVarChar ? 4000 : 8000) ? -1 : Math.Max(len, 1));
            return $"({l} || {r})";
        }
        if (b.BinaryExpressionType is BinaryExpressionType.Add or BinaryExpressionType.Subtract && tl?.IsTemporal == true && tr?.IsNumeric == true)
        {
            t = tl;
            return $"dateadd('day', {(b.BinaryExpressionType == BinaryExpressionType.Add ? r : $"-({r})")}, {l})";
        }
        t = SqlType.Arithmetic(tl, b.BinaryExpressionType, tr);
        return b.BinaryExpressionType switch
        {
            BinaryExpressionType.Add => $"({l} + {r})",
            BinaryExpressionType.Subtract => $"({l} - {r})",
            BinaryExpressionType.Multiply => $"({l} * {r})",
            BinaryExpressionType.Divide => $"({l} / {r})",
            BinaryExpressionType.Modulo => $"({l} % {r})",
            BinaryExpressionType.BitwiseAnd => $"({l} & {r})",
            BinaryExpressionType.BitwiseOr => $"({l} | {r})",
            _ => $"(({l} | {r}) - ({l} & {r}))",
        };
    }

    string Cast(DataTypeReference dt, ScalarExpression x, Scope? s, out SqlType? t)
    {
        string a = Expr(x, s, out var from);
        t = SqlType.FromDataType(dt);
        return Cast(a, from, t, dt is SqlDataTypeReference { Parameters.Count: > 0 });
    }

    static string Cast(string a, SqlType? from, SqlType to, bool sized)
    {
        return to.Kind switch
        {
            TypeKind.Bit => $"tsbit({a})",
            TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int or TypeKind.BigInt => $"CAST({a} AS INTEGER)",
            TypeKind.Decimal or TypeKind.Money => $"tsdec({a}, {to.Scale})",
            TypeKind.Real or TypeKind.Float => $"CAST({a} AS REAL)",
            TypeKind.Date => $"tsdate({a})",
            TypeKind.Time => $"tstime({a})",
            TypeKind.SmallDateTime or TypeKind.DateTime or TypeKind.DateTime2 or TypeKind.DateTimeOffset => $"tsdt({a})",
            TypeKind.Guid => $"tsguid({a})",
            TypeKind.Binary or TypeKind.VarBinary => $"CAST({a} AS BLOB)",
            TypeKind.Xml => a,
            _ when from?.Kind == TypeKind.Date => $"substr({a}, 1, 10)",
            _ when from?.Kind == TypeKind.Bit => $"CAST({a} AS TEXT)",
            _ => sized && to.Length > 0 ? $"substr(CAST({a} AS TEXT), 1, {to.Length})" : $"CAST({a} AS TEXT)",
        };
    }

    /// <summary>Brings a value to a column's type: bits from 'true'/'false', dates to the stored text form.</summary>
    public static string Coerce(string sql, SqlType? from, SqlType? to)
    {
        if (to == null || from?.Kind == to.Kind) return sql;
        return to.Kind switch
        {
            TypeKind.Bit => $"tsbit({sql})",
            TypeKind.Date => $"tsdate({sql})",
            TypeKind.Time => $"tstime({sql})",
            TypeKind.Guid => from == null || from.IsString ? $"tsguid({sql})" : sql,
            _ when to.IsDateTime && from?.IsDateTime != true => $"tsdt({sql})",
            _ => sql,
        };
    }

    static bool NeedsCoercion(SqlType? target, SqlType? other) =>
        target != null && other?.IsString == true && (target.IsTemporal || target.Kind is TypeKind.Bit or TypeKind.Guid);

    static string DatePart(ScalarExpression e) => e switch
    {
        ColumnReferenceExpression c => Last(c.MultiPartIdentifier),
        IdentifierLiteral i => i.Value,
        StringLiteral str => str.Value,
        _ => throw Unsupported("a computed date part"),
    };

    string Function(FunctionCall f, Scope? s, out SqlType? t)
    {
        t = null;
        string name = f.FunctionName.Value.ToUpperInvariant();
        if (f.CallTarget != null) return XmlValue(f, s, out t);
        var ps = f.Parameters;
        var types = new SqlType?[ps.Count];
        string A(int i) => Expr(ps[i], s, out types[i]);
        string All(int from = 0) => string.Join(", ", ps.Skip(from).Select((_, i) => A(i + from)));
        string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        string sql;
        switch (name)
        {
            case "ISNULL": sql = $"ifnull({A(0)}, {A(1)})"; t = types[0] ?? types[1]; break;
            case "GETDATE": t = SqlType.DateTime; return "getdate()";
            case "GETUTCDATE": t = SqlType.DateTime; return "getutcdate()";
            // SYSDATETIMEOFFSET is typed datetime2 here and built from getdate() with no offset.
            // SQL Server returns a datetimeoffset that carries the time zone offset.
            case "SYSDATETIME" or "SYSDATETIMEOFFSET": t = SqlType.DateTime2; return "getdate()";
            case "SYSUTCDATETIME": t = SqlType.DateTime2; return "getutcdate()";
            case "NEWID": t = SqlType.Guid; return "newid()";
            case "SCOPE_IDENTITY": return Identity(out t);
            case "IDENT_CURRENT": t = SqlType.Identity; return $"(SELECT seq FROM sqlite_sequence WHERE name = {A(0)} COLLATE NOCASE)";
            case "LEN": t = SqlType.Int; return $"length(rtrim({A(0)}, ' '))";
            // Unicode text is counted as two bytes per character as SQLite's length() counts
            // characters. In SQL Server a character outside the Basic Multilingual Plane takes
            // four bytes.
            case "DATALENGTH": sql = A(0); t = SqlType.Int; return types[0]?.Kind is TypeKind.NVarChar or TypeKind.NChar or TypeKind.NText ? $"(length({sql}) * 2)" : $"length(CAST({sql} AS BLOB))";
            case "SUBSTRING": sql = $"substr({All()})"; t = types[0]; break;
            case "CHARINDEX": t = SqlType.Int; return $"charindex({All()})";
            case "REPLACE": sql = $"replace({All()})"; t = types[0] is { IsString: true } rt ? rt with { Length = -1 } : SqlType.NVarCharMax; break;
            case "LOWER" or "UPPER": sql = $"{name.ToLowerInvariant()}({A(0)})"; t = types[0]; break;
            case "LTRIM" or "RTRIM": sql = $"{name.ToLowerInvariant()}({A(0)}, ' ')"; t = types[0]; break;
            case "TRIM": sql = $"trim({A(0)})"; t = types[0]; break;
            case "REPLICATE": t = SqlType.NVarCharMax; return $"replicate({All()})";
            case "SPACE": t = new SqlType(TypeKind.VarChar, -1); return $"replicate(' ', {A(0)})";
            case "CONCAT": t = SqlType.NVarCharMax; return "(" + string.Join(" || ", ps.Select((_, i) => $"ifnull({A(i)}, '')")) + ")";
            case "ABS" or "SIGN": sql = $"{name.ToLowerInvariant()}({A(0)})"; t = types[0]; break;
            case "FLOOR" or "CEILING": sql = $"{(name == "FLOOR" ? "floor" : "ceil")}({A(0)})"; t = types[0]?.Kind == TypeKind.Decimal ? types[0]! with { Scale = 0 } : types[0]; break;
            // A third argument to ROUND is ignored here. In SQL Server a nonzero third argument
            // makes ROUND truncate instead of round.
            case "ROUND": sql = $"round({A(0)}, {A(1)})"; t = types[0]; break;
            case "POWER": sql = $"power({A(0)}, {A(1)})"; t = types[0]?.IsInteger == true ? types[0] : SqlType.Float; break;
            case "SQRT": t = SqlType.Float; return $"sqrt({A(0)})";
            case "COUNT" or "COUNT_BIG":
                sql = $"count({distinct}{(ps.Count == 0 ? "*" : A(0))})"; t = SqlType.Aggregate(name, null); break;
            case "SUM" or "AVG" or "MIN" or "MAX":
                sql = $"{name.ToLowerInvariant()}({distinct}{A(0)})"; t = SqlType.Aggregate(name, types[0]); break;
            case "STRING_AGG":
            {
                string order = f.WithinGroupClause == null ? "" : " ORDER BY " + string.Join(", ", f.WithinGroupClause.OrderByClause.OrderByElements.Select(o =>
                    Expr(o.Expression, s, out _) + (o.SortOrder == SortOrder.Descending ? " DESC" : "")));
                sql = $"group_concat({A(0)}, {A(1)}{order})"; t = SqlType.NVarCharMax; break;
            }
            case "ROW_NUMBER" or "RANK" or "DENSE_RANK" or "NTILE": sql = $"{name.ToLowerInvariant()}({All()})"; t = SqlType.BigInt; break;
            case "LAG" or "LEAD" or "FIRST_VALUE" or "LAST_VALUE": sql = $"{name.ToLowerInvariant()}({All()})"; t = types[0]; break;
            case "DATEADD":
                sql = $"dateadd({Lit(DatePart(ps[0]))}, {A(1)}, {A(2)})";
                t = types[2]?.IsTemporal == true ? types[2] : SqlType.DateTime; return sql;
            case "DATEDIFF" or "DATEDIFF_BIG":
                t = name == "DATEDIFF" ? SqlType.Int : SqlType.BigInt; return $"datediff({Lit(DatePart(ps[0]))}, {A(1)}, {A(2)})";
            case "DATEPART": t = SqlType.Int; return $"datepart({Lit(DatePart(ps[0]))}, {A(1)})";
            case "YEAR" or "MONTH" or "DAY": t = SqlType.Int; return $"datepart('{name.ToLowerInvariant()}', {A(0)})";
            case "OBJECT_ID": t = SqlType.Int; return $"object_id({All()})";
            case "OBJECT_NAME" or "COL_NAME": t = SqlType.NVarChar(128); return $"{name.ToLowerInvariant()}({All()})";
            case "QUOTENAME": t = SqlType.NVarChar(258); return $"quotename({All()})";
            // Any argument is ignored and the current database's name is always returned. SQL
            // Server returns the name of the database whose id is given.
            case "DB_NAME": t = SqlType.NVarChar(128); return Lit(db.Name);
            // These always return 'dbo' and ignore their arguments. SQL Server returns the actual
            // schema, user or login name for the current session or for the id given; for
            // SUSER_NAME and SUSER_SNAME that is a login name.
            case "SCHEMA_NAME" or "USER_NAME" or "SUSER_NAME" or "SUSER_SNAME" or "CURRENT_USER": t = SqlType.NVarChar(128); return "'dbo'";
            // Both return empty text here. SQL Server returns the client's workstation name and
            // the application name that the client set.
            case "HOST_NAME" or "APP_NAME": t = SqlType.NVarChar(128); return "''";
            default: throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.");
        }
        if (f.OverClause != null)
        {
            var over = new List<string>();
            if (f.OverClause.Partitions.Count > 0) over.Add("PARTITION BY " + string.Join(", ", f.OverClause.Partitions.Select(p => Expr(p, s, out _))));
            if (f.OverClause.OrderByClause != null)
                over.Add("ORDER BY " + string.Join(", ", f.OverClause.OrderByClause.OrderByElements.Select(o => Expr(o.Expression, s, out _) + (o.SortOrder == SortOrder.Descending ? " DESC" : ""))));
            sql += $" OVER ({string.Join(" ", over)})";
        }
        return sql;
    }

    // ---- XML methods: value() and modify() on a column or variable, nodes() in FROM ----

    string XmlValue(FunctionCall f, Scope? s, out SqlType? t)
    {
        // Only value() is accepted on an XML column or variable, and nodes() is accepted only in
        // FROM. SQL Server also supports query() and exist(), which are rejected here.
        if (!f.FunctionName.Value.Equals("value", StringComparison.OrdinalIgnoreCase) || f.Parameters.Count != 2 || f.Parameters[1] is not StringLiteral type)
            throw Unsupported($"the method call .{f.FunctionName.Value}()");
        string target = f.CallTarget switch
        {
            MultiPartIdentifierCallTarget m => Expr(new ColumnReferenceExpression { MultiPartIdentifier = m.MultiPartIdentifier }, s, out _),
            ExpressionCallTarget e => Expr(e.Expression, s, out _),
            _ => throw Unsupported("this method call"),
        };
        var dt = new TSql170Parser(true).ParseScalarDataType(new StringReader(type.Value), out _) ?? throw new SqlError(9500, $"The data type '{type.Value}' used in the VALUE method is invalid.");
        t = SqlType.FromDataType(dt);
        return Cast($"xmlvalue({target}, {Expr(f.Parameters[0], s, out _)})", SqlType.NVarCharMax, t, dt is SqlDataTypeReference { Parameters.Count: > 0 });
    }

    /// <summary>XML DML as the project writes it: replace value of (path)[1] with sql:variable("@v") or a "literal".</summary>
    string XmlModify(string column, ScalarExpression dml)
    {
        // Only the form replace value of ... with a variable or a quoted literal is recognized.
        // SQL Server's modify() also supports insert and delete, which are rejected here.
        var m = Regex.Match(dml is StringLiteral l ? l.Value : "", @"^\s*replace\s+value\s+of\s+(.+?)\s+with\s+(?:sql:variable\(""([^""]+)""\)|""([^""]*)"")\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (!m.Success) throw Unsupported("this XML DML in modify()");
        string value = m.Groups[2].Success ? Variable(m.Groups[2].Value, out _) : Lit(m.Groups[3].Value);
        return $"xmlreplace({column}, {Lit(m.Groups[1].Value)}, {value})";
    }

    // ---- predicates ----

    public string Pred(BooleanExpression b, Scope? s)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
            {
                string l = Expr(c.FirstExpression, s, out var tl), r = Expr(c.SecondExpression, s, out var tr);
                if (NeedsCoercion(tl, tr)) r = Coerce(r, tr, tl);
                else if (NeedsCoercion(tr, tl)) l = Coerce(l, tl, tr);
                string op = c.ComparisonType switch
                {
                    BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                    BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                    BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
                    BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                    _ => throw Unsupported(c.ComparisonType.ToString()),
                };
                return $"({l} {op} {r}{Nocase(tl, tr)})";
            }
            case BooleanBinaryExpression bb:
                return $"({Pred(bb.FirstExpression, s)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {Pred(bb.SecondExpression, s)})";
            case BooleanNotExpression n: return $"(NOT {Pred(n.Expression, s)})";
            case BooleanParenthesisExpression p: return "(" + Pred(p.Expression, s) + ")";
            case BooleanIsNullExpression isn: return $"({Expr(isn.Expression, s, out _)} IS {(isn.IsNot ? "NOT " : "")}NULL)";
            case InPredicate inp:
            {
                string x = Expr(inp.Expression, s, out var tx);
                string list = inp.Subquery != null ? Query(inp.Subquery.QueryExpression, s, out _)
                    : string.Join(", ", inp.Values.Select(v => { string e = Expr(v, s, out var tv); return NeedsCoercion(tx, tv) ? Coerce(e, tv, tx) : e; }));
                return $"({x}{(tx?.IsString == true ? " COLLATE NOCASE" : "")} {(inp.NotDefined ? "NOT IN" : "IN")} ({list}))";
            }
            case LikePredicate like:
            {
                string call = $"tslike({Expr(like.FirstExpression, s, out _)}, {Expr(like.SecondExpression, s, out _)}" +
                    (like.EscapeExpression != null ? ", " + Expr(like.EscapeExpression, s, out _) : "") + ")";
                return like.NotDefined ? $"(NOT {call})" : call;
            }
            case ExistsPredicate ex: return $"(EXISTS ({Query(ex.Subquery.QueryExpression, s, out _)}))";
            case BooleanTernaryExpression between:
            {
                string x = Expr(between.FirstExpression, s, out var tx), lo = Expr(between.SecondExpression, s, out var tl), hi = Expr(between.ThirdExpression, s, out var th);
                if (NeedsCoercion(tx, tl)) lo = Coerce(lo, tl, tx);
                if (NeedsCoercion(tx, th)) hi = Coerce(hi, th, tx);
                string op = between.TernaryExpressionType == BooleanTernaryExpressionType.Between ? "BETWEEN" : "NOT BETWEEN";
                return $"({x}{(tx?.IsString == true ? " COLLATE NOCASE" : "")} {op} {lo} AND {hi})";
            }
            case FullTextPredicate ft:
            {
                string value = Expr(ft.Value, s, out _);
                var cols = ft.Columns.Count == 1 && ft.Columns[0].ColumnType == ColumnType.Wildcard
                    ? s!.Sources[0].Columns!.Where(c => c.Type?.IsString == true).Select(c => Q(s.Sources[0].Exposed) + "." + Q(c.Name))
                    : ft.Columns.Select(c => Expr(c, s, out _));
                return "(" + string.Join(" OR ", cols.Select(c => $"tscontains({c}, {value})")) + ")";
            }
            default: throw Unsupported("the condition " + b.GetType().Name);
        }
    }

    static string Nocase(SqlType? a, SqlType? b) => a?.IsString == true || b?.IsString == true ? " COLLATE NOCASE" : "";
}

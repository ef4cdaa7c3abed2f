// Part of the SQL Server stand-in: a stand-in for Microsoft SQL Server used on machines where it
// does not run. This file runs a T-SQL batch statement by statement: queries and DML through the
// translator, DDL against SQLite and the catalog, and the statements a batch or a procedure body
// uses (IF, WHILE, DECLARE, SET, EXEC, RETURN, transactions, table variables, #temp tables,
// cursors, INSERT ... EXEC, MERGE).
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>What SQL Server keeps per connection: identity, row count, NOCOUNT and the open transaction.</summary>
sealed class Session
{
    public required Database Db;
    public int Spid;
    public long? Identity;
    public long RowCount;
    public bool NoCount;
    public int TranCount;
    public int FetchStatus = -1;
    /// <summary>#temp tables, and cursors by name (declared, then opened with their rows).</summary>
    public readonly Dictionary<string, TableInfo> Temp = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Cursor> Cursors = new(StringComparer.OrdinalIgnoreCase);
    long tranId;
    static long lastTranId;
    string Savepoint => $"tran_{Spid}";
    byte[] Descriptor => BitConverter.GetBytes(tranId);

    // One SQLite connection serves every client, so a transaction is a savepoint on it; other
    // connections writing meanwhile share it, which is what keeps a second connection from blocking.
    public void Begin(TdsWriter w)
    {
        if (TranCount++ > 0) return;
        Db.TransactionOwner ??= this;
        // ROLLBACK TO this savepoint undoes every write made on the shared SQLite connection since
        // BEGIN, including other connections' writes. Those writes are also visible to all before
        // COMMIT. SQL Server instead isolates each connection's transaction, and its rollback
        // undoes only that connection's work.
        Db.Exec($"SAVEPOINT \"{Savepoint}\"");
        tranId = Interlocked.Increment(ref lastTranId);
        w.EnvChange(8, Descriptor, Array.Empty<byte>());
    }

    public void Commit(TdsWriter w)
    {
        if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (--TranCount > 0) return;
        End($"RELEASE \"{Savepoint}\"");
        w.EnvChange(9, Array.Empty<byte>(), Descriptor);
    }

    public void Rollback(TdsWriter? w)
    {
        if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        TranCount = 0;
        End($"ROLLBACK TO \"{Savepoint}\"; RELEASE \"{Savepoint}\"");
        w?.EnvChange(10, Array.Empty<byte>(), Descriptor);
    }

    /// <summary>A savepoint already released by an enclosing one (another connection's) is gone: nothing left to do.</summary>
    void End(string sql)
    {
        if (Db.TransactionOwner == this) Db.TransactionOwner = null;
        try { Db.Exec(sql); }
        catch (SqliteException e) when (e.Message.Contains("no such savepoint")) { }
    }
}

/// <summary>A cursor: its query, and once open a snapshot of its rows and the next one to fetch.</summary>
sealed class Cursor(SelectStatement query)
{
    public readonly SelectStatement Query = query;
    public List<object?[]>? Rows;
    public int Next;
}

sealed class ReturnSignal(int? value) : Exception { public int? Value { get; } = value; }
sealed class BreakSignal : Exception;
sealed class ContinueSignal : Exception;

sealed class Executor(Session session, TdsWriter w, string server, CancellationToken cancel)
{
    Database Db => session.Db;
    public byte DoneToken = Tds.Done;
    string text = "";
    /// <summary>The temporary tables of the running batch or procedure, dropped when it ends.</summary>
    List<TableInfo> frame = new();
    /// <summary>Under INSERT ... EXEC: where the result rows go instead of the client.</summary>
    List<object?[]>? capture;
    static int tableVariables;

    /// <summary>
    /// Parses a batch. SQL Server takes some keywords as names where ScriptDom does not (a column
    /// named Current, a table named Statistics): the word at a syntax error is bracketed and the
    /// batch parsed again; the first error stands if that does not help.
    /// </summary>
    public static TSqlScript Parse(string sql)
    {
        string text = sql;
        IList<ParseError>? first = null;
        for (int attempt = 0; attempt < 10; attempt++)
        {
            var script = (TSqlScript)new TSql170Parser(true).Parse(new StringReader(text), out var errors);
            if (errors.Count == 0) return script;
            first ??= errors;
            var word = Regex.Match(text[Math.Min(errors[0].Offset, text.Length)..], @"^[A-Za-z_]\w*");
            if (!word.Success) break;
            text = text[..errors[0].Offset] + "[" + word.Value + "]" + text[(errors[0].Offset + word.Length)..];
        }
        // Every parse failure is reported as error 102 with ScriptDom's message. SQL Server picks
        // the number by kind, for example 156 for a misplaced keyword.
        throw new SqlError(102, first![0].Message, 15);
    }

    /// <summary>Runs a batch; the first error is sent and ends it, as a batch-aborting error would.</summary>
    public bool RunBatch(string sql, Dictionary<string, Variable> vars)
    {
        try
        {
            Run(sql, vars);
            return true;
        }
        catch (ReturnSignal) { return true; }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any error ends the rest of the batch here. SQL Server aborts the batch only for some
            // errors, and after a statement-level error such as a duplicate key (2627) it goes on
            // with the next statement.
            Fail(e);
            return false;
        }
    }

    public void Fail(Exception e)
    {
        w.Message(ToSqlError(e), server);
        w.Done(DoneToken, Tds.Error, 0, 0);
    }

    public static SqlError ToSqlError(Exception e)
    {
        if (e is SqlError se) return se;
        if (e is SqliteException { InnerException: SqlError inner }) return inner;
        Match x = Regex.Match(e.Message, @"^SQLite Error \d+: '(.*)'\.$", RegexOptions.Singleline);
        string m = x.Success ? x.Groups[1].Value : e.Message;
        if ((x = Regex.Match(m, "^no such table: (.*)")).Success) return Translator.InvalidObject(x.Groups[1].Value);
        if ((x = Regex.Match(m, "^no such column: (.*)")).Success) return new SqlError(207, $"Invalid column name '{x.Groups[1].Value}'.");
        if ((x = Regex.Match(m, @"^UNIQUE constraint failed: (\w+)\.")).Success)
            return new SqlError(2627, $"Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object 'dbo.{x.Groups[1].Value}'.", 14);
        if ((x = Regex.Match(m, @"^NOT NULL constraint failed: (\w+)\.(\w+)")).Success)
            return new SqlError(515, $"Cannot insert the value NULL into column '{x.Groups[2].Value}', table '{x.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
        return new SqlError(50000, m);
    }

    void Run(string sql, Dictionary<string, Variable> vars)
    {
        string saved = text;
        text = sql;
        try { InFrame(() => { foreach (var b in Parse(sql).Batches) foreach (var st in b.Statements) Run(st, vars); }); }
        finally { text = saved; }
    }

    void InFrame(Action run)
    {
        var outer = frame;
        frame = new List<TableInfo>();
        try { run(); }
        finally
        {
            foreach (var t in frame)
            {
                Db.Exec($"DROP TABLE IF EXISTS temp.{Q(t.SqliteName)}");
                if (session.Temp.GetValueOrDefault(t.Name) == t) session.Temp.Remove(t.Name);
            }
            frame = outer;
        }
    }

    Translator T(Dictionary<string, Variable> vars) => new(Db, session, vars);

    void Run(TSqlStatement st, Dictionary<string, Variable> vars)
    {
        cancel.ThrowIfCancellationRequested();
        switch (st)
        {
            case SelectStatement s: Execute(T(vars).Select(s), vars); break;
            case InsertStatement { InsertSpecification.InsertSource: ExecuteInsertSource x } s: InsertExec(s.InsertSpecification, x, vars); break;
            case InsertStatement s: Execute(T(vars).Insert(s), vars); break;
            case MergeStatement s: Merge(s.MergeSpecification, vars); break;
            case DeclareCursorStatement s: session.Cursors[s.Name.Value] = new Cursor(s.CursorDefinition.Select); break;
            case OpenCursorStatement s: { var c = Cursor(s.Cursor); c.Rows = Query(T(vars).Select(c.Query), vars); c.Next = 0; break; }
            case FetchCursorStatement s:
            {
                var c = Cursor(s.Cursor);
                if (c.Rows == null) throw new SqlError(16917, "Cursor is not open.");
                // SQL Server also accepts FETCH without INTO, which sends the row to the client,
                // and PRIOR, FIRST, LAST, ABSOLUTE and RELATIVE on scroll cursors. The stub
                // rejects all of these with error 40000.
                if (s.FetchType is { Orientation: not (FetchOrientation.Next or FetchOrientation.None) } || s.IntoVariables.Count == 0)
                    throw new SqlError(40000, "The SQL Server stand-in supports FETCH NEXT ... INTO only.");
                session.FetchStatus = c.Next < c.Rows.Count ? 0 : -1;
                if (session.FetchStatus < 0) break;
                var row = c.Rows[c.Next++];
                for (int i = 0; i < s.IntoVariables.Count; i++)
                {
                    var v = vars.GetValueOrDefault(s.IntoVariables[i].Name.ToLowerInvariant()) ?? throw new SqlError(137, $"Must declare the scalar variable \"{s.IntoVariables[i].Name}\".");
                    v.Value = Store(row[i], v.Type);
                }
                break;
            }
            // CLOSE on a cursor that is not open just clears it here, where SQL Server raises
            // error 16917.
            case CloseCursorStatement s: Cursor(s.Cursor).Rows = null; break;
            case DeallocateCursorStatement s: Cursor(s.Cursor); session.Cursors.Remove(s.Cursor.Name.Value); break;
            case UpdateStatement s: Execute(T(vars).Update(s), vars); break;
            case DeleteStatement s: Execute(T(vars).Delete(s), vars); break;
            case IfStatement s:
                if (Test(s.Predicate, vars)) Run(s.ThenStatement, vars);
                else if (s.ElseStatement != null) Run(s.ElseStatement, vars);
                break;
            case WhileStatement s:
                while (Test(s.Predicate, vars))
                {
                    cancel.ThrowIfCancellationRequested();
                    try { Run(s.Statement, vars); }
                    catch (BreakSignal) { break; }
                    catch (ContinueSignal) { }
                }
                break;
            case BreakStatement: throw new BreakSignal();
            case ContinueStatement: throw new ContinueSignal();
            case BeginEndBlockStatement s: foreach (var x in s.StatementList.Statements) Run(x, vars); break;
            case DeclareVariableStatement s:
                foreach (var d in s.Declarations)
                {
                    var type = SqlType.FromDataType(d.DataType);
                    vars[d.VariableName.Value.ToLowerInvariant()] = new Variable(type, d.Value == null ? null : Store(Eval(d.Value, vars), type));
                }
                break;
            case SetVariableStatement s:
            {
                if (s.Expression == null) throw new SqlError(40000, "The SQL Server stand-in does not support this SET of a variable.");
                string name = s.Variable.Name.ToLowerInvariant();
                if (!vars.TryGetValue(name, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{s.Variable.Name}\".");
                ScalarExpression e = s.AssignmentKind == AssignmentKind.Equals ? s.Expression : new BinaryExpression
                {
                    FirstExpression = s.Variable, SecondExpression = s.Expression,
                    BinaryExpressionType = s.AssignmentKind switch
                    {
                        AssignmentKind.AddEquals => BinaryExpressionType.Add, AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
                        AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply, AssignmentKind.DivideEquals => BinaryExpressionType.Divide,
                        _ => BinaryExpressionType.Modulo,
                    },
                };
                v.Value = Store(Eval(e, vars), v.Type);
                break;
            }
            case PredicateSetStatement s:
                // Only NOCOUNT takes effect. Other ON/OFF options such as XACT_ABORT or ANSI_NULLS
                // are accepted but change nothing here, unlike SQL Server.
                if (s.Options.HasFlag(SetOptions.NoCount)) session.NoCount = s.IsOn;
                break;
            // These statements do nothing in the stub. SQL Server applies them: SAVE TRANSACTION
            // sets a savepoint that a later ROLLBACK can name, and SET IDENTITY_INSERT ON permits
            // explicit identity values. USE of another database ends in the unsupported-statement
            // error, where SQL Server switches database.
            case SetTransactionIsolationLevelStatement or SaveTransactionStatement or SetCommandStatement or SetIdentityInsertStatement: break;
            case UseStatement s when s.DatabaseName.Value.Equals(Db.Name, StringComparison.OrdinalIgnoreCase): break;
            case BeginTransactionStatement: session.Begin(w); break;
            case CommitTransactionStatement: session.Commit(w); break;
            case RollbackTransactionStatement: session.Rollback(w); break;
            case ReturnStatement s: throw new ReturnSignal(s.Expression == null ? null : (int)SqlType.ToLong(Eval(s.Expression, vars) ?? 0L));
            case PrintStatement s: w.Message(new SqlError(0, SqlType.ToText(Eval(s.Expression, vars) ?? ""), 0), server, info: true); break;
            case RaiseErrorStatement s:
            {
                var args = s.OptionalParameters.Select(p => Eval(p, vars)).ToList();
                string format = SqlType.ToText(Eval(s.FirstParameter, vars) ?? "");
                int n = 0;
                // Only the argument is substituted; width, precision and flags in the placeholder
                // are ignored. SQL Server formats them as printf does, so '%5d' with 3 gives four
                // spaces and 3.
                string msg = Regex.Replace(format, @"%[-+ 0#]*\d*(?:\.\d+)?[sdiuxXoO]", m => n < args.Count ? SqlType.ToText(args[n++] ?? "(null)") : m.Value);
                byte severity = (byte)SqlType.ToLong(Eval(s.SecondParameter, vars) ?? 16L);
                w.Message(new SqlError(severity > 10 ? 50000 : 0, msg, severity, (byte)SqlType.ToLong(Eval(s.ThirdParameter, vars) ?? 1L)), server, info: severity <= 10);
                break;
            }
            case ThrowStatement s:
                throw new SqlError((int)SqlType.ToLong(Eval(s.ErrorNumber, vars)!), SqlType.ToText(Eval(s.Message, vars)!), 16, (byte)SqlType.ToLong(Eval(s.State, vars)!));
            case ExecuteStatement s: RunExecute(s.ExecuteSpecification, vars); break;
            case TruncateTableStatement s:
            {
                string name = s.TableName.BaseIdentifier.Value;
                if (!Db.Tables.ContainsKey(name)) throw Translator.InvalidObject(name);
                Db.Exec($"DELETE FROM {Translator.Q(name)}");
                Db.Exec("DELETE FROM sqlite_sequence WHERE name = $1 COLLATE NOCASE", name);
                break;
            }
            default: Ddl(st, vars); break;
        }
    }

    Cursor Cursor(CursorId id) => session.Cursors.GetValueOrDefault(id.Name.Value) ?? throw new SqlError(16916, $"A cursor with the name '{id.Name.Value}' does not exist.");

    object? Eval(ScalarExpression e, Dictionary<string, Variable> vars)
    {
        var rows = Query(T(vars).Scalar(e), vars);
        return rows[0][0];
    }

    bool Test(BooleanExpression b, Dictionary<string, Variable> vars) => Query(T(vars).Test(b), vars)[0][0] is long l && l == 1;

    /// <summary>A value as a variable of the given type keeps it.</summary>
    static object? Store(object? v, SqlType? t)
    {
        if (v == null || t == null) return v;
        if (t.Kind == TypeKind.Bit) return SqlType.ToLong(v) != 0 ? 1L : 0L;
        if (t.IsInteger) return SqlType.ToLong(v);
        // A decimal variable holds a double here, not rounded to its declared scale. DECLARE @x
        // decimal(5,2) = 1.005 keeps 1.005, where SQL Server stores 1.01.
        if (t.IsNumeric) return (double)SqlType.ToDecimal(v);
        if (t.Kind == TypeKind.Date) return SqlType.FormatDate(SqlType.ParseDate(v)!.Value.Date);
        if (t.Kind == TypeKind.Time) return SqlType.FormatTime(SqlType.ParseDate(v)!.Value.TimeOfDay);
        if (t.IsTemporal) return SqlType.FormatDate(SqlType.ParseDate(v)!.Value);
        if (t.IsString) { string s = SqlType.ToText(v); return t.Length > 0 && s.Length > t.Length ? s[..t.Length] : s; }
        return v;
    }

    List<object?[]> Query(Plan p, Dictionary<string, Variable> vars)
    {
        using var cmd = Db.Command(p.Sql, p.Used.Select(u => new KeyValuePair<string, object?>(Translator.ParamName(u), vars[u].Value)));
        using var r = cmd.ExecuteReader();
        var rows = new List<object?[]>();
        while (r.Read())
        {
            var row = new object?[r.FieldCount];
            r.GetValues(row!);
            for (int i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null;
            rows.Add(row);
        }
        if (p.Columns != null && p.Columns.Count != r.FieldCount) p.Columns = null;
        p.Columns ??= Enumerable.Range(0, r.FieldCount).Select(i => new Col(r.GetName(i), null)).ToList();
        r.Close();
        if (p.CurCmd != Tds.CmdSelect) p.Affected = r.RecordsAffected;
        return rows;
    }

    void Execute(Plan p, Dictionary<string, Variable> vars)
    {
        long count;
        List<object?[]>? rows = null;
        if (p.RowByRow)
        {
            // Each row is read with the variables as the previous rows left them.
            string sql = p.Sql;
            for (count = 0; ; count++)
            {
                p.Sql = $"SELECT * FROM ({sql}) LIMIT 1 OFFSET {count}";
                var row = Query(p, vars);
                if (row.Count == 0) break;
                for (int i = 0; i < p.Assignments!.Count; i++) vars[p.Assignments[i]].Value = Store(row[0][i], vars[p.Assignments[i]].Type);
            }
            p.Sql = sql;
        }
        else if (p.ReturnsRows)
        {
            rows = Query(p, vars);
            count = p.CurCmd == Tds.CmdSelect ? rows.Count : p.Affected;
        }
        else
        {
            using var cmd = Db.Command(p.Sql, p.Used.Select(u => new KeyValuePair<string, object?>(Translator.ParamName(u), vars[u].Value)));
            count = cmd.ExecuteNonQuery();
        }
        session.RowCount = count;
        if (p.InsertTable is { } it && count > 0)
            session.Identity = it.HasIdentity ? (long)Db.Scalar("SELECT last_insert_rowid()")! : null;
        if (p.Assignments != null)
        {
            if (!p.RowByRow && rows!.Count > 0)
                for (int i = 0; i < p.Assignments.Count; i++) vars[p.Assignments[i]].Value = Store(rows[^1][i], vars[p.Assignments[i]].Type);
        }
        else if (rows != null && capture != null && p.CurCmd == Tds.CmdSelect)
        {
            capture.AddRange(rows);
            return;
        }
        else if (rows != null)
        {
            // A value that does not convert must not leave half a row in the response.
            var result = new TdsWriter();
            result.Result(p.Columns!, rows);
            w.Raw(result.ToArray());
        }
        w.Done(DoneToken, session.NoCount ? (ushort)0 : Tds.Count, p.CurCmd, count);
    }

    // ---- EXEC and procedures ----

    void RunExecute(ExecuteSpecification spec, Dictionary<string, Variable> vars)
    {
        switch (spec.ExecutableEntity)
        {
            case ExecutableStringList list:
                Run(string.Concat(list.Strings.Select(s => SqlType.ToText(Eval(s, vars) ?? ""))), new Dictionary<string, Variable>());
                break;
            case ExecutableProcedureReference proc:
                string name = proc.ProcedureReference?.ProcedureReference.Name.BaseIdentifier.Value ?? throw new SqlError(40000, "The SQL Server stand-in does not support EXEC @variable.");
                var args = proc.Parameters.Select(p => (p.Variable?.Name, Value: Eval(p.ParameterValue, vars))).ToList();
                int status = CallProcedure(name, args);
                if (spec.Variable != null) vars[spec.Variable.Name.ToLowerInvariant()].Value = (long)status;
                break;
        }
    }

    /// <summary>INSERT ... EXEC: the rows the procedure or batch selects become the VALUES of the INSERT.</summary>
    void InsertExec(InsertSpecification spec, ExecuteInsertSource source, Dictionary<string, Variable> vars)
    {
        var rows = new List<object?[]>();
        var outer = capture;
        capture = rows;
        try { RunExecute(source.Execute, vars); }
        finally { capture = outer; }
        if (rows.Count == 0)
        {
            session.RowCount = 0;
            w.Done(DoneToken, session.NoCount ? (ushort)0 : Tds.Count, Tds.CmdInsert, 0);
            return;
        }
        var insert = new InsertStatement { InsertSpecification = new InsertSpecification { Target = spec.Target } };
        foreach (var c in spec.Columns) insert.InsertSpecification.Columns.Add(c);
        var values = new ValuesInsertSource();
        var all = new Dictionary<string, Variable>(vars);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = new RowValue();
            for (int j = 0; j < rows[i].Length; j++)
            {
                all[$"@exec_{i}_{j}"] = new Variable(null, rows[i][j]);
                row.ColumnValues.Add(new VariableReference { Name = $"@exec_{i}_{j}" });
            }
            values.RowValues.Add(row);
        }
        insert.InsertSpecification.InsertSource = values;
        Execute(T(all).Insert(insert), all);
    }

    static string Script(TSqlFragment f)
    {
        new Sql170ScriptGenerator().GenerateScript(f, out string s);
        return s;
    }

    /// <summary>MERGE as an upsert: the UPDATE (or DELETE) of the matched rows, then the INSERT of the source rows still unmatched.</summary>
    void Merge(MergeSpecification m, Dictionary<string, Variable> vars)
    {
        // Each action runs as its own statement with its own row count, and the INSERT tests NOT
        // EXISTS against the target as the UPDATE or DELETE left it. So rows deleted as matched
        // are inserted again. SQL Server runs MERGE as one statement, decides matches once and
        // reports one count.
        if (m.Target is not NamedTableReference target) throw new SqlError(40000, "The SQL Server stand-in does not support this MERGE target.");
        string table = Script(target.SchemaObject), alias = "[" + (m.TableAlias ?? target.Alias ?? target.SchemaObject.BaseIdentifier).Value.Replace("]", "]]") + "]";
        string source = Script(m.TableReference), on = Script(m.SearchCondition);
        var sql = new List<string>();
        foreach (var a in m.ActionClauses.OrderBy(a => a.Action is InsertMergeAction))
        {
            if (a.SearchCondition != null || a.Condition == MergeCondition.NotMatchedBySource)
                throw new SqlError(40000, "The SQL Server stand-in supports MERGE with WHEN MATCHED and WHEN NOT MATCHED only.");
            sql.Add(a.Action switch
            {
                UpdateMergeAction u => $"UPDATE {alias} SET {string.Join(", ", u.SetClauses.Select(Script))} FROM {table} AS {alias} INNER JOIN {source} ON {on}",
                DeleteMergeAction => $"DELETE {alias} FROM {table} AS {alias} INNER JOIN {source} ON {on}",
                InsertMergeAction i => $"INSERT INTO {table} ({string.Join(", ", i.Columns.Select(Script))}) SELECT {string.Join(", ", ((ValuesInsertSource)i.Source).RowValues[0].ColumnValues.Select(Script))}"
                    + $" FROM {source} WHERE NOT EXISTS (SELECT 1 FROM {table} AS {alias} WHERE {on})",
                _ => throw new SqlError(40000, "The SQL Server stand-in does not support this MERGE action."),
            });
        }
        Run(string.Join(";\n", sql), vars);
    }

    /// <summary>Runs a stored procedure's body with its parameters; returns its RETURN value.</summary>
    public int CallProcedure(string name, List<(string? Name, object? Value)> args)
    {
        name = Database.BaseName(name);
        if (!Db.Objects.TryGetValue(name, out var o) || o.Type != "P") throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var body = Parse(o.Definition!).Batches.SelectMany(b => b.Statements).OfType<ProcedureStatementBody>().First();
        var vars = new Dictionary<string, Variable>();
        for (int i = 0; i < body.Parameters.Count; i++)
        {
            var p = body.Parameters[i];
            string pname = p.VariableName.Value.ToLowerInvariant();
            var type = SqlType.FromDataType(p.DataType);
            // Arguments left over after the parameters are matched are ignored, and nothing flows
            // back to an OUTPUT argument. SQL Server raises error 8144 for too many arguments and
            // copies OUTPUT values to the caller's variables.
            int at = args.FindIndex(a => pname.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
            if (at < 0 && i < args.Count && args[i].Name == null) at = i;
            object? value = at >= 0 ? args[at].Value : p.Value != null ? Eval(p.Value, vars)
                : throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{p.VariableName.Value}', which was not supplied.");
            vars[pname] = new Variable(type, Store(value, type));
        }
        bool noCount = session.NoCount;
        string saved = text;
        text = o.Definition!;
        try
        {
            InFrame(() => { foreach (var st in body.StatementList.Statements) Run(st, vars); });
            return 0;
        }
        catch (ReturnSignal r) { return r.Value ?? 0; }
        finally { session.NoCount = noCount; text = saved; }
    }

    // ---- DDL ----

    /// <summary>DDL runs in a savepoint so that SQLite and the catalog change together or not at all.</summary>
    void Ddl(TSqlStatement st, Dictionary<string, Variable> vars)
    {
        Db.Exec("SAVEPOINT ddl");
        try
        {
            DdlCore(st, vars);
            Db.Exec("RELEASE ddl");
        }
        catch
        {
            Db.Exec("ROLLBACK TO ddl; RELEASE ddl");
            Db.Reload();
            throw;
        }
    }

    static string Q(string s) => Translator.Q(s);

    void DdlCore(TSqlStatement st, Dictionary<string, Variable> vars)
    {
        switch (st)
        {
            case CreateTableStatement s: CreateTable(s.SchemaObjectName.BaseIdentifier.Value, s.Definition, vars); break;
            case DeclareTableVariableStatement s:
                vars[s.Body.VariableName.Value.ToLowerInvariant()] = new Variable(null) { Table = CreateTable(s.Body.VariableName.Value, s.Body.Definition, vars) };
                break;
            case AlterTableAddTableElementStatement s:
            {
                var t = Table(s.SchemaObjectName);
                foreach (var cd in s.Definition.ColumnDefinitions)
                {
                    if (t.Find(cd.ColumnIdentifier.Value) != null)
                        throw new SqlError(2705, $"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{t.Name}' is specified more than once.");
                    var col = Column(cd, t, vars);
                    // An identity column added by ALTER TABLE is a plain column here and gets no
                    // values. SQL Server numbers existing and new rows from its seed and
                    // increment.
                    col.Identity = false;
                    Db.Exec($"ALTER TABLE {Q(t.Name)} ADD COLUMN {Q(col.Name)} {col.Type.Affinity}");
                    t.Columns.Add(col);
                    if (col.DefaultSql != null && (!col.Nullable || cd.DefaultConstraint.WithValues)) Db.Exec($"UPDATE {Q(t.Name)} SET {Q(col.Name)} = {col.DefaultSql}");
                    foreach (var u in cd.Constraints.OfType<UniqueConstraintDefinition>())
                        Db.Exec($"CREATE UNIQUE INDEX {Q(u.ConstraintIdentifier?.Value ?? $"UQ__{t.Name}__{col.Name}")} ON {Q(t.Name)} ({Q(col.Name)})");
                }
                TableConstraints(t, s.Definition.TableConstraints, vars, create: false);
                Db.SaveTable(t);
                break;
            }
            case AlterTableDropTableElementStatement s:
            {
                var t = Table(s.SchemaObjectName);
                foreach (var el in s.AlterTableDropTableElements)
                {
                    string name = el.Name.Value;
                    if (el.TableElementType == TableElementType.Column)
                    {
                        var col = t.Find(name) ?? throw new SqlError(4924, $"ALTER TABLE DROP COLUMN failed because column '{name}' does not exist in table '{t.Name}'.");
                        Db.Exec($"ALTER TABLE {Q(t.Name)} DROP COLUMN {Q(col.Name)}");
                        t.Columns.Remove(col);
                    }
                    else if (t.Columns.Find(c => name.Equals(c.DefaultName, StringComparison.OrdinalIgnoreCase)) is { } dc) dc.Default = dc.DefaultSql = dc.DefaultName = null;
                    else if (IndexExists(name)) Db.Exec($"DROP INDEX {Q(name)}");
                    else if (!Db.RemoveObject(name) && !el.IsIfExists) throw new SqlError(3728, $"'{name}' is not a constraint.");
                }
                Db.SaveTable(t);
                break;
            }
            case AlterTableAlterColumnStatement s:
            {
                var t = Table(s.SchemaObjectName);
                var col = t.Find(s.ColumnIdentifier.Value) ?? throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{s.ColumnIdentifier.Value}' does not exist in table '{t.Name}'.");
                // Only the type in the catalog changes. Stored values are not converted, and NULL
                // or NOT NULL in the statement is not applied. SQL Server converts each value and
                // enforces the nullability given.
                if (s.DataType != null) col.Type = SqlType.FromDataType(s.DataType);
                Db.SaveTable(t);
                break;
            }
            case CreateIndexStatement s:
            {
                var t = Db.Tables.GetValueOrDefault(s.OnName.BaseIdentifier.Value)
                    ?? throw new SqlError(1088, $"Cannot find the object \"{s.OnName.BaseIdentifier.Value}\" because it does not exist or you do not have permissions.");
                string cols = string.Join(", ", s.Columns.Select(c => Q(c.Column.MultiPartIdentifier.Identifiers[^1].Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")));
                string where = s.FilterPredicate == null ? "" : " WHERE " + T(vars).TablePredicate(s.FilterPredicate, t);
                try { Db.Exec($"CREATE {(s.Unique ? "UNIQUE " : "")}INDEX {Q(s.Name.Value)} ON {Q(t.Name)} ({cols}){where}"); }
                catch (SqliteException e) when (e.Message.Contains("already exists"))
                {
                    throw new SqlError(1913, $"The operation failed because an index or statistics with name '{s.Name.Value}' already exists on table '{t.Name}'.");
                }
                break;
            }
            case DropIndexStatement s:
                foreach (var c in s.DropIndexClauses)
                {
                    string name = c is DropIndexClause d ? d.Index.Value : ((BackwardsCompatibleDropIndexClause)c).Index.BaseIdentifier.Value;
                    if (IndexExists(name)) Db.Exec($"DROP INDEX {Q(name)}");
                    else if (!s.IsIfExists) throw new SqlError(3701, $"Cannot drop the index '{name}', because it does not exist or you do not have permission.");
                }
                break;
            case DropTableStatement s:
                foreach (var o in s.Objects)
                {
                    string name = o.BaseIdentifier.Value;
                    if (session.Temp.Remove(name, out var temp))
                    {
                        Db.Exec($"DROP TABLE temp.{Q(temp.SqliteName)}");
                        continue;
                    }
                    if (!Db.Tables.ContainsKey(name))
                    {
                        if (s.IsIfExists) continue;
                        throw new SqlError(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
                    }
                    Db.Exec($"DROP TABLE {Q(Db.Tables[name].Name)}");
                    Db.DropTable(name);
                }
                break;
            case ProcedureStatementBody s:
            {
                string name = s.ProcedureReference.Name.BaseIdentifier.Value;
                if (s is CreateProcedureStatement && Db.Objects.ContainsKey(name))
                    throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
                Db.SetObject(name, "P", null, text);
                break;
            }
            case DropProcedureStatement s:
                foreach (var o in s.Objects)
                    if (!Db.RemoveObject(o.BaseIdentifier.Value) && !s.IsIfExists)
                        throw new SqlError(3701, $"Cannot drop the procedure '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.");
                break;
            default: throw new SqlError(40000, $"The SQL Server stand-in does not support {st.GetType().Name}.");
        }
    }

    bool IndexExists(string name) => Db.Scalar("SELECT count(*) FROM sqlite_master WHERE type = 'index' AND name = $1 COLLATE NOCASE", name) is long n && n > 0;

    TableInfo Table(SchemaObjectName n) => Db.Tables.GetValueOrDefault(n.BaseIdentifier.Value)
        ?? throw new SqlError(4902, $"Cannot find the object \"{n.BaseIdentifier.Value}\" because it does not exist or you do not have permissions.");

    ColumnInfo Column(ColumnDefinition cd, TableInfo t, Dictionary<string, Variable> vars)
    {
        if (cd.DataType == null) throw new SqlError(40000, "The SQL Server stand-in does not support computed columns.");
        bool pk = cd.Constraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey);
        var col = new ColumnInfo
        {
            Name = cd.ColumnIdentifier.Value, Type = SqlType.FromDataType(cd.DataType), Identity = cd.IdentityOptions != null,
            Nullable = !pk && cd.IdentityOptions == null && !cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable),
        };
        if (cd.DefaultConstraint != null) SetDefault(col, t, cd.DefaultConstraint, vars);
        return col;
    }

    void SetDefault(ColumnInfo col, TableInfo t, DefaultConstraintDefinition d, Dictionary<string, Variable> vars)
    {
        new Sql170ScriptGenerator().GenerateScript(d.Expression, out string script);
        col.Default = script;
        col.DefaultSql = Translator.Coerce(T(vars).Expr(d.Expression, null, out var type), type, col.Type);
        col.DefaultName = d.ConstraintIdentifier?.Value ?? $"DF__{t.Name}__{col.Name}";
    }

    /// <summary>A table; a #temp table or a table variable (@name) is a temporary SQLite table that the running batch or procedure drops.</summary>
    TableInfo CreateTable(string name, TableDefinition def, Dictionary<string, Variable> vars)
    {
        // A ##global table is private to its session here, like a #table. SQL Server shows
        // ##tables to every session.
        bool temp = name[0] is '#' or '@';
        if (temp ? session.Temp.ContainsKey(name) : Db.Tables.ContainsKey(name)) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        // A table variable is a SQLite temporary table inside any open savepoint, so ROLLBACK
        // undoes its rows here. SQL Server leaves table variables untouched by a rollback.
        var t = new TableInfo { Name = name, SqliteName = name[0] == '@' ? $"{name}#{Interlocked.Increment(ref tableVariables)}" : name };
        var defs = new List<string>();
        bool identity = def.ColumnDefinitions.Any(c => c.IdentityOptions != null);
        foreach (var cd in def.ColumnDefinitions)
        {
            var col = Column(cd, t, vars);
            t.Columns.Add(col);
            var keys = cd.Constraints.OfType<UniqueConstraintDefinition>().ToList();
            // SQLite numbers rows itself only in an INTEGER PRIMARY KEY: the identity takes that
            // place, and any other primary key becomes a unique one.
            defs.Add(col.Identity ? $"{Q(col.Name)} INTEGER PRIMARY KEY AUTOINCREMENT"
                : $"{Q(col.Name)} {col.Type.Affinity}" + (col.Nullable ? "" : " NOT NULL")
                  + (keys.Any(k => k.IsPrimaryKey) && !identity ? " PRIMARY KEY" : keys.Count > 0 ? " UNIQUE" : ""));
        }
        foreach (var u in def.TableConstraints.OfType<UniqueConstraintDefinition>())
        {
            var cols = u.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList();
            if (u.IsPrimaryKey && identity && cols.Count == 1 && t.Find(cols[0])?.Identity == true) continue;
            if (u.IsPrimaryKey) foreach (var c in cols) if (t.Find(c) is { } pc) pc.Nullable = false;
            defs.Add($"{(u.IsPrimaryKey && !identity ? "PRIMARY KEY" : "UNIQUE")} ({string.Join(", ", cols.Select(Q))})");
        }
        Db.Exec($"CREATE {(temp ? "TEMP " : "")}TABLE {Q(t.SqliteName)} ({string.Join(", ", defs)})");
        if (temp)
        {
            frame.Add(t);
            if (name[0] == '#') session.Temp[name] = t;
            return t;
        }
        Db.Tables[name] = t;
        TableConstraints(t, def.TableConstraints, vars, create: true);
        foreach (var cd in def.ColumnDefinitions)
            foreach (var fk in cd.Constraints.OfType<ForeignKeyConstraintDefinition>())
                Db.SetObject(fk.ConstraintIdentifier?.Value ?? $"FK__{name}__{cd.ColumnIdentifier.Value}", "F", name, fk.ReferenceTableName.BaseIdentifier.Value);
        Db.SaveTable(t);
        return t;
    }

    /// <summary>DEFAULT ... FOR and FOREIGN KEY go to the catalog; PRIMARY KEY and UNIQUE added later become unique indexes.</summary>
    void TableConstraints(TableInfo t, IList<ConstraintDefinition> constraints, Dictionary<string, Variable> vars, bool create)
    {
        foreach (var c in constraints)
            switch (c)
            {
                case DefaultConstraintDefinition d:
                    var col = t.Find(d.Column.Value) ?? throw new SqlError(1752, $"Column '{d.Column.Value}' in table '{t.Name}' is invalid for creating a default constraint.");
                    if (col.DefaultName != null) throw new SqlError(1781, "Column already has a DEFAULT bound to it.");
                    SetDefault(col, t, d, vars);
                    break;
                case ForeignKeyConstraintDefinition fk:
                    // Foreign keys are only recorded in the catalog and never checked. SQL Server
                    // rejects rows without a matching referenced row, and it refuses to drop a
                    // referenced table.
                    Db.SetObject(fk.ConstraintIdentifier?.Value ?? $"FK__{t.Name}__{fk.Columns[0].Value}", "F", t.Name, fk.ReferenceTableName.BaseIdentifier.Value);
                    break;
                case UniqueConstraintDefinition u when !create:
                    string name = u.ConstraintIdentifier?.Value ?? $"UQ__{t.Name}__{u.Columns[0].Column.MultiPartIdentifier.Identifiers[^1].Value}";
                    Db.Exec($"CREATE UNIQUE INDEX {Q(name)} ON {Q(t.Name)} ({string.Join(", ", u.Columns.Select(x => Q(x.Column.MultiPartIdentifier.Identifiers[^1].Value)))})");
                    break;
            }
    }
}

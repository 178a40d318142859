// Stand-in for SQL Server (not the real product): runs T-SQL on SQLite. Each statement is parsed with
// ScriptDom and rewritten into SQLite SQL; stored procedures are kept as parsed bodies and interpreted
// (DECLARE, SET, IF/ELSE, WHILE, RETURN, BEGIN/END, SELECT/INSERT/UPDATE/DELETE).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

class TsqlError : Exception { public int Number; public TsqlError(int n, string m) : base(m) { Number = n; } }
class ReturnSignal : Exception { }
interface IOut { void Result(string[] names, string[] decls, List<object[]> rows); void Done(Ctx c, byte cmd, long count); }
class NullOut : IOut { public void Result(string[] n, string[] d, List<object[]> r) { } public void Done(Ctx c, byte cmd, long n) { } }
class Session { public object Identity; }
class Ctx
{
    public Session S; public IOut Out; public bool InProc, NoCount; public long RowCount; public int? Return;
    public Dictionary<string, object> Vars = new();
    public Ctx(Session s, IOut o) { S = s; Out = o; }
}
record Param(string Name, object Value, bool Output, Col Type);

class Engine
{
    readonly SqliteConnection db = new("Data Source=:memory:");
    readonly Dictionary<string, ProcedureStatementBody> procs = new();
    readonly HashSet<string> idTables = new(StringComparer.OrdinalIgnoreCase);

    public Engine()
    {
        db.Open();
        // SQL Server's default collation: case-insensitive, trailing spaces ignored.
        db.CreateCollation("TSQL", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        db.CreateFunction<object, object, object>("tsql_add", Fn.Add);
        db.CreateFunction<object, object, object, object>("tsql_convert", Fn.Conv);
        db.CreateFunction<object, object, object, object>("tsql_datediff", Fn.DateDiff);
        db.CreateFunction<object, object, object, object>("tsql_dateadd", Fn.DateAdd);
    }

    static TSqlScript Parse(string sql)
    {
        var s = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errs);
        if (errs.Count > 0) throw new TsqlError(102, $"Line {errs[0].Line}: {errs[0].Message}");
        return s;
    }

    public void RunScript(string sql) => RunBatch(sql, new Ctx(new Session(), new NullOut()));

    public void RunBatch(string sql, Ctx c)
    {
        // The try spans every batch, so a RETURN here ends the whole script. SQL Server's RETURN
        // leaves only the current batch and still runs the batches after GO.
        try { foreach (var b in Parse(sql).Batches) foreach (var st in b.Statements) Exec(st, c); }
        catch (ReturnSignal) { }
    }

    static string Key(string name) => name.Split('.').Last().Trim('[', ']', '"').ToLowerInvariant();
    static string VarKey(string n) => (n.StartsWith('@') ? n : "@" + n).ToLowerInvariant();

    // An RPC: sp_executesql (statement, declarations, then the named values) or a stored procedure.
    public int RunRpc(string name, List<Param> ps, Ctx c)
    {
        var key = Key(name);
        if (key == "sp_executesql")
        {
            // The values, and any variables the statement declares, land in the caller's Ctx. SQL
            // Server gives sp_executesql a scope of its own.
            foreach (var p in ps.Skip(2)) c.Vars[VarKey(p.Name)] = p.Value;
            RunBatch(Fn.ToStr(ps[0].Value), c);
            return 0;
        }
        if (!procs.TryGetValue(key, out var body)) throw new TsqlError(2812, $"Could not find stored procedure '{name}'.");
        foreach (var pp in body.Parameters) c.Vars[pp.VariableName.Value.ToLowerInvariant()] = pp.Value == null ? null : Eval(pp.Value, c);
        var given = ps.Select((p, i) => VarKey(string.IsNullOrEmpty(p.Name) ? body.Parameters[i].VariableName.Value : p.Name)).ToList();
        for (int i = 0; i < ps.Count; i++) c.Vars[given[i]] = ps[i].Value;
        foreach (var pp in body.Parameters)
            if (pp.Value == null && !given.Contains(pp.VariableName.Value.ToLowerInvariant()))
                throw new TsqlError(201, $"Procedure or function '{name}' expects parameter '{pp.VariableName.Value}', which was not supplied.");
        try { foreach (var st in body.StatementList.Statements) Exec(st, c); }
        catch (ReturnSignal) { }
        return c.Return ?? 0;
    }

    void Exec(TSqlStatement s, Ctx c)
    {
        try { Run(s, c); }
        catch (SqliteException e) { throw new TsqlError(e.SqliteErrorCode == 19 ? 2627 : 50000, $"Line {s.StartLine}: {e.Message}"); }
    }

    void Run(TSqlStatement s, Ctx c)
    {
        switch (s)
        {
            case SelectStatement sel when sel.QueryExpression is QuerySpecification q && q.SelectElements.Any(e => e is SelectSetVariable):
                using (var cmd = Cmd(Tr.Sql(sel, c), c))
                using (var r = cmd.ExecuteReader())
                {
                    var sets = q.SelectElements.Cast<SelectSetVariable>().ToList(); long n = 0;
                    while (r.Read()) { n++; for (int i = 0; i < sets.Count; i++) c.Vars[sets[i].Variable.Name.ToLowerInvariant()] = Fn.N(r.GetValue(i)); }
                    c.RowCount = n;
                }
                break;
            case SelectStatement sel: Query(Tr.Sql(sel, c), c); break;
            case InsertStatement ins:
                NonQuery(s, c, 0xC3);
                if (ins.InsertSpecification.Target is NamedTableReference t && idTables.Contains(t.SchemaObject.BaseIdentifier.Value))
                    c.S.Identity = Scalar("SELECT last_insert_rowid()", c);
                break;
            case UpdateStatement: NonQuery(s, c, 0xC5); break;
            case DeleteStatement: NonQuery(s, c, 0xC4); break;
            case CreateTableStatement ct: CreateTable(ct, c); break;
            case CreateViewStatement cv: Sql($"CREATE VIEW {Tr.Q(cv.SchemaObjectName.BaseIdentifier.Value)} AS {Tr.Sql(cv.SelectStatement, c)}", c); break;
            case ProcedureStatementBody pb: procs[Key(pb.ProcedureReference.Name.BaseIdentifier.Value)] = pb; break;
            case DeclareVariableStatement d:
                foreach (var v in d.Declarations) c.Vars[v.VariableName.Value.ToLowerInvariant()] = v.Value == null ? null : Eval(v.Value, c);
                break;
            case SetVariableStatement sv: c.Vars[sv.Variable.Name.ToLowerInvariant()] = Eval(sv.Expression, c); break;
            case PredicateSetStatement ps: if ((ps.Options & SetOptions.NoCount) != 0) c.NoCount = ps.IsOn; break;
            case IfStatement i:
                if (Cond(i.Predicate, c)) Exec(i.ThenStatement, c); else if (i.ElseStatement != null) Exec(i.ElseStatement, c);
                break;
            case WhileStatement w: while (Cond(w.Predicate, c)) Exec(w.Statement, c); break;
            case BeginEndBlockStatement b: foreach (var x in b.StatementList.Statements) Exec(x, c); break;
            case ReturnStatement rt: c.Return = rt.Expression == null ? 0 : (int)(Fn.ToLong(Eval(rt.Expression, c)) ?? 0); throw new ReturnSignal();
            case ExecuteStatement ex when ex.ExecuteSpecification.ExecutableEntity is ExecutableProcedureReference pr && pr.ProcedureReference.ProcedureReference != null:
            {
                var pn = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
                if (!procs.TryGetValue(Key(pn), out var body)) throw new TsqlError(2812, $"Could not find stored procedure '{pn}'.");
                string Name(int i) => pr.Parameters[i].Variable?.Name ?? body.Parameters[i].VariableName.Value;
                var inner = new Ctx(c.S, c.Out) { InProc = true };
                RunRpc(pn, pr.Parameters.Select((a, i) => new Param(Name(i), Eval(a.ParameterValue, c), a.IsOutput, null)).ToList(), inner);
                for (int i = 0; i < pr.Parameters.Count; i++)
                    if (pr.Parameters[i].IsOutput && pr.Parameters[i].ParameterValue is VariableReference v) c.Vars[v.Name.ToLowerInvariant()] = inner.Vars[VarKey(Name(i))];
                break;
            }
            case DropTableStatement dt: foreach (var o in dt.Objects) Sql($"DROP TABLE IF EXISTS {Tr.Q(o.BaseIdentifier.Value)}", c); break;
            case DropViewStatement dv: foreach (var o in dv.Objects) Sql($"DROP VIEW IF EXISTS {Tr.Q(o.BaseIdentifier.Value)}", c); break;
            case DropProcedureStatement dp: foreach (var o in dp.Objects) procs.Remove(Key(o.BaseIdentifier.Value)); break;
            // These run as no-ops. Transactions never roll anything back, no index is built and
            // PRINT output is dropped. Explicit values go into an identity column whether or not
            // IDENTITY_INSERT is ON.
            case SetIdentityInsertStatement or UseStatement or PrintStatement or TransactionStatement or SetCommandStatement
                or SetTransactionIsolationLevelStatement or CreateIndexStatement: break;
            default: throw new TsqlError(40000, $"Line {s.StartLine}: the SQL Server stand-in does not run {s.GetType().Name}.");
        }
    }

    SqliteCommand Cmd(string sql, Ctx c)
    {
        var cmd = db.CreateCommand(); cmd.CommandText = sql;
        foreach (var kv in c.Vars) if (sql.Contains(kv.Key, StringComparison.Ordinal)) cmd.Parameters.AddWithValue(kv.Key, Fn.ToDb(kv.Value));
        return cmd;
    }
    void Sql(string sql, Ctx c) { using var cmd = Cmd(sql, c); cmd.ExecuteNonQuery(); }
    object Scalar(string sql, Ctx c) { using var cmd = Cmd(sql, c); return Fn.N(cmd.ExecuteScalar()); }
    object Eval(ScalarExpression e, Ctx c) => Scalar("SELECT " + Tr.Sql(e, c), c);
    bool Cond(BooleanExpression e, Ctx c) => Fn.ToLong(Scalar($"SELECT CASE WHEN {Tr.Sql(e, c)} THEN 1 ELSE 0 END", c)) == 1;

    void NonQuery(TSqlStatement s, Ctx c, byte cmdType)
    {
        using var cmd = Cmd(Tr.Sql(s, c), c);
        c.RowCount = cmd.ExecuteNonQuery();
        c.Out.Done(c, cmdType, c.RowCount);
    }

    void Query(string sql, Ctx c)
    {
        using var cmd = Cmd(sql, c);
        using var r = cmd.ExecuteReader();
        int n = r.FieldCount; var names = new string[n]; var decls = new string[n];
        for (int i = 0; i < n; i++) { names[i] = r.GetName(i); try { decls[i] = r.GetDataTypeName(i); } catch (Exception) { } }
        var rows = new List<object[]>();
        while (r.Read()) { var v = new object[n]; for (int i = 0; i < n; i++) v[i] = Fn.N(r.GetValue(i)); rows.Add(v); }
        c.RowCount = rows.Count;
        c.Out.Result(names, decls, rows);
        c.Out.Done(c, 0xC1, rows.Count);
    }

    // CREATE TABLE: declared types become names that both give SQLite the right affinity and tell the TDS
    // side how to send the column (see Col.For); IDENTITY becomes INTEGER PRIMARY KEY AUTOINCREMENT with its seed.
    void CreateTable(CreateTableStatement ct, Ctx c)
    {
        string name = ct.SchemaObjectName.BaseIdentifier.Value; var def = ct.Definition; var parts = new List<string>(); long? seed = null;
        bool ident = def.ColumnDefinitions.Any(d => d.IdentityOptions != null);
        foreach (var cd in def.ColumnDefinitions)
        {
            var sb = new StringBuilder(Tr.Q(cd.ColumnIdentifier.Value));
            if (cd.IdentityOptions != null)
            {
                parts.Add(sb.Append(" INTEGER PRIMARY KEY AUTOINCREMENT").ToString());
                // Only the seed is used. The IDENTITY increment is ignored, so values step by 1.
                seed = cd.IdentityOptions.IdentitySeed == null ? 1 : Fn.ToLong(Eval(cd.IdentityOptions.IdentitySeed, c)) ?? 1;
                continue;
            }
            sb.Append(' ').Append(TypeName(cd.DataType, out bool text)).Append(text ? " COLLATE TSQL" : "");
            foreach (var k in cd.Constraints)
            {
                if (k is NullableConstraintDefinition nc && !nc.Nullable) sb.Append(" NOT NULL");
                if (k is UniqueConstraintDefinition u) sb.Append(u.IsPrimaryKey && !ident ? " PRIMARY KEY" : " UNIQUE");
            }
            if (cd.DefaultConstraint != null) sb.Append(" DEFAULT (").Append(Tr.Sql(cd.DefaultConstraint.Expression, c)).Append(')');
            parts.Add(sb.ToString());
        }
        foreach (var k in def.TableConstraints.OfType<UniqueConstraintDefinition>())
            parts.Add((k.IsPrimaryKey && !ident ? "PRIMARY KEY (" : "UNIQUE (")
                + string.Join(", ", k.Columns.Select(x => Tr.Q(x.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
        Sql($"CREATE TABLE {Tr.Q(name)} ({string.Join(", ", parts)})", c);
        if (seed != null)
        {
            idTables.Add(name);
            Sql($"INSERT INTO sqlite_sequence(name, seq) VALUES ({Tr.Lit(name)}, {seed - 1})", c);
        }
    }

    static string TypeName(DataTypeReference dt, out bool text)
    {
        text = false;
        var ps = (dt as ParameterizedDataTypeReference)?.Parameters;
        switch (dt.Name.BaseIdentifier.Value.ToLowerInvariant())
        {
            case "int": case "smallint": case "tinyint": return "int";
            case "bigint": return "bigint";
            case "bit": return "bit";
            case "decimal": case "numeric": return $"decimal_{(ps?.Count > 0 ? ps[0].Value : "18")}_{(ps?.Count > 1 ? ps[1].Value : "0")}";
            case "money": case "smallmoney": return "decimal_19_4";
            case "float": case "real": return "float";
            case "datetime": case "smalldatetime": case "datetime2": case "date": return "datetime";
            case "binary": case "varbinary": case "image": return "varbinary";
            // Text types lose their length here, so over-long values are stored whole instead of
            // failing with SQL Server's truncation error.
            default: text = true; return "nvarchar";
        }
    }
}

// Rewrites one T-SQL fragment into SQLite SQL: copies its tokens, replacing the nodes that differ.
class Tr : TSqlFragmentVisitor
{
    const string Now = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", NowUtc = "strftime('%Y-%m-%d %H:%M:%f', 'now')";
    readonly IList<TSqlParserToken> tk; readonly Ctx c;
    readonly Dictionary<int, List<TSqlFragment>> at = new(); readonly Dictionary<TSqlFragment, int> ord = new();

    Tr(Ctx ctx, TSqlFragment root) { c = ctx; tk = root.ScriptTokenStream; root.Accept(this); }
    public static string Sql(TSqlFragment f, Ctx c) => new Tr(c, f).E(f);
    public static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    public static string Lit(object v) => v == null ? "NULL" : v is string s ? "'" + s.Replace("'", "''") + "'" : Convert.ToString(v, CultureInfo.InvariantCulture);

    public override void Visit(TSqlFragment n)
    {
        ord[n] = ord.Count;
        if (n.FirstTokenIndex >= 0 && Special(n))
        {
            if (!at.TryGetValue(n.FirstTokenIndex, out var l)) at[n.FirstTokenIndex] = l = new();
            l.Add(n);
        }
    }

    static bool Special(TSqlFragment n) => n switch
    {
        BinaryExpression b => b.BinaryExpressionType == BinaryExpressionType.Add,
        QuerySpecification q => q.TopRowFilter != null,
        FunctionCall or ConvertCall or CastCall or TryConvertCall or TryCastCall or LeftFunctionCall or RightFunctionCall
            or GlobalVariableExpression or ParameterlessCall or NamedTableReference or TopRowFilter or SelectSetVariable or SelectScalarExpression => true,
        _ => false
    };

    string E(TSqlFragment n)
    {
        if (!Special(n)) return W(n);
        switch (n)
        {
            case BinaryExpression b: return $"tsql_add({E(b.FirstExpression)}, {E(b.SecondExpression)})";
            // TOP becomes a LIMIT on its expression alone, so PERCENT and WITH TIES have no
            // effect.
            case QuerySpecification q: return W(q) + " LIMIT " + E(q.TopRowFilter.Expression);
            case TopRowFilter: return "";
            case SelectScalarExpression s: // named as SQL Server names it: the alias, else the column as written, else no name
                return E(s.Expression) + " AS " + Q(s.ColumnName?.Value ?? (s.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.Last().Value ?? "");
            case SelectSetVariable sv: return E(sv.Expression);
            case FunctionCall f: return Func(f);
            case ConvertCall cv: return Conv(cv.DataType, cv.Parameter, cv.Style);
            case TryConvertCall tc: return Conv(tc.DataType, tc.Parameter, tc.Style);
            case CastCall cc: return Conv(cc.DataType, cc.Parameter, null);
            case TryCastCall tc: return Conv(tc.DataType, tc.Parameter, null);
            case LeftFunctionCall lf: return $"substr({E(lf.Parameters[0])}, 1, {E(lf.Parameters[1])})";
            case RightFunctionCall rf: return $"substr({E(rf.Parameters[0])}, -({E(rf.Parameters[1])}))";
            case ParameterlessCall p: return p.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? Now : "'dbo'";
            case NamedTableReference t: return Q(t.SchemaObject.BaseIdentifier.Value) + (t.Alias != null ? " " + Q(t.Alias.Value) : "");
            case GlobalVariableExpression g:
                // Here @@ERROR and @@TRANCOUNT are 0 and any other global variable is NULL.
                return g.Name.ToLowerInvariant() switch
                {
                    "@@identity" => Lit(c.S.Identity), "@@rowcount" => c.RowCount.ToString(), "@@error" or "@@trancount" => "0", _ => "NULL"
                };
        }
        return W(n);
    }

    string Conv(DataTypeReference dt, ScalarExpression v, ScalarExpression style) =>
        $"tsql_convert({Lit(W(dt).Replace(" ", "").ToLowerInvariant())}, {E(v)}, {(style == null ? "NULL" : E(style))})";

    string Func(FunctionCall f)
    {
        var a = f.Parameters; string A(int i) => E(a[i]);
        switch (f.FunctionName.Value.ToLowerInvariant())
        {
            case "getdate": case "sysdatetime": return Now;
            case "getutcdate": case "sysutcdatetime": return NowUtc;
            case "isnull": return $"ifnull({A(0)}, {A(1)})";
            case "len": return $"length(rtrim({A(0)}))";
            case "substring": return $"substr({A(0)}, {A(1)}, {A(2)})";
            // A third CHARINDEX argument, the start position, is dropped, so the search begins at
            // the first character.
            case "charindex": return $"instr({A(1)}, {A(0)})";
            case "datediff": return $"tsql_datediff({Lit(W(a[0]).Trim())}, {A(1)}, {A(2)})";
            case "dateadd": return $"tsql_dateadd({Lit(W(a[0]).Trim())}, {A(1)}, {A(2)})";
            // SCOPE_IDENTITY and @@IDENTITY both give the session's last identity here, so an
            // insert inside a called procedure changes both. SQL Server limits SCOPE_IDENTITY to
            // the current scope.
            case "scope_identity": return Lit(c.S.Identity);
            default: return W(f);
        }
    }

    // Copies the tokens of n, emitting the special nodes inside it through E.
    string W(TSqlFragment n)
    {
        var sb = new StringBuilder();
        for (int i = n.FirstTokenIndex; i <= n.LastTokenIndex;)
        {
            TSqlFragment best = null;
            if (at.TryGetValue(i, out var l))
                foreach (var x in l)
                    if (x != n && x.LastTokenIndex <= n.LastTokenIndex && (x.FirstTokenIndex > n.FirstTokenIndex || x.LastTokenIndex < n.LastTokenIndex || ord[x] > ord[n])
                        && (best == null || x.LastTokenIndex > best.LastTokenIndex)) best = x;
            if (best != null) { sb.Append(' ').Append(E(best)).Append(' '); i = best.LastTokenIndex + 1; }
            else sb.Append(Tok(tk[i++]));
        }
        return sb.ToString();
    }

    static string Tok(TSqlParserToken t) => t.TokenType switch
    {
        TSqlTokenType.WhiteSpace => t.Text.Replace('\u00A0', ' '),
        TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment => " ",
        TSqlTokenType.QuotedIdentifier when t.Text[0] == '[' => Q(t.Text[1..^1].Replace("]]", "]")),
        TSqlTokenType.UnicodeStringLiteral => t.Text[1..],
        TSqlTokenType.Variable => t.Text.ToLowerInvariant(),
        _ => t.Text
    };
}

// Values and the T-SQL functions registered in SQLite. Datetimes are kept as text 'yyyy-MM-dd HH:mm:ss.fff'.
static class Fn
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    static readonly string[] Fmts = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyyMMdd" };
    public static object N(object v) => v is DBNull ? null : v;
    public static string Fmt(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", IC);

    public static object ToDb(object v) => v switch
    {
        null => DBNull.Value, DateTime d => Fmt(d), bool b => b ? 1L : 0L, Guid g => g.ToString(), decimal m => (double)m, char ch => ch.ToString(), _ => v
    };

    public static DateTime? ToDate(object v, long style = -1)
    {
        v = N(v);
        if (v == null) return null;
        if (v is DateTime d) return d;
        var s = Convert.ToString(v, IC).Trim();
        if (s == "") return new DateTime(1900, 1, 1);
        if (style is 103 or 104 or 105 && DateTime.TryParseExact(s, new[] { "d/M/yyyy", "d.M.yyyy", "d-M-yyyy", "d/M/yyyy HH:mm:ss" }, IC, 0, out var r)) return r;
        if (DateTime.TryParseExact(s, Fmts, IC, 0, out r) || DateTime.TryParse(s, IC, 0, out r)) return r;
        return null;
    }

    public static long? ToLong(object v)
    {
        switch (N(v))
        {
            case null: return null;
            case long l: return l;
            case double d: return (long)d;
            case bool b: return b ? 1 : 0;
            case string s:
                s = s.Trim();
                if (s == "") return 0;
                if (long.TryParse(s, NumberStyles.Integer, IC, out var x)) return x;
                if (double.TryParse(s, NumberStyles.Float, IC, out var y)) return (long)y;
                return null;
            case IConvertible c: try { return c.ToInt64(IC); } catch (Exception) { return null; }
            default: return null;
        }
    }

    public static decimal? ToDec(object v)
    {
        switch (N(v))
        {
            case null: return null;
            case string s: s = s.Trim(); return s == "" ? 0 : decimal.TryParse(s, NumberStyles.Float, IC, out var m) ? m : null;
            case IConvertible c: try { return c.ToDecimal(IC); } catch (Exception) { return null; }
            default: return null;
        }
    }

    public static double? ToDouble(object v) => N(v) is double d ? d : (double?)ToDec(v);

    public static string ToStr(object v) => N(v) switch
    {
        null => null, string s => s, DateTime d => Fmt(d), bool b => b ? "1" : "0", byte[] bs => Encoding.UTF8.GetString(bs),
        var o => Convert.ToString(o, IC)
    };

    static Exception Fail(object v, string t) => new Exception($"Conversion failed when converting the value '{ToStr(v)}' to data type {t}.");

    // '+': joins two strings, otherwise adds (a string beside a number is read as a number, as SQL Server does).
    public static object Add(object a, object b)
    {
        a = N(a); b = N(b);
        if (a == null || b == null) return null;
        if (a is string sa && b is string sb) return sa + sb;
        // Datetimes are text here, so adding a number to a datetime fails with a conversion error.
        // SQL Server adds that many days instead.
        object Num(object v) => v is not string s ? v : long.TryParse(s.Trim(), NumberStyles.Integer, IC, out var l) ? (object)l
            : double.TryParse(s.Trim(), NumberStyles.Float, IC, out var d) ? d : throw Fail(s, "int");
        a = Num(a); b = Num(b);
        if (a is long x && b is long y) return x + y;
        return Convert.ToDouble(a, IC) + Convert.ToDouble(b, IC);
    }

    // CONVERT/CAST: type is the target type as written, e.g. "varchar(10)"; style as in CONVERT's third argument.
    public static object Conv(object type, object v, object style)
    {
        v = N(v);
        if (v == null) return null;
        var t = ((string)type).ToLowerInvariant(); int p = t.IndexOf('('); var bt = p < 0 ? t : t[..p];
        var args = p < 0 ? Array.Empty<string>() : t[(p + 1)..^1].Split(',');
        long st = ToLong(style) ?? -1;
        switch (bt)
        {
            case "varchar": case "nvarchar": case "char": case "nchar": case "text": case "ntext":
                int len = args.Length == 0 ? 30 : int.TryParse(args[0], out var n) ? n : int.MaxValue;
                var s = st >= 0 && v is string vs && Regex.IsMatch(vs, @"^\d{4}-\d{2}-\d{2}") && ToDate(vs) is DateTime d ? DateStyle(d, st) : ToStr(v);
                return s.Length > len ? s[..len] : s;
            // A string with a fraction such as '1.5' becomes 1 here through ToLong's double
            // fallback, while SQL Server rejects it.
            case "int": case "bigint": case "smallint": case "tinyint": return ToLong(v) ?? throw Fail(v, bt);
            // 'true' and 'false' fail here, though SQL Server converts them to 1 and 0.
            case "bit": return (ToLong(v) ?? throw Fail(v, bt)) != 0 ? 1L : 0L;
            case "decimal": case "numeric":
                var m = ToDec(v) ?? throw Fail(v, bt);
                // Decimal, money and float results come back as double, so digits beyond double
                // precision are lost, unlike SQL Server's exact decimal and money.
                return (double)(args.Length > 1 ? Math.Round(m, int.Parse(args[1])) : Math.Round(m));
            case "money": case "smallmoney": case "float": case "real": return ToDouble(v) ?? throw Fail(v, bt);
            case "datetime": case "smalldatetime": case "datetime2": case "date":
                var dt = ToDate(v, st) ?? throw Fail(v, bt);
                // CONVERT to date still yields text with a 00:00:00.000 time here, while a SQL
                // Server date has no time part.
                return Fmt(bt == "date" ? dt.Date : dt);
            default: return v;
        }
    }

    static string DateStyle(DateTime d, long st) => d.ToString(st switch
    {
        1 => "MM/dd/yy", 101 => "MM/dd/yyyy", 3 => "dd/MM/yy", 103 => "dd/MM/yyyy", 4 => "dd.MM.yy", 104 => "dd.MM.yyyy",
        5 => "dd-MM-yy", 105 => "dd-MM-yyyy", 106 => "dd MMM yyyy", 107 => "MMM dd, yyyy", 108 => "HH:mm:ss", 110 => "MM-dd-yyyy",
        111 => "yyyy/MM/dd", 112 => "yyyyMMdd", 23 => "yyyy-MM-dd", 120 => "yyyy-MM-dd HH:mm:ss", 121 => "yyyy-MM-dd HH:mm:ss.fff",
        126 => "yyyy-MM-ddTHH:mm:ss.fff", _ => "MMM d yyyy h:mmtt"
    }, IC);

    public static object DateDiff(object unit, object a, object b)
    {
        if (ToDate(a) is not DateTime x || ToDate(b) is not DateTime y) return null;
        long T(long u) => y.Ticks / u - x.Ticks / u;
        // A week here is the whole-day difference divided by 7 and truncated. SQL Server counts
        // week boundaries crossed, so Saturday to the next Sunday gives 0 here and 1 there.
        return ((string)unit).ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => (long)(y.Year - x.Year),
            "quarter" or "qq" or "q" => (long)((y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3),
            "month" or "mm" or "m" => (long)((y.Year - x.Year) * 12 + y.Month - x.Month),
            "week" or "wk" or "ww" => T(TimeSpan.TicksPerDay) / 7,
            "hour" or "hh" => T(TimeSpan.TicksPerHour),
            "minute" or "mi" or "n" => T(TimeSpan.TicksPerMinute),
            "second" or "ss" or "s" => T(TimeSpan.TicksPerSecond),
            "millisecond" or "ms" => T(TimeSpan.TicksPerMillisecond),
            _ => T(TimeSpan.TicksPerDay)
        };
    }

    public static object DateAdd(object unit, object n, object d)
    {
        if (ToDate(d) is not DateTime x || ToLong(n) is not long k) return null;
        return Fmt(((string)unit).ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => x.AddYears((int)k), "quarter" or "qq" or "q" => x.AddMonths(3 * (int)k),
            "month" or "mm" or "m" => x.AddMonths((int)k), "week" or "wk" or "ww" => x.AddDays(7 * k),
            "hour" or "hh" => x.AddHours(k), "minute" or "mi" or "n" => x.AddMinutes(k), "second" or "ss" or "s" => x.AddSeconds(k),
            "millisecond" or "ms" => x.AddMilliseconds(k), _ => x.AddDays(k)
        });
    }
}

// Stand-in for SQL Server: rewrites one T-SQL statement (ScriptDom tokens) into PostgreSQL.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using T = Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType;

namespace SqlServerStandIn;

record Tok(T Type, string Text, bool Space)
{
	public string U => Text.ToUpperInvariant();
	public bool Is(string word) => string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
}

sealed partial class Translator
{
	static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase)
		{ "NOLOCK", "READUNCOMMITTED", "READPAST", "UPDLOCK", "ROWLOCK", "HOLDLOCK", "PAGLOCK", "TABLOCK", "TABLOCKX", "XLOCK", "SERIALIZABLE", "READCOMMITTED", "REPEATABLEREAD", "INDEX", "FORCESEEK", "NOWAIT" };
	static readonly HashSet<string> PgReserved = new(StringComparer.OrdinalIgnoreCase)
		{ "all", "analyse", "analyze", "and", "any", "array", "as", "asc", "asymmetric", "both", "case", "cast", "check", "collate", "column", "constraint",
		  "create", "current_date", "current_role", "current_time", "current_timestamp", "current_user", "default", "deferrable", "desc", "distinct", "do",
		  "else", "end", "except", "false", "fetch", "for", "foreign", "from", "grant", "group", "having", "in", "initially", "intersect", "into", "lateral",
		  "leading", "limit", "localtime", "localtimestamp", "not", "null", "offset", "on", "only", "or", "order", "placing", "primary", "references",
		  "returning", "select", "session_user", "some", "symmetric", "table", "then", "to", "trailing", "true", "union", "unique", "user", "using",
		  "variadic", "when", "where", "window", "with", "authorization", "binary", "collation", "concurrently", "cross", "freeze", "full", "ilike",
		  "inner", "is", "join", "left", "like", "natural", "notnull", "outer", "overlaps", "right", "similar", "tablesample", "verbose" };
	// Words that T-SQL's tokenizer leaves as identifiers but are syntax here, never quoted when written bare.
	static readonly HashSet<string> BareSyntax = new(StringComparer.OrdinalIgnoreCase) { "offset", "only", "using", "isnull", "left", "right", "limit" };
	static readonly HashSet<string> DatePartFns = new(StringComparer.OrdinalIgnoreCase) { "DATEADD", "DATEDIFF", "DATEPART", "DATENAME" };

	readonly List<Tok> t;
	readonly Func<string, string> variable;
	readonly bool ddl;

	/// <summary>variable maps "@name" (or "@@NAME") to the text that stands for it.</summary>
	/// <summary>The columns a query returns; PIVOT needs them.</summary>
	public Func<string, string[]> ColumnsOf;

	/// <summary>sortEnds: the last token of each ORDER BY item, true when it sorts descending; NULLs come first ascending and last
	/// descending, as in SQL Server.</summary>
	public Translator(IList<TSqlParserToken> stream, int first, int last, Func<string, string> variable, ISet<int> skip = null, IDictionary<int, bool> sortEnds = null)
	{
		this.variable = variable;
		t = [];
		bool space = false;
		for (int i = first; i <= last; i++)
		{
			var k = stream[i];
			if (k.TokenType is T.WhiteSpace or T.SingleLineComment or T.MultilineComment || skip?.Contains(i) == true) { space = true; continue; }
			if (k.TokenType is T.EndOfFile or T.Semicolon) continue;
			t.Add(new Tok(k.TokenType, k.Text, space));
			if (sortEnds != null && sortEnds.TryGetValue(i, out bool desc)) t.Add(W(desc ? "NULLS LAST" : "NULLS FIRST"));
			space = false;
		}
		ddl = t.Count > 1 && (t[0].Type is T.Create or T.Alter) && t[1].Type == T.Table;
	}

	public static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>The identifiers as written (lower-case key), so result columns keep the case the code wrote.</summary>
	public void CollectNames(Dictionary<string, string> into)
	{
		foreach (var k in t)
			if (k.Type is T.Identifier or T.QuotedIdentifier) into.TryAdd(Unquote(k).ToLowerInvariant(), Unquote(k));
	}

	/// <summary>CREATE FUNCTION f(@a type, ..) RETURNS type AS BEGIN RETURN expr END: a SQL function of $1, $2, ..</summary>
	public static string Function(CreateFunctionStatement f)
	{
		var ps = f.Parameters.Select(p => p.VariableName.Value).ToList();
		var st = f.StatementList.Statements.Single();
		var body = ((ReturnStatement)(st is BeginEndBlockStatement b ? b.StatementList.Statements.Single() : st)).Expression;
		var expr = new Translator(f.ScriptTokenStream, body.FirstTokenIndex, body.LastTokenIndex, v => "$" + (ps.FindIndex(p => p.Equals(v, StringComparison.OrdinalIgnoreCase)) + 1)).Translate();
		string Type(DataTypeReference d) => MapType(d.Name.BaseIdentifier.Value, "");
		var type = Type(((ScalarFunctionReturnType)f.ReturnType).DataType);
		return $"CREATE OR REPLACE FUNCTION {Ident(f.Name.BaseIdentifier.Value, false)}({string.Join(", ", f.Parameters.Select(p => Type(p.DataType)))}) "
			+ $"RETURNS {type} LANGUAGE sql STABLE AS $fn$SELECT CAST(({expr}) AS {type})$fn$";
	}

	public string Translate()
	{
		// Table and query hints are dropped rather than translated, so NOLOCK, UPDLOCK, HOLDLOCK
		// and the like change nothing here, unlike SQL Server, which applies them.
		RemoveHints();
		GenerateSeries();
		ForXmlPath();
		Pivot();
		Merge();
		string returning = Output();
		JoinedUpdateDelete();
		var sb = new StringBuilder();
		Emit(0, t.Count - 1, sb);
		return sb.Append(returning).ToString().Trim();
	}

	static string Unquote(Tok k) => k.Type == T.QuotedIdentifier ? k.Text[1..^1].Replace("]]", "]").Replace("\"\"", "\"") : k.Text;

	int Close(int open)
	{
		for (int d = 0, i = open; i < t.Count; i++)
		{
			if (t[i].Type == T.LeftParenthesis) d++;
			else if (t[i].Type == T.RightParenthesis && --d == 0) return i;
		}
		return t.Count - 1;
	}

	static Tok W(string text, T type = T.None) => new(type, text, true);

	void RemoveHints()
	{
		for (int i = 0; i < t.Count - 2; i++)
		{
			if (t[i].Type != T.LeftParenthesis || !Hints.Contains(t[i + 1].Text) || i == 0) continue;
			bool with = t[i - 1].Type == T.With;
			if (!with && t[i - 1].Type is not (T.Identifier or T.QuotedIdentifier)) continue;
			int c = Close(i);
			int from = with ? i - 1 : i;
			t.RemoveRange(from, c - from + 1);
			i = from - 1;
		}
		t.RemoveAll(k => k.Is("CLUSTERED") || k.Is("NONCLUSTERED"));
		int nocheck = t.FindIndex(k => k.Is("NOCHECK"));
		if (nocheck > 0 && t[nocheck - 1].Type == T.With) t.RemoveRange(nocheck - 1, 2);
		// OPTION (...) query hints at the end
		for (int i = 0; i < t.Count - 1; i++)
			if (t[i].Type == T.Option && t[i + 1].Type == T.LeftParenthesis) { t.RemoveRange(i, Close(i + 1) - i + 1); break; }
	}

	/// <summary>FROM GENERATE_SERIES(..) [[AS] t]: its column is named value.</summary>
	void GenerateSeries()
	{
		for (int i = 1; i + 1 < t.Count; i++)
		{
			if (!(t[i].Is("GENERATE_SERIES") && t[i - 1].Type is T.From or T.Join or T.Comma && t[i + 1].Type == T.LeftParenthesis)) continue;
			int c = Close(i + 1), alias = c + 1 < t.Count && t[c + 1].Type == T.As ? c + 2 : c + 1;
			if (alias < t.Count && t[alias].Type is T.Identifier or T.QuotedIdentifier) t.InsertRange(alias + 1, [W("(", T.LeftParenthesis), W("value"), W(")", T.RightParenthesis)]);
			else t.InsertRange(c + 1, [W("AS", T.As), W("value")]);
		}
	}

	/// <summary>(SELECT x FROM ... FOR XML PATH('')) concatenates the rows: string_agg.</summary>
	void ForXmlPath()
	{
		for (int i = 0; i + 5 < t.Count; i++)
		{
			if (!(t[i].Type == T.For && t[i + 1].Is("XML") && t[i + 2].Is("PATH"))) continue;
			int end = Close(i + 3);
			t.RemoveRange(i, end - i + 1);
			int depth = 0, sel = -1, from = -1;
			for (int j = i - 1; j >= 0; j--)
			{
				if (t[j].Type == T.RightParenthesis) depth++;
				else if (t[j].Type == T.LeftParenthesis) { if (depth-- == 0) break; }
				else if (depth == 0 && t[j].Type == T.From) from = j;
				else if (depth == 0 && t[j].Type == T.Select) sel = j;
			}
			if (sel < 0 || from < 0) continue;
			t.Insert(from, W(")::text, '')"));
			t.Insert(sel + 1, W("string_agg(("));
		}
	}

	/// <summary>(query) src PIVOT (agg(v) FOR c IN ([a], [b])) becomes grouping by the other columns with agg(CASE WHEN c = 'a' THEN v END) AS "a".</summary>
	void Pivot()
	{
		int p = t.FindIndex(k => k.Is("PIVOT"));
		if (p < 3 || ColumnsOf == null || t[p - 2].Type != T.RightParenthesis) return;
		int o = Enumerable.Range(0, p - 2).Last(i => t[i].Type == T.LeftParenthesis && Close(i) == p - 2);
		int end = Close(p + 1);
		var inner = new Translator([], 0, -1, variable);
		inner.t.AddRange(t.GetRange(o + 1, p - 3 - o));
		var innerSql = inner.Translate();
		string agg = t[p + 2].Text, val = Ident(Unquote(t[p + 4]), t[p + 4].Type == T.QuotedIdentifier);
		int f = t.FindIndex(p, k => k.Type == T.For);
		string col = Ident(Unquote(t[f + 1]), t[f + 1].Type == T.QuotedIdentifier);
		var values = t.GetRange(f + 4, Close(f + 3) - f - 4).Where(k => k.Type != T.Comma).Select(Unquote).ToList();
		var others = string.Join(", ", ColumnsOf(innerSql).Where(c => c != val && c != col).Select(c => Ident(c, true)));
		var sql = $"(SELECT {others}{(others == "" ? "" : ", ")}" + string.Join(", ", values.Select(v => $"{agg}(CASE WHEN CAST({col} AS text) = '{v.Replace("'", "''")}' THEN {val} END) AS \"{v}\""))
			+ $" FROM ({innerSql}) {t[p - 1].Text}{(others == "" ? "" : " GROUP BY " + others)})";
		t.RemoveRange(o, end - o + 1);
		t.Insert(o, W(sql));
	}

	/// <summary>MERGE [INTO]: INTO is required, "BY TARGET" is the default, and SET names the target's columns unqualified.</summary>
	void Merge()
	{
		if (t.Count < 2 || t[0].Type != T.Merge) return;
		if (t[1].Type != T.Into) t.Insert(1, W("INTO"));
		for (int i = 2; i + 1 < t.Count; i++)
		{
			if (t[i].Type == T.By && t[i + 1].Is("TARGET") && t[i - 1].Is("MATCHED")) t.RemoveRange(i, 2);
			if (t[i].Type == T.Set)
				for (int j = i + 1, depth = 0; j + 3 < t.Count && t[j].Type != T.When; j++)
				{
					if (t[j].Type == T.LeftParenthesis) depth++;
					else if (t[j].Type == T.RightParenthesis) depth--;
					else if (depth == 0 && t[j - 1].Type is T.Set or T.Comma && t[j + 1].Type == T.Dot && t[j + 3].Type == T.EqualsSign) { t.RemoveRange(j, 2); t[j] = t[j] with { Space = true }; }
				}
		}
	}

	/// <summary>OUTPUT INSERTED.x / DELETED.x becomes RETURNING x.</summary>
	string Output()
	{
		int i = t.FindIndex(k => k.Is("OUTPUT"));
		if (i < 0 || t[0].Type is not (T.Insert or T.Update or T.Delete)) return "";
		int j = i + 1, depth = 0;
		for (; j < t.Count; j++)
		{
			if (t[j].Type == T.LeftParenthesis) depth++;
			else if (t[j].Type == T.RightParenthesis) depth--;
			else if (depth == 0 && (t[j].Type is T.Values or T.Select or T.From or T.Where or T.Default)) break;
		}
		var cols = t.GetRange(i + 1, j - i - 1).Where(k => !(k.Is("INSERTED") || k.Is("DELETED") || k.Type == T.Dot)).Select(k => k with { Space = true }).ToList();
		t.RemoveRange(i, j - i);
		var sb = new StringBuilder(" RETURNING");
		var sub = new Translator([], 0, -1, variable);
		sub.t.AddRange(cols);
		sub.Emit(0, cols.Count - 1, sb);
		return sb.ToString();
	}

	/// <summary>UPDATE t SET .. FROM t JOIN x ON c WHERE w, DELETE t FROM t JOIN x ON c and DELETE TOP (n) FROM t.</summary>
	void JoinedUpdateDelete()
	{
		if (t.Count < 4) return;
		if (t[0].Type == T.Delete && t[1].Type == T.Top)
		{
			int c = Close(2);
			var n = t.GetRange(3, c - 3);
			t.RemoveRange(1, c);
			// DELETE FROM tbl rest -> DELETE FROM tbl WHERE ctid IN (SELECT ctid FROM tbl rest LIMIT n)
			var tbl = t[2];
			var rest = t.GetRange(3, t.Count - 3);
			t.RemoveRange(3, t.Count - 3);
			t.AddRange([W("WHERE", T.Where), W("ctid"), W("IN", T.In), W("(", T.LeftParenthesis), W("SELECT", T.Select), W("ctid"), W("FROM", T.From), tbl]);
			t.AddRange(rest); t.Add(W("LIMIT")); t.AddRange(n.Select(k => k with { Space = true })); t.Add(W(")", T.RightParenthesis));
			return;
		}
		int target = 1;
		if (t[0].Type == T.Delete && t[1].Type != T.From)
		{
			// DELETE a FROM tbl a JOIN ... -> DELETE FROM tbl a JOIN ...
			if (t[2].Type != T.From) return;
			t.RemoveAt(1);
		}
		else if (t[0].Type != T.Update) return;
		int from = -1, depth = 0;
		for (int i = 2; i < t.Count; i++)
		{
			if (t[i].Type == T.LeftParenthesis) depth++;
			else if (t[i].Type == T.RightParenthesis) depth--;
			else if (depth == 0 && t[i].Type == T.From && (t[0].Type == T.Update || i > 1)) { from = i; break; }
		}
		if (t[0].Type == T.Delete)
		{
			// DELETE FROM tbl [alias] JOIN x ON c [WHERE w] -> DELETE FROM tbl [alias] USING x WHERE c AND w
			int j = 3; if (t[j].Type is T.Identifier or T.QuotedIdentifier) j++; else if (t[j].Type == T.As) j += 2;
			MoveJoin(j, T.Delete);
			return;
		}
		if (from < 0 || !t[from + 1].Is(t[target].Text)) return;
		// UPDATE tbl SET .. FROM tbl JOIN x ON c [WHERE w] -> UPDATE tbl SET .. FROM x WHERE c AND w
		t.RemoveAt(from + 1);
		MoveJoin(from + 1, T.Update);
	}

	void MoveJoin(int j, T kind)
	{
		if (j >= t.Count) return;
		int join = j;
		while (join < t.Count && t[join].Type is T.Inner or T.Left or T.Outer or T.Cross) join++;
		if (join >= t.Count || t[join].Type != T.Join) return;
		bool cross = t[j].Type == T.Cross;
		t.RemoveRange(j, join - j + 1);
		if (cross) { if (kind == T.Delete) t.Insert(j, W("USING")); return; }
		if (kind == T.Delete) t.Insert(j, W("USING"));
		int on = -1, end = t.Count, depth = 0;
		for (int i = j; i < t.Count; i++)
		{
			if (t[i].Type == T.LeftParenthesis) depth++;
			else if (t[i].Type == T.RightParenthesis) depth--;
			else if (depth == 0 && on < 0 && t[i].Type == T.On) on = i;
			else if (depth == 0 && on >= 0 && (t[i].Type is T.Where or T.Join or T.Inner or T.Cross || t[i].Type is T.Left or T.Right or T.Full && t[i + 1].Type is T.Join or T.Outer)) { end = i; break; }
		}
		if (on < 0) return;
		var cond = t.GetRange(on + 1, end - on - 1);
		t.RemoveRange(on, end - on);
		int where = t.FindIndex(j, k => k.Type == T.Where);
		cond.Insert(0, W("(", T.LeftParenthesis)); cond.Add(W(")", T.RightParenthesis));
		if (where < 0) { t.Add(W("WHERE", T.Where)); t.AddRange(cond); }
		else { cond.Add(W("AND", T.And)); t.InsertRange(where + 1, cond); }
	}

	static readonly Regex Simple = new("^[A-Za-z_][A-Za-z0-9_]*$");

	static string Ident(string name, bool quoted)
	{
		var low = name.ToLowerInvariant();
		if (low.StartsWith('#') || !Simple.IsMatch(low) || (quoted ? PgReserved.Contains(low) : PgReserved.Contains(low) && !BareSyntax.Contains(low)))
			return "\"" + low.Replace("\"", "\"\"") + "\"";
		return low;
	}

	public static string MapType(string name, string args)
	{
		switch (name.ToLowerInvariant())
		{
			case "int": case "integer": return "integer";
			case "bigint": return "bigint";
			case "smallint": case "tinyint": return "smallint";
			case "bit": return "smallint";
			// datetime2 and smalldatetime both become millisecond timestamps, so datetime2 loses
			// everything below a millisecond and smalldatetime is not rounded to the minute, as
			// SQL Server would do.
			case "datetime": case "datetime2": case "smalldatetime": return "timestamp(3)";
			case "date": return "date";
			case "time": return "time";
			case "datetimeoffset": return "timestamptz";
			case "decimal": case "numeric": return "numeric" + args;
			case "money": case "smallmoney": return "numeric(19,4)";
			case "float": return "double precision";
			case "real": return "real";
			case "uniqueidentifier": return "uuid";
			case "varbinary": case "binary": case "image": case "rowversion": case "timestamp": return "bytea";
			case "xml": return "text";
			default: return "citext";
		}
	}

	/// <summary>Type tokens at i: name [(args)]; returns the index after them.</summary>
	int Type(int i, StringBuilder sb)
	{
		string args = "";
		int next = i + 1;
		if (next < t.Count && t[next].Type == T.LeftParenthesis)
		{
			int c = Close(next);
			args = string.Concat(t.GetRange(next, c - next + 1).Select(k => k.Text));
			next = c + 1;
		}
		// bit and tinyint are stored as smallint (the code compares bits with 0 and 1); result columns get their type back by name
		sb.Append(' ').Append(MapType(t[i].Text, args));
		return next;
	}

	void Emit(int from, int to, StringBuilder sb)
	{
		string limit = null;
		for (int i = from; i <= to; i++)
		{
			var k = t[i];
			var prev = i > from ? t[i - 1] : null;
			if (k.Space && sb.Length > 0) sb.Append(' ');
			if (k.Text.StartsWith('#'))
			{
				if (prev?.Type == T.Into && t.FindIndex(x => x.Type == T.Insert) < 0) sb.Append("TEMP ");
				sb.Append(Ident(k.Text, false));
				continue;
			}
			if (k.Is("dbo") && i < to && t[i + 1].Type == T.Dot) { i++; continue; }
			if (k.Type == T.Convert && i < to && t[i + 1].Type == T.LeftParenthesis) { sb.Append("CAST"); continue; }
			switch (k.Type)
			{
				case T.LeftParenthesis:
				{
					int c = Math.Min(Close(i), to);
					var fn = prev?.U;
					if (fn == "CONVERT" || fn == "CAST")
					{
						var args = Split(i + 1, c - 1, fn == "CAST" ? T.As : T.Comma);
						sb.Append('(');
						var (expr, type) = fn == "CAST" ? (args[0], args[1]) : (args[1], args[0]);
						Emit(expr.a, expr.b, sb);
						sb.Append(" AS");
						Type(type.a, sb);
						sb.Append(')');
					}
					else if (fn != null && DatePartFns.Contains(fn) && t[i + 1].Type is T.Identifier or T.QuotedIdentifier or T.AsciiStringLiteral)
					{
						sb.Append("('").Append(Unquote(t[i + 1]).Trim('\'')).Append('\'');
						Emit(i + 2, c - 1, sb);
						sb.Append(')');
					}
					else
					{
						sb.Append('(');
						Emit(i + 1, c - 1, sb);
						sb.Append(')');
					}
					i = c;
					break;
				}
				case T.Top:
					if (t[i + 1].Type == T.LeftParenthesis)
					{
						int c = Close(i + 1);
						var lb = new StringBuilder();
						Emit(i + 2, c - 1, lb);
						limit = " LIMIT " + lb.ToString().Trim();
						i = c;
					}
					else limit = " LIMIT " + t[++i].Text;
					// PERCENT is skipped, so TOP (10) PERCENT takes 10 rows, not a tenth of them
					// as in SQL Server.
					if (i + 1 <= to && t[i + 1].Is("PERCENT")) i++;
					break;
				case T.Variable:
					// @@IDENTITY is read the same as SCOPE_IDENTITY(), whereas in SQL Server it
					// also sees identity values made by triggers.
					if (k.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) sb.Append("scope_identity()");
					else sb.Append(variable(k.Text));
					break;
				case T.UnicodeStringLiteral:
					sb.Append(k.Text[1..]);
					break;
				case T.Identity when ddl:
					sb.Append("GENERATED BY DEFAULT AS IDENTITY");
					if (i + 1 <= to && t[i + 1].Type == T.LeftParenthesis) i = Close(i + 1);
					break;
				case T.Table when i == from + 1 && prev?.Type == T.Create && t[i + 1].Text.StartsWith('#'):
					sb.Append("TEMP TABLE");
					break;
				case T.Identifier or T.QuotedIdentifier:
				{
					if (ddl && prev != null && i >= 2 && (prev.Type is T.Identifier or T.QuotedIdentifier) && (t[i - 2].Type is T.LeftParenthesis or T.Comma || t[i - 2].Is("ADD")) && k.Type == T.Identifier)
					{
						sb.Length -= k.Space ? 1 : 0;
						i = Type(i, sb) - 1;
						break;
					}
					bool fnCall = i + 1 <= to && t[i + 1].Type == T.LeftParenthesis && k.Type == T.Identifier;
					sb.Append(fnCall ? k.Text : Ident(Unquote(k), k.Type == T.QuotedIdentifier));
					break;
				}
				default:
					sb.Append(k.Text);
					break;
			}
		}
		if (limit != null) sb.Append(limit);
	}

	List<(int a, int b)> Split(int from, int to, T sep)
	{
		var r = new List<(int, int)>();
		int start = from, depth = 0;
		for (int i = from; i <= to; i++)
		{
			if (t[i].Type == T.LeftParenthesis) depth++;
			else if (t[i].Type == T.RightParenthesis) depth--;
			else if (depth == 0 && t[i].Type == sep && (sep != T.As || r.Count == 0)) { r.Add((start, i - 1)); start = i + 1; }
		}
		r.Add((start, to));
		return r;
	}
}

/// <summary>The ORDER BY items of a statement: their last token, and whether it sorts descending.</summary>
sealed class SortItems : TSqlFragmentVisitor
{
	public readonly Dictionary<int, bool> Ends = [];
	public override void Visit(ExpressionWithSortOrder e) => Ends[e.LastTokenIndex] = e.SortOrder == SortOrder.Descending;
}

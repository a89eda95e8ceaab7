// Stand-in for SQL Server over MariaDB: rewrites the T-SQL batches that the services send into
// what MariaDB runs in sql_mode=MSSQL. A plain token pass, one method per T-SQL form; it knows
// only the forms the services and the schema send, and is no SQL parser.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServer
{
    internal static class TSqlRewriter
    {
        private sealed class Tok
        {
            public char Kind;   // w word, s string, n number, v @variable, q [quoted], p punctuation
            public string Text;
            public bool Space;  // whitespace before it
        }

        private static readonly string[] StatementStarts =
            { "select", "insert", "update", "delete", "create", "alter", "drop", "if", "else", "begin", "end", "truncate" };

        /// <summary>
        /// Only tables, views and routines appear here, with xtype U, V, FN or P. SQL Server's
        /// sysobjects also lists keys, constraints, triggers and defaults, and splits functions
        /// into FN, IF and TF, so a lookup by one of those types finds nothing here.
        /// </summary>
        private const string SysObjects = "(select table_name as name, table_name as id, "
            + "case table_type when 'VIEW' then 'V' else 'U' end as xtype, case table_type when 'VIEW' then 'V' else 'U' end as type "
            + "from information_schema.tables where table_schema = database() union all "
            + "select routine_name, routine_name, case routine_type when 'FUNCTION' then 'FN' else 'P' end, "
            + "case routine_type when 'FUNCTION' then 'FN' else 'P' end from information_schema.routines where routine_schema = database())";

        /// <summary>
        /// Only name, id and colid are offered, and id is the table name. SQL Server's syscolumns
        /// also has columns such as xtype and length, so a query that reads them fails here.
        /// </summary>
        private const string SysColumns = "(select column_name as name, table_name as id, ordinal_position as colid "
            + "from information_schema.columns where table_schema = database())";

        // Words that MariaDB reserves and T-SQL does not: in T-SQL text they are names.
        private static readonly string[] MariaDbReserved =
        {
            "maxvalue", "condition", "range", "rows", "usage", "keys", "lines", "mod", "div", "signal", "interval",
            "match", "release", "long", "separator", "show", "sql", "starting", "repeat", "dual", "sensitive",
            "specific", "undo", "change", "limit", "load", "force", "ignore", "leave", "loop", "iterate", "regexp",
            "rlike", "xor", "explain", "rename", "require", "purge", "optimize", "analyze", "accessible", "before",
            "each", "elseif", "returning", "window", "recursive", "stored", "virtual"
        };

        public static string Rewrite(string sql)
        {
            List<Tok> toks = Lex(sql);
            for (int k = 0; k < toks.Count; k++)
            {
                if (toks[k].Kind == 'w' && !Is(toks, k + 1, "(") && MariaDbReserved.Contains(toks[k].Text.ToLowerInvariant()))
                {
                    toks[k].Kind = 'q';
                    toks[k].Text = "[" + toks[k].Text + "]";
                }
            }
            List<List<Tok>> pieces = Split(toks);
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < pieces.Count)
            {
                string block = Block(pieces, ref i);
                if (block.Length > 0)
                    sb.Append(block).Append(";\n");
            }
            return sb.ToString();
        }

        // ---- tokens ----

        private static List<Tok> Lex(string s)
        {
            List<Tok> toks = new List<Tok>();
            int i = 0;
            bool space = false;
            while (i < s.Length)
            {
                char c = s[i];
                int start = i;
                char kind;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    space = true;
                    continue;
                }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    while (i < s.Length && s[i] != '\n')
                        i++;
                    space = true;
                    continue;
                }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? s.Length : end + 2;
                    space = true;
                    continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'')
                {
                    i++;
                    start = i;
                    c = '\'';
                }
                if (c == '\'' || c == '"' || c == '[' || c == '`')
                {
                    char close = c == '[' ? ']' : c;
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == close)
                        {
                            if (i + 1 < s.Length && s[i + 1] == close)
                                i++;
                            else
                                break;
                        }
                        i++;
                    }
                    i = Math.Min(i + 1, s.Length);
                    kind = c == '\'' ? 's' : 'q';
                }
                else if (char.IsDigit(c))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                        i++;
                    kind = 'n';
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@'))
                        i++;
                    kind = c == '@' ? 'v' : 'w';
                }
                else
                {
                    i++;
                    if (i < s.Length && "<>=!".IndexOf(c) >= 0 && "<>=".IndexOf(s[i]) >= 0)
                        i++;
                    kind = 'p';
                }
                toks.Add(new Tok { Kind = kind, Text = s.Substring(start, i - start), Space = space });
                space = false;
            }
            return toks;
        }

        // The tokens as SQL text; the final text doubles backslashes in strings (MariaDB escapes with them).
        private static string Text(List<Tok> toks, bool final = false)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Tok t in toks)
            {
                if (t.Space && sb.Length > 0)
                    sb.Append(' ');
                sb.Append(final && t.Kind == 's' ? t.Text.Replace("\\", "\\\\") : t.Text);
            }
            return sb.ToString();
        }

        private static bool Is(Tok x, string word)
        {
            return (x.Kind == 'w' || x.Kind == 'p') && string.Equals(x.Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Is(List<Tok> t, int i, string word)
        {
            return i >= 0 && i < t.Count && Is(t[i], word);
        }

        private static bool IsName(Tok x)
        {
            return x.Kind == 'w' || x.Kind == 'q';
        }

        private static bool IsName(List<Tok> t, int i)
        {
            return i >= 0 && i < t.Count && IsName(t[i]);
        }

        private static int Close(List<Tok> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (Is(t, i, "("))
                    depth++;
                else if (Is(t, i, ")") && --depth == 0)
                    return i;
            }
            return t.Count - 1;
        }

        private static int Open(List<Tok> t, int close)
        {
            int depth = 0;
            for (int i = close; i >= 0; i--)
            {
                if (Is(t, i, ")"))
                    depth++;
                else if (Is(t, i, "(") && --depth == 0)
                    return i;
            }
            return 0;
        }

        // The comma-separated items between t[from] and t[to] (exclusive), at their own depth.
        private static List<List<Tok>> Items(List<Tok> t, int from, int to)
        {
            List<List<Tok>> items = new List<List<Tok>> { new List<Tok>() };
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                if (Is(t, i, "("))
                    depth++;
                else if (Is(t, i, ")"))
                    depth--;
                if (depth == 0 && Is(t, i, ","))
                    items.Add(new List<Tok>());
                else
                    items[items.Count - 1].Add(t[i]);
            }
            return items;
        }

        // Replaces t[from..to] with the tokens of text; returns the index of the last one.
        private static int Splice(List<Tok> t, int from, int to, string text)
        {
            List<Tok> repl = Lex(text);
            if (repl.Count > 0)
                repl[0].Space = true;
            t.RemoveRange(from, to - from + 1);
            t.InsertRange(from, repl);
            return from + repl.Count - 1;
        }

        // ---- batch: statements and IF / ELSE / BEGIN / END ----

        // Cuts the batch at ';' and where a statement starts at the top level.
        private static List<List<Tok>> Split(List<Tok> toks)
        {
            List<List<Tok>> pieces = new List<List<Tok>>();
            List<Tok> cur = new List<Tok>();
            int depth = 0, caseDepth = 0, bodyDepth = 0;
            for (int i = 0; i < toks.Count; i++)
            {
                bool routine = Is(cur, 0, "create") && (Is(cur, 1, "function") || Is(cur, 1, "procedure"));
                if (depth == 0 && routine)
                {
                    if (Is(toks, i, "begin"))
                        bodyDepth++;
                    else if (Is(toks, i, "case"))
                        caseDepth++;
                    else if (Is(toks, i, "end") && caseDepth > 0)
                        caseDepth--;
                    else if (Is(toks, i, "end") && --bodyDepth == 0)
                    {
                        cur.Add(toks[i]);
                        pieces.Add(cur);
                        cur = new List<Tok>();
                        continue;
                    }
                }
                else if (depth == 0 && Is(toks, i, ";"))
                {
                    if (cur.Count > 0)
                        pieces.Add(cur);
                    cur = new List<Tok>();
                    continue;
                }
                else if (depth == 0 && Is(toks, i, "case"))
                    caseDepth++;
                else if (depth == 0 && Is(toks, i, "end") && caseDepth > 0)
                    caseDepth--;
                else if (depth == 0 && caseDepth == 0 && StartsStatement(cur, toks, i))
                {
                    pieces.Add(cur);
                    cur = new List<Tok>();
                }
                if (Is(toks, i, "("))
                    depth++;
                else if (Is(toks, i, ")"))
                    depth--;
                cur.Add(toks[i]);
                // ELSE, BEGIN and END stand alone.
                if (depth == 0 && caseDepth == 0 && cur.Count == 1 && !routine
                    && (Is(cur, 0, "else") || Is(cur, 0, "begin") || Is(cur, 0, "end")))
                {
                    pieces.Add(cur);
                    cur = new List<Tok>();
                }
            }
            if (cur.Count > 0)
                pieces.Add(cur);
            return pieces;
        }

        private static bool StartsStatement(List<Tok> cur, List<Tok> toks, int i)
        {
            if (cur.Count == 0 || toks[i].Kind != 'w' || !StatementStarts.Contains(toks[i].Text.ToLowerInvariant()))
                return false;
            string word = toks[i].Text.ToLowerInvariant();
            if (Is(toks, i - 1, "on"))
                return false;   // ON DELETE / ON UPDATE
            if (word == "select")
            {
                if (Is(toks, i - 1, "union") || Is(toks, i - 1, "all") || Is(toks, i - 1, "except") || Is(toks, i - 1, "intersect"))
                    return false;
                // INSERT t(...) SELECT ..., CREATE VIEW v AS SELECT ...
                return !((Is(cur, 0, "insert") || (Is(cur, 0, "create") && Is(cur, 1, "view")))
                    && !cur.Any(t => Is(t, "values") || Is(t, "select")));
            }
            if (word == "drop" || word == "alter")
                return !Is(cur, 0, "alter");
            if (word == "if")
                return !(Is(cur, 0, "create") || Is(cur, 0, "drop") || Is(cur, 0, "alter"));
            return true;
        }

        // One statement, IF with its branches, or BEGIN ... END, from pieces[i] on.
        private static string Block(List<List<Tok>> pieces, ref int i)
        {
            List<Tok> p = pieces[i++];
            if (Is(p, 0, "if"))
            {
                string text = "IF " + Text(Statement(p.GetRange(1, p.Count - 1)), true) + " THEN "
                    + Branch(pieces, ref i) + ";";
                if (i < pieces.Count && Is(pieces[i], 0, "else"))
                {
                    i++;
                    text += " ELSE " + Branch(pieces, ref i) + ";";
                }
                return text + " END IF";
            }
            if (Is(p, 0, "begin"))
            {
                List<string> body = new List<string>();
                while (i < pieces.Count && !Is(pieces[i], 0, "end"))
                    body.Add(Block(pieces, ref i));
                i++;
                return string.Join(";\n", body.Where(b => b.Length > 0));
            }
            if (Is(p, 0, "else") || Is(p, 0, "end"))
                return "";
            return Text(Statement(p), true);
        }

        private static string Branch(List<List<Tok>> pieces, ref int i)
        {
            string body = i < pieces.Count ? Block(pieces, ref i) : "";
            return body.Length > 0 ? body : "DO 0";
        }

        // ---- one statement ----

        private static List<Tok> Statement(List<Tok> t)
        {
            RemoveDbo(t);
            SystemTables(t);
            Functions(t);
            Top(t);
            SelectAliases(t);
            DeleteFrom(t);
            Concat(t);
            if (Is(t, 0, "create") && Is(t, 1, "table"))
                CreateTable(t);
            else if (Is(t, 0, "alter") && Is(t, 1, "table"))
                AlterTable(t);
            else if (Is(t, 0, "create") && Is(t, 1, "function"))
                CreateFunction(t);
            return t;
        }

        // dbo.x, [dbo].[x] -> x
        private static void RemoveDbo(List<Tok> t)
        {
            for (int i = t.Count - 2; i >= 0; i--)
            {
                string name = t[i].Text.Trim('[', ']');
                if (IsName(t, i) && name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && Is(t, i + 1, ".") && !Is(t, i - 1, "."))
                {
                    t[i + 2].Space = t[i].Space;
                    t.RemoveRange(i, 2);
                }
            }
        }

        // sysobjects, syscolumns -> derived tables over information_schema; object_id(), OBJECTPROPERTY().
        // An object's id is its name.
        private static void SystemTables(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                string word = t[i].Kind == 'w' ? t[i].Text.ToLowerInvariant() : "";
                if ((word == "sysobjects" || word == "syscolumns") && !Is(t, i + 1, ".") && !Is(t, i - 1, "."))
                {
                    bool alias = Is(t, i + 1, "as") || (t.Count > i + 1 && t[i + 1].Kind == 'w' && !Keyword(t[i + 1].Text));
                    i = Splice(t, i, i, (word == "sysobjects" ? SysObjects : SysColumns) + (alias ? "" : " " + word));
                }
                else if (word == "object_id" && Is(t, i + 1, "("))
                {
                    List<List<Tok>> args = Items(t, i + 2, Close(t, i + 1));
                    string name = Text(args[0]);
                    if (args[0].Count == 1 && args[0][0].Kind == 's')
                        name = "'" + name.Trim('\'').Replace("[", "").Replace("]", "").Split('.').Last() + "'";
                    Splice(t, i, Close(t, i + 1), "(select min(o.id) from " + SysObjects + " o where o.name = " + name + ")");
                }
                else if (word == "objectproperty" && Is(t, i + 1, "("))
                {
                    List<List<Tok>> args = Items(t, i + 2, Close(t, i + 1));
                    string property = Text(args[1]).Trim('\'').ToLowerInvariant();
                    // Only IsView, IsProcedure and IsScalarFunction get a test of their own. Every
                    // other property, IsTrigger and IsTableFunction among them, is tested as "is a
                    // base table", whereas SQL Server answers each property for itself.
                    string kind = property == "isview" ? "tables where table_type = 'VIEW'"
                        : property == "isprocedure" ? "routines where routine_type = 'PROCEDURE'"
                        : property == "isscalarfunction" ? "routines where routine_type = 'FUNCTION'"
                        : "tables where table_type = 'BASE TABLE'";
                    string column = kind.StartsWith("tables", StringComparison.Ordinal) ? "table" : "routine";
                    Splice(t, i, Close(t, i + 1), "(" + Text(args[0]) + " in (select " + column + "_name from information_schema." + kind
                        + " and " + column + "_schema = database()))");
                }
            }
        }

        private static bool Keyword(string word)
        {
            return new[] { "where", "order", "group", "having", "inner", "left", "right", "full", "cross", "join", "on", "union" }
                .Contains(word.ToLowerInvariant());
        }

        // isnull, getdate, newid, datediff, convert, cast
        private static void Functions(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind != 'w' || !Is(t, i + 1, "(") || Is(t, i - 1, "."))
                    continue;
                string word = t[i].Text.ToLowerInvariant();
                int close = Close(t, i + 1);
                List<List<Tok>> args = Items(t, i + 2, close);
                if (word == "isnull")
                    t[i].Text = "ifnull";
                else if (word == "getdate")
                    t[i].Text = "now";
                else if (word == "newid")
                    t[i].Text = "uuid";
                else if (word == "datediff" && args.Count == 3)
                    Splice(t, i, close, DateDiff(Text(args[0]).ToLowerInvariant(), Text(args[1]), Text(args[2])));
                else if (word == "convert" && args.Count >= 2)
                    Splice(t, i, close, Convert(args[0], Text(args[1]), args.Count > 2 ? Text(args[2]) : null));
                else if (word == "cast")
                {
                    int asAt = t.FindLastIndex(close, close - i, x => x.Kind == 'w' && x.Text.Equals("as", StringComparison.OrdinalIgnoreCase));
                    if (asAt > i)
                        Splice(t, asAt + 1, close - 1, CastType(t.GetRange(asAt + 1, close - asAt - 1)));
                }
            }
        }

        // datediff counts the boundaries crossed: both dates are cut to the unit first.
        private static string DateDiff(string part, string a, string b)
        {
            string[][] units =
            {
                new[] { "year yy yyyy", "YEAR", "%Y-01-01" }, new[] { "month mm m", "MONTH", "%Y-%m-01" },
                new[] { "day dd d", "DAY", "%Y-%m-%d" }, new[] { "hour hh", "HOUR", "%Y-%m-%d %H:00:00" },
                new[] { "minute mi n", "MINUTE", "%Y-%m-%d %H:%i:00" }, new[] { "second ss s", "SECOND", "%Y-%m-%d %H:%i:%s" }
            };
            // A datepart missing from the table, such as week, quarter or ms, falls through to the
            // SECOND row, since that row matches any part. So DATEDIFF(week, a, b) counts seconds
            // here, whereas SQL Server counts week boundaries.
            string[] u = units.First(x => x[0].Split(' ').Contains(part) || x[1] == "SECOND");
            return "TIMESTAMPDIFF(" + u[1] + ", DATE_FORMAT(" + a + ", '" + u[2] + "'), DATE_FORMAT(" + b + ", '" + u[2] + "'))";
        }

        // convert(type, expr[, style]); a style formats a date as text, cut to the type's length.
        private static string Convert(List<Tok> type, string expr, string style)
        {
            string cast = CastType(type);
            if (!cast.StartsWith("CHAR", StringComparison.Ordinal))
                return "CAST(" + expr + " AS " + cast + ")";
            string length = cast == "CHAR" ? "30" : cast.Substring(5, cast.Length - 6);
            Dictionary<string, string> styles = new Dictionary<string, string>
            {
                { "23", "%Y-%m-%d" }, { "101", "%m/%d/%Y" }, { "108", "%H:%i:%s" }, { "110", "%m-%d-%Y" },
                { "111", "%Y/%m/%d" }, { "112", "%Y%m%d" }, { "120", "%Y-%m-%d %H:%i:%s" }
            };
            string format;
            // Only the styles in this table are known. Any other style, such as 103, is dropped
            // and the value is cast as it is, whereas SQL Server formats the date by that style.
            if (style != null && styles.TryGetValue(style.Trim(), out format))
                return "LEFT(DATE_FORMAT(" + expr + ", '" + format + "'), " + length + ")";
            return "LEFT(CAST(" + expr + " AS CHAR), " + length + ")";
        }

        // A T-SQL type as a MariaDB CAST target.
        private static string CastType(List<Tok> type)
        {
            string name = type[0].Text.Trim('[', ']').ToLowerInvariant();
            string args = type.Count > 1 ? Text(type.GetRange(1, type.Count - 1)).Replace(" ", "") : "";
            switch (name)
            {
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext":
                    // A character type with no length, or with (max), becomes a bare CHAR target.
                    // So CAST(x AS varchar) keeps the whole text here, whereas SQL Server cuts a
                    // varchar with no length to 30 characters. Only the CONVERT path adds that
                    // 30-character cut.
                    return args == "" || args.ToLowerInvariant() == "(max)" ? "CHAR" : "CHAR" + args;
                case "datetime": case "smalldatetime": case "datetime2":
                    return "DATETIME";
                // bit casts to SIGNED, which keeps the number: CAST(5 AS bit) gives 5 here but 1
                // on SQL Server, which turns any nonzero value into 1.
                case "int": case "bigint": case "smallint": case "tinyint": case "bit":
                    return "SIGNED";
                case "money":
                    return "DECIMAL(19,4)";
                case "float": case "real":
                    return "DOUBLE";
                case "uniqueidentifier":
                    return "CHAR(36)";
                default:
                    return Text(type).ToUpperInvariant();
            }
        }

        // A T-SQL type in DDL as a MariaDB column type.
        private static string DdlType(List<Tok> type)
        {
            string name = type[0].Text.Trim('[', ']').ToLowerInvariant();
            string args = type.Count > 1 ? Text(type.GetRange(1, type.Count - 1)).Replace(" ", "") : "";
            bool max = args.ToLowerInvariant() == "(max)";
            switch (name)
            {
                case "nvarchar": case "varchar":
                    return max ? "longtext" : "varchar" + (args == "" ? "(1)" : args);
                case "nchar": case "char":
                    return "char" + args;
                case "ntext": case "text":
                    return "longtext";
                case "image":
                    return "longblob";
                case "varbinary":
                    return max ? "longblob" : "varbinary" + args;
                case "uniqueidentifier":
                    return "char(36)";
                case "bit":
                    return "tinyint(1)";
                case "money":
                    return "decimal(19,4)";
                case "smallmoney":
                    return "decimal(10,4)";
                case "float":
                    return "double";
                case "real":
                    return "float";
                case "smalldatetime": case "datetime2":
                    return "datetime";
                default:
                    return Text(type);
            }
        }

        // A uniqueidentifier column takes GUIDs only, as on SQL Server: the end of its definition.
        private static string GuidCheck(List<Tok> type, string column)
        {
            // The pattern takes only the bare 36-character form, so a GUID written in braces is
            // refused here, while SQL Server also converts that form.
            return Is(type[0], "uniqueidentifier") || type[0].Text.Equals("[uniqueidentifier]", StringComparison.OrdinalIgnoreCase)
                ? " CHECK (" + column + " RLIKE '^[[:xdigit:]]{8}(-[[:xdigit:]]{4}){3}-[[:xdigit:]]{12}$')" : "";
        }

        // The type at t[i] and its (...) if any; returns the index of its last token.
        private static int TypeEnd(List<Tok> t, int i)
        {
            return Is(t, i + 1, "(") ? Close(t, i + 1) : i;
        }

        // SELECT [DISTINCT] TOP n ... -> SELECT ... LIMIT n, at the end of that query.
        private static void Top(List<Tok> t)
        {
            for (int i = t.Count - 1; i >= 0; i--)
            {
                if (!Is(t, i, "select"))
                    continue;
                int at = Is(t, i + 1, "distinct") || Is(t, i + 1, "all") ? i + 2 : i + 1;
                if (!Is(t, at, "top"))
                    continue;
                int last = Is(t, at + 1, "(") ? Close(t, at + 1) : at + 1;
                string n = Text(t.GetRange(at + 1, last - at)).Trim('(', ')', ' ');
                t.RemoveRange(at, last - at + 1);
                int depth = 0, end = at;
                for (; end < t.Count; end++)
                {
                    if (Is(t, end, "("))
                        depth++;
                    else if (Is(t, end, ")") && --depth < 0)
                        break;
                }
                // MariaDB takes no LIMIT in an IN (...) subquery, but in a derived table there.
                bool inList = Is(t, i - 1, "(") && Is(t, i - 2, "in");
                t.InsertRange(end, Lex(" LIMIT " + n + (inList ? ") top_" : "")));
                t[end].Space = true;
                if (inList)
                    t.InsertRange(i, Lex("select * from ("));
            }
        }

        // Select items "alias = expr" -> "expr AS alias".
        private static void SelectAliases(List<Tok> t)
        {
            for (int i = t.Count - 1; i >= 0; i--)
            {
                if (!Is(t, i, "select"))
                    continue;
                int start = Is(t, i + 1, "distinct") || Is(t, i + 1, "all") ? i + 2 : i + 1;
                List<int> starts = new List<int> { start };
                int depth = 0, end = start;
                for (; end < t.Count; end++)
                {
                    if (Is(t, end, "("))
                        depth++;
                    else if (Is(t, end, ")") && --depth < 0)
                        break;
                    if (depth == 0 && (Is(t, end, "from") || Is(t, end, "into") || Is(t, end, "where")
                        || Is(t, end, "union") || Is(t, end, "order") || Is(t, end, "group")))
                        break;
                    if (depth == 0 && Is(t, end, ","))
                        starts.Add(end + 1);
                }
                starts.Add(end + 1);
                for (int k = starts.Count - 2; k >= 0; k--)
                {
                    int s = starts[k], e = starts[k + 1] - 2;
                    if (e > s + 1 && IsName(t, s) && Is(t, s + 1, "=") && !Keyword(t[s].Text))
                        Splice(t, s, e, Text(t.GetRange(s + 2, e - s - 1)) + " AS " + t[s].Text);
                }
            }
        }

        // DELETE t WHERE ... -> DELETE FROM t WHERE ... (DELETE t FROM t JOIN ... stays).
        private static void DeleteFrom(List<Tok> t)
        {
            if (!Is(t, 0, "delete") || Is(t, 1, "from"))
                return;
            int k = 1;
            while (Is(t, k + 1, ".") && IsName(t, k + 2))
                k += 2;
            if (!Is(t, k + 1, "from"))
                t.Insert(1, new Tok { Kind = 'w', Text = "FROM", Space = true });
        }

        // a + 'b' + c -> CONCAT(a, 'b', c) where a string literal is an operand; NULL gives NULL, as in T-SQL.
        private static void Concat(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "+"))
                    continue;
                int start = LeftOperand(t, i);
                if (start < 0)
                    continue;
                List<List<Tok>> operands = new List<List<Tok>> { t.GetRange(start, i - start) };
                int plus = i;
                while (Is(t, plus, "+"))
                {
                    int last = RightOperand(t, plus);
                    if (last < 0)
                        break;
                    operands.Add(t.GetRange(plus + 1, last - plus));
                    plus = last + 1;
                }
                // Without a string literal among the operands the + stays. So col1 + col2 over two
                // text columns adds them as numbers in MariaDB, whereas SQL Server concatenates
                // them.
                if (operands.Count < 2 || !operands.Any(o => o.Count == 1 && o[0].Kind == 's'))
                {
                    i = plus - 1;
                    continue;
                }
                foreach (List<Tok> operand in operands)
                    Concat(operand);
                Splice(t, start, plus - 1, "CONCAT(" + string.Join(", ", operands.Select(o => Text(o))) + ")");
                i = start;
            }
        }

        private static int LeftOperand(List<Tok> t, int plus)
        {
            int k = plus - 1;
            if (Is(t, k, ")"))
            {
                k = Open(t, k);
                if (t.Count > 0 && k > 0 && t[k - 1].Kind == 'w' && !Keyword(t[k - 1].Text)
                    && !new[] { "in", "and", "or", "not", "exists", "when", "then", "else", "like", "is", "values", "as" }.Contains(t[k - 1].Text.ToLowerInvariant()))
                    k--;
            }
            else if (k < 0 || t[k].Kind == 'p')
                return -1;
            while (Is(t, k - 1, ".") && IsName(t, k - 2))
                k -= 2;
            return k;
        }

        private static int RightOperand(List<Tok> t, int plus)
        {
            int k = plus + 1;
            if (k >= t.Count || (t[k].Kind == 'p' && !Is(t, k, "(")))
                return -1;
            if (Is(t, k, "("))
                return Close(t, k);
            while (Is(t, k + 1, ".") && IsName(t, k + 2))
                k += 2;
            return t[k].Kind == 'w' && Is(t, k + 1, "(") ? Close(t, k + 1) : k;
        }

        // CREATE TABLE: T-SQL types, IDENTITY, computed columns "c AS (expr)", ON [PRIMARY].
        private static void CreateTable(List<Tok> t)
        {
            int open = t.FindIndex(x => x.Kind == 'p' && x.Text == "(");
            if (open < 0)
                return;
            int close = Close(t, open);
            List<List<Tok>> defs = Items(t, open + 1, close);
            List<string> columns = new List<string>();
            foreach (List<Tok> def in defs)
            {
                def.RemoveAll(x => Is(x, "clustered") || Is(x, "nonclustered"));
                RemoveFileGroups(def);
                if (def.Count < 2 || new[] { "constraint", "primary", "unique", "foreign", "key", "index", "check" }.Contains(def[0].Text.ToLowerInvariant()))
                {
                    columns.Add(Text(def));
                    continue;
                }
                if (Is(def, 1, "as"))
                {
                    // MariaDB wants a type: that of the column the expression names.
                    List<Tok> sourceDef = def.Skip(2).Where(IsName).Select(x => defs.FirstOrDefault(d => d != def && d.Count > 1
                        && d[0].Text.Trim('[', ']').Equals(x.Text.Trim('[', ']'), StringComparison.OrdinalIgnoreCase))).FirstOrDefault(d => d != null);
                    string type = sourceDef == null ? "longtext" : DdlType(sourceDef.GetRange(1, TypeEnd(sourceDef, 1)));
                    columns.Add(def[0].Text + " " + type + " " + Text(def.GetRange(1, def.Count - 1)));
                    continue;
                }
                int typeEnd = TypeEnd(def, 1);
                List<Tok> rest = def.GetRange(typeEnd + 1, def.Count - typeEnd - 1);
                int identity = rest.FindIndex(x => Is(x, "identity"));
                if (identity >= 0)
                {
                    // IDENTITY(seed, increment) loses its arguments, so numbering follows
                    // MariaDB's AUTO_INCREMENT defaults, unlike SQL Server, which starts at the
                    // seed and steps by the increment.
                    if (Is(rest, identity + 1, "("))
                        rest.RemoveRange(identity + 1, Close(rest, identity + 1) - identity);
                    rest[identity].Text = "AUTO_INCREMENT";
                }
                columns.Add(def[0].Text + " " + DdlType(def.GetRange(1, typeEnd)) + " " + Text(rest) + GuidCheck(def.GetRange(1, typeEnd), def[0].Text));
            }
            List<Tok> tail = t.GetRange(close + 1, t.Count - close - 1);
            RemoveFileGroups(tail);
            string head = Text(t.GetRange(0, open + 1));
            t.Clear();
            t.AddRange(Lex(head + string.Join(", ", columns) + ") " + Text(tail)));
        }

        // ON [PRIMARY], TEXTIMAGE_ON [PRIMARY]: SQL Server's file groups.
        private static void RemoveFileGroups(List<Tok> t)
        {
            for (int i = t.Count - 2; i >= 0; i--)
            {
                if ((Is(t, i, "on") || Is(t, i, "textimage_on")) && t[i + 1].Text.Trim('[', ']').Equals("primary", StringComparison.OrdinalIgnoreCase))
                    t.RemoveRange(i, 2);
            }
        }

        // ALTER TABLE t ALTER COLUMN c type -> MODIFY COLUMN; ADD c type: T-SQL types.
        private static void AlterTable(List<Tok> t)
        {
            for (int i = 2; i < t.Count; i++)
            {
                if (Is(t, i, "alter") && Is(t, i + 1, "column"))
                    t[i].Text = "MODIFY";
                bool column = (Is(t, i, "add") && !Is(t, i + 1, "constraint") && !Is(t, i + 1, "primary") && !Is(t, i + 1, "foreign"))
                    || (Is(t, i, "column") && Is(t, i - 1, "modify"));
                if (column && IsName(t, i + 2))
                {
                    int end = TypeEnd(t, i + 2);
                    List<Tok> type = t.GetRange(i + 2, end - i - 1);
                    int defEnd = t.FindIndex(end, x => Is(x, ","));
                    if (GuidCheck(type, t[i + 1].Text).Length > 0)
                        t.InsertRange(defEnd < 0 ? t.Count : defEnd, Lex(GuidCheck(type, t[i + 1].Text)));
                    Splice(t, i + 2, end, DdlType(type));
                }
            }
        }

        // CREATE FUNCTION f(@a type, ...) RETURNS type AS BEGIN RETURN expr END
        // -> CREATE FUNCTION f(a type, ...) RETURNS type DETERMINISTIC RETURN expr
        private static void CreateFunction(List<Tok> t)
        {
            int open = t.FindIndex(x => x.Kind == 'p' && x.Text == "(");
            int close = Close(t, open);
            List<string> parameters = new List<string>();
            foreach (List<Tok> p in Items(t, open + 1, close))
                parameters.Add(p[0].Text.TrimStart('@') + " " + DdlType(p.GetRange(1, p.Count - 1)));
            int returns = t.FindIndex(close, x => Is(x, "returns"));
            int typeEnd = TypeEnd(t, returns + 1);
            int body = Is(t, typeEnd + 1, "as") ? typeEnd + 2 : typeEnd + 1;
            List<Tok> rest = t.GetRange(body, t.Count - body);
            if (Is(rest, 0, "begin") && Is(rest, rest.Count - 1, "end"))
                rest = rest.GetRange(1, rest.Count - 2);
            foreach (Tok x in rest.Where(x => x.Kind == 'v'))
                x.Text = x.Text.TrimStart('@');
            string text = Text(t.GetRange(0, open)) + "(" + string.Join(", ", parameters) + ") RETURNS "
                + DdlType(t.GetRange(returns + 1, typeEnd - returns)) + " DETERMINISTIC " + Text(rest);
            t.Clear();
            t.AddRange(Lex(text));
        }
    }
}

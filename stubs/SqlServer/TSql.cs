// Stand-in for Microsoft SQL Server (see Program.cs): the T-SQL that this project uses, rewritten for SQLite.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

enum TokenKind { Word, Variable, String, Number, Punct, Space }

record Token(TokenKind Kind, string Text)
{
    public bool Is(string word) => Kind == TokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsPunct(string p) => Kind == TokenKind.Punct && Text == p;
    /// <summary>The name without [brackets] or "quotes".</summary>
    public string Name => Kind == TokenKind.Word && Text.Length > 1 && (Text[0] == '[' || Text[0] == '"') ? Text[1..^1] : Text;
}

static class TSql
{
    static readonly Regex Lexer = new(
        @"(?<space>\s+|--[^\n]*|/\*.*?\*/)|(?<string>N?'(?:[^']|'')*')|(?<word>\[[^\]]*\]|""[^""]*""|[A-Za-z_#][A-Za-z0-9_#$]*)|(?<variable>@@?[A-Za-z0-9_#$]+)|(?<number>\d+(?:\.\d+)?)|(?<punct><>|<=|>=|!=|.)",
        RegexOptions.Singleline | RegexOptions.Compiled);

    static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase) { "DECLARE", "INSERT", "UPDATE", "SELECT", "CREATE" };
    static readonly HashSet<string> CharTypes = new(StringComparer.OrdinalIgnoreCase) { "char", "varchar", "nchar", "nvarchar", "text", "ntext" };

    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        foreach (Match m in Lexer.Matches(sql))
        {
            if (m.Groups["space"].Success) tokens.Add(new Token(TokenKind.Space, " "));
            else if (m.Groups["string"].Success) tokens.Add(new Token(TokenKind.String, m.Value.StartsWith('N') ? m.Value[1..] : m.Value));
            else if (m.Groups["word"].Success) tokens.Add(new Token(TokenKind.Word, m.Value));
            else if (m.Groups["variable"].Success) tokens.Add(new Token(TokenKind.Variable, m.Value));
            else if (m.Groups["number"].Success) tokens.Add(new Token(TokenKind.Number, m.Value));
            else tokens.Add(new Token(TokenKind.Punct, m.Value));
        }
        return tokens;
    }

    public static string Text(IEnumerable<Token> tokens) => string.Concat(tokens.Select(t => t.Text)).Trim();

    public static List<Token> Solid(IEnumerable<Token> tokens) => tokens.Where(t => t.Kind != TokenKind.Space).ToList();

    /// <summary>Splits a batch into statements: at ';' and at the keywords that start a statement outside parentheses.</summary>
    public static List<List<Token>> SplitStatements(List<Token> tokens)
    {
        var statements = new List<List<Token>>();
        var current = new List<Token>();
        int depth = 0;
        void Flush()
        {
            if (current.Any(t => t.Kind != TokenKind.Space)) statements.Add(current);
            current = new List<Token>();
        }
        foreach (Token t in tokens)
        {
            if (t.IsPunct("(")) depth++;
            if (t.IsPunct(")")) depth--;
            if (depth == 0 && t.IsPunct(";")) { Flush(); continue; }
            if (depth == 0 && t.Kind == TokenKind.Word && StatementStarts.Contains(t.Text) && current.Any(x => x.Kind != TokenKind.Space))
            {
                List<Token> solid = Solid(current);
                bool insertAwaitingSelect = solid[0].Is("INSERT") && !solid.Any(x => x.Is("VALUES"));
                bool afterSetOperator = solid[^1].Is("UNION") || solid[^1].Is("ALL") || solid[^1].Is("EXCEPT") || solid[^1].Is("INTERSECT");
                if (!(t.Is("SELECT") && (insertAwaitingSelect || afterSetOperator)) && !solid[0].Is("CREATE")) Flush();
            }
            current.Add(t);
        }
        Flush();
        return statements;
    }

    /// <summary>Splits tokens at commas outside parentheses.</summary>
    public static List<List<Token>> SplitCommas(List<Token> tokens)
    {
        var parts = new List<List<Token>> { new() };
        int depth = 0;
        foreach (Token t in tokens)
        {
            if (t.IsPunct("(")) depth++;
            if (t.IsPunct(")")) depth--;
            if (depth == 0 && t.IsPunct(",")) { parts.Add(new List<Token>()); continue; }
            parts[^1].Add(t);
        }
        return parts;
    }

    /// <summary>Index of the first word outside parentheses (relative to start) that is one of the given words, or -1.</summary>
    public static int FindWord(List<Token> tokens, int start, params string[] words)
    {
        int depth = 0;
        for (int i = start; i < tokens.Count; i++)
        {
            if (tokens[i].IsPunct("(")) depth++;
            else if (tokens[i].IsPunct(")")) depth--;
            else if (depth == 0 && words.Any(tokens[i].Is)) return i;
        }
        return -1;
    }

    /// <summary>Index of the parenthesis that closes the one at open.</summary>
    public static int Closing(List<Token> tokens, int open)
    {
        int depth = 0;
        for (int i = open; i < tokens.Count; i++)
        {
            if (tokens[i].IsPunct("(")) depth++;
            if (tokens[i].IsPunct(")") && --depth == 0) return i;
        }
        throw new FormatException("unbalanced parentheses");
    }

    /// <summary>Rewrites the expressions of a DML or SELECT statement for SQLite (works on solid tokens).</summary>
    public static List<Token> Rewrite(List<Token> tokens, ISet<string> tableVariables)
    {
        var result = new List<Token>();
        for (int i = 0; i < tokens.Count; i++)
        {
            Token t = tokens[i];
            if ((t.Is("dbo") || t.Text.Equals("[dbo]", StringComparison.OrdinalIgnoreCase)) && i + 1 < tokens.Count && tokens[i + 1].IsPunct(".")) { i++; continue; }
            if (t.Kind == TokenKind.Variable)
            {
                string name = t.Text.ToLowerInvariant();
                result.Add(tableVariables.Contains(name) ? new Token(TokenKind.Word, "temp.tv_" + name[1..]) : new Token(TokenKind.Variable, name));
                continue;
            }
            // json_extract returns JSON numbers as numbers and an object or array as JSON text,
            // while SQL Server's JSON_VALUE returns text and gives null for an object in lax mode.
            // The path is passed unchanged, so lax and strict prefixes fail here.
            if (t.Is("JSON_VALUE")) { result.Add(new Token(TokenKind.Word, "json_extract")); continue; }
            result.Add(t);
        }
        return TopToLimit(result);
    }

    /// <summary>SELECT TOP n / TOP (expr) ... becomes SELECT ... LIMIT n, innermost first.</summary>
    static List<Token> TopToLimit(List<Token> tokens)
    {
        for (int i = tokens.Count - 1; i >= 0; i--)
        {
            if (!tokens[i].Is("SELECT")) continue;
            int top = i + 1;
            if (top < tokens.Count && tokens[top].Is("DISTINCT")) top++;
            if (top >= tokens.Count || !tokens[top].Is("TOP")) continue;
            int last = tokens[top + 1].IsPunct("(") ? Closing(tokens, top + 1) : top + 1;
            List<Token> limit = tokens.GetRange(top + 1, last - top);
            tokens.RemoveRange(top, last - top + 1);
            int end = i, depth = 0;
            while (end < tokens.Count && depth >= 0)
            {
                if (tokens[end].IsPunct("(")) depth++;
                if (tokens[end].IsPunct(")")) depth--;
                if (depth >= 0) end++;
            }
            tokens.InsertRange(end, new[] { new Token(TokenKind.Word, "LIMIT") }.Concat(limit));
        }
        return tokens;
    }

    /// <summary>Joins solid tokens back into SQL text.</summary>
    public static string Join(IEnumerable<Token> tokens)
    {
        var sb = new StringBuilder();
        foreach (Token t in tokens)
        {
            if (sb.Length > 0 && !t.IsPunct(".") && !(sb[^1] == '.')) sb.Append(' ');
            sb.Append(t.Text);
        }
        return sb.ToString();
    }

    /// <summary>CREATE TABLE in T-SQL becomes SQLite DDL: IDENTITY keys, case-insensitive text columns, no (max).</summary>
    public static string CreateTable(List<Token> tokens)
    {
        int open = tokens.FindIndex(t => t.IsPunct("("));
        string name = Join(Rewrite(tokens.GetRange(2, open - 2), new HashSet<string>()));
        int close = Closing(tokens, open);
        var columns = new List<string>();
        foreach (List<Token> def in SplitCommas(tokens.GetRange(open + 1, close - open - 1)))
        {
            List<Token> d = def.Where(t => !t.Is("CLUSTERED") && !t.Is("NONCLUSTERED")).ToList();
            if (d[0].Is("CONSTRAINT") || d[0].Is("PRIMARY") || d[0].Is("UNIQUE") || d[0].Is("FOREIGN") || d[0].Is("CHECK")) { columns.Add(Join(d)); continue; }
            int identity = d.FindIndex(t => t.Is("IDENTITY"));
            if (identity >= 0)
            {
                // The seed and increment of IDENTITY are ignored, and the column is always made
                // the primary key. Numbering starts at 1 and steps by 1, whatever the declaration
                // asks of SQL Server.
                columns.Add(d[0].Text + " INTEGER PRIMARY KEY AUTOINCREMENT");
                continue;
            }
            int afterType = 2;
            if (d.Count > 2 && d[2].IsPunct("("))
            {
                int typeClose = Closing(d, 2);
                if (d[3].Is("max")) { d.RemoveRange(2, typeClose - 1); }
                else if (d[1].Is("decimal") || d[1].Is("numeric"))
                {
                    // SQLite reports a declared type without its "(p,s)": keep precision and scale in the name.
                    string precisionScale = string.Join("_", d.GetRange(3, typeClose - 3).Where(t => t.Kind == TokenKind.Number).Select(t => t.Text));
                    d[1] = new Token(TokenKind.Word, d[1].Text + "_" + precisionScale);
                    d.RemoveRange(2, typeClose - 1);
                }
                else afterType = typeClose + 1;
            }
            // SQLite's NOCASE folds only ASCII letters, so other letters still compare
            // case-sensitively, unlike the case-insensitive collations of SQL Server.
            if (CharTypes.Contains(d[1].Name)) d.Insert(afterType, new Token(TokenKind.Word, "COLLATE NOCASE"));
            columns.Add(Join(d));
        }
        return "CREATE TABLE " + name + " (" + string.Join(", ", columns) + ")";
    }

    /// <summary>The SQLite affinity to which a value of a declared T-SQL type is converted.</summary>
    public static string Affinity(string declaredType)
    {
        string t = declaredType.Split('(')[0].Trim().ToLowerInvariant();
        return t switch
        {
            "int" or "integer" or "bigint" or "smallint" or "tinyint" or "bit" => "INTEGER",
            "decimal" or "numeric" or "money" or "float" or "real" => "REAL",
            _ => "TEXT"
        };
    }

    public static object Coerce(object value, string declaredType)
    {
        if (value == null || value is DBNull) return DBNull.Value;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return Affinity(declaredType) switch
        {
            "INTEGER" => value is string s ? (s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : s.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0L : long.Parse(s, inv)) : Convert.ToInt64(value, inv),
            "REAL" => Convert.ToDouble(value, inv),
            _ => Convert.ToString(value, inv)
        };
    }
}

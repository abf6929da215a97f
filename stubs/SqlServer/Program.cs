// Stand-in for Microsoft SQL Server, for development and tests only: no SQL Server can be had on these machines.
// It listens on 127.0.0.1, speaks the part of TDS 7.4 that System.Data.SqlClient uses with Encrypt=False (pre-login,
// login, SQL batches, RPC calls of sp_executesql and of stored procedures, transaction-manager requests, attention),
// and runs the T-SQL that this project sends on a SQLite database through Microsoft.Data.Sqlite.
// Usage: SqlServer <port> <database file> [sql files run on a new database...]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;

int port = int.Parse(args[0]);
string databaseFile = Path.GetFullPath(args[1]);
string connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString();

if (!File.Exists(databaseFile))
{
    using var init = new Session(connectionString);
    init.Execute("create table __procedures (name varchar(128) primary key, parameters text, body text)", new TokenWriter(), false);
    foreach (string file in args.Skip(2))
    {
        foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            if (batch.Trim().Length == 0) continue;
            var output = new TokenWriter();
            if (!init.Execute(batch, output, false)) { Console.Error.WriteLine(file + ": " + init.LastError + "\n" + batch); return 1; }
        }
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", database " + databaseFile);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using (client)
    using (var session = new Session(connectionString))
    {
        var tds = new TdsStream(client.GetStream());
        try
        {
            while (tds.ReadMessage() is var (type, status, payload))
            {
                // Both reset bits only roll back an open SQLite transaction, and table variables
                // stay. With only 0x10 set, SQL Server resets the session but keeps the
                // transaction; here that transaction is rolled back too.
                if ((status & 0x18) != 0) session.Reset();
                var output = new TokenWriter();
                switch (type)
                {
                    case 0x12: tds.WriteMessage(0x04, PreLoginReply()); continue;
                    case 0x10: Login(payload, output, tds); break;
                    case 0x01:
                    {
                        var reader = new PayloadReader(payload);
                        reader.SkipAllHeaders();
                        session.Execute(Encoding.Unicode.GetString(payload, reader.Position, payload.Length - reader.Position), output, false);
                        break;
                    }
                    case 0x03: session.Rpc(payload, output); break;
                    case 0x0E: session.TransactionManager(payload, output); break;
                    case 0x06: output.Done(0xFD, TokenWriter.DoneAttn, 0, 0); break;
                    default: output.Error("request type " + type + " is not supported"); output.Done(0xFD, TokenWriter.DoneError, 0, 0); break;
                }
                tds.WriteMessage(0x04, output.ToArray());
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
    }
}

static byte[] PreLoginReply()
{
    // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
    byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
    var ms = new MemoryStream();
    int offset = options.Length * 5 + 1;
    for (int i = 0; i < options.Length; i++)
    {
        ms.WriteByte((byte)i);
        ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
        ms.WriteByte(0); ms.WriteByte((byte)options[i].Length);
        offset += options[i].Length;
    }
    ms.WriteByte(0xFF);
    foreach (byte[] o in options) ms.Write(o);
    return ms.ToArray();
}

static void Login(byte[] payload, TokenWriter output, TdsStream tds)
{
    // The user name and password in the login record are never read, so every login succeeds; SQL
    // Server checks them and fails with error 18456. The database name is only echoed back with no
    // check that it exists, and every name uses the one SQLite file.
    int packetSize = BitConverter.ToInt32(payload, 8);
    int databaseOffset = BitConverter.ToUInt16(payload, 68), databaseLength = BitConverter.ToUInt16(payload, 70);
    string database = databaseLength > 0 ? Encoding.Unicode.GetString(payload, databaseOffset, databaseLength * 2) : "master";
    output.EnvChange(1, database, "master");
    output.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>());
    output.EnvChange(2, "us_english", "");
    output.LoginAck();
    output.EnvChange(4, packetSize.ToString(), "4096");
    output.Done(0xFD, 0, 0, 0);
    tds.PacketSize = packetSize;
}

/// <summary>One client connection: its SQLite connection, its transaction and its table variables.</summary>
class Session : IDisposable
{
    readonly SqliteConnection db;
    readonly HashSet<string> tableVariables = new();
    Dictionary<string, object> variables = new();
    long transactionId;
    public string LastError;

    public Session(string connectionString)
    {
        db = new SqliteConnection(connectionString);
        db.Open();
        Run("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=15000;");
    }

    public void Dispose() => db.Dispose();

    void Run(string sql) { using var cmd = db.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery(); }

    public void Reset()
    {
        if (transactionId != 0) { Run("ROLLBACK"); transactionId = 0; }
    }

    public void TransactionManager(byte[] payload, TokenWriter output)
    {
        var reader = new PayloadReader(payload);
        reader.SkipAllHeaders();
        ushort request = reader.UShort();
        byte[] descriptor = BitConverter.GetBytes(transactionId);
        switch (request)
        {
            case 5: // begin
                // The isolation level and transaction name in the begin request are not read.
                // Every transaction is a SQLite deferred one, whatever level the client asked for,
                // unlike SQL Server.
                Run("BEGIN DEFERRED");
                transactionId = DateTime.UtcNow.Ticks;
                output.EnvChange(8, BitConverter.GetBytes(transactionId), Array.Empty<byte>());
                break;
            case 7: // commit
                Run("COMMIT");
                transactionId = 0;
                output.EnvChange(9, Array.Empty<byte>(), descriptor);
                break;
            case 8: // rollback
                if (transactionId != 0) Run("ROLLBACK");
                transactionId = 0;
                output.EnvChange(10, Array.Empty<byte>(), descriptor);
                break;
            default:
                output.Error("transaction request " + request + " is not supported");
                output.Done(0xFD, TokenWriter.DoneError, 0, 0);
                return;
        }
        output.Done(0xFD, 0, 0, 0);
    }

    /// <summary>An RPC request: sp_executesql (by id or name) or a stored procedure of the database.</summary>
    public void Rpc(byte[] payload, TokenWriter output)
    {
        var reader = new PayloadReader(payload);
        reader.SkipAllHeaders();
        ushort nameLength = reader.UShort();
        string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Unicode(nameLength);
        reader.UShort();
        var parameters = new List<(string name, object value)>();
        while (!reader.AtEnd && reader.Position < payload.Length)
        {
            string name = reader.Unicode(reader.Byte());
            byte flags = reader.Byte();
            object value = reader.TypedValue();
            if ((flags & 0x02) == 0) parameters.Add((name.ToLowerInvariant(), value));
        }
        procedure = procedure.Replace("[", "").Replace("]", "");
        if (procedure.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) procedure = procedure[4..];

        variables = new Dictionary<string, object>();
        string body;
        if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            body = (string)parameters[0].value;
            // The second parameter, the declaration list, is skipped. Values therefore keep the
            // types they were sent with, instead of being converted to the declared types as SQL
            // Server does.
            foreach (var p in parameters.Skip(2)) variables[p.name] = p.value;
        }
        else
        {
            string declaration;
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "select parameters, body from __procedures where name = $name";
                cmd.Parameters.AddWithValue("$name", procedure);
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                {
                    output.Error("Could not find stored procedure '" + procedure + "'.", 2812);
                    output.Done(0xFE, TokenWriter.DoneError, 0, 0);
                    return;
                }
                declaration = r.GetString(0);
                body = r.GetString(1);
            }
            var given = parameters.ToDictionary(p => p.name, p => p.value);
            foreach (List<Token> p in TSql.SplitCommas(TSql.Solid(TSql.Tokenize(declaration))).Where(p => p.Count > 0))
            {
                string name = p[0].Text.ToLowerInvariant();
                int equals = p.FindIndex(t => t.IsPunct("="));
                string type = TSql.Text(p.GetRange(1, (equals < 0 ? p.Count : equals) - 1));
                if (given.TryGetValue(name, out object value)) variables[name] = TSql.Coerce(value, type);
                else if (equals >= 0) variables[name] = Evaluate(TSql.Join(p.Skip(equals + 1).Where(t => !t.Is("OUTPUT"))), type);
                else
                {
                    output.Error("Procedure or function '" + procedure + "' expects parameter '" + p[0].Text + "', which was not supplied.", 201);
                    output.Done(0xFE, TokenWriter.DoneError, 0, 0);
                    return;
                }
            }
        }
        bool ok = Run(body, output, true);
        // Output parameter values are never sent back and the return status is always 0. SQL
        // Server sends RETURNVALUE tokens and the procedure's own return value.
        if (ok) output.ReturnStatus(0);
        output.Done(0xFE, ok ? (ushort)0 : TokenWriter.DoneError, 0, 0);
    }

    /// <summary>A SQL batch, with no variables of its own.</summary>
    public bool Execute(string sql, TokenWriter output, bool inProcedure)
    {
        variables = new Dictionary<string, object>();
        bool ok = Run(sql, output, inProcedure);
        if (!ok) output.Done(0xFD, TokenWriter.DoneError, 0, 0);
        return ok;
    }

    /// <summary>Runs each statement of a batch; writes its result sets and DONE tokens. False after an error.</summary>
    bool Run(string sql, TokenWriter output, bool inProcedure)
    {
        byte doneToken = inProcedure ? (byte)0xFF : (byte)0xFD;
        (ushort cmd, long count)? pending = null;
        void FlushPending(bool more)
        {
            if (pending is var (c, n)) output.Done(doneToken, (ushort)((more ? TokenWriter.DoneMore : 0) | TokenWriter.DoneCount), c, n);
            pending = null;
        }
        foreach (List<Token> statement in TSql.SplitStatements(TSql.Tokenize(sql)))
        {
            try
            {
                List<Token> s = TSql.Solid(statement);
                var result = Statement(s, () => FlushPending(true), output);
                if (result != null) { FlushPending(true); pending = result; }
            }
            catch (Exception ex)
            {
                FlushPending(true);
                LastError = ex.Message;
                // Any error ends the batch, so no later statement runs, whereas SQL Server goes on
                // after many statement-level errors.
                output.Error(ex.Message);
                return false;
            }
        }
        if (pending != null) FlushPending(false);
        else if (!inProcedure) output.Done(0xFD, 0, 0, 0);
        return true;
    }

    object Evaluate(string expression, string type)
    {
        using var cmd = Command(TSql.Tokenize("select cast((" + expression + ") as " + TSql.Affinity(type) + ")"));
        return cmd.ExecuteScalar() ?? DBNull.Value;
    }

    SqliteCommand Command(List<Token> tokens)
    {
        List<Token> rewritten = TSql.Rewrite(TSql.Solid(tokens), tableVariables);
        var cmd = db.CreateCommand();
        cmd.CommandText = TSql.Join(rewritten);
        foreach (string name in rewritten.Where(t => t.Kind == TokenKind.Variable).Select(t => t.Text).Distinct())
            if (variables.TryGetValue(name, out object value)) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    /// <summary>Runs one statement. Returns the DONE token's command and row count, or null when it sends none.</summary>
    (ushort, long)? Statement(List<Token> s, Action beforeResults, TokenWriter output)
    {
        if (s[0].Is("DECLARE"))
        {
            string name = s[1].Text.ToLowerInvariant();
            int tableWord = s[2].Is("AS") ? 3 : 2;
            if (s[tableWord].Is("TABLE"))
            {
                // A table variable becomes a temp table that lasts for the whole connection,
                // across batches and procedure calls. In SQL Server it ends with its batch, and
                // declaring the same name twice in a batch is an error there.
                Run("DROP TABLE IF EXISTS temp.tv_" + name[1..]);
                Run("CREATE TEMP TABLE tv_" + name[1..] + " " + TSql.Join(s.Skip(tableWord + 1)));
                tableVariables.Add(name);
            }
            else
            {
                int equals = s.FindIndex(t => t.IsPunct("="));
                string type = TSql.Join(s.GetRange(tableWord, (equals < 0 ? s.Count : equals) - tableWord));
                variables[name] = equals < 0 ? DBNull.Value : Evaluate(TSql.Join(s.Skip(equals + 1)), type);
            }
            return null;
        }
        if (s[0].Is("CREATE"))
        {
            if (s[1].Is("PROCEDURE") || s[1].Is("PROC"))
            {
                int asWord = s.FindIndex(t => t.Is("AS"));
                using var cmd = db.CreateCommand();
                cmd.CommandText = "insert or replace into __procedures (name, parameters, body) values ($name, $parameters, $body)";
                // Because of insert or replace, CREATE PROCEDURE overwrites a procedure of the
                // same name, where SQL Server fails because the object already exists.
                cmd.Parameters.AddWithValue("$name", s[2].Is("dbo") ? s[4].Name : s[2].Name);
                cmd.Parameters.AddWithValue("$parameters", TSql.Join(s.GetRange(s[2].Is("dbo") ? 5 : 3, asWord - (s[2].Is("dbo") ? 5 : 3))));
                cmd.Parameters.AddWithValue("$body", TSql.Join(s.Skip(asWord + 1)));
                cmd.ExecuteNonQuery();
            }
            else if (s[1].Is("TABLE")) Run(TSql.CreateTable(s));
            else Run(TSql.Join(TSql.Rewrite(s.Where(t => !t.Is("CLUSTERED") && !t.Is("NONCLUSTERED")).ToList(), tableVariables)));
            return null;
        }

        ushort curCmd = s[0].Is("INSERT") ? (ushort)0xC3 : s[0].Is("UPDATE") ? (ushort)0xC5 : (ushort)0xC1;
        string into = null;
        if (curCmd == 0xC3 || curCmd == 0xC5)
        {
            int outputAt = TSql.FindWord(s, 0, "OUTPUT");
            if (outputAt >= 0)
            {
                int end = TSql.FindWord(s, outputAt + 1, "INTO", "VALUES", "SELECT", "WHERE", "FROM", "DEFAULT");
                if (end < 0) end = s.Count;
                List<Token> columns = s.GetRange(outputAt + 1, end - outputAt - 1);
                columns.RemoveAll(t => t.Is("INSERTED"));
                columns = columns.Where((t, i) => !(t.IsPunct(".") && (i == 0 || columns[i - 1].IsPunct(",")))).ToList();
                int removeTo = end;
                if (end < s.Count && s[end].Is("INTO")) { into = s[end + 1].Text.ToLowerInvariant(); removeTo = end + 2; }
                s.RemoveRange(outputAt, removeTo - outputAt);
                s.Add(new Token(TokenKind.Word, "RETURNING"));
                s.AddRange(columns);
            }
            if (curCmd == 0xC5) s = UpdateStatement(s);
        }

        using SqliteCommand command = Command(s);
        bool returnsRows = curCmd == 0xC1 || s.Any(t => t.Is("RETURNING"));
        if (!returnsRows) return (curCmd, command.ExecuteNonQuery());

        var rows = new List<object[]>();
        Column[] columnsOut;
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            string[] declared = new string[reader.FieldCount];
            bool typesRead = false;
            while (reader.Read())
            {
                if (!typesRead) { for (int i = 0; i < declared.Length; i++) declared[i] = DeclaredType(reader, i); typesRead = true; }
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }
            if (!typesRead) for (int i = 0; i < declared.Length; i++) declared[i] = DeclaredType(reader, i);
            columnsOut = Enumerable.Range(0, declared.Length)
                .Select(i => Column.FromDeclared(reader.GetName(i), declared[i]) ?? Column.FromValues(reader.GetName(i), rows.Select(r => r[i])))
                .ToArray();
        }
        if (into != null)
        {
            foreach (object[] row in rows)
            {
                using var insert = db.CreateCommand();
                // The INTO target is always taken as a table variable's temp table, so OUTPUT INTO
                // an ordinary table does not work as it does in SQL Server.
                insert.CommandText = "insert into temp.tv_" + into[1..] + " values (" + string.Join(",", row.Select((_, i) => "$p" + i)) + ")";
                for (int i = 0; i < row.Length; i++) insert.Parameters.AddWithValue("$p" + i, row[i]);
                insert.ExecuteNonQuery();
            }
            return (curCmd, rows.Count);
        }
        beforeResults();
        output.ColMetadata(columnsOut);
        foreach (object[] row in rows) output.Row(columnsOut, row);
        return (curCmd, rows.Count);
    }

    /// <summary>The declared type of a result column; null for a computed column (SQLite then names a storage class).</summary>
    static string DeclaredType(SqliteDataReader reader, int i)
    {
        try
        {
            string type = reader.GetDataTypeName(i);
            return type is "INTEGER" or "REAL" or "TEXT" or "BLOB" ? null : type;
        }
        catch (Exception) { return null; }
    }

    /// <summary>UPDATE t SET t.c = ... [FROM t alias JOIN ...] [WHERE ...]: unqualified SET columns, and the FROM as a rowid filter.</summary>
    static List<Token> UpdateStatement(List<Token> s)
    {
        int set = TSql.FindWord(s, 0, "SET");
        int from = TSql.FindWord(s, set, "FROM");
        int where = TSql.FindWord(s, set, "WHERE", "RETURNING");
        int setEnd = from >= 0 ? from : where >= 0 ? where : s.Count;
        var result = s.GetRange(0, set + 1);
        List<Token> assignments = s.GetRange(set + 1, setEnd - set - 1);
        for (int i = 0; i < assignments.Count; i++)
        {
            if (i + 3 < assignments.Count && assignments[i].Kind == TokenKind.Word && assignments[i + 1].IsPunct(".") && assignments[i + 3].IsPunct("=")
                && (i == 0 || assignments[i - 1].IsPunct(",")))
                i += 2;
            result.Add(assignments[i]);
        }
        if (from < 0)
        {
            result.AddRange(s.Skip(setEnd));
            return result;
        }
        string target = s[1].Name;
        int returning = TSql.FindWord(s, from, "RETURNING");
        int fromEnd = returning >= 0 ? returning : s.Count;
        List<Token> source = s.GetRange(from + 1, fromEnd - from - 1);
        int tableAt = source.FindIndex(t => t.Kind == TokenKind.Word && t.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
        string alias = tableAt + 1 < source.Count && source[tableAt + 1].Kind == TokenKind.Word && !new[] { "INNER", "JOIN", "LEFT", "WHERE", "ON", "CROSS" }.Any(source[tableAt + 1].Is)
            ? source[tableAt + 1].Text : target;
        result.AddRange(TSql.Tokenize("WHERE rowid IN ( SELECT " + alias + ".rowid FROM").Where(t => t.Kind != TokenKind.Space));
        result.AddRange(source);
        result.Add(new Token(TokenKind.Punct, ")"));
        result.AddRange(s.Skip(fromEnd));
        return result;
    }
}

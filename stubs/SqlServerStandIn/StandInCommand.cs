// Stand-in for Microsoft SQL Server: a command is a T-SQL batch. Its statements run one by one on the
// shared SQLite connection; DECLARE / SET / SELECT @v = keep variables, EXEC runs a kept procedure,
// CREATE PROCEDURE / CREATE FUNCTION keep a routine in the file, and the reader returned is the last statement's.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class StandInCommand : DbCommand
    {
        private readonly SqliteCommand parameterHolder = new SqliteCommand();

        public override string CommandText { get; set; }
        /// <summary>
        /// Stored but never read, so no timeout applies in this stub; SqlCommand aborts a command
        /// that runs past its timeout, which defaults to 30 seconds.
        /// </summary>
        public override int CommandTimeout { get; set; }
        /// <summary>
        /// Never read in this stub, so StoredProcedure text runs as a batch of statements;
        /// SqlCommand would instead call the procedure named by CommandText. DbAccess sets
        /// StoredProcedure when isText is false.
        /// </summary>
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameterHolder.Parameters; } }
        /// <summary>
        /// Stored but never checked here, whereas SqlCommand throws when it does not match the
        /// connection's pending transaction.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Does nothing in this stub, whereas SqlCommand tries to cancel the running command.
        /// </summary>
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return parameterHolder.CreateParameter();
        }

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        public override int ExecuteNonQuery()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                while (reader.Read())
                {
                }
                // Gives only the last statement's count in this stub; SqlCommand returns the total
                // across all statements of the batch.
                return reader.RecordsAffected;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            StandInConnection connection = (StandInConnection)DbConnection;
            if (connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            foreach (SqliteParameter parameter in parameterHolder.Parameters)
            {
                string name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                variables[name] = new Variable { Name = name, Value = parameter.Value ?? DBNull.Value };
            }
            return new Batch(connection.Shared).Run(CommandText, variables);
        }
    }

    internal sealed class Batch
    {
        private readonly StandInDatabase database;

        public Batch(StandInDatabase database)
        {
            this.database = database;
        }

        public SqliteDataReader Run(string sql, Dictionary<string, Variable> variables)
        {
            List<string> head = TSql.Tokenize(sql).Where(t => !TSql.IsSpace(t)).Take(2).ToList();
            if (head.Count == 2 && TSql.Is(head[0], "CREATE") && (TSql.Is(head[1], "PROCEDURE") || TSql.Is(head[1], "FUNCTION")))
            {
                KeepRoutine(sql);
                return Query("SELECT 0 WHERE 0", variables);
            }
            SqliteDataReader last = null;
            foreach (List<string> statement in TSql.SplitStatements(sql))
            {
                last?.Dispose();
                last = RunStatement(statement, variables);
            }
            return last ?? Query("SELECT 0 WHERE 0", variables);
        }

        private SqliteDataReader RunStatement(List<string> tokens, Dictionary<string, Variable> variables)
        {
            List<string> words = tokens.Where(t => !TSql.IsSpace(t)).ToList();
            string keyword = words[0].ToUpperInvariant();
            if (keyword == "DECLARE")
            {
                int start = tokens.FindIndex(t => TSql.Is(t, "DECLARE")) + 1;
                foreach (List<string> part in TSql.SplitTopLevel(tokens, start, tokens.Count, ","))
                {
                    List<string> declaration = part.Where(t => !TSql.IsSpace(t)).ToList();
                    int equals = declaration.IndexOf("=");
                    Variable variable = new Variable { Name = declaration[0] };
                    variable.Type = TSql.Join(declaration.GetRange(1, (equals < 0 ? declaration.Count : equals) - 1).Select(t => t + " "));
                    if (equals > 0)
                    {
                        variable.Value = Evaluate(part.GetRange(part.IndexOf("=") + 1, part.Count - part.IndexOf("=") - 1), variables);
                    }
                    variables[variable.Name] = variable;
                }
                return null;
            }
            if (keyword == "SET" && words.Count > 2 && words[1].StartsWith("@") && words[2] == "=")
            {
                int equals = tokens.IndexOf("=");
                variables[words[1]].Value = Evaluate(tokens.GetRange(equals + 1, tokens.Count - equals - 1), variables);
                return null;
            }
            if (keyword == "SELECT" && words.Count > 2 && words[1].StartsWith("@") && words[2] == "=")
            {
                return AssignBySelect(tokens, variables);
            }
            if (keyword == "EXEC" || keyword == "EXECUTE")
            {
                return Execute(tokens, variables);
            }
            return Query(RewriteStatement(tokens, variables), variables);
        }

        // SELECT @a = x, @b = y FROM ...: the last row's values go into the variables.
        private SqliteDataReader AssignBySelect(List<string> tokens, Dictionary<string, Variable> variables)
        {
            int select = tokens.FindIndex(t => TSql.Is(t, "SELECT"));
            int from = tokens.Count;
            int depth = 0;
            for (int i = select + 1; i < tokens.Count; i++)
            {
                if (tokens[i] == "(") depth++;
                if (tokens[i] == ")") depth--;
                if (depth == 0 && TSql.Is(tokens[i], "FROM"))
                {
                    from = i;
                    break;
                }
            }
            List<string> names = new List<string>();
            List<string> rewritten = new List<string> { "SELECT " };
            foreach (List<string> item in TSql.SplitTopLevel(tokens, select + 1, from, ","))
            {
                int equals = item.IndexOf("=");
                names.Add(TSql.Join(item.GetRange(0, equals)));
                if (names.Count > 1) rewritten.Add(", ");
                rewritten.AddRange(item.GetRange(equals + 1, item.Count - equals - 1));
                rewritten.Add(" AS [v" + names.Count + "] ");
            }
            rewritten.AddRange(tokens.GetRange(from, tokens.Count - from));
            using (SqliteDataReader reader = Query(RewriteStatement(rewritten, variables), variables))
            {
                while (reader.Read())
                {
                    for (int i = 0; i < names.Count; i++)
                    {
                        variables[names[i]].Value = reader.GetValue(i);
                    }
                }
            }
            return null;
        }

        // EXEC name arg, ...: the kept procedure's body runs with its parameters bound to the arguments.
        private SqliteDataReader Execute(List<string> tokens, Dictionary<string, Variable> variables)
        {
            int nameIndex = TSql.Next(tokens, tokens.FindIndex(t => TSql.Is(t, "EXEC") || TSql.Is(t, "EXECUTE")));
            string name = TSql.Name(tokens[nameIndex]);
            Routine procedure = LoadRoutines("PROCEDURE").FirstOrDefault(r => TSql.Is(r.Name, name));
            if (procedure == null)
            {
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
            List<List<string>> args = TSql.SplitTopLevel(tokens, nameIndex + 1, tokens.Count, ",").Where(a => a.Any(t => !TSql.IsSpace(t))).ToList();
            Dictionary<string, Variable> scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < procedure.Parameters.Count; i++)
            {
                Variable parameter = procedure.Parameters[i];
                // Arguments bind by position only, and a missing one becomes NULL; SQL Server
                // raises an error when a parameter without a default is not supplied.
                scope[parameter.Name] = new Variable { Name = parameter.Name, Type = parameter.Type, Value = i < args.Count ? Evaluate(args[i], variables) : DBNull.Value };
            }
            return Run(procedure.Body, scope);
        }

        private object Evaluate(List<string> expression, Dictionary<string, Variable> variables)
        {
            List<string> select = new List<string> { "SELECT " };
            select.AddRange(expression);
            using (SqliteDataReader reader = Query(RewriteStatement(select, variables), variables))
            {
                return reader.Read() ? reader.GetValue(0) : DBNull.Value;
            }
        }

        private string RewriteStatement(List<string> tokens, Dictionary<string, Variable> variables)
        {
            Dictionary<string, Routine> functions = LoadRoutines("FUNCTION").ToDictionary(r => r.Name, StringComparer.OrdinalIgnoreCase);
            List<string> expanded = TSql.ExpandFunctions(new List<string>(tokens), functions);
            HashSet<string> textColumns = null;
            return TSql.Rewrite(expanded, name =>
            {
                if (name.StartsWith("@"))
                {
                    return variables.TryGetValue(name, out Variable variable) && variable.IsText;
                }
                textColumns = textColumns ?? TextColumns();
                return textColumns.Contains(name);
            });
        }

        private HashSet<string> TextColumns()
        {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand command = database.Connection.CreateCommand())
            {
                command.CommandText = "SELECT p.name, p.type FROM sqlite_master AS m JOIN pragma_table_info(m.name) AS p WHERE m.type = 'table'";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string type = reader.GetString(1).ToUpperInvariant();
                        if (type.Contains("CHAR") || type.Contains("TEXT")) columns.Add(reader.GetString(0));
                    }
                }
            }
            return columns;
        }

        private SqliteDataReader Query(string sql, Dictionary<string, Variable> variables)
        {
            SqliteCommand command = database.Connection.CreateCommand();
            command.CommandText = sql;
            foreach (string token in TSql.Tokenize(sql).Where(t => t.StartsWith("@")).Distinct(StringComparer.Ordinal))
            {
                if (!variables.TryGetValue(token, out Variable variable))
                {
                    throw new InvalidOperationException("Must declare the scalar variable \"" + token + "\".");
                }
                command.Parameters.AddWithValue(token, variable.Value ?? DBNull.Value);
            }
            return command.ExecuteReader();
        }

        // CREATE PROCEDURE name @p type, ... AS BEGIN ... END and CREATE FUNCTION name(@p type, ...) RETURNS type AS BEGIN RETURN expr END.
        private void KeepRoutine(string sql)
        {
            List<string> tokens = TSql.Tokenize(sql);
            int kind = TSql.Next(tokens, tokens.FindIndex(t => TSql.Is(t, "CREATE")));
            int nameIndex = TSql.Next(tokens, kind);
            if (tokens[nameIndex].Equals("dbo", StringComparison.OrdinalIgnoreCase) || tokens[nameIndex].Equals("[dbo]", StringComparison.OrdinalIgnoreCase))
            {
                nameIndex = TSql.Next(tokens, TSql.Next(tokens, nameIndex));
            }
            Routine routine = new Routine { Name = TSql.Name(tokens[nameIndex]), Kind = TSql.Is(tokens[kind], "FUNCTION") ? "FUNCTION" : "PROCEDURE" };
            int depth = 0;
            int asIndex = -1;
            for (int i = nameIndex + 1; i < tokens.Count && asIndex < 0; i++)
            {
                if (tokens[i] == "(") depth++;
                if (tokens[i] == ")") depth--;
                if (depth == 0 && (TSql.Is(tokens[i], "AS") || TSql.Is(tokens[i], "RETURNS"))) asIndex = i;
            }
            List<string> header = tokens.GetRange(nameIndex + 1, asIndex - nameIndex - 1).Where(t => !TSql.IsSpace(t)).ToList();
            if (header.Count > 0 && header[0] == "(" && header[header.Count - 1] == ")") header = header.GetRange(1, header.Count - 2);
            foreach (List<string> parameter in TSql.SplitTopLevel(header, 0, header.Count, ",").Where(p => p.Count > 0))
            {
                routine.Parameters.Add(new Variable { Name = parameter[0], Type = string.Join(" ", parameter.Skip(1)) });
            }
            int begin = tokens.FindIndex(asIndex, t => TSql.Is(t, "BEGIN"));
            int end = tokens.FindLastIndex(t => TSql.Is(t, "END"));
            List<string> body = tokens.GetRange(begin + 1, end - begin - 1);
            if (routine.Kind == "FUNCTION")
            {
                body = body.SkipWhile(t => TSql.IsSpace(t) || TSql.Is(t, "RETURN")).ToList();
            }
            using (SqliteCommand command = database.Connection.CreateCommand())
            {
                // In this stub, creating a routine under an existing name silently replaces it,
                // while SQL Server reports that the object already exists.
                command.CommandText = "INSERT OR REPLACE INTO StandInRoutine (Name, Kind, Parameters, Body) VALUES (@name, @kind, @parameters, @body)";
                command.Parameters.AddWithValue("@name", routine.Name);
                command.Parameters.AddWithValue("@kind", routine.Kind);
                command.Parameters.AddWithValue("@parameters", string.Join("\n", routine.Parameters.Select(p => p.Name + " " + p.Type)));
                command.Parameters.AddWithValue("@body", TSql.Join(body));
                command.ExecuteNonQuery();
            }
        }

        private List<Routine> LoadRoutines(string kind)
        {
            List<Routine> routines = new List<Routine>();
            using (SqliteCommand command = database.Connection.CreateCommand())
            {
                command.CommandText = "SELECT Name, Parameters, Body FROM StandInRoutine WHERE Kind = @kind";
                command.Parameters.AddWithValue("@kind", kind);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Routine routine = new Routine { Name = reader.GetString(0), Kind = kind, Body = reader.GetString(2) };
                        foreach (string line in reader.GetString(1).Split('\n').Where(l => l.Length > 0))
                        {
                            int space = line.IndexOf(' ');
                            routine.Parameters.Add(new Variable { Name = line.Substring(0, space), Type = line.Substring(space + 1) });
                        }
                        routines.Add(routine);
                    }
                }
            }
            return routines;
        }
    }
}

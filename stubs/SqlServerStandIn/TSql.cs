// Stand-in for Microsoft SQL Server: turns the T-SQL this project sends into SQL that SQLite runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    internal static class TSql
    {
        private static readonly string[] StatementStarts = { "DECLARE", "SET", "SELECT", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE" };

        public static List<string> Tokenize(string sql)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    tokens.Add(" ");
                    continue;
                }
                else if (c == '\'')
                {
                    i++;
                    while (i < sql.Length && !(sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\''))) i += sql[i] == '\'' ? 2 : 1;
                    i++;
                }
                else if (c == '[')
                {
                    while (i < sql.Length && sql[i] != ']') i++;
                    i++;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || (char.IsDigit(c) && sql[i] == '.'))) i++;
                }
                else
                {
                    i++;
                }
                tokens.Add(sql.Substring(start, i - start));
            }
            return tokens;
        }

        public static bool IsSpace(string token)
        {
            return char.IsWhiteSpace(token[0]);
        }

        public static bool Is(string token, string word)
        {
            return string.Equals(token, word, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsWord(string token)
        {
            return char.IsLetter(token[0]) || token[0] == '_' || token[0] == '[';
        }

        public static string Name(string token)
        {
            return token.StartsWith("[") ? token.Substring(1, token.Length - 2) : token;
        }

        public static string Join(IEnumerable<string> tokens)
        {
            return string.Concat(tokens).Trim();
        }

        public static int Next(List<string> tokens, int index)
        {
            index++;
            while (index < tokens.Count && IsSpace(tokens[index])) index++;
            return index;
        }

        public static int Previous(List<string> tokens, int index)
        {
            index--;
            while (index >= 0 && IsSpace(tokens[index])) index--;
            return index;
        }

        public static int Close(List<string> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i] == "(") depth++;
                if (tokens[i] == ")" && --depth == 0) return i;
            }
            throw new InvalidOperationException("Unbalanced parentheses");
        }

        // The parts of tokens[from..to) separated by commas outside parentheses.
        public static List<List<string>> SplitTopLevel(List<string> tokens, int from, int to, string separator)
        {
            List<List<string>> parts = new List<List<string>> { new List<string>() };
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                if (tokens[i] == "(") depth++;
                if (tokens[i] == ")") depth--;
                if (depth == 0 && Is(tokens[i], separator))
                {
                    parts.Add(new List<string>());
                    continue;
                }
                parts[parts.Count - 1].Add(tokens[i]);
            }
            return parts;
        }

        // A batch split into statements: at ';' and before each top-level statement keyword.
        public static List<List<string>> SplitStatements(string batch)
        {
            List<string> tokens = Tokenize(batch);
            List<List<string>> statements = new List<List<string>>();
            List<string> current = new List<string>();
            string first = null;
            string previousWord = null;
            bool seenSet = false;
            bool seenBody = false;
            int depth = 0;
            foreach (string token in tokens)
            {
                if (token == "(") depth++;
                if (token == ")") depth--;
                bool starts = depth == 0 && StatementStarts.Any(s => Is(token, s)) && first != null;
                if (starts && Is(token, "SET") && Is(first, "UPDATE") && !seenSet) starts = false;
                if (starts && Is(token, "SELECT") && (Is(previousWord, "UNION") || Is(previousWord, "ALL") || (Is(first, "INSERT") && !seenBody))) starts = false;
                if (token == ";" || starts)
                {
                    if (current.Any(t => !IsSpace(t))) statements.Add(current);
                    current = new List<string>();
                    first = null;
                    seenSet = false;
                    seenBody = false;
                    if (token == ";") continue;
                }
                if (depth == 0 && Is(token, "SET")) seenSet = true;
                if (depth == 0 && (Is(token, "VALUES") || (Is(token, "SELECT") && first != null))) seenBody = true;
                if (!IsSpace(token))
                {
                    if (first == null) first = token;
                    previousWord = token;
                }
                current.Add(token);
            }
            if (current.Any(t => !IsSpace(t))) statements.Add(current);
            return statements;
        }

        // Expands the calls of functions kept by CREATE FUNCTION into their RETURN expression.
        public static List<string> ExpandFunctions(List<string> tokens, Dictionary<string, Routine> functions)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                Routine function;
                int open = Next(tokens, i);
                if (!IsWord(tokens[i]) || open >= tokens.Count || tokens[open] != "(" || !functions.TryGetValue(Name(tokens[i]), out function)) continue;
                int close = Close(tokens, open);
                List<List<string>> args = SplitTopLevel(tokens, open + 1, close, ",");
                List<string> body = Tokenize(function.Body);
                List<string> expanded = new List<string> { "(" };
                foreach (string token in body)
                {
                    int index = function.Parameters.FindIndex(p => Is(p.Name, token));
                    expanded.AddRange(index >= 0 ? new[] { "(" }.Concat(args[index]).Concat(new[] { ")" }) : new[] { token });
                }
                expanded.Add(")");
                tokens.RemoveRange(i, close - i + 1);
                tokens.InsertRange(i, expanded);
                i--;
            }
            return tokens;
        }

        // One statement in SQLite's dialect; isText tells whether an operand of + is text.
        public static string Rewrite(List<string> source, Func<string, bool> isText)
        {
            List<string> tokens = new List<string>(source);
            string limit = null;
            for (int i = 0; i < tokens.Count; i++)
            {
                int next = Next(tokens, i);
                string nextToken = next < tokens.Count ? tokens[next] : string.Empty;
                if ((Is(tokens[i], "dbo") || Is(tokens[i], "[dbo]")) && nextToken == ".")
                {
                    tokens.RemoveRange(i, next - i + 1);
                    i--;
                }
                else if (Is(tokens[i], "WITH") && nextToken == "(" && Is(tokens[Next(tokens, next)], "NOLOCK"))
                {
                    tokens.RemoveRange(i, Close(tokens, next) - i + 1);
                    i--;
                }
                else if (Is(tokens[i], "TOP") && limit == null)
                {
                    // Only the first TOP is handled, and its limit is added to the end of the
                    // whole statement as LIMIT, so a TOP in a subquery, or one with PERCENT or
                    // WITH TIES, does not behave as it does in SQL Server.
                    int end = next;
                    if (nextToken == "(")
                    {
                        end = Close(tokens, next);
                        limit = Join(tokens.GetRange(next + 1, end - next - 1));
                    }
                    else
                    {
                        limit = nextToken;
                    }
                    tokens.RemoveRange(i, end - i + 1);
                    i--;
                }
                else if (Is(tokens[i], "CONVERT") && nextToken == "(")
                {
                    int close = Close(tokens, next);
                    // A third style argument of CONVERT is dropped, whereas SQL Server uses it to
                    // choose the date or number format.
                    List<List<string>> args = SplitTopLevel(tokens, next + 1, close, ",");
                    string type = Join(args[0]);
                    List<string> replacement = new List<string>();
                    if (Is(type, "DATETIME"))
                    {
                        replacement.Add("T_DATETIME");
                        replacement.Add("(");
                        replacement.AddRange(args[1]);
                        replacement.Add(")");
                    }
                    else
                    {
                        replacement.Add("CAST");
                        replacement.Add("(");
                        replacement.AddRange(args[1]);
                        replacement.Add(" AS ");
                        replacement.AddRange(args[0]);
                        replacement.Add(")");
                    }
                    tokens.RemoveRange(i, close - i + 1);
                    tokens.InsertRange(i, replacement);
                }
                else if ((Is(tokens[i], "LEFT") || Is(tokens[i], "RIGHT")) && nextToken == "(")
                {
                    tokens[i] = "T_" + tokens[i].ToUpperInvariant();
                }
                else if (Is(tokens[i], "DATEADD") && nextToken == "(")
                {
                    int part = Next(tokens, next);
                    tokens[i] = "T_DATEADD";
                    // The date part becomes a quoted word, and T_DATEADD accepts only mm, yy and
                    // dd, whereas SQL Server also takes other parts and full names such as month
                    // or day.
                    tokens[part] = "'" + tokens[part] + "'";
                }
            }
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i] != "+") continue;
                int before = Previous(tokens, i);
                int after = Next(tokens, i);
                // + becomes || only when a neighbouring operand is a string literal or a name that
                // isText marks as text, so text coming from a function call or a cast still goes
                // through SQLite's numeric addition.
                if ((before >= 0 && IsTextOperand(tokens, before, isText)) || (after < tokens.Count && IsTextOperand(tokens, after, isText)))
                {
                    tokens[i] = "||";
                }
            }
            string sql = Join(tokens);
            return limit == null ? sql : sql + " LIMIT " + limit;
        }

        private static bool IsTextOperand(List<string> tokens, int index, Func<string, bool> isText)
        {
            string token = tokens[index];
            if (token.StartsWith("'")) return true;
            if (token.StartsWith("@") || IsWord(token)) return isText(Name(token));
            return false;
        }
    }

    internal sealed class Routine
    {
        public string Name;
        public string Kind;
        public List<Variable> Parameters = new List<Variable>();
        public string Body;
    }

    internal sealed class Variable
    {
        public string Name;
        public string Type;
        public object Value = DBNull.Value;

        public bool IsText
        {
            get { return Type == null ? Value is string : Type.IndexOf("CHAR", StringComparison.OrdinalIgnoreCase) >= 0 || Type.IndexOf("TEXT", StringComparison.OrdinalIgnoreCase) >= 0; }
        }
    }
}

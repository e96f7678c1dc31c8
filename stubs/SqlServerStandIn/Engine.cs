// Part of the SQL Server stand-in (see Program.cs): runs the T-SQL that the callers send on SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One result of a statement: columns and rows, or only a count of rows affected.</summary>
    public class Result
    {
        public string[] Names;
        public Type[] Types;
        public List<object[]> Rows = new List<object[]>();
        public int RowsAffected;
    }

    public class SqlError : Exception
    {
        public SqlError(string message) : base(message)
        {
        }
    }

    /// <summary>SQL Server's STR(number): rounded to an integer, right-justified in ten characters.</summary>
    [SqliteFunction(Name = "str", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class StrFunction : SqliteFunction
    {
        /// <summary>
        /// Only the one-argument form is registered here, unlike SQL Server, whose STR also accepts
        /// a length and a number of decimals.
        /// </summary>
        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull)
            {
                return null;
            }
            string s = Math.Round(Convert.ToDouble(args[0], CultureInfo.InvariantCulture), MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
            return s.Length > 10 ? new string('*', 10) : s.PadLeft(10);
        }
    }

    /// <summary>SQL Server's LIKE: % and _ wildcards and [...] character classes, case-insensitive.</summary>
    [SqliteFunction(Name = "like", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class LikeFunction : SqliteFunction
    {
        /// <summary>
        /// Only the two-argument form is registered, so this function does not handle an ESCAPE
        /// clause the way SQL Server's LIKE does.
        /// </summary>
        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull || args[1] == null || args[1] is DBNull)
            {
                return null;
            }
            string pattern = Convert.ToString(args[0], CultureInfo.InvariantCulture);
            StringBuilder rx = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                int close = c == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (c == '%')
                {
                    rx.Append(".*");
                }
                else if (c == '_')
                {
                    rx.Append('.');
                }
                else if (close > i)
                {
                    string set = pattern.Substring(i + 1, close - i - 1);
                    rx.Append('[').Append(set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Append(']');
                    i = close;
                }
                else
                {
                    rx.Append(Regex.Escape(c.ToString()));
                }
            }
            rx.Append('$');
            string value = Convert.ToString(args[1], CultureInfo.InvariantCulture);
            return Regex.IsMatch(value, rx.ToString().Replace(@"\-", "-"), RegexOptions.IgnoreCase | RegexOptions.Singleline) ? 1 : 0;
        }
    }

    /// <summary>
    /// One SQLite database shared by every connection. Procedures are kept as their T-SQL body and
    /// run with the call's parameters; FOR XML RAW results are rendered here.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// The parameter list between the procedure name and AS is captured and then dropped.
        /// Defaults declared there are therefore never applied, unlike SQL Server, which uses them
        /// for parameters the caller leaves out.
        /// </summary>
        private static readonly Regex rxProcedure = new Regex(@"^\s*CREATE\s+PROC(EDURE)?\s+(?:dbo\.)?(\w+)(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex rxForXml = new Regex(@"\s+FOR\s+XML\s+RAW\s*(?:\(\s*'([^']*)'\s*\))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex rxStringPlus = new Regex(@"(?<=')\s*\+|\+\s*(?=')", RegexOptions.Compiled);
        private static readonly Regex rxIsNull = new Regex(@"\bisnull\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex rxGo = new Regex(@"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private readonly SqliteConnection db;
        private readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Engine()
        {
            SqliteFunction.RegisterFunction(typeof(StrFunction));
            SqliteFunction.RegisterFunction(typeof(LikeFunction));
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
        }

        /// <summary>Runs a script file: batches separated by GO lines.</summary>
        public void Load(string path)
        {
            foreach (string batch in rxGo.Split(File.ReadAllText(path)))
            {
                Execute(batch, null);
            }
        }

        /// <summary>Runs a batch; each statement gives one result.</summary>
        public List<Result> Execute(string batch, Dictionary<string, object> parameters)
        {
            lock (db)
            {
                List<Result> results = new List<Result>();
                List<string> statements = Split(batch);
                Match procedure = rxProcedure.Match(string.Join(";", statements) + ";");
                if (procedure.Success)
                {
                    procedures[procedure.Groups[2].Value] = procedure.Groups[4].Value;
                    return results;
                }
                foreach (string statement in statements)
                {
                    results.Add(Run(statement, parameters));
                }
                return results;
            }
        }

        /// <summary>Runs a stored procedure by name with its parameters.</summary>
        public List<Result> Call(string name, Dictionary<string, object> parameters)
        {
            string body;
            if (!procedures.TryGetValue(name, out body))
            {
                throw new SqlError("Could not find stored procedure '" + name + "'.");
            }
            return Execute(body, parameters);
        }

        private Result Run(string statement, Dictionary<string, object> parameters)
        {
            Match forXml = rxForXml.Match(statement);
            // Only a + that stands next to a string literal becomes ||. A + between two string
            // columns stays SQLite's numeric addition, unlike SQL Server, where it concatenates
            // the strings.
            string sql = rxIsNull.Replace(rxStringPlus.Replace(forXml.Success ? statement.Substring(0, forXml.Index) : statement, " || "), "ifnull(");
            Result result = new Result();
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    if (parameters != null)
                    {
                        foreach (KeyValuePair<string, object> p in parameters)
                        {
                            if (sql.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                command.Parameters.Add(new SqliteParameter(p.Key, p.Value ?? DBNull.Value));
                            }
                        }
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount == 0)
                        {
                            result.RowsAffected = Math.Max(reader.RecordsAffected, 0);
                            return result;
                        }
                        result.Names = new string[reader.FieldCount];
                        result.Types = new Type[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            result.Names[i] = reader.GetName(i);
                        }
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                if (row[i] != null && result.Types[i] != typeof(string))
                                {
                                    // Column types come from the values read, not from a declared
                                    // schema as in SQL Server. A column whose rows mix types, for
                                    // example 1 and 2.5, is sent as text. A column with no
                                    // non-null value takes the reader's field type.
                                    result.Types[i] = row[i] is string || (result.Types[i] != null && result.Types[i] != row[i].GetType()) ? typeof(string) : row[i].GetType();
                                }
                            }
                            result.Rows.Add(row);
                        }
                        for (int i = 0; i < result.Types.Length; i++)
                        {
                            result.Types[i] = result.Types[i] ?? FieldType(reader, i);
                        }
                    }
                }
            }
            catch (SqliteException e)
            {
                string[] lines = e.Message.Split('\n');
                // Only the last line of SQLite's message is kept. Callers see SQLite's wording
                // rather than SQL Server's messages.
                throw new SqlError(lines[lines.Length - 1].Trim());
            }
            result.RowsAffected = result.Rows.Count;
            return forXml.Success ? ToXml(result, forXml.Groups[1].Success ? forXml.Groups[1].Value : "row") : result;
        }

        private static Type FieldType(SqliteDataReader reader, int i)
        {
            try
            {
                Type type = reader.GetFieldType(i);
                return type == typeof(object) ? typeof(string) : type;
            }
            catch (Exception)
            {
                return typeof(string);
            }
        }

        /// <summary>FOR XML RAW('name'): one element per row, one attribute per column that is not NULL.</summary>
        private static Result ToXml(Result rows, string element)
        {
            StringBuilder xml = new StringBuilder();
            foreach (object[] row in rows.Rows)
            {
                xml.Append('<').Append(element);
                for (int i = 0; i < row.Length; i++)
                {
                    if (row[i] != null)
                    {
                        string value = row[i] is DateTime ? ((DateTime)row[i]).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        xml.Append(' ').Append(rows.Names[i]).Append("=\"").Append(System.Security.SecurityElement.Escape(value)).Append('"');
                    }
                }
                xml.Append("/>");
            }
            Result result = new Result { Names = new[] { "XML_F52E2B61-18A1-11d1-B105-00805F49916B" }, Types = new[] { typeof(string) } };
            if (xml.Length > 0)
            {
                result.Rows.Add(new object[] { xml.ToString() });
            }
            result.RowsAffected = result.Rows.Count;
            return result;
        }

        /// <summary>Splits a batch into statements at semicolons outside quotes, dropping comments.</summary>
        private static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int end = i + 1;
                    while (end < sql.Length && (sql[end] != '\'' || (end + 1 < sql.Length && sql[end + 1] == '\'')))
                    {
                        end += sql[end] == '\'' ? 2 : 1;
                    }
                    current.Append(sql, i, Math.Min(end + 1, sql.Length) - i);
                    i = end;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                    current.Append('\n');
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 1;
                    current.Append(' ');
                }
                else if (c == ';')
                {
                    Flush(statements, current);
                }
                else
                {
                    current.Append(c);
                }
            }
            Flush(statements, current);
            return statements;
        }

        private static void Flush(List<string> statements, StringBuilder current)
        {
            string statement = current.ToString().Trim();
            if (statement.Length > 0)
            {
                statements.Add(statement);
            }
            current.Length = 0;
        }
    }
}

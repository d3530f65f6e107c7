// Part of the SQL Server stand-in (not SQL Server): runs the T-SQL that Back end sends on SQLite,
// translating only what this project uses.
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// One result set: column names and types, and its rows
    /// </summary>
    public class ResultSet
    {
        public string[] Names;
        public Type[] Types;
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>
    /// The database: [dbo] and each schema that CREATE SCHEMA makes are SQLite databases attached in memory
    /// </summary>
    public class Engine
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // T-SQL on the left, its SQLite form on the right, applied in order
        private static readonly string[,] Rules =
        {
            { @"\bCREATE\s+SCHEMA\s+(\S+)", "ATTACH DATABASE ':memory:' AS $1" },
            { @"\bdatediff\s*\(\s*day\s*,\s*([^,]+?)\s*,\s*(GETDATE\(\)|[^,()]+?)\s*\)", "(julianday(date($2)) - julianday(date($1)))" },
            { @"\bGETDATE\(\)", "datetime('now', 'localtime')" },
            { @"\bSELECT\s+TOP\s+(\d+)\s+(.*)", "SELECT $2 LIMIT $1" },
            { @"\[nvarchar\](\s*\(\s*\w+\s*\))?", "$0 COLLATE NOCASE" }, // SQL Server's default collation ignores case
            { @"\[?int\]?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER" },
            { @"\(\s*max\s*\)|\bNONCLUSTERED\b|\bWITH\s*\([^)]*\)|\bON\s+\[PRIMARY\]", "" },
        };

        private readonly SqliteConnection _connection = new SqliteConnection("Data Source=:memory:");

        // Inline table-valued functions by lower-case name: parameters (name, type) and the query they return
        private readonly Dictionary<string, Tuple<string[][], string>> _functions = new Dictionary<string, Tuple<string[][], string>>();

        public Engine()
        {
            _connection.Open();
            int affected;
            Execute("ATTACH DATABASE ':memory:' AS [dbo]", new Dictionary<string, object>(), out affected);
        }

        /// <summary>
        /// Run one batch
        /// </summary>
        /// <param name="sql">T-SQL text</param>
        /// <param name="parameters">Parameter values by name</param>
        /// <param name="affected">Rows changed</param>
        /// <returns>The result sets that the batch selects</returns>
        public List<ResultSet> Execute(string sql, IDictionary<string, object> parameters, out int affected)
        {
            List<ResultSet> results = new List<ResultSet>();
            affected = 0;
            Match function = Regex.Match(sql, @"\bCREATE\s+FUNCTION\s+(\[\w+\]\.\[[^\]]+\])\s*\(([^)]*)\)\s*RETURNS\s+TABLE\s+AS\s+RETURN\s*(.*)", Options);
            lock (_connection)
            {
                if (function.Success)
                {
                    string[][] declared = function.Groups[2].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim().Split(new[] { ' ' }, 2)).ToArray();
                    _functions[function.Groups[1].Value.ToLowerInvariant()] = Tuple.Create(declared, function.Groups[3].Value);
                    return results;
                }
                using (SqliteCommand command = new SqliteCommand(Translate(sql), _connection))
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                            {
                                continue;
                            }
                            ResultSet result = new ResultSet();
                            result.Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                            result.Types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Rows.Add(row);
                            }
                            results.Add(result);
                        }
                        while (reader.NextResult());
                        affected = Math.Max(0, reader.RecordsAffected);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Put the T-SQL into SQLite's form
        /// </summary>
        /// <param name="sql">T-SQL text</param>
        /// <returns>SQLite text</returns>
        private string Translate(string sql)
        {
            // A call of an inline function becomes its query, each argument converted to the parameter's type
            sql = Regex.Replace(sql, @"(\[\w+\]\.\[[^\]]+\])\s*\(([^)]*)\)", call =>
            {
                Tuple<string[][], string> function;
                if (!_functions.TryGetValue(call.Groups[1].Value.ToLowerInvariant(), out function))
                {
                    return call.Value;
                }
                string[] arguments = call.Groups[2].Value.Split(',');
                string query = function.Item2;
                for (int i = 0; i < function.Item1.Length; i++)
                {
                    string argument = function.Item1[i][1].Trim().ToLowerInvariant() == "date" ? "date(" + arguments[i] + ")" : "(" + arguments[i] + ")";
                    query = Regex.Replace(query, function.Item1[i][0] + @"\b", argument, RegexOptions.IgnoreCase);
                }
                return "(" + query + ")";
            }, Options);
            for (int i = 0; i < Rules.GetLength(0); i++)
            {
                sql = Regex.Replace(sql, Rules[i, 0], Rules[i, 1], Options);
            }
            return sql;
        }
    }
}

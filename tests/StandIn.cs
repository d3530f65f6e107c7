/*
 * Starts SqlServer.exe under mono from the test output folder, takes its address from the first
 * line it prints, and builds ConnectionString from it; Query runs parameterized SQL against that
 * address, and Dispose ends the process.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SnapMart.Tests
{
    /// <summary>
    /// The SQL Server stand-in of stubs/ on a free loopback port, stopped on Dispose
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly Process _process;

        public StandIn(params string[] scripts)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Every argument is wrapped in double quotes so paths with spaces stay single
            // arguments; script names resolve against the output folder.
            string arguments = string.Join(" ", new[] { Path.Combine(folder, "SqlServer.exe"), "0" }.Concat(scripts.Select(s => Path.Combine(folder, s))).Select(a => "\"" + a + "\""));
            _process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process prints a line; null means its output closed first.
            string listening = _process.StandardOutput.ReadLine();
            if (listening == null)
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start");
            }
            // The data source is the last space-separated word of that line, so "a b c" gives c.
            ConnectionString = "Data Source=" + listening.Split(' ').Last() + ";User ID=tests;Password=tests";
        }

        public string ConnectionString { get; private set; }

        /// <summary>
        /// Run SQL with the values as @p0, @p1, ...
        /// </summary>
        /// <returns>The first table it selects, or null</returns>
        public DataTable Query(string sql, params object[] values)
        {
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, ConnectionString))
            {
                // Values map by position, so the first is @p0.
                for (int i = 0; i < values.Length; i++)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
                }
                DataSet result = new DataSet();
                adapter.Fill(result);
                // Statements returning no rows, like INSERT, leave the DataSet empty and yield
                // null.
                return result.Tables.Count > 0 ? result.Tables[0] : null;
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}

using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace DatabaseWrapper
{
    /// <summary>
    /// Runs queries and table-valued functions on a SQL Server database
    /// </summary>
    public class SQLDatabaseWrapper
    {
        private string _connectionString;

        public SQLDatabaseWrapper(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Run a query as given
        /// </summary>
        /// <param name="query">Query text</param>
        /// <returns>Dataset with a table for each result the query selects</returns>
        public DataSet ExecuteQuery(string query)
        {
            using (SqlCommand command = new SqlCommand(query))
            {
                return Fill(command);
            }
        }

        /// <summary>
        /// Select every row of a table-valued function
        /// </summary>
        /// <param name="functionName">Function name</param>
        /// <param name="parameters">Arguments of the function by parameter name, in order</param>
        /// <returns>Dataset with the rows of the function</returns>
        public DataSet ExecuteFunction(string functionName, Dictionary<string, object> parameters)
        {
            using (SqlCommand command = new SqlCommand(string.Format("SELECT * FROM {0}({1})", functionName, string.Join(", ", parameters.Keys))))
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
                return Fill(command);
            }
        }

        /// <summary>
        /// Run the command on a new connection
        /// </summary>
        /// <param name="command">Command to run</param>
        /// <returns>Dataset with what the command selects</returns>
        private DataSet Fill(SqlCommand command)
        {
            DataSet result = new DataSet();
            using (SqlConnection connection = new SqlConnection(_connectionString))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                command.Connection = connection;
                adapter.Fill(result);
            }
            return result;
        }
    }
}

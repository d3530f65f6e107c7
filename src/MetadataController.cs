using DatabaseWrapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SnapMart
{
    /// <summary>
    /// Controller class for Metadata page
    /// </summary>
    public class MetadataController
    {
        private string _connectionString;


        public MetadataController(string connectionSting)
        {
            _connectionString = connectionSting;

            // The error log table is checked when the controller is built, so that every catch
            // block below has a table to write to.
            ErrorLogController errorLogController = new ErrorLogController(_connectionString);
            // Check if the error log table not exists - create it if needed
            if (!errorLogController.CheckIfAppliactionLogTableExistis())
            {
                // If creation fails, CreateErrorLogTable only shows a message. Later logging
                // attempts will then fail and show their own messages.
                errorLogController.CreateErrorLogTable();
            }
        }

        /// <summary>
        /// Escape a value to be placed inside a quoted SQL string literal
        /// </summary>
        /// <param name="value">Value to escape</param>
        /// <returns>Escaped value</returns>
        private static string EscapeSqlValue(string value)
        {
            // Doubling each quote keeps the value inside its surrounding '...' literal, for
            // example O'Neil becomes O''Neil. A null value stays null, and string.Format then
            // inserts it as an empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        #region Servers tab

        /// <summary>
        /// Get all servers in the metadata to display
        /// </summary>
        /// <returns>Dataset with the servers in</returns>
        public DataSet GetServers()
        {
            // The DataSet starts empty so callers get a usable object with no tables when the
            // query fails, instead of null.
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                result = SQLDB.ExecuteQuery(@"SELECT [server_name] AS 'Server Name' ,[server_type] AS 'Server Type' ,[comments] AS 'Comments' FROM [meta].[dim_server] ORDER By [server_name]");
            }
            catch (Exception ex)
            {
                // Every catch block in this class follows the same order: the exception is logged
                // first, and the message box is shown afterwards. Logging also purges rows older
                // than 60 days.
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }
        /// <summary>
        /// Save comment (user manually) about the server
        /// </summary>
        /// <param name="name">server name</param>
        /// <param name="type">server type</param>
        /// <param name="comment">comments</param>
        public void SaveServer(string name, string type, string comment)
        {
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // Only the comments column is updated. The row is matched on the name and type
                // pair, so an unmatched pair changes nothing and raises no error.
                SQLDB.ExecuteQuery(string.Format(@"UPDATE [meta].[dim_server] SET [comments] = '{2}' WHERE [server_name] = '{0}' AND [server_type] = '{1}'", EscapeSqlValue(name), EscapeSqlValue(type), EscapeSqlValue(comment)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Database tab
        /// <summary>
        /// Get list of databases in the metadata to display
        /// </summary>
        /// <returns>Dataset with the databases in</returns>
        public DataSet GetDatabases()
        {
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // The 'Y/N' labels in the captions show the value form the grid uses for these
                // flags. SaveDatabase writes whatever strings it receives without checking them.
                result = SQLDB.ExecuteQuery(@"SELECT  [server_name] AS 'Server Name' ,[database_name] AS 'Database name' ,[extract_metadata] AS 'Extract Metadata (Y/N)' ,[staging_database] AS 'Use as Staging Database (Y/N)' FROM [meta].[dim_database] ORDER By [server_name]");
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }
        /// <summary>
        /// Save extract metadata and staging database details for each database
        /// </summary>
        /// <param name="server">Server name</param>
        /// <param name="databaseName">Database name</param>
        /// <param name="extractMetadata">Tells the utility to extract metadata from this database</param>
        /// <param name="stagingDB">0 -> Data source database; 1-> Data Mart database</param>
        public void SaveDatabase(string server, string databaseName, string extractMetadata , string stagingDB)
        {
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // The extractMetadata and stagingDB values are stored as given.
                // GetDatabasesByServerName only lists databases whose extract_metadata equals
                // exactly 'Y'.
                SQLDB.ExecuteQuery(string.Format(@"UPDATE [meta].[dim_database] SET [extract_metadata] = '{2}' ,[staging_database] = '{3}' WHERE [server_name] = '{0}' AND [database_name] = '{1}'", EscapeSqlValue(server), EscapeSqlValue(databaseName), EscapeSqlValue(extractMetadata), EscapeSqlValue(stagingDB)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Tables tab
        /// <summary>
        /// Get list of tables in the metadata to display
        /// </summary>
        /// <returns>Dataset with the tables in</returns>
        public DataSet GetTables(string server, string DBName)
        {
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // This query has no ORDER BY, so the row order is whatever the server returns.
                result = SQLDB.ExecuteQuery(string.Format(@"SELECT [server_name] AS 'Server Name' ,[database_name] AS 'Database Name' ,[table_schema] AS 'Table Schema' ,[table_name] AS 'Table Name' ,[table_type] AS 'Table Type' ,[has_identity] AS 'Has Identity' ,[has_primary_key] AS 'Has Primary Key' ,[enable_change_tracking] AS 'Enable Change Tracking' FROM [meta].[dim_table] WHERE [server_name] = '{0}' AND [database_name] = '{1}'", EscapeSqlValue(server), EscapeSqlValue(DBName)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }
        /// <summary>
        /// Get list of databases from the metadata to display
        /// </summary>
        /// <returns>Dataset with the databases in</returns>
        public DataSet GetDatabasesByServerName(string serverName)
        {
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // Only databases flagged 'Y' for extraction are returned. This makes the list
                // narrower than the one from GetDatabases.
                result = SQLDB.ExecuteQuery(string.Format(@"SELECT  [server_name] AS 'Server Name' ,[database_name] AS 'Database name' ,[extract_metadata] AS 'Extract Metadata (Y/N)' ,[staging_database] AS 'Use as Staging Database (Y/N)' FROM [meta].[dim_database] WHERE [server_name] = '{0}' AND [extract_metadata] = 'Y' ORDER By [database_name]", EscapeSqlValue(serverName)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }

        /// <summary>
        /// Sets the change tracking flag for one table, identified by server, database, schema and
        /// name. If no row matches, nothing changes and no error is raised.
        /// </summary>
        public void UpdateReplicationTracking(string serverName, string databaseName, string tableSchema, string tableName, string changeTracking)
        {
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // The placeholder order differs from the parameter order: {0} is changeTracking
                // and {1} to {4} are the key columns.
                SQLDB.ExecuteQuery(string.Format(@"UPDATE [meta].[dim_table] SET [enable_change_tracking] = '{0}' WHERE [server_name] = '{1}' AND [database_name] = '{2}' AND [table_schema] = '{3}' AND [table_name] = '{4}'", EscapeSqlValue(changeTracking), EscapeSqlValue(serverName), EscapeSqlValue(databaseName), EscapeSqlValue(tableSchema), EscapeSqlValue(tableName)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Column Datatypes tab
        /// <summary>
        /// Get Schemas from the metadata 
        /// </summary>
        /// <returns>Dataset with the schemas by database name</returns>
        public DataSet GetSchemasByDatabaseName(string serverName, string databaseName)
        {
            DataSet result = new DataSet();
            try
            {
                // Filter by the databasename in order to get unique schemas  
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // DISTINCT is needed because dim_table holds one row per table, so each schema
                // would otherwise appear once per table.
                result = SQLDB.ExecuteQuery(string.Format(@"SELECT DISTINCT [table_schema] AS 'Table Schema' FROM [meta].[dim_table] WHERE [server_name] = '{0}' AND [database_name] = '{1}'", EscapeSqlValue(serverName), EscapeSqlValue(databaseName)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }

        /// <summary>
        /// Get the tables for the specific server, database and schema to populate in the combobox
        /// </summary>
        /// <param name="serverName">Server name</param>
        /// <param name="databaseName">Database name</param>
        /// <param name="schema">Schema</param>
        /// <returns>Dataset with table names</returns>
        public DataSet GetTablesBySchema(string serverName, string databaseName, string schema)
        {
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // DISTINCT keeps the combobox free of repeated names if dim_table holds the same
                // table more than once.
                result = SQLDB.ExecuteQuery(string.Format(@"SELECT DISTINCT [table_name] AS 'Table Name' FROM [meta].[dim_table] WHERE [server_name] = '{0}' AND [database_name] = '{1}' AND [table_schema] = '{2}'", EscapeSqlValue(serverName), EscapeSqlValue(databaseName), EscapeSqlValue(schema)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }

        /// <summary>
        /// Get column types for each table - to populate the datatable
        /// </summary>
        /// <param name="server">Server name</param>
        /// <param name="stgDb">Staging database name</param>
        /// <param name="schema">Table schema</param>
        /// <param name="table">Table name</param>
        /// <returns>Dataset with the informatio amout column datatypes in the given table</returns>
        public DataSet GetColumnTypesTable(string server,string stgDb, string schema, string table)
        {
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // Rows are sorted by ordinal_position so the grid shows columns in table order.
                // DISTINCT collapses rows that are identical in every selected field.
                result = SQLDB.ExecuteQuery(string.Format(@"SELECT DISTINCT [column_name] AS 'Column Name' ,[ordinal_position] AS 'Order' ,[data_type] AS 'Data Type' ,[is_nullable] AS 'Is Nullable', [merge_type] AS 'Merge type'  FROM [meta].[dim_column] WHERE [server_name] = '{0}' AND [database_name] = '{1}' AND [table_schema] = '{2}' and [table_name] = '{3}' ORDER BY [ordinal_position]", EscapeSqlValue(server), EscapeSqlValue(stgDb), EscapeSqlValue(schema), EscapeSqlValue(table)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }

        /// <summary>
        /// Update available datatype for the column with the new datatype
        /// </summary>
        /// <param name="columnName">Column name / unique constraint</param>
        /// <param name="order">Order / unique constraint</param>
        /// <param name="dataType">Datatype / unique constraint</param>
        /// <param name="isNullable">Is nullable / unique constraint</param>
        /// <param name="mergeType">MergeType / unique constraint</param>
        /// <param name="serverName">Server name / unique constraint</param>
        /// <param name="schema">Schema / unique constraint</param>
        /// <param name="tableName">Table name / unique constraint</param>
        /// <param name="databaseName">Database name / unique constraint</param>
        public void UpdateColumnType(string columnName, string order, string dataType, string isNullable, string mergeType, string serverName, string schema, string tableName, string databaseName)
        {
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // Every displayed field is part of the WHERE clause. If the data type, nullability
                // or position stored in the table differs from the value passed in, no row is
                // updated.
                SQLDB.ExecuteQuery(string.Format(@"UPDATE [meta].[dim_column] SET [merge_type] = '{0}' WHERE [column_name] = '{1}' AND [ordinal_position] = '{2}' AND [data_type] = '{3}' AND [is_nullable] = '{4}' AND [server_name] = '{5}' AND [database_name] = '{6}' AND [table_schema] = '{7}' AND [table_name] = '{8}'", EscapeSqlValue(mergeType), EscapeSqlValue(columnName), EscapeSqlValue(order), EscapeSqlValue(dataType), EscapeSqlValue(isNullable), EscapeSqlValue(serverName), EscapeSqlValue(databaseName), EscapeSqlValue(schema), EscapeSqlValue(tableName)));
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Changes based on dates
        /// <summary>
        /// Get all dates (based on the insert and update dates in the metadata)
        /// </summary>
        /// <returns></returns>
        public DataSet GetDates()
        {
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // ExecuteFunction is given the object name and an empty parameter set, because
                // this function takes no arguments.
                result = SQLDB.ExecuteFunction(@"[dbo].[get all insert and update dates]",
                           new Dictionary<string, object> { });
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }

        /// <summary>
        /// For Changes based on date tab
        /// Get data for added tables based on date
        /// </summary>
        /// <returns></returns>
        public DataSet GetTableChangesByDate(DateTime date)
        {
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                // The parameter name must be "@date" to match the function's parameter. This
                // differs from the column changes function name, which ends in "date" rather than
                // "dates".
                result = SQLDB.ExecuteFunction(@"[dbo].[get all table changes by dates]",
                           new Dictionary<string, object> { {"@date",date} });
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }

        /// <summary>
        /// For Changes based on date tab
        /// Get data for added columns based on date
        /// </summary>
        /// <returns></returns>
        public DataSet GetColumnChangesByDate(DateTime date)
        {
            DataSet result = new DataSet();
            try
            {
                SQLDatabaseWrapper SQLDB = new SQLDatabaseWrapper(_connectionString);
                result = SQLDB.ExecuteFunction(@"[dbo].[get all column changes by date]",
                           new Dictionary<string, object> { { "@date", date } });
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }
        #endregion

        #region Generic
        /// <summary>
        /// Convert the data table to CSV string
        /// </summary>
        /// <param name="objDataSet">The dataset that we want to convert to csv</param>
        /// <returns></returns>
        public string ConvertToCSV(DataSet objDataSet)
        {
            StringBuilder result = new StringBuilder();
            try
            {
                // Only the first table of the DataSet is exported. An empty DataSet, or a table
                // with no rows, produces an empty string and not even a header line.
                if (objDataSet.Tables.Count >= 1)
                {
                    DataTable objDataTable = objDataSet.Tables[0];

                    if (objDataTable.Rows.Count > 0)
                    {
                        DataRow objDataRow = objDataTable.Rows[0];

                        // The column count is read from the table through its first row. The same
                        // count is used for the header and for every data row.
                        int intColumnCount = objDataRow.Table.Columns.Count;
                        int intCount = 1;

                        foreach (DataColumn objDataColumn in objDataRow.Table.Columns)
                        {
                            result.Append(string.Format(@"""{0}""", objDataColumn.ColumnName));

                            // The header gets a comma after each name except the last, which gets
                            // a line break. For example, two columns A and B produce "A","B"
                            // followed by a line break.
                            if (intCount < intColumnCount)
                            {
                                result.Append(",");
                            }
                            else
                            {
                                result.Append("\r\n");
                            }

                            intCount++;
                        }

                        foreach (DataRow objRow in objDataTable.Rows)
                        {
                            string s = string.Empty;

                            for (int intCount2 = 0; intCount2 <= intColumnCount - 1; intCount2++)
                            {
                                // Each value is wrapped in double quotes, and quotes inside the
                                // value are doubled. DBNull turns into an empty quoted field
                                // "".
                                s = s + @"""" + objRow[intCount2].ToString().Replace(@"""", @"""""") + @"""";

                                // The check intCount2 >= 0 is always true inside this loop, so
                                // only the first condition decides where commas go.
                                if ((intCount2 < intColumnCount - 1) && (intCount2 >= 0))
                                {
                                    s += ",";
                                }
                            }

                            // Each row ends with a CRLF line break, including the last row, so the
                            // text ends with a line break.
                            result.Append(s + "\r\n");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogController _errorlog = new ErrorLogController(_connectionString);
                _errorlog.InsertErrorLog(ex);
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // If an exception occurs partway through, the rows written so far are still returned.
            return result.ToString();
        }

        #endregion
    }
}

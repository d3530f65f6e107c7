using DatabaseWrapper;
using System;
using System.Windows.Forms;

namespace SnapMart
{
    /// <summary>
    /// Controller class for the class to work with logs for error 
    /// </summary>
    public class ErrorLogController
    {
        private string _connectionString;

        public ErrorLogController(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Check if Application Log table is already exists in the config database
        /// </summary>
        /// <returns> True if exists otherwise false </returns>
        public bool CheckIfAppliactionLogTableExistis()
        {
            bool exists = false;
            try
            {
                SQLDatabaseWrapper sqlDB = new SQLDatabaseWrapper(_connectionString);
                // Any exception from this probe counts as "table missing", so a connection or
                // permission failure also returns false, and the caller then tries to create the
                // table.
                sqlDB.ExecuteQuery(@"SELECT TOP 1 log_id FROM [dbo].[application_error_log]");
                exists = true;
            }
            // Error in query which means that the table is not exists
            catch (Exception)
            {
                exists = false;
            }
            return exists;
        }

        /// <summary>
        /// Create the application error log table in the config database
        /// </summary>
        public void CreateErrorLogTable()
        {
            try
            {   // Create the error log table in the config database
                SQLDatabaseWrapper sqlDB = new SQLDatabaseWrapper(_connectionString);
                // log_date is a date with no time part, so the age check in CheckOldErrorLogs
                // counts whole calendar days.
                sqlDB.ExecuteQuery(@"CREATE TABLE [dbo].[application_error_log]( [log_id] [int] IDENTITY(1,1) NOT NULL, [log_message] [nvarchar](max) NOT NULL, [inner_exception] [nvarchar](max) NULL, [source] [nvarchar](max) NULL, [stack_trace] [nvarchar](max) NULL, [log_date] [date] NOT NULL, CONSTRAINT [PK_dbo_application_error_log] PRIMARY KEY NONCLUSTERED  ( [log_id] ASC )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ) ON [PRIMARY]");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message +" Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Insert error log and delets older log files
        /// </summary>
        /// <param name="exception">Exception</param>
        public void InsertErrorLog(Exception exception)
        {
            // Check older log files and drop them
            CheckOldErrorLogs();
            // Insert the error
            InsertError(exception);
        }

        /// <summary>
        /// Delete old logs - those that older than 60 days
        /// </summary>
        private void CheckOldErrorLogs()
        {
            try
            {   // Delet older than 60 days
                SQLDatabaseWrapper sqlDB = new SQLDatabaseWrapper(_connectionString);
                // datediff(day, ...) counts midnight boundaries crossed. A row logged on day 0 is
                // still kept on day 60 and is deleted from day 61 on.
                sqlDB.ExecuteQuery(@"DELETE FROM [dbo].[application_error_log] WHERE datediff(day, [log_date], GETDATE())  > 60");
            }
            catch (Exception ex)
            {
                // Log the error
                InsertError(ex);
                // The purge failure is logged through InsertError, which writes to the same table
                // that just failed. If that insert also fails, its own handler only shows a
                // message.
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Insert the log error to Application log table
        /// </summary>
        /// <param name="exception">Exception - to be stored</param>
        private void InsertError(Exception exception)
        {
            try
            {
                SQLDatabaseWrapper sqlDB = new SQLDatabaseWrapper(_connectionString);
                // Single quotes are removed rather than doubled so each value fits inside its
                // quoted literal. A missing inner exception, source or stack trace (an exception
                // that was never thrown) is stored as an empty string, not NULL.
                sqlDB.ExecuteQuery(string.Format(@"INSERT INTO [dbo].[application_error_log] ([log_message] ,[inner_exception] ,[source] ,[stack_trace] ,[log_date]) VALUES ('{0}' ,'{1}' ,'{2}' ,'{3}' ,GETDATE())", exception.Message.Replace(@"'", @""), exception.InnerException != null ? exception.InnerException.ToString().Replace(@"'", @"") : string.Empty, exception.Source?.Replace(@"'", @""), exception.StackTrace?.Replace(@"'", @"")));
            }
            catch (Exception ex)
            {
                // A failure here is only shown and never passed back to InsertError, so a broken
                // log table cannot cause endless logging.
                MessageBox.Show(ex.Message + " Please contact us at info@vendor.example for assistance.", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

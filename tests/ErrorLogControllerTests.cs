/*
 * Checks ErrorLogController against a new, empty database in each test. Constructing a
 * MetadataController is what makes the application_error_log table appear. InsertErrorLog drops
 * rows past 60 days and then stores the exception's details. A failing GetServers call both shows
 * a form and writes a log row. A WinForms Timer closes whatever form is open, so the call can
 * return and the test can finish.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SnapMart.Tests
{
    /// <summary>
    /// The error log, each test on an empty database of its own
    /// </summary>
    public class ErrorLogControllerTests
    {
        [Fact]
        public void TheControllerCreatesTheMissingErrorLogTable()
        {
            using (StandIn database = new StandIn())
            {
                ErrorLogController errorLog = new ErrorLogController(database.ConnectionString);
                // Before any MetadataController has been built, the table is absent.
                Assert.False(errorLog.CheckIfAppliactionLogTableExistis());

                // The instance is thrown away, so only its constructor runs, and that alone
                // creates the table.
                new MetadataController(database.ConnectionString);

                Assert.True(errorLog.CheckIfAppliactionLogTableExistis());
            }
        }

        [Fact]
        public void InsertErrorLogStoresTheExceptionAfterPurgingRowsOlderThan60Days()
        {
            using (StandIn database = new StandIn())
            {
                new MetadataController(database.ConnectionString);
                string insert = "INSERT INTO [dbo].[application_error_log] ([log_message], [log_date]) VALUES (@p0, @p1)";
                // Rows exactly 60 and 61 days old sit on either side of the cutoff, so only the
                // 60-day row should survive the purge.
                database.Query(insert, "60 days", DateTime.Today.AddDays(-60));
                database.Query(insert, "61 days", DateTime.Today.AddDays(-61));
                Exception exception;
                // The exception is thrown and caught, not just constructed, so that StackTrace
                // holds this test method's frame.
                try
                {
                    throw new InvalidOperationException("it's broken", new ArgumentException("inner"));
                }
                catch (Exception ex)
                {
                    exception = ex;
                }

                new ErrorLogController(database.ConnectionString).InsertErrorLog(exception);

                DataTable log = database.Query("SELECT [log_message], [inner_exception], [source], [stack_trace], [log_date] FROM [dbo].[application_error_log] ORDER BY [log_id]");
                // Rows are ordered by log_id, so the old row comes before the new one. The stored
                // message is "its broken", without the apostrophe of "it's broken".
                Assert.Equal(new[] { "60 days", "its broken" }, log.Rows.Cast<DataRow>().Select(row => row[0]));
                Assert.Contains("inner", (string)log.Rows[1]["inner_exception"]);
                Assert.Equal(exception.Source, log.Rows[1]["source"]);
                Assert.Contains(nameof(InsertErrorLogStoresTheExceptionAfterPurgingRowsOlderThan60Days), (string)log.Rows[1]["stack_trace"]);
                // The stored log_date must equal midnight of today, so no time of day is kept.
                Assert.Equal(DateTime.Today, log.Rows[1]["log_date"]);
            }
        }

        [Fact]
        public void AFailingCallIsLoggedAndShown()
        {
            using (StandIn database = new StandIn())
            {
                MetadataController controller = new MetadataController(database.ConnectionString);
                List<string> shown = new List<string>();
                // This is a System.Windows.Forms.Timer, which ticks only while a message loop
                // runs, such as the loop of a dialog shown during GetServers. Each tick records
                // the title of every open form and then closes it.
                Timer timer = new Timer { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    // ToList copies the collection first, because closing a form removes it from
                    // Application.OpenForms while the loop runs.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        shown.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();

                DataSet servers = controller.GetServers();

                timer.Stop();
                // On failure GetServers returns a DataSet with no tables. It shows one form
                // captioned "Error message" and logs a message that names dim_server.
                Assert.Empty(servers.Tables);
                Assert.Equal(new[] { "Error message" }, shown);
                Assert.Contains("dim_server", (string)database.Query("SELECT [log_message] FROM [dbo].[application_error_log]").Rows[0][0]);
            }
        }
    }
}

/*
 * Tests MetadataController's reads and saves against one database that xUnit builds once from
 * metadata.sql and rows.sql and shares with every test in the class. Results are checked by column
 * caption through the Column and Row helpers. Because the database is shared, a test that saves
 * leaves its change in place for whichever tests run after it.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace SnapMart.Tests
{
    /// <summary>
    /// The Metadata page's tabs on the metadata database with the rows of rows.sql
    /// </summary>
    public class MetadataControllerTests : IClassFixture<MetadataControllerTests.Database>
    {
        /// <summary>
        /// Hands both scripts to the StandIn base. xUnit makes one instance for the whole class
        /// through IClassFixture.
        /// </summary>
        public class Database : StandIn
        {
            public Database() : base("metadata.sql", "rows.sql")
            {
            }
        }

        private readonly MetadataController _controller;

        /// <summary>
        /// xUnit creates a new test class instance for each test, so each test gets its own
        /// controller on the shared database.
        /// </summary>
        public MetadataControllerTests(Database database)
        {
            _controller = new MetadataController(database.ConnectionString);
        }

        /// <summary>
        /// Reads the first table only and calls ToString on each value, so a DBNull cell comes back
        /// as an empty string.
        /// </summary>
        private static string[] Column(DataSet data, string caption)
        {
            return data.Tables[0].Rows.Cast<DataRow>().Select(row => row[caption].ToString()).ToArray();
        }

        private static DataRow Row(DataSet data, string caption, string value)
        {
            // Single throws if no row or several rows match, so the test fails unless the value is
            // unique.
            return data.Tables[0].Rows.Cast<DataRow>().Single(row => row[caption].ToString() == value);
        }

        [Fact]
        public void GetServersListsServersByNameWithCaptions()
        {
            DataSet servers = _controller.GetServers();

            Assert.Equal(new[] { "Server Name", "Server Type", "Comments" }, servers.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // O'Neil comes after beta, so the sort ignores case; a case-sensitive ordinal sort
            // would put it first.
            Assert.Equal(new[] { "alpha", "beta", "O'Neil" }, Column(servers, "Server Name"));
        }

        [Fact]
        public void SaveServerStoresTheCommentOfANameWithAQuote()
        {
            // The quotes in both the name and the comment must survive the save.
            _controller.SaveServer("O'Neil", "SQL Server", "kept by O'Neil");

            Assert.Equal("kept by O'Neil", Row(_controller.GetServers(), "Server Name", "O'Neil")["Comments"]);
        }

        [Fact]
        public void GetDatabasesListsByServerName()
        {
            // Three alpha databases come before two beta ones.
            Assert.Equal(new[] { "alpha", "alpha", "alpha", "beta", "beta" }, Column(_controller.GetDatabases(), "Server Name"));
        }

        [Fact]
        public void SaveDatabaseStoresBothFlags()
        {
            _controller.SaveDatabase("beta", "flags", "Y", "1");

            DataRow flags = Row(_controller.GetDatabases(), "Database name", "flags");
            Assert.Equal("Y", flags["Extract Metadata (Y/N)"]);
            // Both flags are stored and read back as the exact strings given.
            Assert.Equal("1", flags["Use as Staging Database (Y/N)"]);
        }

        [Fact]
        public void GetDatabasesByServerNameListsOnlyThatServersDatabasesFlaggedY()
        {
            // Two of alpha's three databases are returned, because only those flagged Y are
            // listed.
            Assert.Equal(new[] { "hr", "stage" }, Column(_controller.GetDatabasesByServerName("alpha"), "Database name"));
        }

        [Fact]
        public void GetTablesListsTheTablesOfThatServerAndDatabase()
        {
            // The results are sorted here because row order is not part of what is checked.
            Assert.Equal(new[] { "grades", "staff", "teams" }, Column(_controller.GetTables("alpha", "hr"), "Table Name").OrderBy(t => t));
        }

        [Fact]
        public void UpdateReplicationTrackingStoresTheFlagOfThatOneTable()
        {
            _controller.UpdateReplicationTracking("alpha", "hr", "dbo", "teams", "Y");

            DataSet tables = _controller.GetTables("alpha", "hr");
            Assert.Equal("Y", Row(tables, "Table Name", "teams")["Enable Change Tracking"]);
            // The untouched staff row still reads N, which shows that only the named table
            // changed.
            Assert.Equal("N", Row(tables, "Table Name", "staff")["Enable Change Tracking"]);
        }

        [Fact]
        public void ColumnDatatypesTabGivesEachSchemaOnceAndTheTablesOfASchema()
        {
            // Two schemas are expected, each listed once, even though the database holds several
            // tables.
            Assert.Equal(new[] { "dbo", "pay" }, Column(_controller.GetSchemasByDatabaseName("alpha", "hr"), "Table Schema").OrderBy(s => s));
            Assert.Equal(new[] { "staff", "teams" }, Column(_controller.GetTablesBySchema("alpha", "hr", "dbo"), "Table Name").OrderBy(t => t));
        }

        [Fact]
        public void GetColumnTypesTableListsColumnsInOrdinalOrder()
        {
            // There is no OrderBy here, since the order of the columns is itself what is being
            // checked.
            Assert.Equal(new[] { "staff_id", "name", "hired" }, Column(_controller.GetColumnTypesTable("alpha", "hr", "dbo", "staff"), "Column Name"));
        }

        [Fact]
        public void UpdateColumnTypeStoresTheMergeTypeOnlyWhenEveryKeyMatches()
        {
            // The second call differs from hired's stored row in at least one key, so it updates
            // nothing and hired's Merge type stays DBNull.
            _controller.UpdateColumnType("name", "2", "nvarchar", "YES", "SCD 2", "alpha", "dbo", "staff", "hr");
            _controller.UpdateColumnType("hired", "3", "datetime", "YES", "SCD 2", "alpha", "dbo", "staff", "hr");

            DataSet columns = _controller.GetColumnTypesTable("alpha", "hr", "dbo", "staff");
            Assert.Equal("SCD 2", Row(columns, "Column Name", "name")["Merge type"]);
            Assert.Equal(DBNull.Value, Row(columns, "Column Name", "hired")["Merge type"]);
        }

        [Fact]
        public void GetDatesListsEveryInsertAndUpdateDate()
        {
            // The values are cast to DateTime, so the column must come back typed as a date and
            // not as text.
            Assert.Equal(new[] { new DateTime(2026, 11, 2), new DateTime(2026, 11, 5), new DateTime(2026, 11, 20) },
                _controller.GetDates().Tables[0].Rows.Cast<DataRow>().Select(row => (DateTime)row[0]).OrderBy(d => d));
        }

        [Fact]
        public void GetTableChangesByDateListsTablesInsertedOrUpdatedThatDay()
        {
            Assert.Equal(new[] { "customers", "teams" }, Column(_controller.GetTableChangesByDate(new DateTime(2026, 11, 20)), "Table Name").OrderBy(t => t));
        }

        [Fact]
        public void GetColumnChangesByDateListsColumnsInsertedOrUpdatedThatDay()
        {
            Assert.Equal(new[] { "hired", "order_id" }, Column(_controller.GetColumnChangesByDate(new DateTime(2026, 11, 5)), "Column Name").OrderBy(c => c));
        }

        [Fact]
        public void ConvertToCSVQuotesHeaderAndRows()
        {
            DataSet data = new DataSet();
            DataTable table = data.Tables.Add();
            table.Columns.Add("Server Name");
            table.Columns.Add("Comments");
            table.Rows.Add("beta", "the \"main\" box");
            table.Rows.Add("O'Neil", DBNull.Value);

            // Every field is quoted and inner quotes are doubled. DBNull becomes an empty quoted
            // field, and each line, including the last, ends in CRLF. A DataSet with no tables
            // gives an empty string.
            Assert.Equal("\"Server Name\",\"Comments\"\r\n\"beta\",\"the \"\"main\"\" box\"\r\n\"O'Neil\",\"\"\r\n", _controller.ConvertToCSV(data));
            Assert.Equal("", _controller.ConvertToCSV(new DataSet()));
        }
    }
}

using Microsoft.AspNetCore.Builder;
using Nito.AsyncEx;

namespace RecordImporter.Tests
{
    /// <summary>GetAzureUsers as its hosting service runs it, on the Graph stand-in.</summary>
    public class AzureImportTests : IAsyncLifetime
    {
        private WebApplication _graph;

        public async Task InitializeAsync()
        {
            _graph = GraphStandIn.Create("directory.json", "http://127.0.0.1:5480");
            await _graph.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await _graph.DisposeAsync();
        }

        private static void GetAzureUsers(TestCensus census)
        {
            // The variable is process-wide, so it is set just before each run to the census of
            // that test.
            Environment.SetEnvironmentVariable("CENSUS_LOGON_FILE", census.LogonFile);
            AsyncContext.Run(() => new MSGraphImporter().GetAzureUsers());
        }

        [Fact]
        public void GetAzureUsers_ImportsTheDueRulesGroupMembersAndSavesItsFigures()
        {
            using var census = new TestCensus();

            GetAzureUsers(census);

            Assert.Equal(new object[]
            {
                "a1f3c2d4-0001|Ana Ruiz|ana.ruiz@contoso.test|Teacher|Active|1|2",
                "a1f3c2d4-0002|Ben Cole|ben.cole@contoso.test|Librarian|Active|1|1",
                "a1f3c2d4-0003|Cara O'Brien|cara.obrien@contoso.test|Clerk; Payroll=Yes|Active|2|"
            }, census.Users());
            // Reads as two users added, one synchronized and three imported for rule 1.
            Assert.Equal("2|1|3", census.Scalar("SELECT TotalAdded || '|' || TotalSynchronized || '|' || TotalImported FROM MC_EMPLOYEES WHERE nID = 1"));
            Assert.NotEqual(DBNull.Value, census.Scalar("SELECT dLastRun FROM MC_EMPLOYEES WHERE nID = 1"));
            // Rule 2 keeps a null dLastRun, so the import must not run it.
            Assert.Equal(DBNull.Value, census.Scalar("SELECT dLastRun FROM MC_EMPLOYEES WHERE nID = 2"));
        }

        [Fact]
        public void GetAzureUsers_WhenTheSecretIsRefused_ImportsNothing()
        {
            using var census = new TestCensus();
            census.Execute("UPDATE MC_EMPLOYEES SET SecretKey = 'wrong'");

            GetAzureUsers(census);

            // A count of 1 means no user was inserted after the token request was refused.
            Assert.Equal(1L, census.Scalar("SELECT count(*) FROM Users"));
            Assert.Equal(DBNull.Value, census.Scalar("SELECT dLastRun FROM MC_EMPLOYEES WHERE nID = 1"));
        }
    }
}

/*
 * Runs export maps through a TestRun and reads back the CSV files they write. The tests check the
 * filter, paging past 200 records, and that a map whose target file already exists fails without
 * stopping the next map.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TelraLin.DataManager.Tests
{
    public class ExportTests
    {
        private static string ExportMap(string file, string filter)
        {
            // Builds one Account export map. Each Field's Column becomes a CSV header and its
            // APIColumn names the record field, as the header row asserted below shows.
            return "<map><FilePath>" + file + "</FilePath><ObjectName>Account</ObjectName><Action>Export</Action><Filter>" + filter
                + "</Filter><Fields><Field Column=\"Number\" APIColumn=\"AccountNumber\" /><Field Column=\"Account Name\" APIColumn=\"Name\" /></Fields></map>";
        }

        [Fact]
        public void AnExportWritesTheFilteredRecords()
        {
            using (TestRun run = new TestRun())
            {
                Assert.Equal(0, run.Run(ExportMap("accounts.csv", "Industry = 'Retail'")));

                Assert.Equal(new[] { "Number;Account Name", "A-001;Acme Corp", "A-004;O'Brien Ltd" }, run.Csv("accounts.csv").Select(r => string.Join(";", r)));
            }
        }

        [Fact]
        public void AnExportPagesThroughMoreThan200Records()
        {
            using (TestRun run = new TestRun())
            {
                // The 250 inserted accounts push the export past one 200-record page.
                run.File("new.csv", "Name\n" + string.Join("\n", Enumerable.Range(1, 250).Select(i => "Account " + i)) + "\n");

                Assert.Equal(0, run.Run(TestRun.Map("insert", "new.csv", "Account", "", "Name=Name") + ExportMap("accounts.csv", "")));

                // The count is 255: one header row, the four accounts the service already holds
                // (other.csv below has five rows with no filter), and the 250 inserted here.
                Assert.Equal(255, run.Csv("accounts.csv").Count);
                Assert.Equal("Account 250", run.Csv("accounts.csv").Last()[1]);
            }
        }

        [Fact]
        public void AnExportToAnExistingFileFailsAndTheNextMapRuns()
        {
            using (TestRun run = new TestRun())
            {
                string existing = run.File("accounts.csv", "kept");

                // The exit code is 1 because one map failed. The existing file keeps its content,
                // and the second map still writes other.csv.
                Assert.Equal(1, run.Run(ExportMap("accounts.csv", "") + ExportMap("other.csv", "")));

                Assert.Equal("kept", File.ReadAllText(existing));
                Assert.Contains("[error] Error: map Account (Export) failed: The file '" + existing + "' already exists.", run.Log);
                Assert.Equal(5, run.Csv("other.csv").Count);
            }
        }
    }
}

/*
 * Runs insert, update, upsert and delete maps against the test service through TestRun. Each test
 * then checks the exit code, the records the service returns to a query, the results and error CSV
 * files written under out/, and the log lines. Most tests first load the two sample contacts and
 * then change them with a second map. A map that fails only for some rows still exits 0, while one
 * that cannot run at all exits 1 and the following map runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace TelraLin.DataManager.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Semicolon-delimited input with a header and two contacts, reused by several tests.
        /// </summary>
        private const string Contacts = "Last;Email;Status\nMartin;anne@example.com;New\nDubois;paul@example.com;Active\n";

        /// <summary>
        /// Writes the sample file and inserts both contacts, returning the run's exit code. Later
        /// maps in the same test act on these records.
        /// </summary>
        private static int InsertContacts(TestRun run)
        {
            run.File("contacts.csv", Contacts);
            return run.Run(TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName", "Email=Email", "Status=Status"));
        }

        [Fact]
        public void ReadmeExampleInsertsTheSampleContacts()
        {
            using (TestRun run = new TestRun())
            {
                string root = AppContext.BaseDirectory;
                // Walks up from the test binary directory until it reaches the directory holding
                // the solution file, where the shipped sample config lives.
                while (!File.Exists(Path.Combine(root, "DataManager.sln")))
                {
                    root = Path.GetDirectoryName(root);
                }
                XDocument maps = XDocument.Load(Path.Combine(root, "src", "SettingFiles", "DataMappings.config"));
                XElement map = maps.Descendants("map").Single();
                // The config's FilePath is relative to the repository root, so it is made
                // absolute. The results are redirected into the run's own directory.
                map.Element("FilePath").Value = Path.Combine(root, map.Element("FilePath").Value);
                map.Element("ResultDirectory").Value = Path.Combine(run.Dir, "out");

                // The Mappings children are concatenated into one string, the same shape that
                // TestRun.Map builds.
                Assert.Equal(0, run.Run(string.Concat(maps.Root.Element("Mappings").Elements())));

                var results = run.Csv("out/Contacts_Results.csv");
                // The results file repeats the input columns, then adds Id, Success and
                // ErrorMessage. Each of the three lines must have a numeric Id, True and an empty
                // message.
                Assert.Equal(new[] { "Id", "Success", "ErrorMessage" }, results[0].TakeLast(3));
                Assert.Equal(3, results.Count - 1);
                Assert.All(results.Skip(1), r => Assert.Matches("^[0-9]+;True;$", string.Join(";", r.TakeLast(3))));
                Assert.Matches(@"\[info\] Contact insert of .*Contacts.csv: 3 lines read, 3 loaded, 0 failed, 0 written", run.Log);
            }
        }

        [Fact]
        public void UpdateMatchedOnAFieldChangesTheRecords()
        {
            using (TestRun run = new TestRun())
            {
                InsertContacts(run);
                run.File("update.csv", "Email;Status\nanne@example.com;Inactive\npaul@example.com;Inactive\n");

                // Email is the matching field, so each input line updates the contact whose Email
                // equals its value.
                Assert.Equal(0, run.Run(TestRun.Map("update", "update.csv", "Contact", "Email", "Email=Email", "Status=Status")));

                Assert.Equal(new[] { "Inactive", "Inactive" }, run.Query("SELECT Status FROM Contact LIMIT 200 OFFSET 0").Select(c => c.Value));
            }
        }

        [Fact]
        public void UpsertUpdatesOneAndInsertsOne()
        {
            using (TestRun run = new TestRun())
            {
                InsertContacts(run);
                run.File("upsert.csv", "Email;Last\npaul@example.com;Durand\nnew@example.com;Newman\n");

                // The action is given in upper case and still runs. The first line updates an
                // existing contact in place and the second inserts a new one, which gives the
                // order of names in the query.
                Assert.Equal(0, run.Run(TestRun.Map("UPSERT", "upsert.csv", "Contact", "Email", "Email=Email", "Last=LastName")));

                Assert.Equal(new[] { "Martin", "Durand", "Newman" }, run.Query("SELECT LastName FROM Contact LIMIT 200 OFFSET 0").Select(c => c.Value));
            }
        }

        [Fact]
        public void DeleteRemovesTheRecords()
        {
            using (TestRun run = new TestRun())
            {
                InsertContacts(run);
                run.File("delete.csv", "Email\nanne@example.com\npaul@example.com\n");

                Assert.Equal(0, run.Run(TestRun.Map("delete", "delete.csv", "Contact", "Email", "Email=Email")));

                Assert.Empty(run.Query("SELECT Id FROM Contact LIMIT 200 OFFSET 0"));
                Assert.Contains("2 lines read, 2 loaded, 0 failed", run.Log);
            }
        }

        [Fact]
        public void AnErrorStatusFailsEveryRowOfTheCall()
        {
            using (TestRun run = new TestRun())
            {
                InsertContacts(run);

                // Matching on a field the service does not know makes it answer HTTP 400 for the
                // whole call. Every row of that call is marked False with the HTTP message, and
                // the exit code stays 0. The results file name comes from the input name:
                // contacts.csv gives contacts_Results.csv.
                Assert.Equal(0, run.Run(TestRun.Map("update", "contacts.csv", "Contact", "Unknown", "Email=Email")));

                var results = run.Csv("out/contacts_Results.csv");
                Assert.Equal(2, results.Count - 1);
                Assert.All(results.Skip(1), r => Assert.Equal(new[] { "False", "HTTP 400 Bad Request: Unknown matching field 'Unknown' on Contact" }, r.TakeLast(2)));
            }
        }

        [Fact]
        public void AnEncodedQuoteIsDoubledInTheResultFile()
        {
            using (TestRun run = new TestRun())
            {
                // The quoted field holds an encoded quote, which is read as a real quote. When
                // written back it is doubled inside a quoted CSV field.
                run.File("contacts.csv", "Last\n\"O&quot;Hara\"\n");

                Assert.Equal(0, run.Run(TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName")));

                Assert.StartsWith("\"O\"\"Hara\";", File.ReadAllLines(Path.Combine(run.Dir, "out", "contacts_Results.csv"))[1]);
            }
        }

        [Fact]
        public void AutoExitTakesANewTokenBeforeEachOneRowCall()
        {
            using (TestRun run = new TestRun())
            {
                run.File("contacts.csv", Contacts);

                // With Bulk off, each row goes in its own call. AutoExit renews the token before
                // every call, so two rows give two renewals and two records.
                Assert.Equal(0, run.Run(TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName"), run.Settings("Bulk", "false", "AutoExit", "true")));

                Assert.Equal(2, Regex.Matches(run.Log, "OAuth access token renewed").Count);
                Assert.Equal(2, run.Query("SELECT Id FROM Contact LIMIT 200 OFFSET 0").Count);
            }
        }

        [Theory]
        [InlineData("datamanager", "wrong", "(HTTP 401): Invalid client credentials.")]
        [InlineData("", "stand-in-secret", "clientId and clientSecret are required.")]
        public void BadCredentialsStopTheRun(string clientId, string clientSecret, string message)
        {
            using (TestRun run = new TestRun())
            {
                run.File("contacts.csv", Contacts);
                string map = TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName");

                // The map is given twice, but a credential failure stops the whole run. The log
                // has exactly one line, so the second map is never tried.
                Assert.Equal(1, run.Run(map + map, run.Settings("ClientId", clientId, "ClientSecret", clientSecret)));

                Assert.Single(run.Log.Trim().Split('\n'));
                Assert.EndsWith(message, run.Log.Trim());
            }
        }

        [Theory]
        [InlineData("insert", "contacts.csv", "Lead", "Last=LastName", "failed: the describe of Lead failed")]
        [InlineData("insert", "contacts.csv", "Contact", "Name=LastName", "failed: column 'Name' is not in contacts.csv")]
        [InlineData("insert", "missing.csv", "Contact", "Last=LastName", "failed: Could not find file")]
        [InlineData("merge", "contacts.csv", "Contact", "Last=LastName", "failed: unknown action 'merge'")]
        public void AFailedMapIsReportedAndTheNextMapRuns(string action, string file, string objectName, string field, string message)
        {
            using (TestRun run = new TestRun())
            {
                run.File("contacts.csv", Contacts);

                // The first map fails for the reason given in the row, so the exit code is 1. The
                // second map still inserts both contacts.
                Assert.Equal(1, run.Run(TestRun.Map(action, file, objectName, "", field) + TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName")));

                Assert.Contains("[error] Error: map " + objectName + " (" + action + ") " + message, run.Log);
                Assert.Equal(2, run.Query("SELECT Id FROM Contact LIMIT 200 OFFSET 0").Count);
            }
        }
    }
}

/*
 * Inserts contacts through maps whose fields are checked against the object's describe: emails,
 * numbers with digit limits and a locale decimal separator, dates, picklist values, column count,
 * unique values, closed quotes and required fields. Lines that fail go to the errors file with
 * their line number and a message, while the other lines load. Deletes skip these checks, and
 * unknown Field attributes only cause a warning.
 */
using System.Linq;
using Xunit;

namespace TelraLin.DataManager.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Five mappings, one for each column of the test file's header.
        /// </summary>
        private static readonly string[] Fields = { "Last=LastName", "Email=Email", "Score=Score", "Born=BirthDate", "Status=Status" };

        [Fact]
        public void BadLinesGoToTheErrorFileAndTheGoodLinesLoad()
        {
            using (TestRun run = new TestRun())
            {
                run.File("contacts.csv",
                    "Last;Email;Score;Born;Status\n" +
                    "Good;good@example.com;12.5;2001-02-03;New\n" +
                    "Mail;not-an-email;1;2001-02-03;New\n" +
                    "Number;n@example.com;12,5;2001-02-03;New\n" +
                    "Date;d@example.com;1;2001-13-03;New\n" +
                    "Picklist;p@example.com;1;2001-02-03;Gone\n" +
                    "Values;v@example.com;1;2001-02-03;New;extra\n" +
                    "Unique;good@example.com;1;2001-02-03;New\n" +
                    "Other;other@example.com;;;\n" +
                    "Quote;\"q@example.com;1;2001-02-03;New\n" +
                    "Swallowed;s@example.com;1;2001-02-03;New\n");

                Assert.Equal(0, run.Run(TestRun.Map("insert", "contacts.csv", "Contact", "", Fields)));

                // Only the first valid line and the line with empty optional values are loaded.
                Assert.Equal(new[] { "Good", "Other" }, run.Csv("out/contacts_Results.csv").Skip(1).Select(r => r[0]));
                // Each error row ends with the line number, False and the message. In the last
                // message the raw line's quote is doubled by CSV escaping.
                Assert.Equal(new[]
                {
                    "3;False;Email: invalid email",
                    "4;False;Score: invalid number (decimal separator '.') (max 5 digits, 2 decimals)",
                    "5;False;BirthDate: invalid date (expected yyyy-MM-dd, e.g. 2026-01-31)",
                    "6;False;Status: unknown picklist value 'Gone'",
                    "7;False;the line has 6 values but the header has only 5 columns (check the delimiter and the quotes)",
                    "8;False;Email: the value 'good@example.com' is already on an earlier line",
                    "10;False;a quote is not closed on this line, the following lines cannot be read: Quote;\"\"q@example.com;1;2001-02-03;New",
                }, run.Csv("out/contacts_Errors.csv").Skip(1).Select(r => string.Join(";", r.TakeLast(3))));
                Assert.Contains("[warning] Warning: line 10 of contacts.csv has a quote that is not closed", run.Log);
            }
        }

        [Fact]
        public void TheNumberLocaleSetsTheDecimalSeparator()
        {
            using (TestRun run = new TestRun())
            {
                run.File("contacts.csv", "Last;Score\nComma;12,5\nDot;12.5\n");

                // The fr_FR locale makes the comma the decimal separator, so the comma value loads
                // and the dot value fails.
                run.Run(TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName", "Score=Score"), run.Settings("NumberLocale", "fr_FR"));

                Assert.Equal("Comma", run.Csv("out/contacts_Results.csv")[1][0]);
                Assert.EndsWith("Score: invalid number (decimal separator ',') (max 5 digits, 2 decimals)", run.Csv("out/contacts_Errors.csv")[1].Last());
            }
        }

        [Fact]
        public void AnInsertWithoutARequiredFieldLoadsNothing()
        {
            using (TestRun run = new TestRun())
            {
                run.File("contacts.csv", "Email\na@example.com\n");

                // A required field of the object is not mapped, so the whole insert is refused
                // before any call is made. The map fails and no contact exists.
                Assert.Equal(1, run.Run(TestRun.Map("insert", "contacts.csv", "Contact", "", "Email=Email")));

                Assert.Contains("failed: required fields not mapped: LastName", run.Log);
                Assert.Empty(run.Query("SELECT Id FROM Contact LIMIT 200 OFFSET 0"));
            }
        }

        [Fact]
        public void ADeleteSendsItsLinesUnchecked()
        {
            using (TestRun run = new TestRun())
            {
                run.File("delete.csv", "Email\nnot-an-email\n");

                // The delete sends the badly formed email without checking it. The service's
                // answer that no record matches becomes the row's message.
                run.Run(TestRun.Map("delete", "delete.csv", "Contact", "Email", "Email=Email"));

                Assert.Equal("0 Contact records have Email 'not-an-email'", run.Csv("out/delete_Results.csv")[1].Last());
            }
        }

        [Fact]
        public void AnUnknownFieldAttributeIsAWarning()
        {
            using (TestRun run = new TestRun())
            {
                run.File("contacts.csv", "Last\nMartin\n");

                // An extra Default attribute is added to the Field element. It is ignored with a
                // warning, and the map still succeeds.
                Assert.Equal(0, run.Run(TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName").Replace("/>", "Default=\"x\" />")));

                Assert.Contains("[warning] Warning: unknown attribute 'Default' of Field 'Last' is ignored", run.Log);
            }
        }
    }
}

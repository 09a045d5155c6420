/*
 * Checks lookup fields, which replace a value from the input file with the Id of the parent record
 * it matches, and the JSON describe conversion. Lookup misses, ambiguous matches and values that
 * cannot be queried go to the error file while the other lines still load.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace TelraLin.DataManager.Tests
{
    public class LookupTests
    {
        [Fact]
        public void LookupValuesAreReplacedByTheMatchingIds()
        {
            using (TestRun run = new TestRun())
            {
                run.File("contacts.csv", "Last;Account\nA;Acme Corp\nB;O'Brien Ltd\nC;Nobody Inc\nD;Globex\nE;Acme (Corp)\nF;\n");

                // The three-part mapping sends the Account column to AccountId. Each value is
                // looked up on Account by Name and replaced with the Id of the match.
                Assert.Equal(0, run.Run(TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName", "Account=AccountId=Name")));

                // The empty lookup value on line F stays empty and that line still loads. Lines
                // with no match, two matches, or a parenthesis in the value are not loaded and go
                // to the errors file with a message.
                Assert.Equal(new[] { "A;1", "B;4", "F;" }, run.Csv("out/contacts_Results.csv").Skip(1).Select(r => r[0] + ";" + r[1]));
                Assert.Equal(new[]
                {
                    "C;Account: 'Nobody Inc' matches no Account records by Name",
                    "D;Account: 'Globex' matches 2 Account records by Name",
                    "E;Account: 'Acme (Corp)' cannot be looked up: it contains a parenthesis",
                }, run.Csv("out/contacts_Errors.csv").Skip(1).Select(r => r[0] + ";" + r.Last()));
            }
        }

        [Fact]
        public void DescribeValuesHoldingACommaStayWhole()
        {
            // A comma inside a string value must not split it. A JSON null ParentObject comes out
            // as the text null, as the assertion expects.
            DataTable describe = General.ConvertJsonToDatatable("{\"APIName\":\"Contact\",\"Fields\":[{\"Name\":\"LastName\",\"Label\":\"Name, last\",\"ParentObject\":null},"
                + "{\"Name\":\"AccountId\",\"Label\":\"Account, parent\",\"ParentObject\":\"Account\"}]}");

            Assert.Equal(new[] { "Name, last;null", "Account, parent;Account" }, describe.Rows.Cast<DataRow>().Select(r => r["Label"] + ";" + r["ParentObject"]));
        }

        [Fact]
        public void MoreThanThirtyValuesAreResolvedInSeveralQueries()
        {
            using (TestRun run = new TestRun())
            {
                // There are 45 distinct names, more than the 30 one lookup query handles, so the
                // lookups need more than one query.
                var names = Enumerable.Range(1, 45).Select(i => "Account " + i).ToList();
                run.File("accounts.csv", "Name\n" + string.Join("\n", names) + "\n");
                run.File("contacts.csv", "Last;Account\n" + string.Join("\n", names.Select(n => "Of " + n + ";" + n)) + "\n");

                Assert.Equal(0, run.Run(TestRun.Map("insert", "accounts.csv", "Account", "", "Name=Name")
                    + TestRun.Map("insert", "contacts.csv", "Contact", "", "Last=LastName", "Account=AccountId=Name")));

                var accountIds = run.Csv("out/accounts_Results.csv").Skip(1).Select(r => r[1]);
                // The contacts were written in the same order as the accounts, so their resolved
                // AccountIds must equal the inserted account Ids in order.
                Assert.Equal(accountIds, run.Csv("out/contacts_Results.csv").Skip(1).Select(r => r[1]));
            }
        }
    }
}

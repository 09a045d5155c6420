/*
 * Writes a temporary tab-separated file and checks that the file parser turns its header into
 * column names and splits the data rows into tables of at most 200 rows.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace TelraLin.DataManager.Tests
{
    public class DataFileManagerTests
    {
        [Fact]
        public void ATabSeparatedFileGivesTablesOf200Rows()
        {
            string file = Path.GetTempFileName();
            // There is one header line and 450 data lines, so the split is 200, 200 and 50, and
            // row 450 is the 50th row of the third table, at index 49.
            File.WriteAllLines(file, new[] { "Name\tCity" }.Concat(Enumerable.Range(1, 450).Select(i => "Name " + i + "\tCity " + i)));
            try
            {
                List<DataTable> tables = ((IFileParser)new DataFileManager()).GetFileData(file).ToList();

                Assert.Equal(new[] { 200, 200, 50 }, tables.Select(t => t.Rows.Count));
                Assert.Equal("City 450", tables[2].Rows[49]["City"]);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

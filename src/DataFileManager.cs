/*
 * Reads a tab-separated text file whose first line names the columns and yields its rows lazily as
 * DataTables of at most 200 rows each. GetFileData keeps the header line, starts a fresh table
 * with those columns for each chunk and fills it through AddRow. Split cuts lines on tabs only,
 * with no quoting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace TelraLin.DataManager
{
    #region DataFileManager

    public class DataFileManager : IFileParser
    {
        /// <summary>
        /// As an iterator, this opens the file when enumeration starts and closes it when
        /// enumeration ends or the enumerator is disposed.
        /// </summary>
        IEnumerable<DataTable> IFileParser.GetFileData(string sourceFileFullName)
        {
            bool firstLineOfChunk     = true;
            int  chunkRowCount        = 0;
            int  chunkRowLimit        = 200;
            DataTable dataTable       = null;
            string columnData         = null;
            bool firstLineOfFile      = true;

            using (StreamReader sr = new StreamReader(sourceFileFullName))
            {
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (firstLineOfFile)
                    {
                        columnData = line;
                        firstLineOfFile = false;
                    }
                    else
                    {
                        if (firstLineOfChunk)
                        {
                            firstLineOfChunk = false;
                            dataTable = CreateEmptyDataTable(columnData);
                        }

                        AddRow(dataTable, line);

                        // After 200 rows the full table is yielded and cleared, so the final check
                        // only yields a partial last chunk; a file with only a header yields
                        // nothing.
                        if (++chunkRowCount == chunkRowLimit)
                        {
                            firstLineOfChunk = true;
                            chunkRowCount = 0;

                            yield return dataTable;
                            dataTable = null;
                        }
                    }
                }

            }

            if (dataTable != null) yield return dataTable;
        }

        private DataTable CreateEmptyDataTable(string firstLine)
        {
            IList<string> columnNames = Split(firstLine);

            DataTable dataTable = new DataTable("tblData");
            dataTable.Columns.AddRange(columnNames.Select(v => new DataColumn(v)).ToArray());
            return dataTable;
        }

        private void AddRow(DataTable dataTable, string line)
        {
            DataRow dataRow = dataTable.NewRow();

            IList<string> splitLine = Split(line);
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                // A line with fewer tab fields than the header throws on this index; extra fields
                // are ignored.
                dataRow[i] = splitLine[i];
            }
            dataTable.Rows.Add(dataRow);
        }

        private IList<string> Split(string input)
        {
            List<string> result = new List<string>();

            foreach (string value in input.Split('\t'))
            {
                result.Add(value);
            }
            return result;
        }
    }
    #endregion

}

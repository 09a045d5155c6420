using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using Microsoft.VisualBasic.FileIO;

namespace TelraLin.DataManager
{
    public class CSVUtil
    {
            /// <summary>
            /// Returns a copy of the table in which each column named by a key of similarFields is
            /// renamed to its value. Keys that are not columns are ignored, and the input table is
            /// left unchanged. Renaming onto an existing column name throws DuplicateNameException.
            /// </summary>
            public static DataTable GetObjectDataTable(DataTable objectDataTable, Dictionary<string, string> similarFields, List<string> allFields)
            {
                DataTable objectTable = objectDataTable.Copy();

                foreach (KeyValuePair<string, string> item in similarFields)
                {
                    if (objectDataTable.Columns.Contains(item.Key))
                    {
                        objectTable.Columns[item.Key].ColumnName = item.Value;
                    }
                }

                return objectTable;
            }

            /// <summary>
            /// When createFile is true, csvFile is overwritten with the header first; otherwise
            /// rows are appended without a header, so the first call for a file must pass true. The
            /// columns list sets the output order, and columns absent from the table are written
            /// empty. Encoding.Default is the system ANSI code page.
            /// </summary>
            public static void WriteResultRows(DataTable rows, string csvFile, string csvDelimiter, IList<string> columns, bool createFile)
            {
                StringBuilder lines = new StringBuilder();

                if (createFile) // this is our first iteration, create the file with the column headers
                {
                    lines.AppendLine(
                        string.Join(
                            csvDelimiter,
                            columns.Select(column => QuoteCsvValue(column))
                        )
                    );
                }

                foreach (DataRow row in rows.Rows)
                {
                    // Reading a deleted row's values throws, so deleted and detached rows are left
                    // out.
                    if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached)
                    {
                        lines.AppendLine(
                            string.Join(
                                csvDelimiter,
                                columns.Select(
                                    column => QuoteCsvValue(rows.Columns.Contains(column) ? row[column].ToString() : string.Empty)
                                )
                            )
                        );
                    }
                }
                if (createFile)
                {
                    File.WriteAllText(csvFile, lines.ToString(), Encoding.Default);
                }
                else
                {
                    File.AppendAllText(csvFile, lines.ToString(), Encoding.Default);
                }
            }

            private static string QuoteCsvValue(string value)
            {
                // HTML entities are decoded before quotes are doubled: a"b and a&quot;b become
                // "a""b", and &amp; becomes &.
                return "\"" + WebUtility.HtmlDecode(value).Replace("\"", "\"\"") + "\"";
            }

            public static bool CheckExistingDataTableColumn(DataTable firstDt, string column)
            {
                if (firstDt.Columns != null)
                {
                    foreach (DataColumn col in firstDt.Columns)
                    {
                        // Column names are compared case-insensitively.
                        if (col.ColumnName.ToLower() == column.ToLower())
                        {
                            return true;
                        }
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        ///   Reads a CSV file line per line, or chunk by chunk and converts it to a DataTable.
        /// </summary>
        public class CSVChunkReader : IDisposable
        {
            private readonly string filePath;
            private readonly string delimiter;

            private TextFieldParser csvReader;
            private string[] columnNames;

            /// <summary>
            /// Lines (1-based, header included) that should be ignored when reading the file: the lines already
            /// loaded into the service, or the invalid lines that are known to break the file and must be skipped
            /// to allow reading the rest of the file
            /// </summary>
            private HashSet<long> linesToSkip;

            /// <summary>
            /// Total of rows actually read
            /// </summary>
            public int RowsRead { get; private set; }

            /// <summary>
            /// The CSV header columns
            /// </summary>
            public IList<string> ColumnNames
            {
                get { return columnNames; }
            }

            public CSVChunkReader(string csv_file_path, string csv_delimiter)
            {
                filePath = csv_file_path;
                delimiter = csv_delimiter;

                Open();
            }

            private void Open()
            {
                // FileShare.Read lets others read the file meanwhile. The header is read at once,
                // so ColumnNames is set as soon as the reader is constructed.
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                csvReader = new TextFieldParser(fs, Encoding.UTF8, true);

                try
                {
                    csvReader.SetDelimiters(delimiter);
                    csvReader.HasFieldsEnclosedInQuotes = true;

                    columnNames = csvReader.ReadFields();
                    if (columnNames == null)
                    {
                        throw new InvalidDataException("The file " + filePath + " is empty (no header line).");
                    }
                }
                catch
                {
                    // If the header cannot be read, the parser is disposed before rethrowing, so a
                    // failed constructor or Restart releases the file.
                    csvReader.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Rereads the file from the first line, header included, and resets RowsRead. Line
            /// numbers count from the start of the file, so the same skip set stays valid across
            /// restarts. It applies to every later ReadChunk, and null turns skipping off.
            /// </summary>
            public void Restart(HashSet<long> skipLines)
            {
                csvReader.Dispose();

                RowsRead = 0;
                linesToSkip = skipLines;

                Open();
            }

            /// <summary>
            /// Reads the next line of the file
            /// </summary>
            /// <returns>The record, or "null" when the end of the file is reached</returns>
            public CsvRecord ReadRecord()
            {
                // End of data is checked before LineNumber is taken, because LineNumber is -1 once
                // no data is left.
                if (csvReader.EndOfData)
                {
                    return null;
                }

                long lineNumber = csvReader.LineNumber;

                try
                {
                    string[] fields = csvReader.ReadFields();
                    if (fields == null)
                    {
                        return null;
                    }

                    // The fields are kept on the error record so the error file can still show the
                    // values.
                    if (fields.Length > columnNames.Length)
                    {
                        return new CsvRecord(
                            lineNumber,
                            fields,
                            "the line has " + fields.Length + " values but the header has only "
                                + columnNames.Length + " columns (check the delimiter and the quotes)"
                        );
                    }
                    // A short line is padded with empty strings. With 5 header columns and 3
                    // values, fields 3 and 4 become "".
                    if (fields.Length < columnNames.Length)
                    {
                        Array.Resize(ref fields, columnNames.Length);
                        for (int i = 0; i < fields.Length; ++i)
                        {
                            if (fields[i] == null)
                            {
                                fields[i] = string.Empty;
                            }
                        }
                    }

                    return new CsvRecord(lineNumber, fields, null);
                }
                catch (MalformedLineException e)
                {
                    string rawLine = csvReader.ErrorLine ?? string.Empty;

                    // A quote that is not closed (such as an apostrophe) makes the parser
                    // swallow the end of the file as part of the wrongly-opened quoted field. The data lines that
                    // follow in that case cannot be read any more : the file has to be loaded partially.
                    int lineBreak = rawLine.IndexOfAny(new char[] { '\r', '\n' });
                    // ErrorLine holds the raw text the parser consumed. A line break followed by
                    // non-blank text means later lines were swallowed, so the record is flagged as
                    // breaking the file.
                    bool breaksFile = lineBreak >= 0 && rawLine.Substring(lineBreak).Trim().Length > 0;

                    if (lineBreak >= 0)
                    {
                        rawLine = rawLine.Substring(0, lineBreak);
                    }
                    // Only the first physical line goes into the message, cut to 300 characters
                    // plus "...".
                    if (rawLine.Length > 300)
                    {
                        rawLine = rawLine.Substring(0, 300) + "...";
                    }

                    if (breaksFile)
                    {
                        return new CsvRecord(
                            e.LineNumber,
                            null,
                            "a quote is not closed on this line, the following lines cannot be read: " + rawLine,
                            true
                        );
                    }

                    return new CsvRecord(
                        e.LineNumber,
                        null,
                        "the line cannot be read (check the quotes): " + rawLine
                    );
                }
            }

            /// <summary>
            /// Reads the next chunk of the file
            /// </summary>
            /// <param name="chunkRowNumber">Number of rows of the chunk</param>
            /// <returns>The chunk data table. It may contain less rows than expected only if the end of the file is reached</returns>
            public DataTable ReadChunk(int chunkRowNumber)
            {
                DataTable dtSlice = new DataTable();
                foreach (string column in columnNames)
                {
                    DataColumn dc = new DataColumn(column);
                    // NormalizeField turns empty values into null, so every column must accept
                    // nulls.
                    dc.AllowDBNull = true;
                    dtSlice.Columns.Add(dc);
                }

                // Only valid, non-skipped rows count toward chunkRowNumber, so invalid and skipped
                // lines never shorten a chunk. A chunkRowNumber of zero or less returns an empty
                // table without reading.
                while (dtSlice.Rows.Count < chunkRowNumber)
                {
                    CsvRecord record = ReadRecord();
                    if (record == null)
                    {
                        break; // End of file : not a full chunk, the remaining ones will only contain a few rows
                    }

                    if (record.Error != null)
                    {
                        continue; // Invalid lines are tracked by the caller
                    }

                    if (linesToSkip != null && linesToSkip.Contains(record.LineNumber))
                    {
                        continue; // Lines already loaded into the service
                    }

                    string[] fields = record.Fields;
                    for (int i = 0; i < fields.Length; ++i)
                    {
                        fields[i] = NormalizeField(fields[i]);
                    }
                    dtSlice.Rows.Add(fields);
                }

                // RowsRead counts only the rows returned in chunks, not invalid or skipped lines.
                RowsRead += dtSlice.Rows.Count;

                return dtSlice;
            }

            /// <summary>
            /// Replaces the special characters and turns the empty values to nulls
            /// </summary>
            public static string NormalizeField(string rawValue)
            {
                // Double quotes are removed and apostrophes doubled. For example, "O'Brien"
                // becomes O''Brien, and an empty or null value becomes null.
                string value = (rawValue ?? string.Empty).Replace("\"", "").Replace("'", "''");
                return value == "" ? null : value;
            }

            public void Dispose()
            {
                csvReader.Dispose();
            }
        }

        /// <summary>
        /// One line of a CSV file
        /// </summary>
        public class CsvRecord
        {
            /// <summary>
            /// ReadRecord sets breaksFile only on error records whose Fields are null.
            /// </summary>
            public CsvRecord(long lineNumber, string[] fields, string error, bool breaksFile = false)
            {
                LineNumber = lineNumber;
                Fields = fields;
                Error = error;
                BreaksFile = breaksFile;
            }

            /// <summary>
            /// 1-based line number inside the file (the header included)
            /// </summary>
            public long LineNumber
            {
                get;
                private set;
            }

            /// <summary>
            /// The field values, null if the line could not be read
            /// </summary>
            public string[] Fields
            {
                get;
                private set;
            }

            /// <summary>
            /// null if the line was read without issue
            /// </summary>
            public string Error
            {
                get;
                private set;
            }

            /// <summary>
            /// true if the line was so malformed that it broke the file (the lines following it cannot be
            /// read any more), and if it must be skipped to load the rest of the file
            /// </summary>
            public bool BreaksFile
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Writes the invalid lines of a CSV file into a separated CSV file, in the same format than the source one,
        /// with extra columns (Line, Success & ErrorMessage) so that the remaining data can be loaded
        /// </summary>
        public class CsvErrorFileWriter : IDisposable
        {
            /// <summary>
            /// Column that contains the line number of the invalid line
            /// </summary>
            public const string LINE_COLUMN = "Line";

            private readonly IList<string> columns;
            private readonly string delimiter;

            private StreamWriter writer;

            public CsvErrorFileWriter(string filePath, IList<string> csvColumns, string csvDelimiter)
            {
                FilePath = filePath;
                columns = csvColumns;
                delimiter = csvDelimiter;
            }

            public string FilePath
            {
                get;
                private set;
            }

            /// <summary>
            /// Total of invalid lines written into the file
            /// </summary>
            public int RowCount
            {
                get;
                private set;
            }

            /// <summary>
            /// Appends an invalid line, the file (and its header) is created only when the first line is written
            /// </summary>
            public void Write(CsvRecord record, string errorMessage)
            {
                if (writer == null)
                {
                    // The error file is created on the first invalid line only, so no file exists
                    // when every line is valid. An existing file at that path is overwritten, in
                    // UTF-8 with a byte order mark.
                    writer = new StreamWriter(FilePath, false, new UTF8Encoding(true));
                    writer.WriteLine(JoinValues(columns.Concat(new string[] { LINE_COLUMN, "Success", "ErrorMessage" })));
                }

                // Exactly one value is written per source column. Extra values are dropped, and
                // missing values are written empty, as are all values when the line could not be
                // read.
                IEnumerable<string> fields = Enumerable.Range(0, columns.Count).Select(index =>
                    record.Fields != null && index < record.Fields.Length ? record.Fields[index] : string.Empty
                );

                writer.WriteLine(JoinValues(fields.Concat(new string[] { record.LineNumber.ToString(), "False", errorMessage })));
                RowCount++;
            }

            private string JoinValues(IEnumerable<string> values)
            {
                // Every value is quoted, inner quotes are doubled, and null is written as an empty
                // quoted value. For example, a"b becomes "a""b".
                return string.Join(delimiter, values.Select(
                    value => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""
                ));
            }

            public void Dispose()
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the result CSV file of a batch service, in the same format than the one it was loaded from
        /// </summary>
        public class CsvExportWriter : IDisposable
        {
            private readonly string delimiter;
            private readonly StreamWriter writer;

            public CsvExportWriter(string filePath, IList<string> header, string delimiter)
            {
                this.delimiter = delimiter;

                // CreateNew throws IOException if the file already exists, so an earlier export is
                // never overwritten.
                FileStream fs = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                writer = new StreamWriter(fs, new UTF8Encoding(true));

                try
                {
                    // If the header cannot be written, the writer is disposed before rethrowing,
                    // so the file is not left open.
                    writer.WriteLine(JoinValues(header));
                }
                catch
                {
                    writer.Dispose();
                    throw;
                }
            }

            public int RowCount
            {
                get;
                private set;
            }

            public void WriteRow(IList<string> values)
            {
                writer.WriteLine(JoinValues(values));
                // RowCount excludes the header line.
                RowCount++;
            }

            private string JoinValues(IEnumerable<string> values)
            {
                return string.Join(delimiter, values.Select(
                    value => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""
                ));
            }

            public void Dispose()
            {
                writer.Dispose();
            }
        }
}

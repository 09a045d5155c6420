/*
 * Loads CSV files into platform objects and exports object records to CSV files, following the
 * maps of a mappings file. Main reads every setting once into static fields and then runs the maps
 * in order. An import first describes the object and checks the mapping. It then reads the CSV
 * file twice through one reader: a checking pass writes bad lines to an error file and collects
 * lookup values, and after the lookups are resolved by queries, a sending pass skips every
 * rejected line. Exports and lookups both page through query results with QueryRecords. Every
 * later method reads the static fields, so Main must fill them before the first map runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;

namespace TelraLin.DataManager
{
    /// <summary>
    /// Reads the two setting files, signs in to the platform and runs each map of the mappings
    /// file in order: a CSV file loaded into an object, or an object's records exported to a CSV
    /// file.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Each map's Action is parsed into this enum ignoring case, and the member's name is sent
        /// as the action of every DataAction call, so the names stay lower-case.
        /// </summary>
        public enum Action { insert, update, upsert, delete, export }

        /// <summary>Records per DataAction call in bulk mode, and per query page.</summary>
        private const int PAGE_SIZE = 200;

        /// <summary>
        /// This default is used until Main reads the LogFile setting, and nothing is logged before
        /// that.
        /// </summary>
        private static string logFile = "DataManager.log";
        /// <summary>
        /// It must be assigned before Setting is first called, because Setting reads the settings
        /// path from it.
        /// </summary>
        private static AppConfig config;
        private static string protocol;
        private static string numberLocale;
        private static OAuthTokenProvider tokenProvider;

        /// <summary>
        /// Appends one line "yyyy-MM-dd HH:mm:ss [level] message" to the log file.
        /// </summary>
        public static void WriteToLog(string message, string level)
        {
            // AppendAllText creates the log file when it does not exist yet.
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
        }

        /// <summary>
        /// args[0] is the DataManager.config path and args[1] the DataMappings.config path; by
        /// default both are read from SettingFiles under the program's folder. Returns 0 when
        /// every map ran, else 1.
        /// </summary>
        public static int Main(string[] args)
        {
            string settingFiles = Path.Combine(AppContext.BaseDirectory, "SettingFiles");
            config = new AppConfig
            {
                DataManagerConfigPath = args.Length > 0 ? args[0] : Path.Combine(settingFiles, "DataManager.config"),
                DataMappingsConfigPath = args.Length > 1 ? args[1] : Path.Combine(settingFiles, "DataMappings.config")
            };
            // Any setting that is left empty falls back to the given default. ServiceUrl,
            // Protocol, NumberLocale, ClientId and ClientSecret default to empty strings.
            config.ServiceUrl = Setting("ServiceUrl", string.Empty);
            config.CsvDelimiter = Setting("CsvDelimiter", ";");
            // A ChunkNumber that is missing or is not an integer gives chunks of 200 rows.
            config.ChunkNumber = int.TryParse(Setting("ChunkNumber", string.Empty), out int chunkNumber) ? chunkNumber : 200;
            // Only the text "true", in any letter case, turns Bulk or AutoExit on; any other value
            // leaves it off.
            config.Bulk = Setting("Bulk", string.Empty).ToLower() == "true";
            config.AutoExit = Setting("AutoExit", string.Empty).ToLower() == "true";
            protocol = Setting("Protocol", string.Empty);
            numberLocale = Setting("NumberLocale", string.Empty);
            logFile = Setting("LogFile", "DataManager.log");
            // The provider is created after Protocol and ServiceUrl are known. One provider serves
            // every describe, query and data call of all maps.
            tokenProvider = new OAuthTokenProvider(protocol, config.ServiceUrl, Setting("ClientId", string.Empty), Setting("ClientSecret", string.Empty));

            bool allRan = true;
            try
            {
                // The maps run one after another, and a failing map does not stop the next one.
                foreach (Map map in AppConfig.GetDataMappingsConfig(config.DataMappingsConfigPath).Maps)
                {
                    try
                    {
                        Report(RunMap(map), "info");
                    }
                    catch (Exception ex) when (!(ex is OAuthException))
                    {
                        // Any failure other than an OAuthException only marks this map as failed;
                        // the exception filter lets an OAuthException pass to the outer catch.
                        Report("Error: map " + map.ObjectName + " (" + map.Action + ") failed: " + ex.Message, "error");
                        allRan = false;
                    }
                }
            }
            catch (OAuthException ex)
            {
                // An OAuthException skips all remaining maps and ends the run at once with 1.
                Report(ex.Message, "error");
                return 1;
            }
            return allRan ? 0 : 1;
        }

        private static string Setting(string key, string defaultValue)
        {
            string value = AppConfig.SearchDataManagerConfig(config.DataManagerConfigPath, key);
            // An empty result means the setting is not set. For example, a missing CsvDelimiter
            // gives ";".
            return value == string.Empty ? defaultValue : value;
        }

        private static void Report(string message, string level)
        {
            Console.WriteLine(message);
            WriteToLog(message, level);
        }

        /// <summary>Runs one map and returns its summary line.</summary>
        private static string RunMap(Map map)
        {
            // Enum.TryParse also accepts a numeric string such as "7", which yields a value that
            // has no member, so IsDefined rejects that case too.
            if (!Enum.TryParse(map.Action, true, out Action action) || !Enum.IsDefined(typeof(Action), action))
            {
                throw new Exception("unknown action '" + map.Action + "'");
            }
            foreach (Field field in map.Fields)
            {
                // An unknown attribute of a field only produces a warning, and the map still runs.
                foreach (string attribute in field.UnknownAttributes)
                {
                    Report("Warning: unknown attribute '" + attribute + "' of Field '" + field.Column + "' is ignored", "warning");
                }
            }
            return action == Action.export ? Export(map) : Import(map, action);
        }

        private static string Import(Map map, Action action)
        {
            // The describe is needed both to validate rows and to find the ParentObject of each
            // lookup column. Without it the map fails before any file is opened.
            string describe = RESTAPIUtil.DescribeObject(protocol, config.ServiceUrl, tokenProvider, map.ObjectName);
            if (describe == null)
            {
                throw new Exception("the describe of " + map.ObjectName + " failed");
            }
            List<string> apiColumns = map.Fields.Select(f => f.APIColumn).ToList();
            CsvRowValidator validator = new CsvRowValidator(describe, map.Action, map.MatchingField, numberLocale);
            // This check runs before the result directory and files are created, so a mapping that
            // lacks a required field fails without writing anything.
            List<string> notMapped = validator.GetRequiredFieldsNotMapped(apiColumns);
            if (notMapped.Count > 0)
            {
                throw new Exception("required fields not mapped: " + string.Join(", ", notMapped));
            }

            Directory.CreateDirectory(map.ResultDirectory);
            string fileName = Path.GetFileNameWithoutExtension(map.FilePath);
            // The result and error files take the input file's name. For example, "Accounts.csv"
            // gives "Accounts_Results.csv" and "Accounts_Errors.csv" in ResultDirectory.
            string resultFile = Path.Combine(map.ResultDirectory, fileName + "_Results.csv");

            using (CSVChunkReader reader = new CSVChunkReader(map.FilePath, config.CsvDelimiter))
            using (CsvErrorFileWriter errorWriter = new CsvErrorFileWriter(Path.Combine(map.ResultDirectory, fileName + "_Errors.csv"), reader.ColumnNames, config.CsvDelimiter))
            {
                // Only the columns of this table are used. They give the position of each mapped
                // column among a record's raw fields.
                DataTable headerTable = reader.ReadChunk(0);
                DataColumnCollection header = headerTable.Columns;
                // Every mapped CSV column has to exist in the file; otherwise the map fails.
                Field missingColumn = map.Fields.FirstOrDefault(f => !CSVUtil.CheckExistingDataTableColumn(headerTable, f.Column));
                if (missingColumn != null)
                {
                    throw new Exception("column '" + missingColumn.Column + "' is not in " + map.FilePath);
                }

                DataTable describeTable = General.ConvertJsonToDatatable(describe);
                // One LookupColumn is built for each field that has a LookupField. Its
                // ParentObject comes from the describe row whose Name equals the field's API name,
                // ignoring case, and it stays null when no row matches.
                List<LookupColumn> lookups = map.Fields.Where(f => f.LookupField != null).Select(f => new LookupColumn
                {
                    Column = f.Column,
                    ApiName = f.APIColumn,
                    LookupField = f.LookupField,
                    ColumnIndex = header.IndexOf(f.Column),
                    ParentObject = describeTable.Rows.Cast<DataRow>()
                        .Where(r => string.Equals(r["Name"].ToString(), f.APIColumn, StringComparison.OrdinalIgnoreCase))
                        .Select(r => r["ParentObject"].ToString()).FirstOrDefault()
                }).ToList();

                // First pass: every line that cannot be read or loaded goes to the error file
                HashSet<long> skipLines = new HashSet<long>();
                // Only the mapped columns that the validator reports as unique are tracked. The
                // comparison is ordinal, so "ABC" and "abc" count as different values.
                Dictionary<string, HashSet<string>> uniqueValues = apiColumns.Where(validator.IsUniqueField)
                    .ToDictionary(c => c, c => new HashSet<string>(StringComparer.Ordinal));
                int linesRead = 0;
                CsvRecord record;
                while ((record = reader.ReadRecord()) != null)
                {
                    // This counts every line read, including the lines that go to the error file.
                    linesRead++;
                    string error = record.Error;
                    Dictionary<string, string> values = null;
                    if (error == null)
                    {
                        // Values are keyed by API column, so two fields with the same APIColumn
                        // make ToDictionary throw and the map fails. A record that already has a
                        // read error is not split into values.
                        values = map.Fields.ToDictionary(f => f.APIColumn, f => CSVChunkReader.NormalizeField(record.Fields[header.IndexOf(f.Column)]));
                        error = validator.Validate(values);
                    }
                    if (error == null)
                    {
                        // The first line that carries a value keeps it, and each later line with
                        // the same non-empty value is rejected. When several unique columns repeat
                        // on one line, the message names the last one checked.
                        foreach (KeyValuePair<string, HashSet<string>> unique in uniqueValues)
                        {
                            if (!string.IsNullOrEmpty(values[unique.Key]) && !unique.Value.Add(values[unique.Key]))
                            {
                                error = unique.Key + ": the value '" + values[unique.Key] + "' is already on an earlier line";
                            }
                        }
                    }
                    if (error != null)
                    {
                        if (record.BreaksFile)
                        {
                            Report("Warning: line " + record.LineNumber + " of " + map.FilePath + " has a quote that is not closed, the following lines cannot be read", "warning");
                        }
                        errorWriter.Write(record, error);
                        // Recording the line number is what keeps this line out of the sending
                        // pass. Its values are not collected for the lookups either.
                        skipLines.Add(record.LineNumber);
                        continue;
                    }
                    // Only lines that passed every check add lookup values. Each value is stored
                    // under its LookupValue key with all the line numbers that use it, and the
                    // same key is used later when ids are substituted.
                    foreach (LookupColumn lookup in lookups.Where(l => values[l.ApiName] != null))
                    {
                        string value = LookupResolver.LookupValue(values[lookup.ApiName]);
                        if (!lookup.LinesByValue.ContainsKey(value))
                        {
                            lookup.LinesByValue[value] = new List<long>();
                        }
                        lookup.LinesByValue[value].Add(record.LineNumber);
                    }
                }

                // The lines carrying a lookup value that resolves to no single id are not sent
                Dictionary<long, string> rejectedLines = new Dictionary<long, string>();
                foreach (LookupColumn lookup in lookups)
                {
                    ResolveLookup(lookup);
                    foreach (KeyValuePair<string, string> rejected in lookup.RejectReasonByValue)
                    {
                        // A line rejected by several lookups keeps only the reason from the first
                        // lookup in field order.
                        foreach (long line in lookup.LinesByValue[rejected.Key].Where(l => !rejectedLines.ContainsKey(l)))
                        {
                            rejectedLines[line] = lookup.Column + ": '" + rejected.Key + "' " + rejected.Value;
                        }
                    }
                }
                if (rejectedLines.Count > 0)
                {
                    // Only line numbers were kept, so the file is read again from the start to
                    // write the full records of those lines to the error file. This pass runs only
                    // when some lookup value was rejected.
                    reader.Restart(null);
                    while ((record = reader.ReadRecord()) != null)
                    {
                        if (rejectedLines.TryGetValue(record.LineNumber, out string reason))
                        {
                            errorWriter.Write(record, reason);
                            skipLines.Add(record.LineNumber);
                        }
                    }
                }

                // Second pass: the remaining lines are sent chunk by chunk
                Dictionary<string, string> similarFields = map.Fields.ToDictionary(f => f.Column, f => f.APIColumn);
                List<string> resultColumns = apiColumns.Concat(new string[] { "Id", "Success", "ErrorMessage" }).ToList();
                // With Bulk on, each DataAction call sends up to PAGE_SIZE rows; otherwise each
                // call sends one row.
                int callSize = config.Bulk ? PAGE_SIZE : 1;
                int loaded = 0;
                int failed = 0;
                bool createFile = true;
                // The reader now skips every line already written to the error file, whether by
                // the first pass or by the lookup check.
                reader.Restart(skipLines);
                DataTable chunk;
                // Chunks of ChunkNumber rows are read until a chunk comes back empty.
                while ((chunk = reader.ReadChunk(config.ChunkNumber)).Rows.Count > 0)
                {
                    // ToList copies the columns first, because removing columns from the
                    // collection being enumerated would throw.
                    foreach (DataColumn column in chunk.Columns.Cast<DataColumn>().Where(c => !similarFields.Keys.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase)).ToList())
                    {
                        chunk.Columns.Remove(column);
                    }
                    DataTable objectTable = CSVUtil.GetObjectDataTable(chunk, similarFields, apiColumns);
                    objectTable.TableName = map.ObjectName;
                    foreach (LookupColumn lookup in lookups)
                    {
                        // Every non-empty lookup cell here has a resolved id. The reader skipped
                        // the lines with rejected values, so IdByValue holds every key that
                        // remains.
                        foreach (DataRow row in objectTable.Rows.Cast<DataRow>().Where(r => r[lookup.ApiName] != DBNull.Value))
                        {
                            row[lookup.ApiName] = lookup.IdByValue[LookupResolver.LookupValue(row[lookup.ApiName].ToString())];
                        }
                    }

                    // For example, 450 rows with Bulk on give calls of 200, 200 and 50 rows; with
                    // Bulk off they give 450 calls of one row each.
                    for (int start = 0; start < objectTable.Rows.Count; start += callSize)
                    {
                        // Clone copies the table's columns but none of its rows, so each call
                        // carries only its own slice.
                        DataTable records = objectTable.Clone();
                        foreach (DataRow row in objectTable.Rows.Cast<DataRow>().Skip(start).Take(callSize))
                        {
                            records.ImportRow(row);
                        }
                        if (config.AutoExit)
                        {
                            tokenProvider.Invalidate();
                        }
                        using (HttpResponseMessage response = RESTAPIUtil.DataAction(protocol, config.ServiceUrl, tokenProvider, map.MatchingField, map.ObjectName, action.ToString(), records))
                        {
                            DataSet results = new DataSet();
                            // The response body is read as XML into a DataSet, and each of its
                            // tables is counted and appended to the result file.
                            results.ReadXml(new StringReader(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
                            foreach (DataTable result in results.Tables)
                            {
                                // A row counts as loaded only when its Success value is exactly
                                // "True". A table without a Success column counts all of its rows
                                // as failed.
                                int succeeded = result.Rows.Cast<DataRow>().Count(r => result.Columns.Contains("Success") && r["Success"].ToString() == "True");
                                loaded += succeeded;
                                failed += result.Rows.Count - succeeded;
                                CSVUtil.WriteResultRows(result, resultFile, config.CsvDelimiter, resultColumns, createFile);
                                // Only the first table written for this map is passed with
                                // createFile set to true.
                                createFile = false;
                            }
                        }
                    }
                }

                // "Lines read" counts every line of the file. "Loaded" and "failed" count the
                // result rows the platform returned, and the error-file count covers the lines
                // that were never sent.
                return map.ObjectName + " " + action + " of " + map.FilePath + ": " + linesRead + " lines read, " + loaded + " loaded, "
                    + failed + " failed, " + errorWriter.RowCount + " written to " + errorWriter.FilePath;
            }
        }

        /// <summary>
        /// Fills the lookup's IdByValue, or its RejectReasonByValue for the values that are unsafe
        /// in a query or that match no record or several records.
        /// </summary>
        private static void ResolveLookup(LookupColumn lookup)
        {
            // Keys are compared ordinally, matching the keys of LinesByValue.
            Dictionary<string, List<string>> idsByValue = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string value in lookup.LinesByValue.Keys)
            {
                // A value that UnsafeReason objects to is rejected without being queried. Every
                // other value starts with an empty list of ids.
                string reason = LookupResolver.UnsafeReason(value, lookup.ParentObject, lookup.LookupField);
                if (reason != null)
                {
                    lookup.RejectReasonByValue[value] = "cannot be looked up: " + reason;
                }
                else
                {
                    idsByValue[value] = new List<string>();
                }
            }
            // The queried values are sent in batches, each one paged through QueryRecords, and
            // Match adds the ids it finds to idsByValue.
            foreach (List<string> batch in LookupResolver.Batches(idsByValue.Keys.ToList(), lookup.ParentObject, lookup.LookupField))
            {
                LookupResolver.Match(QueryRecords(lookup.ParentObject, offset => LookupResolver.SelectQuery(lookup.ParentObject, lookup.LookupField, batch, PAGE_SIZE, offset)),
                    lookup.LookupField, idsByValue);
            }
            foreach (KeyValuePair<string, List<string>> ids in idsByValue)
            {
                // Exactly one id resolves the value. No id or several ids reject it, for example
                // "matches 2 Account records by Name".
                if (ids.Value.Count == 1)
                {
                    lookup.IdByValue[ids.Key] = ids.Value[0];
                }
                else
                {
                    lookup.RejectReasonByValue[ids.Key] = (ids.Value.Count == 0 ? "matches no " : "matches " + ids.Value.Count + " ")
                        + lookup.ParentObject + " records by " + lookup.LookupField;
                }
            }
        }

        private static string Export(Map map)
        {
            List<string> apiColumns = map.Fields.Select(f => f.APIColumn).ToList();
            // For example, the fields Name and Phone on Account with the filter "City = 'Oslo'"
            // give "SELECT Name,Phone FROM Account WHERE City = 'Oslo'". The paging callback then
            // adds " LIMIT 200 OFFSET 0", then OFFSET 200, and so on.
            string selectQuery = "SELECT " + string.Join(",", apiColumns) + " FROM " + map.ObjectName
                + (string.IsNullOrEmpty(map.Filter) ? string.Empty : " WHERE " + map.Filter);
            using (CsvExportWriter writer = new CsvExportWriter(map.FilePath, map.Fields.Select(f => f.Column).ToList(), config.CsvDelimiter))
            {
                foreach (Dictionary<string, string> record in QueryRecords(map.ObjectName, offset => selectQuery + " LIMIT " + PAGE_SIZE + " OFFSET " + offset))
                {
                    // Values are written in field order, and a field missing from a returned
                    // record gives an empty cell.
                    writer.WriteRow(apiColumns.Select(c => record.TryGetValue(c, out string value) ? value : string.Empty).ToList());
                }
                return map.ObjectName + " export to " + map.FilePath + ": " + writer.RowCount + " records exported";
            }
        }

        /// <summary>
        /// Runs the query page after page, PAGE_SIZE records a page, while a page is full, and reads
        /// each answer, &lt;Data&gt;&lt;Object&gt;&lt;Field&gt;value&lt;/Field&gt;…&lt;/Object&gt;…&lt;/Data&gt;,
        /// into one dictionary per record.
        /// </summary>
        private static IEnumerable<Dictionary<string, string>> QueryRecords(string objectName, Func<int, string> selectQueryAtOffset)
        {
            // Starting count at PAGE_SIZE makes the first query run. Paging stops after any page
            // with fewer records, so 450 records take pages of 200, 200 and 50, while exactly 400
            // records need a third, empty query.
            int count = PAGE_SIZE;
            for (int offset = 0; count == PAGE_SIZE; offset += PAGE_SIZE)
            {
                // This method is an iterator, so it runs only while the caller enumerates it. A
                // failed query therefore throws inside the caller's foreach, after earlier pages
                // have already been yielded.
                string xml = RESTAPIUtil.Query(protocol, config.ServiceUrl, tokenProvider, objectName, selectQueryAtOffset(offset));
                if (xml == null)
                {
                    throw new Exception("the query of " + objectName + " failed");
                }
                // Each child of the root element becomes one record, keyed by the local names of
                // its own child elements. A repeated element name within one record makes
                // ToDictionary throw.
                List<Dictionary<string, string>> page = XDocument.Parse(xml).Root.Elements()
                    .Select(r => r.Elements().ToDictionary(f => f.Name.LocalName, f => f.Value))
                    .ToList();
                count = page.Count;
                foreach (Dictionary<string, string> record in page)
                {
                    yield return record;
                }
            }
        }
    }
}

// Helpers resolving lookup-field values into the related records' id values.

using System;
using System.Collections.Generic;
using System.Linq;

namespace TelraLin.DataManager
{
    /// <summary>
    /// A CSV column mapped to a lookup field - its raw values are collected in place of
    /// the related object's ids and resolved into them.
    /// </summary>
    public class LookupColumn
    {
        public string Column { get; set; }
        public string ApiName { get; set; }
        public string ParentObject { get; set; }
        public string LookupField { get; set; }

        /// <summary>The column's index in the run's field order.</summary>
        public int ColumnIndex { get; set; } = -1;

        /// <summary>The file lines carrying each value of the column.</summary>
        public Dictionary<string, List<long>> LinesByValue { get; }
            = new Dictionary<string, List<long>>(StringComparer.Ordinal);

        /// <summary>Value to the related record's id.</summary>
        public Dictionary<string, string> IdByValue { get; }
            = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Value to the reason it cannot be resolved.</summary>
        public Dictionary<string, string> RejectReasonByValue { get; }
            = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public static class LookupResolver
    {
        /// <summary>
        /// Default limits for Batches and UnsafeReason: at most 30 criteria and 1500 characters of
        /// URI-escaped query.
        /// </summary>
        public const int MAX_CRITERIA = 30;
        public const int MAX_ENCODED_QUERY_LENGTH = 1500;
        /// <summary>
        /// Used only to measure query length. int.MaxValue has the most digits an int offset can
        /// have, so a real query with a limit of at most four digits is never longer than measured.
        /// </summary>
        const int BUDGET_LIMIT = 2000;
        const int BUDGET_OFFSET = int.MaxValue;
        const string ID_FIELD = "Id";

        /// <summary>The normalized XML value made of the exact text the file had.</summary>
        public static string LookupValue(string normalized)
        {
            // Null gives empty. Example: "O''Brien" becomes "O'Brien".
            return (normalized ?? string.Empty).Replace("''", "'");
        }

        /// <summary>Escapes ' inside a lookup value (the query wraps it in single quotes).</summary>
        public static string EscapeValue(string lookupValue)
        {
            // Example: O'Brien becomes O\'Brien.
            return lookupValue.Replace("'", "\\'");
        }

        /// <summary>Why a lookup value cannot be safely put into a query, or null when it can.</summary>
        public static string UnsafeReason(string lookupValue, string parent, string field, int maxEncodedLength = MAX_ENCODED_QUERY_LENGTH)
        {
            // Backslash is EscapeValue's escape character, so values holding one are refused
            // rather than escaped.
            if (lookupValue.Contains("\\"))
                return "it contains a backslash";
            if (lookupValue.IndexOf('\r') >= 0 || lookupValue.IndexOf('\n') >= 0)
                return "it contains a line break";
            if (lookupValue.IndexOf(" limit ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                lookupValue.IndexOf(" offset ", StringComparison.OrdinalIgnoreCase) >= 0)
                return "it contains ' limit ' or ' offset '";
            if (lookupValue.IndexOf('(') >= 0 || lookupValue.IndexOf(')') >= 0)
                return "it contains a parenthesis";
            // The raw length is checked first, so the query is only built for values that could
            // fit.
            if (lookupValue.Length > maxEncodedLength)
                return "it is too long";
            if (EncodedLength(parent, field, new List<string> { lookupValue }) > maxEncodedLength)
                return "it is too long";
            return null;
        }

        /// <summary>Query selecting the parent's ids and lookup values matching one of
        /// the given values.</summary>
        public static string SelectQuery(string parent, string field, IList<string> lookupValues, int limit, int offset)
        {
            // When looking up by Id only Id is selected. Otherwise the field is returned too, so
            // Match can pair ids with values.
            string select = string.Equals(field, ID_FIELD, StringComparison.OrdinalIgnoreCase)
                ? ID_FIELD
                : ID_FIELD + "," + field;
            // Example: parent Account, field Name, values A and B'c, limit 200 and offset 0 give
            // SELECT Id,Name FROM Account WHERE Name = 'A' OR Name = 'B\'c' LIMIT 200 OFFSET 0.
            return "SELECT " + select + " FROM " + parent + " WHERE " +
                   string.Join(" OR ", lookupValues.Select(value => field + " = '" + EscapeValue(value) + "'")) +
                    " LIMIT " + limit + " OFFSET " + offset;
        }

        static int EncodedLength(string parent, string field, IList<string> lookupValues)
        {
            return Uri.EscapeDataString(SelectQuery(parent, field, lookupValues, BUDGET_LIMIT, BUDGET_OFFSET)).Length;
        }

        /// <summary>Splits the lookup values (in order) into query batches holding at most
        /// maxCriteria values and fitting the encoded length limit.</summary>
        public static List<List<string>> Batches(IEnumerable<string> lookupValues, string parent, string field, int maxCriteria = MAX_CRITERIA, int maxEncodedLength = MAX_ENCODED_QUERY_LENGTH)
        {
            // Empty input gives an empty list.
            List<List<string>> result = new List<List<string>>();
            List<string> current = new List<string>();

            foreach (string value in lookupValues)
            {
                // The value is tried on the current batch, then removed. If the batch would break
                // either limit, it is closed and the value starts a new one. A single value over
                // the length limit still gets its own batch. Example: 65 short values give batches
                // of 30, 30 and 5.
                if (current.Count > 0)
                {
                    current.Add(value);
                    bool fits = current.Count <= maxCriteria &&
                                EncodedLength(parent, field, current) <= maxEncodedLength;
                    current.RemoveAt(current.Count - 1);
                    if (!fits)
                    {
                        result.Add(current);
                        current = new List<string>();
                    }
                }
                current.Add(value);
            }

            if (current.Count > 0)
            {
                result.Add(current);
            }

            return result;
        }

        /// <summary>Adds each returned Id to the ids of the returned field value it came with,
        /// skipping ids already present.</summary>
        public static void Match(IEnumerable<Dictionary<string, string>> records, string field,
            Dictionary<string, List<string>> idsByLookupValue)
        {
            foreach (Dictionary<string, string> row in records)
            {
                string id;
                string lookupValue;
                List<string> ids;
                // Only values already keyed in idsByLookupValue get ids, matched with that
                // dictionary's comparer. Rows missing Id or the field are ignored.
                if (row.TryGetValue(ID_FIELD, out id) && !string.IsNullOrEmpty(id) &&
                    row.TryGetValue(field, out lookupValue) && lookupValue != null &&
                    idsByLookupValue.TryGetValue(lookupValue, out ids) && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }
        }
    }
}

/*
 * Checks one CSV row's values against the field descriptions parsed from a 'describe' JSON
 * response, so rows the platform would refuse can be rejected before upload. The constructor fills
 * a case-insensitive field table once. Validate converts each described value with ServerValue
 * into its HTML-encoded form, and ValidateField applies the Id, AutoNumber, editability and
 * required rules before ValidateFormat checks the value's data type. GetRequiredFieldsNotMapped
 * and IsUniqueField answer mapping questions from the same table. The lowercased action changes
 * most rules, and a delete run skips value checks entirely.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace TelraLin.DataManager
{
    /// <summary>
    /// Validates the field values of a CSV rows using the object's field descriptions retrieved from the platform.
    /// Can be used to reject rows that would be rejected upon upload.
    /// </summary>
    public class CsvRowValidator
    {
        /// <summary>
        /// The two locales ValidateFormat knows; with any other locale a number may use either '.'
        /// or ',' as decimal separator.
        /// </summary>
        public const string LOCALE_EN_US = "en_US";
        public const string LOCALE_FR_FR = "fr_FR";

        #region Private Consts

        /// <summary>
        /// Matched exactly and case-sensitively against the describe's DataType by the switch in
        /// ValidateFormat; a type not listed here gets no format check.
        /// </summary>
        private const string   TEXT                   = "Text";
        private const string   TEXT_AREA              = "TextArea";
        private const string   TEXT_AREA_LONG         = "TextAreaLong";
        private const string   TEXT_AREA_RICH         = "TextAreaRich";
        private const string   URL                    = "URL";
        private const string   CURRENCY               = "Currency";
        private const string   NUMBER                 = "Number";
        private const string   PERCENT                = "Percent";
        private const string   PHONE                  = "Phone";
        private const string   EMAIL                  = "Email";
        private const string   DATE                   = "Date";
        private const string   DATE_TIME              = "DateTime";
        private const string   CHECKBOX               = "Checkbox";
        private const string   PICKLIST               = "Picklist";
        private const string   PICKLIST_MULTI_SELECT  = "PicklistMultiSelect";
        private const string   AUTONUMBER             = "AutoNumber";
        private const string   PASSWORD               = "Password";
        private const string   ID_FIELD               = "Id";
        private const string   NAME_FIELD             = "Name";
        private const string   OWNER_ID_FIELD         = "OwnerId";
        /// <summary>
        /// Quoted separators keep '-' and ':' literal, and parsing also uses the invariant culture.
        /// </summary>
        private const string   DATE_FORMAT            = "yyyy'-'MM'-'dd";
        private const string   DATE_TIME_FORMAT       = "yyyy'-'MM'-'dd HH':'mm':'ss";

        #endregion

        #region Private Static Regular Expressions

        /// <summary>
        /// Local part: a letter or digit, then up to 63 more of letters, digits and ._%+-; domain:
        /// one to eight labels of at most 63 characters, each ending in a dot, then a final label
        /// of 2 to 63 letters.
        /// </summary>
        private static readonly Regex EmailRegex        = new Regex(@"^[a-zA-Z0-9][a-zA-Z0-9._%+-]{0,63}@(?:(?=[a-zA-Z0-9-]{1,63}\.)[a-zA-Z0-9]+(?:-[a-zA-Z0-9]+)*\.){1,8}[a-zA-Z]{2,63}$");
        /// <summary>
        /// ValidPhone removes spaces before matching, so '+33 (1) 23-45' is matched as
        /// '+33(1)23-45'.
        /// </summary>
        private static readonly Regex PhoneRegex        = new Regex(@"^[+]{0,1}[0-9()\-/]{0,40}$");
        /// <summary>
        /// Matches runs of Unicode 'Other' category characters (control, format and unassigned code
        /// points), which ValidPhone strips first.
        /// </summary>
        private static readonly Regex ControlCharsRegex = new Regex(@"\p{C}+");
        // Entity-encoding pass of ServerValue: tags, &entities; and the characters that must be encoded.
        private static readonly Regex XmlSanitizerRegex = new Regex(@"(?'Tag'\<{1}[^\>\<]*[\>]{1})|(?'Ampy'\&[A-Za-z0-9]+;)|(?'Special'[\<\>\""\'\&])");

        #endregion

        #region Private Types

        /// <summary>
        /// The subset of a field description (from the 'describe' call) needed to validate a CSV value.
        /// </summary>
        private class FieldDescription
        {
            public string Name;
            public string DataType;
            /// <summary>
            /// For numbers the maximum count of integer digits, for text types the maximum
            /// character count; null removes the limit.
            /// </summary>
            public int? Length;
            /// <summary>
            /// Maximum digits after the decimal separator; null removes the limit.
            /// </summary>
            public int? DecimalPlaces;
            public bool IsRequired;
            public bool IsEditable;
            public bool IsFormula;
            public bool IsUnique;
            /// <summary>
            /// Compared ordinally, so picklist matching is case-sensitive; when empty, picklist and
            /// multi-select values are accepted unchecked.
            /// </summary>
            public HashSet<string> PicklistNames;
            /// <summary>
            /// Built by ValidNumber the first time a value of this field passes the basic checks,
            /// then reused for every later row.
            /// </summary>
            public Regex NumberRegexDot;
            public Regex NumberRegexComma;
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Keyed by field name ignoring case, so column names match in any case.
        /// </summary>
        private readonly Dictionary<string, FieldDescription> fields;
        /// <summary>
        /// Lowercased so comparisons with "insert", "update", "upsert" and "delete" work whatever
        /// case the run used; null becomes empty and matches none of them.
        /// </summary>
        private readonly string action;
        private readonly string matchingField;
        private readonly string numberLocale;

        #endregion

        #region Public CTORs

        /// <summary>
        /// CTOR - accepts the 'describe' REST response, the run's action and matching field, and the run's number locale.
        /// </summary>
        public CsvRowValidator(string describeJson, string action, string matchingField, string numberLocale)
        {
            this.action        = (action ?? string.Empty).ToLower();
            this.matchingField = matchingField ?? string.Empty;
            this.numberLocale  = numberLocale;

            fields = new Dictionary<string, FieldDescription>(StringComparer.OrdinalIgnoreCase);

            // Malformed JSON throws here, so no validator is built from a bad response.
            JObject describe = JObject.Parse(describeJson);
            JToken fieldArray = describe["Fields"];
            // Without a Fields array the table stays empty: Validate then checks no column and no
            // required field is reported missing.
            if (fieldArray == null)
            {
                return;
            }

            foreach (JToken jsonField in fieldArray)
            {
                // Absent keys cast to null, so Length and DecimalPlaces stay unlimited and the
                // flags default to false.
                FieldDescription field = new FieldDescription
                {
                    Name          = (string) jsonField["Name"],
                    DataType      = (string) jsonField["DataType"],
                    Length        = (int?) jsonField["Length"],
                    DecimalPlaces = (int?) jsonField["DecimalPlaces"],
                    IsRequired    = (bool?) jsonField["IsRequired"] ?? false,
                    IsEditable    = (bool?) jsonField["IsEditable"] != false,      // IsEditable is absent for some fields - assume editable
                    IsFormula     = (bool?) jsonField["IsFormula"] ?? false,
                    IsUnique      = (bool?) jsonField["IsUnique"] ?? false,
                    PicklistNames = new HashSet<string>(StringComparer.Ordinal)
                };

                JToken picklistValues = jsonField["PicklistValues"];
                // Names are only read from an array, and entries without a Name are skipped.
                if (picklistValues != null && picklistValues.Type == JTokenType.Array)
                {
                    foreach (JToken picklistValue in picklistValues)
                    {
                        string name = (string) picklistValue["Name"];
                        if (name != null)
                        {
                            field.PicklistNames.Add(name);
                        }
                    }
                }

                // A nameless field could never match a column, and when a name repeats the first
                // description is kept.
                if (!string.IsNullOrEmpty(field.Name) && !fields.ContainsKey(field.Name))
                {
                    fields.Add(field.Name, field);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The required fields a run's insert would not map - a run writing a file for this object would be rejected.
        /// Empty for any action but insert.
        /// </summary>
        public List<string> GetRequiredFieldsNotMapped(IEnumerable<string> mappedFields)
        {
            List<string> missing = new List<string>();
            // Only an insert must supply every required field, so other runs report none.
            if (action != "insert")
            {
                return missing;
            }

            // Mapped names are compared ignoring case, as the field table does.
            HashSet<string> mapped = new HashSet<string>(mappedFields, StringComparer.OrdinalIgnoreCase);
            foreach (FieldDescription field in fields.Values)
            {
                bool isRecordName = string.Equals(field.Name, NAME_FIELD, StringComparison.OrdinalIgnoreCase);

                // Formulas, AutoNumbers, OwnerId and Id are never reported, even when required.
                if (!field.IsRequired || field.IsFormula || field.DataType == AUTONUMBER || string.Equals(field.Name, OWNER_ID_FIELD, StringComparison.OrdinalIgnoreCase) || string.Equals(field.Name, ID_FIELD, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A read-only required field is skipped too, except Name, which is reported even
                // when the describe marks it not editable.
                if (!field.IsEditable && !isRecordName)
                {
                    continue;
                }

                if (!mapped.Contains(field.Name))
                {
                    missing.Add(field.Name);
                }
            }

            return missing;
        }

        /// <summary>
        /// Whether a field other than Id is declared unique in the platform's 'describe'.
        /// Always false for a delete run.
        /// </summary>
        public bool IsUniqueField(string fieldName)
        {
            if (action == Program.Action.delete.ToString())
            {
                return false;
            }
            // A name absent from the describe yields false, as does Id even when marked unique.
            return fields.TryGetValue(fieldName, out FieldDescription field) && field.IsUnique && !string.Equals(field.Name, ID_FIELD, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Validates the CSV-sourced values of one row.
        /// </summary>
        /// <returns>null if the row is valid, otherwise a description of the invalid values.</returns>
        public string Validate(IDictionary<string, string> values)
        {
            if (action == Program.Action.delete.ToString())
            {
                return null;
            }

            List<string> errors = new List<string>();
            foreach (KeyValuePair<string, string> entry in values)
            {
                // Columns with no field description pass unchecked.
                if (!fields.TryGetValue(entry.Key, out FieldDescription field))
                {
                    continue;
                }

                // Checks run on the converted form, so length limits and picklist lookups see the
                // HTML-encoded text, e.g. 'a<b' is checked as 'a&lt;b'.
                string serverValue = ServerValue(entry.Value);
                if (serverValue == null)
                {
                    errors.Add(field.Name + ": contains an '&...;' sequence that TelraLin cannot read (e.g. 'AT&T;', '&nbsp;')");
                    continue;
                }

                string error = ValidateField(field, serverValue);
                if (error != null)
                {
                    errors.Add(field.Name + ": " + error);
                }
            }

            // Each failure reads 'Field: message', joined by '; ', e.g. "Amount: invalid number;
            // Email: invalid email"; null means every described column passed.
            return errors.Count > 0 ? string.Join("; ", errors) : null;
        }

        #endregion

        #region Private Methods

        private string ValidateField(FieldDescription field, string value)
        {
            bool isEmpty = string.IsNullOrEmpty(value);

            // Id bypasses every other rule: only update or upsert runs matching on Id check it,
            // and only that a non-empty value parses as a long, so '123' passes and 'a1B2' fails.
            if (string.Equals(field.Name, ID_FIELD, StringComparison.OrdinalIgnoreCase))
            {
                if (action == "update" || action == "upsert")
                {
                    if (string.Equals(matchingField, ID_FIELD, StringComparison.OrdinalIgnoreCase) && !isEmpty && !long.TryParse(value, out _))
                    {
                        return "invalid record Id (must be a number)";
                    }
                }
                return null;
            }

            // A non-empty AutoNumber fails on insert, and on update unless it is the matching
            // field; upsert runs accept it here.
            if (field.DataType == AUTONUMBER && !isEmpty)
            {
                // A run matching on the AutoNumber field doesn't send any AutoNumber value
                bool isMatching = string.Equals(field.Name, matchingField, StringComparison.OrdinalIgnoreCase);
                if (action == "insert" || (action == "update" && !isMatching))
                {
                    return "AutoNumber field is read-only and must be empty";
                }
            }

            // Name and OwnerId count as editable even when the describe says otherwise, so they
            // still get the format and required checks.
            bool isRecordName = string.Equals(field.Name, NAME_FIELD, StringComparison.OrdinalIgnoreCase) || string.Equals(field.Name, OWNER_ID_FIELD, StringComparison.OrdinalIgnoreCase);

            // Formula fields and other read-only fields are accepted whatever they hold.
            if (field.IsFormula || (!field.IsEditable && !isRecordName))
            {
                return null;
            }

            // Formats are only checked on non-empty values; an empty value can fail only the
            // required rule.
            if (!isEmpty)
            {
                string formatError = ValidateFormat(field, value);
                if (formatError != null)
                {
                    return formatError;
                }
            }
            else if (field.IsRequired && !string.Equals(field.Name, OWNER_ID_FIELD, StringComparison.OrdinalIgnoreCase) && field.DataType != AUTONUMBER && !(field.DataType == PASSWORD && action != "insert"))
            {
                // Reached for a required empty field other than OwnerId, AutoNumber, or a Password
                // outside an insert run.
                return "required field is empty";
            }

            return null;
        }

        private string ValidateFormat(FieldDescription field, string value)
        {
            switch (field.DataType)
            {
                case CURRENCY:
                case NUMBER:
                case PERCENT:
                    // A known locale allows only its own decimal separator; any other locale
                    // accepts the value if either locale's rules pass.
                    bool isNumberValid = numberLocale == LOCALE_EN_US || numberLocale == LOCALE_FR_FR
                        ? ValidNumber(value, field, numberLocale)
                        : ValidNumber(value, field, LOCALE_EN_US) || ValidNumber(value, field, LOCALE_FR_FR);
                    if (!isNumberValid)
                    {
                        string separatorHint = numberLocale == LOCALE_FR_FR ? " (decimal separator ',')" : numberLocale == LOCALE_EN_US ? " (decimal separator '.')" : "";
                        // Example: en_US with Length 16 and DecimalPlaces 2 gives "invalid number
                        // (decimal separator '.') (max 16 digits, 2 decimals)"; an unknown locale
                        // adds no separator hint.
                        return "invalid number" + separatorHint + (field.Length.HasValue ? " (max " + field.Length.Value.ToString() + " digits" + (field.DecimalPlaces.HasValue ? ", " + field.DecimalPlaces.Value.ToString() + " decimals" : "") + ")" : "");
                    }
                    return null;

                case PHONE:
                    if (!ValidPhone(value))
                    {
                        return "invalid phone number";
                    }
                    return null;

                case EMAIL:
                    if (!EmailRegex.IsMatch(value))
                    {
                        return "invalid email";
                    }
                    return null;

                // URL values follow the same rule as text; CR LF pairs are not counted, and
                // without a Length any length passes.
                case TEXT:
                case TEXT_AREA:
                case TEXT_AREA_LONG:
                case TEXT_AREA_RICH:
                case URL:
                    // Length is counted on the HTML-encoded value, so "a&b" counts as 7 characters
                    // ("a&amp;b").
                    if (field.Length.HasValue && value.Replace("\r\n", "").Length > field.Length.Value)
                    {
                        return "text too long (max " + field.Length.Value.ToString() + " characters)";
                    }
                    return null;

                case DATE:
                    // Only the exact pattern passes: '2026-1-31' or a trailing time fails, as does
                    // an impossible date such as '2026-02-30'.
                    if (!DateTime.TryParseExact(value, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    {
                        return "invalid date (expected yyyy-MM-dd, e.g. 2026-01-31)";
                    }
                    return null;

                case DATE_TIME:
                    if (!ValidDateTime(value))
                    {
                        return "invalid date-time (expected yyyy-MM-dd HH:mm:ss+hh, e.g. 2026-01-31 14:05:00+00)";
                    }
                    return null;

                case CHECKBOX:
                    // Only the literal strings "0" and "1" pass, so 'true' or ' 1' fail.
                    if (value != "0" && value != "1")
                    {
                        return "checkbox must be 0 or 1";
                    }
                    return null;

                case PICKLIST:
                    // With no known picklist names any value passes; the message shows the decoded
                    // text the user wrote.
                    if (field.PicklistNames.Count > 0 && !IsPicklistValue(field, value))
                    {
                        return "unknown picklist value '" + WebUtility.HtmlDecode(value) + "'";
                    }
                    return null;

                case PICKLIST_MULTI_SELECT:
                    // Repeated entries and unknown names share one message, built from the decoded
                    // value.
                    if (!ValidMultiSelect(field, value))
                    {
                        return "unknown or repeated picklist value in '" + WebUtility.HtmlDecode(value) + "'";
                    }
                    return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts a CSV value to the value the platform receives: decodes its XML entities, then HTML-encodes it.
        /// </summary>
        /// <returns>null when the value cannot be decoded (a malformed ampersand sequence).</returns>
        internal static string ServerValue(string sentValue)
        {
            // Null and empty both become empty, which ValidateField treats as an empty value.
            if (string.IsNullOrEmpty(sentValue))
            {
                return string.Empty;
            }

            // CR LF pairs are dropped; a lone CR or LF stays.
            string decoded = sentValue.Replace("\r\n", string.Empty);
            // Without an '&' there is no entity to decode, so the XML round trip is skipped and
            // the value is only HTML-encoded below.
            if (decoded.IndexOf('&') >= 0)
            {
                string xml;
                using (StringWriter writer = new StringWriter())
                using (XmlTextWriter xmlWriter = new XmlTextWriter(writer))
                {
                    // The writer escapes every '&', '<' and '>' of the raw value. The replacements
                    // below undo the ampersand escaping so entities already in the value can be
                    // read, e.g. a raw "&amp;" decodes to "&".
                    xmlWriter.WriteString(sentValue);
                    xmlWriter.Flush();
                    xml = writer.ToString();
                }

                // The writer was given the raw value, which still holds CR LF pairs, so they are
                // removed here.
                xml = xml.Replace("\r\n", string.Empty);

                // Turn an escaped &#10; into a line feed and undo the writer's ampersand escaping,
                // then re-escape the special characters that are not part of a tag or an entity
                xml = xml.Replace("&amp;#10;", "\n")
                         .Replace("&amp;", "&");

                // Example: "AT&T" has a bare '&', which becomes "&amp;" here, so the value loads
                // back as "AT&T". In "AT&T;", "&T;" is kept as an entity, LoadXml rejects it, and
                // null is returned; the same happens for "&nbsp;".
                xml = XmlSanitizerRegex.Replace(xml, match => {
                    // Tags and well-formed entities are returned unchanged; only the lone
                    // characters of the Special group are escaped.
                    if (!match.Groups["Special"].Success)
                    {
                        return match.Value;
                    }
                    switch (match.Groups["Special"].Value)
                    {
                        case "<":
                            return "&lt;";
                        case ">":
                            return "&gt;";
                        case "\"":
                            return "&quot;";
                        case "'":
                            return "&apos;";
                        case "&":
                            return "&amp;";
                        default:
                            return match.Groups["Special"].Value;
                    }
                });

                try
                {
                    XmlDocument document = new XmlDocument();
                    // Wrapping in a <v> root makes the text one element whose InnerText resolves
                    // the kept entities, e.g. 'x &lt; y' reads as 'x < y'.
                    document.LoadXml("<v>" + xml + "</v>");
                    decoded = document.DocumentElement.InnerText;
                }
                catch (XmlException)
                {
                    // Any parse failure, such as an undeclared entity, yields null, which Validate
                    // reports as an unreadable '&...;' sequence.
                    return null;
                }
            }

            // The chain turns the five XML entities back into characters and collapses doubled
            // single quotes before encoding, so "O''Neil <x>" becomes "O'Neil <x>" and is then
            // HTML-encoded.
            return WebUtility.HtmlEncode(decoded
                .Replace("&amp;", "&")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"")
                .Replace("&apos;", "'")
                .Replace("''", "'"));
        }

        private static bool ValidNumber(string fieldData, FieldDescription field, string locale)
        {
            // One leading sign is allowed; any other sign, or a lone sign, fails, so '-12' is
            // checked as '12' and '+-1' fails.
            if (fieldData.StartsWith("+") || fieldData.StartsWith("-"))
            {
                fieldData = fieldData.Substring(1);
                if (fieldData.Length == 0 || fieldData.Contains("+") || fieldData.Contains("-"))
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(fieldData))
            {
                return true;           // empty values are allowed (depends on other field parameters)
            }

            bool isValid = true;

            // fr_FR rejects any '.', every other locale rejects any ','; ValidateFormat calls this
            // once per locale to try both.
            if (locale == LOCALE_FR_FR)
            {
                if (fieldData.Contains("."))
                {
                    isValid = false;
                }
            }
            else if (fieldData.Contains(","))
            {
                isValid = false;
            }

            // A bare separator fails; otherwise each side of the first separator must be digits,
            // where an empty side counts, so '.5' and '5.' pass.
            if (fieldData == "." || fieldData == ",")
            {
                isValid = false;
            }
            else if (fieldData.Contains("."))
            {
                // Only the first two pieces are checked here; a second separator, as in '1.2.3',
                // is rejected by the pattern below.
                string[] values = fieldData.Split('.');
                if (!AllDigits(values[0]) || !AllDigits(values[1]))
                {
                    isValid = false;
                }
            }
            else if (fieldData.Contains(","))
            {
                string[] values = fieldData.Split(',');
                if (!AllDigits(values[0]) || !AllDigits(values[1]))
                {
                    isValid = false;
                }
            }
            else if (!int.TryParse(fieldData, out _))
            {
                // A value without a separator must parse as an int, which rejects letters and
                // inner spaces.
                isValid = false;
            }

            if (isValid)
            {
                // With Length 5 and DecimalPlaces 2 the dot pattern is
                // ^[0-9]{0,5}(\.[0-9]{0,2})?$, so '12345.67' passes while '123456' and '1.234'
                // fail; a missing Length or DecimalPlaces leaves that part unbounded.
                if (field.NumberRegexDot == null)
                {
                    string maxLength = field.Length.HasValue ? field.Length.Value.ToString() : string.Empty;
                    string maxDecimalLength = field.DecimalPlaces.HasValue ? field.DecimalPlaces.Value.ToString() : string.Empty;
                    field.NumberRegexDot = new Regex(@"^[0-9]{0," + maxLength + "}(\\.[0-9]{0," + maxDecimalLength + "})?$");
                    field.NumberRegexComma = new Regex(@"^[0-9]{0," + maxLength + "}(,[0-9]{0," + maxDecimalLength + "})?$");
                }

                // The locale was enforced above, so testing both separators only checks the digit
                // counts.
                if (!field.NumberRegexDot.IsMatch(fieldData) && !field.NumberRegexComma.IsMatch(fieldData))
                {
                    isValid = false;
                }
            }

            return isValid;
        }

        private static bool AllDigits(string text)
        {
            // Only ASCII digits count, and an empty string passes.
            return text.All(c => c >= '0' && c <= '9');
        }

        private static bool ValidPhone(string phone)
        {
            // Control characters and then spaces are removed first, so they never count toward the
            // 40-character limit.
            phone = ControlCharsRegex.Replace(phone, string.Empty);
            string stripped = phone.Replace(" ", "");
            if (!PhoneRegex.IsMatch(stripped))
            {
                return false;
            }
            // Example: '+/123' and '123/' fail here although the pattern accepts them.
            if (stripped.StartsWith("+/") || stripped.EndsWith("/") || stripped.StartsWith("++"))
            {
                return false;
            }
            // Only the counts of '(' and ')' are compared, so '(1)2' passes and '(12' fails.
            if (phone.Count(p => p == '(') != phone.Count(p => p == ')'))
            {
                return false;
            }
            return true;
        }

        private static bool ValidDateTime(string dateTime)
        {
            // The last three characters are taken as the offset, so at least four characters are
            // needed.
            if (dateTime.Length <= 3)
            {
                return false;
            }

            // Example: '2026-01-31 14:05:00+00' gives offset '+00', and '2026-01-31 14:05:00' is
            // then parsed.
            string offset = dateTime.Substring(dateTime.Length - 3);
            if (offset[0] == ' ')
            {
                return false;
            }

            // A sign first, or two digits at the end, lets the last three characters be cut off;
            // the rest must then match yyyy-MM-dd HH:mm:ss exactly.
            if (offset[0] == '-' || offset[0] == '+' || int.TryParse(offset.Substring(1, 2), out _))
            {
                dateTime = dateTime.Substring(0, dateTime.Length - 3);
            }
            else
            {
                return false;
            }

            return DateTime.TryParseExact(dateTime, DATE_TIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        // Both the raw and the HTML-decoded value are looked up among the picklist names
        private static bool IsPicklistValue(FieldDescription field, string serverValue)
        {
            return field.PicklistNames.Contains(serverValue) || field.PicklistNames.Contains(WebUtility.HtmlDecode(serverValue));
        }

        private static bool ValidMultiSelect(FieldDescription field, string serverValue)
        {
            // With no known names, or a quote in the value, the value is accepted unchecked.
            if (field.PicklistNames.Count == 0 || serverValue.Contains("&quot;") || serverValue.Contains("\""))
            {
                return true;
            }

            // Commas separate trimmed entries and semicolons separate names inside an entry, e.g.
            // 'A, B;C' checks A, B and C.
            List<string> values = serverValue.Split(',').Select(p => p.Trim()).ToList();
            // Whole comma entries are compared ordinally after trimming, so 'A, A' fails.
            if (values.Distinct(StringComparer.Ordinal).Count() < values.Count)
            {
                return false;     // duplicated value
            }

            foreach (string value in values)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return false;     // empty value
                }
                // Each ';' part must be a known name; an empty part, as in 'A;;B' or 'A;', fails.
                foreach (string p in value.Split(';'))
                {
                    if (string.IsNullOrEmpty(p) || !IsPicklistValue(field, p))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #endregion
    }
}

// Stand-in for the TelraLin platform's REST API, written from the calls of DataManager's
// RESTAPIUtil. It is not the platform: a small HttpListener server holding objects in memory,
// loaded from a JSON data file (field descriptions, first records, the accepted client id and
// secret, the token lifetime), answering the four endpoints the tool uses.
//   dotnet run --project stubs/TelraLinServer -- <port> <data file>

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace TelraLin.StandIn
{
    public class FieldDescription
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public int? Length { get; set; }
        public int? DecimalPlaces { get; set; }
        public bool IsRequired { get; set; }
        public bool IsEditable { get; set; } = true;
        public bool IsFormula { get; set; }
        public bool IsUnique { get; set; }
        public string ParentObject { get; set; }
        public List<PicklistValue> PicklistValues { get; set; } = new List<PicklistValue>();
    }

    public class PicklistValue
    {
        public string Name { get; set; }
    }

    public class PlatformObject
    {
        public List<FieldDescription> Fields { get; set; }
        public List<Dictionary<string, string>> Records { get; set; } = new List<Dictionary<string, string>>();
    }

    public class PlatformData
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public int TokenLifetimeSeconds { get; set; }
        public Dictionary<string, PlatformObject> Objects { get; set; }
    }

    public class TelraLinServer
    {
        private static readonly Regex SelectRegex = new Regex(@"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(?<object>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s+LIMIT\s+(?<limit>\d+)\s+OFFSET\s+(?<offset>\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ConditionRegex = new Regex(@"\G\s*(?<field>\w+)\s*=\s*'(?<value>(?:\\'|[^'])*)'\s*(?:(?<op>AND|OR)\s|$)", RegexOptions.IgnoreCase);

        private readonly PlatformData data;
        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        private HttpListener listener;
        private Thread thread;
        private long lastId;

        public TelraLinServer(string dataFile)
        {
            data = JsonConvert.DeserializeObject<PlatformData>(File.ReadAllText(dataFile));
            foreach (PlatformObject obj in data.Objects.Values)
            {
                obj.Records = obj.Records.Select(r => obj.Fields.ToDictionary(f => f.Name, f => r.TryGetValue(f.Name, out string v) ? v : string.Empty)).ToList();
            }
            lastId = data.Objects.Values.SelectMany(o => o.Records).Select(r => long.Parse(r["Id"])).DefaultIfEmpty(0).Max();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            TelraLinServer server = new TelraLinServer(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "TelraLinData.json"));
            server.Start(port);
            Console.WriteLine("TelraLin stand-in server listening on http://localhost:" + port + "/ (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
            thread.Join();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                string contentType = "application/json";
                string body;
                int status;
                try
                {
                    status = Handle(context.Request, ref contentType, out body);
                }
                catch (Exception ex)
                {
                    status = 400;
                    body = Message(ex.Message);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType + "; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Message(string message)
        {
            return JsonConvert.SerializeObject(new { Message = message });
        }

        private int Handle(HttpListenerRequest request, ref string contentType, out string body)
        {
            string path = request.Url.AbsolutePath;
            string content = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (path == "/oauth/token" && request.HttpMethod == "POST")
            {
                return Token(request, content, out body);
            }
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[0] != "RestApi")
            {
                body = Message("Not found: " + path);
                return 404;
            }
            string auth = request.Headers["Authorization"] ?? string.Empty;
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            if (token == null || !tokens.TryGetValue(token, out DateTime expiry) || DateTime.UtcNow >= expiry)
            {
                body = Message("Authorization has been denied for this request.");
                return 401;
            }
            PlatformObject obj = null;
            if (parts.Length > 2 && !data.Objects.TryGetValue(parts[2], out obj))
            {
                body = Message("Unknown object '" + parts[2] + "'");
                return 404;
            }
            if (parts[1] == "Describe" && obj != null)
            {
                body = JsonConvert.SerializeObject(new { APIName = parts[2], Fields = obj.Fields });
                return 200;
            }
            contentType = "application/xml";
            if (parts[1] == "DataAction" && obj != null && request.HttpMethod == "POST")
            {
                return DataAction(parts[2], obj, request.QueryString["action"], request.QueryString["matchingFieldName"], content, out body);
            }
            if (parts[1] == "Query")
            {
                body = Query(request.QueryString["selectQuery"]);
                return 200;
            }
            contentType = "application/json";
            body = Message("Not found: " + path);
            return 404;
        }

        private int Token(HttpListenerRequest request, string content, out string body)
        {
            var form = HttpUtility.ParseQueryString(content);
            string clientId = form["client_id"];
            string clientSecret = form["client_secret"];
            string auth = request.Headers["Authorization"] ?? string.Empty;
            if (clientId == null && auth.StartsWith("Basic "))
            {
                string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
                clientId = credentials[0];
                clientSecret = credentials.Length > 1 ? credentials[1] : null;
            }
            if (form["grant_type"] != "client_credentials")
            {
                body = JsonConvert.SerializeObject(new { error = "unsupported_grant_type", error_description = "Only the client_credentials grant is supported." });
                return 400;
            }
            if (clientId != data.ClientId || clientSecret != data.ClientSecret)
            {
                body = JsonConvert.SerializeObject(new { error = "invalid_client", error_description = "Invalid client credentials." });
                return 401;
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.UtcNow.AddSeconds(data.TokenLifetimeSeconds);
            body = JsonConvert.SerializeObject(new { access_token = token, token_type = "Bearer", expires_in = data.TokenLifetimeSeconds, scope = "api" });
            return 200;
        }

        private static FieldDescription Field(PlatformObject obj, string name)
        {
            return obj.Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private int DataAction(string objectName, PlatformObject obj, string action, string matchingField, string content, out string body)
        {
            matchingField = string.IsNullOrEmpty(matchingField) ? "Id" : matchingField;
            if (action != "insert" && action != "update" && action != "upsert" && action != "delete")
            {
                throw new Exception("Unknown action '" + action + "'");
            }
            if (action != "insert" && Field(obj, matchingField) == null)
            {
                throw new Exception("Unknown matching field '" + matchingField + "' on " + objectName);
            }
            XDocument document = XDocument.Parse(JsonConvert.DeserializeObject<string>(content));
            foreach (XElement element in document.Root.Elements())
            {
                string id = null;
                string error = Apply(objectName, obj, action, Field(obj, matchingField)?.Name, element, ref id);
                element.SetElementValue("Id", id ?? string.Empty);
                element.Add(new XElement("Success", error == null ? "True" : "False"), new XElement("ErrorMessage", error ?? string.Empty));
            }
            body = document.ToString();
            return 200;
        }

        /// <summary>Applies one record; returns null when it succeeded, else why it failed.</summary>
        private string Apply(string objectName, PlatformObject obj, string action, string matchingField, XElement element, ref string id)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (XElement value in element.Elements())
            {
                FieldDescription field = Field(obj, value.Name.LocalName);
                if (field == null)
                {
                    return "Unknown field '" + value.Name.LocalName + "'";
                }
                values[field.Name] = value.Value.Replace("''", "'");
            }
            List<Dictionary<string, string>> matches = new List<Dictionary<string, string>>();
            if (action != "insert")
            {
                if (!values.TryGetValue(matchingField, out string key) || key == string.Empty)
                {
                    return "No value for the matching field " + matchingField;
                }
                matches = obj.Records.Where(r => r[matchingField] == key).ToList();
                if (matches.Count > 1 || (matches.Count == 0 && action != "upsert"))
                {
                    return matches.Count + " " + objectName + " records have " + matchingField + " '" + key + "'";
                }
            }
            Dictionary<string, string> record = matches.FirstOrDefault();
            if (action == "delete")
            {
                obj.Records.Remove(record);
                id = record["Id"];
                return null;
            }
            if (record == null)
            {
                FieldDescription missing = obj.Fields.FirstOrDefault(f => f.IsRequired && f.Name != "Id" && f.DataType != "AutoNumber"
                    && (!values.TryGetValue(f.Name, out string v) || v == string.Empty));
                if (missing != null)
                {
                    return "Required field " + missing.Name + " is empty";
                }
            }
            foreach (FieldDescription unique in obj.Fields.Where(f => f.IsUnique && values.ContainsKey(f.Name) && values[f.Name] != string.Empty))
            {
                if (obj.Records.Any(r => r != record && r[unique.Name] == values[unique.Name]))
                {
                    return "Duplicate value '" + values[unique.Name] + "' for the unique field " + unique.Name;
                }
            }
            if (record == null)
            {
                record = obj.Fields.ToDictionary(f => f.Name, f => string.Empty);
                record["Id"] = (++lastId).ToString();
                foreach (FieldDescription autoNumber in obj.Fields.Where(f => f.DataType == "AutoNumber"))
                {
                    record[autoNumber.Name] = lastId.ToString("D6");
                }
                obj.Records.Add(record);
            }
            foreach (KeyValuePair<string, string> value in values.Where(v => v.Key != "Id"))
            {
                record[value.Key] = value.Value;
            }
            id = record["Id"];
            return null;
        }

        private string Query(string selectQuery)
        {
            Match select = SelectRegex.Match(selectQuery ?? string.Empty);
            if (!select.Success || !data.Objects.TryGetValue(select.Groups["object"].Value, out PlatformObject obj))
            {
                throw new Exception("Cannot read the query: " + selectQuery);
            }
            string[] fields = select.Groups["fields"].Value.Split(',').Select(f => f.Trim()).ToArray();
            // Conditions joined by AND form a group; the groups are joined by OR.
            List<List<KeyValuePair<string, string>>> groups = new List<List<KeyValuePair<string, string>>> { new List<KeyValuePair<string, string>>() };
            string where = select.Groups["where"].Value;
            int position = 0;
            while (position < where.Length)
            {
                Match condition = ConditionRegex.Match(where, position);
                if (!condition.Success)
                {
                    throw new Exception("Cannot read the condition: " + where.Substring(position));
                }
                groups.Last().Add(new KeyValuePair<string, string>(condition.Groups["field"].Value, condition.Groups["value"].Value.Replace("\\'", "'")));
                if (condition.Groups["op"].Value.ToUpper() == "OR")
                {
                    groups.Add(new List<KeyValuePair<string, string>>());
                }
                position = condition.Index + condition.Length;
            }
            foreach (string name in fields.Concat(groups.SelectMany(g => g).Select(c => c.Key)))
            {
                if (Field(obj, name) == null)
                {
                    throw new Exception("Unknown field '" + name + "'");
                }
            }
            IEnumerable<Dictionary<string, string>> records = obj.Records.Where(r => groups.Any(g => g.All(c => r[Field(obj, c.Key).Name] == c.Value)))
                .Skip(int.Parse(select.Groups["offset"].Value)).Take(int.Parse(select.Groups["limit"].Value));
            return new XElement("Data", records.Select(r => new XElement(select.Groups["object"].Value,
                fields.Select(f => new XElement(f, r[Field(obj, f).Name]))))).ToString();
        }
    }
}

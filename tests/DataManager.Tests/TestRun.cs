using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using TelraLin.StandIn;
using Xunit;

// Program keeps the run's settings in static fields: one run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelraLin.DataManager.Tests
{
    /// <summary>
    /// One run of the tool: the stand-in server on a free loopback port, and a temporary folder
    /// holding the run's setting files, CSV files, results and log.
    /// </summary>
    public sealed class TestRun : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("datamanager").FullName;
        public readonly int Port;
        private readonly string dataFile = Path.Combine(AppContext.BaseDirectory, "TelraLinData.json");
        private TelraLinServer server;

        public TestRun(int tokenLifetimeSeconds = 3600)
        {
            JObject data = JObject.Parse(System.IO.File.ReadAllText(dataFile));
            data["TokenLifetimeSeconds"] = tokenLifetimeSeconds;
            dataFile = File("data.json", data.ToString());
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            RestartServer();
        }

        public string ServiceUrl => "http://localhost:" + Port;

        public string Log => System.IO.File.ReadAllText(Path.Combine(Dir, "run.log"));

        /// <summary>A new server on the same port: records back to the data file, earlier tokens unknown.</summary>
        public void RestartServer()
        {
            server?.Stop();
            server = new TelraLinServer(dataFile);
            server.Start(Port);
        }

        public string File(string name, string content)
        {
            string path = Path.Combine(Dir, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        /// <summary>The shipped DataManager.config pointed at this run's server and log, with the given changes.</summary>
        public string Settings(params string[] keyValues)
        {
            XDocument settings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "SettingFiles", "DataManager.config"));
            keyValues = new[] { "ServiceUrl", ServiceUrl, "LogFile", Path.Combine(Dir, "run.log") }.Concat(keyValues).ToArray();
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                settings.Descendants("add").Single(a => (string)a.Attribute("key") == keyValues[i]).SetAttributeValue("value", keyValues[i + 1]);
            }
            string path = Path.Combine(Dir, "DataManager.config");
            settings.Save(path);
            return path;
        }

        /// <summary>Runs Program.Main on the given map elements; relative paths are in the run's folder.</summary>
        public int Run(string maps, string settings = null)
        {
            File("DataMappings.config", "<configuration><Mappings>" + maps + "</Mappings></configuration>");
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Dir;
            try
            {
                return Program.Main(new[] { settings ?? Settings(), Path.Combine(Dir, "DataMappings.config") });
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        /// <summary>An import map of the run's folder: fields as "Column=APIColumn" or "Column=APIColumn=LookupField".</summary>
        public static string Map(string action, string file, string objectName, string matchingField, params string[] fields)
        {
            return "<map><FilePath>" + file + "</FilePath><ObjectName>" + objectName + "</ObjectName><Action>" + action
                + "</Action><MatchingField>" + matchingField + "</MatchingField><Fields>"
                + string.Concat(fields.Select(f => f.Split('=')).Select(f => "<Field Column=\"" + f[0] + "\" APIColumn=\"" + f[1] + "\""
                    + (f.Length > 2 ? " LookupField=\"" + f[2] + "\"" : "") + " />"))
                + "</Fields><ResultDirectory>out</ResultDirectory></map>";
        }

        /// <summary>The rows of a CSV file the tool wrote (every value quoted, ';' delimited), header first.</summary>
        public List<string[]> Csv(string name)
        {
            return System.IO.File.ReadAllLines(Path.Combine(Dir, name))
                .Select(line => line.Substring(1, line.Length - 2).Split("\";\"")).ToList();
        }

        /// <summary>The records a query answers, through the tool's own RESTAPIUtil.</summary>
        public List<XElement> Query(string selectQuery)
        {
            OAuthTokenProvider provider = new OAuthTokenProvider("http", ServiceUrl, "datamanager", "stand-in-secret");
            return XDocument.Parse(RESTAPIUtil.Query("http", ServiceUrl, provider, "", selectQuery)).Root.Elements().ToList();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(Dir, true);
        }
    }
}

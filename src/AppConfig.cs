/*
 * Reads two XML settings files into memory: a flat key/value appSettings list, and a list of
 * mapping definitions. Each mapping names a source file, a target object, an action, a matching
 * field, column-to-API-column field pairs, a result directory and a filter. The static readers
 * parse with XmlDocument and XPath node selection, and they hold no state between calls. The
 * instance properties are plain auto-properties that none of the static methods read.
 * SearchDataManagerConfig is built on GetDataManagerConfig and reloads the whole file for every
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace TelraLin.DataManager
{
    public class AppConfig
    {
        /// <summary>
        /// Path to the DataManager config file (SettingFiles/DataManager.config)
        /// </summary>
        public string DataManagerConfigPath
        {
            get;
            set;
        }
        /// <summary>
        /// Path to the Data Mapping config file (SettingFiles/DataMappings.config)
        /// </summary>
        public string DataMappingsConfigPath
        {
            get;
            set;
        }

        /// <summary>
        /// The Data Service Url. This setting is optionnal if not present we will resolve the data Service Url from his name
        /// </summary>
        public string ServiceUrl
        {
            get; set;
        }

        /// <summary>
        /// Indicate if we force to reconnect at each call,automaticaly calculate if we are not with the TelraLin Security Role (External Users)
        /// </summary>
        public bool AutoExit { get; set; }

        /// <summary>
        /// Indicate if we Send the Json in batch mode of 200 per 200
        /// </summary>
        public bool Bulk { get; set; }

        /// <summary>
        /// the number of rows load at each iteration
        /// </summary>
        public int ChunkNumber { get; set; }

        /// <summary>
        /// CSV delimiter
        /// </summary>
        public string CsvDelimiter { get; set; }

        /// <summary>
        /// Collects every add element under configuration/appSettings into a dictionary keyed by
        /// its key attribute. A missing file yields an empty dictionary rather than an error. An
        /// existing file must be well-formed XML and must contain both configuration and
        /// appSettings elements, because the chained SelectSingleNode calls are not null-checked.
        /// </summary>
        public static Dictionary<string, string> GetDataManagerConfig(string configfilePath)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            XmlDocument doc = new XmlDocument();
            if (File.Exists(configfilePath))
            {
                doc.Load(configfilePath);
                if (doc.InnerXml != null)
                {
                    XmlNodeList nodes = doc.SelectSingleNode("configuration").SelectSingleNode("appSettings").SelectNodes("add");
                    if (nodes != null && nodes.Count > 0)
                    {
                        foreach (XmlNode node in nodes)
                        {
                            if (node.Attributes != null && node.Attributes.Count > 0)
                            {
                                XmlAttribute key = node.Attributes["key"];
                                XmlAttribute value = node.Attributes["value"];
                                string keyString = string.Empty;
                                string valueString = string.Empty;
                                if (key != null)
                                {
                                    keyString = key.Value;
                                }
                                if (value != null)
                                {
                                    valueString = value.Value;
                                }
                                // An element with neither attribute set is skipped, and one with
                                // only a value is stored under the empty key. Dictionary.Add
                                // throws ArgumentException on a repeated key, so two add elements
                                // with key="Timeout" make the whole read fail rather than letting
                                // the later one win.
                                if (keyString != string.Empty || valueString != string.Empty)
                                {
                                    res.Add(keyString, valueString);
                                }
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Builds a MapCollection from each map element under configuration/Mappings. Unlike
        /// GetDataManagerConfig, there is no existence check here, so a missing file makes doc.Load
        /// throw. Every child element of a map is optional: an absent one leaves that Map property
        /// unassigned, and a map with no children is still added.
        /// </summary>
        public static MapCollection GetDataMappingsConfig(string configfilePath)
        {
            MapCollection res = new MapCollection();
            XmlDocument doc = new XmlDocument();

            doc.Load(configfilePath);
            if (doc.InnerXml != null)
            {
                XmlNodeList mapsNodes = doc.SelectSingleNode("configuration").SelectSingleNode("Mappings").SelectNodes("map");
                // Maps is assigned before the loop so that a file with no map elements yields an
                // empty list, not null.
                res.Maps = new List<Map>();
                if (mapsNodes != null && mapsNodes.Count > 0)
                {
                    foreach (XmlNode mapNode in mapsNodes)
                    {
                        Map newMap = new Map();
                        XmlNode filePathNode = mapNode.SelectSingleNode("FilePath");
                        if (filePathNode != null)
                        {
                            newMap.FilePath = filePathNode.InnerText;
                        }
                        XmlNode objectNameNode = mapNode.SelectSingleNode("ObjectName");
                        if (objectNameNode != null)
                        {
                            newMap.ObjectName = objectNameNode.InnerText;
                        }
                        XmlNode actionNode = mapNode.SelectSingleNode("Action");
                        if (actionNode != null)
                        {
                            newMap.Action = actionNode.InnerText;
                        }
                        XmlNode matchingFieldNode = mapNode.SelectSingleNode("MatchingField");
                        if (matchingFieldNode != null)
                        {
                            newMap.MatchingField = matchingFieldNode.InnerText;
                        }
                        XmlNode fieldsNode = mapNode.SelectSingleNode("Fields");
                        // The null-conditional covers a map with no Fields element, in which case
                        // Fields stays an empty list.
                        XmlNodeList fieldsNodes = fieldsNode?.SelectNodes("Field");
                        newMap.Fields = new List<Field>();
                        if (fieldsNodes != null && fieldsNodes.Count > 0)
                        {
                            foreach (XmlNode fieldNode in fieldsNodes)
                            {
                                Field fieldObj = new Field();
                                if (fieldNode.Attributes != null && fieldNode.Attributes.Count > 0)
                                {
                                    XmlAttribute name = fieldNode.Attributes["Column"];
                                    XmlAttribute apiName = fieldNode.Attributes["APIColumn"];
                                    string nameStr = string.Empty;
                                    string apiNameStr = string.Empty;
                                    if (name != null)
                                    {
                                        nameStr = name.Value;
                                    }
                                    if (apiName != null)
                                    {
                                        apiNameStr = apiName.Value;
                                    }
                                    // A Field is kept only when Column or APIColumn is non-empty.
                                    // A Field element with neither attribute, or with no
                                    // attributes at all, is dropped silently.
                                    if (nameStr != string.Empty || apiNameStr != string.Empty)
                                    {
                                        fieldObj.Column = nameStr;
                                        fieldObj.APIColumn = apiNameStr;
                                        // LookupField is trimmed and set only when it is
                                        // non-blank, so LookupField=" " leaves the property
                                        // unassigned.
                                        XmlAttribute lookupField = fieldNode.Attributes["LookupField"];
                                        if (lookupField != null && lookupField.Value.Trim() != string.Empty)
                                        {
                                            fieldObj.LookupField = lookupField.Value.Trim();
                                        }
                                        // Every other attribute name is recorded, using a
                                        // case-sensitive comparison. For example, <Field
                                        // Column="Id" APIColumn="Code" Format="x"/> yields Column
                                        // Id, APIColumn Code and UnknownAttributes containing
                                        // Format. An attribute spelled column would also end up
                                        // there.
                                        foreach (XmlAttribute attribute in fieldNode.Attributes)
                                        {
                                            if (attribute.Name != "Column" && attribute.Name != "APIColumn" && attribute.Name != "LookupField")
                                            {
                                                fieldObj.UnknownAttributes.Add(attribute.Name);
                                            }
                                        }
                                        newMap.Fields.Add(fieldObj);
                                    }
                                }
                            }
                        }
                        XmlNode resultDirectoryNode = mapNode.SelectSingleNode("ResultDirectory");
                        if (resultDirectoryNode != null)
                        {
                            newMap.ResultDirectory = resultDirectoryNode.InnerText;
                        }
                        XmlNode filterNode = mapNode.SelectSingleNode("Filter");
                        if (filterNode != null)
                        {
                            newMap.Filter = filterNode.InnerText;
                        }
                        res.Maps.Add(newMap);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Search in DataManager Config the Wanted key and return his Value
        /// </summary>
        /// <param name="filePath">the file Path where we need to search the Key/value ( DataManagerConfigPath )</param>
        /// <param name="key">The key searched</param>
        /// <returns>The value of the key</returns>
        public static string SearchDataManagerConfig(string filePath, string key)
        {
            // Returns string.Empty when either argument is null or empty, when the file is missing
            // or has no entries, and when the key is absent. Callers therefore cannot tell an
            // absent key from one whose value is empty.
            if (!string.IsNullOrEmpty(filePath) && !string.IsNullOrEmpty(key))
            {
                Dictionary<string, string> settings = AppConfig.GetDataManagerConfig(filePath);
                if (settings.Keys.Count > 0)
                {
                    // Matching is an exact, case-sensitive comparison. When no pair matches,
                    // FirstOrDefault returns the default KeyValuePair, whose Value is null, and
                    // the next check turns that into string.Empty.
                    string val = settings.FirstOrDefault(x => x.Key == key).Value;
                    if (val != null)
                        return val;
                }
            }
            return string.Empty;
        }
    }
}

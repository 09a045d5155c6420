/*
 * Maps the root configuration element of an XML file for XmlSerializer, binding its Mappings child
 * to a MapCollection.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;

namespace TelraLin.DataManager
{
    #region Config Classes

    [Serializable, XmlRoot(Namespace = "", IsNullable = false, ElementName = "configuration")]
    public class Configuration
    {
        [XmlElement("Mappings")]
        public MapCollection mappings { get; set; }
    }
    #endregion
}

/*
 * Describes one mapping as XML-serializable data: source file, target object, action, matching
 * field, column fields, result directory and filter.
 */
using System;
using System.Collections.Generic;

namespace TelraLin.DataManager
{
    #region Serialization
    #region Map
    [Serializable]
    public class Map
    {
        #region Properties

        [System.Xml.Serialization.XmlElement("FilePath")]
        public string FilePath {get;set;}

        [System.Xml.Serialization.XmlElement("ObjectName")]
        public string ObjectName {get;set;}

        [System.Xml.Serialization.XmlElement("Action")]
        public string Action {get;set;}

        [System.Xml.Serialization.XmlElement("MatchingField")]
        public string MatchingField { get; set; }

        /// <summary>
        /// XmlElement on a list writes each Field as its own repeated Fields element, without a
        /// wrapper element.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Fields")]
        public List<Field> Fields {get;set;}

        [System.Xml.Serialization.XmlElement("ResultDirectory")]
        public string ResultDirectory {get;set;}

        [System.Xml.Serialization.XmlElement("Filter")]
        public string Filter {get;set;}

        #endregion
    }
    #endregion
    #endregion
}

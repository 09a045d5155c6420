/*
 * XML root for the mappings, serialized as a MapCollection element holding a Mappings element with
 * one Map child per mapping.
 */
using System;
using System.Collections.Generic;



namespace TelraLin.DataManager
{
    #region Serialization
    #region MapCollection
    [Serializable]
    [System.Xml.Serialization.XmlRoot("MapCollection")]
    public class MapCollection
    {
        #region Properties

        [System.Xml.Serialization.XmlArray("Mappings"), System.Xml.Serialization.XmlArrayItem("Map", typeof(Map))]
        public List<Map> Maps { get; set; }

        #endregion
    }
    #endregion
    #endregion
}

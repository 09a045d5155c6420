using System;
using System.Collections.Generic;


namespace TelraLin.DataManager
{
    [Serializable]
    public class Field
    {
        #region Properties

        /// <summary>
        /// Serialized as XML attributes of each Field element. A missing attribute leaves the
        /// property null.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Column")]
        public string Column { get; set; }

        [System.Xml.Serialization.XmlAttribute("APIColumn")]
        public string APIColumn { get; set; }

        /// <summary>The related object's field the column's values are looked up against</summary>
        [System.Xml.Serialization.XmlAttribute("LookupField")]
        public string LookupField { get; set; }

        /// <summary>
        /// XML attributes not recognized by this program version.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<string> UnknownAttributes { get; set; } = new List<string>();
        #endregion
    }
}

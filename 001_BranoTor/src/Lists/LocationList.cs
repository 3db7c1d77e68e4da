/*
 * An XML root named LocationList with a version attribute and bin entries serialized as repeated
 * bin elements. The list starts empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("LocationList")]
    public class LocationList
    {
		private const long serialVersionUID = 6915241661695876149L;
        [XmlAttribute]
        public int version;
        [XmlElement("bin")]
        public List<BinEntry> bins = new List<BinEntry>();

        public LocationList() {}
    }
}

/*
 * An XML root named StatusList holding three string lists, serialized as repeated assets,
 * accessories and fabricated elements. All three lists start empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BranoTor.Lists
{
    [XmlRoot("StatusList")]
    public class StatusList
    {
        [XmlElement("assets")]
        public List<string> assets = new List<string>();
        [XmlElement("accessories")]
        public List<string> accessories = new List<string>();
        [XmlElement("fabricated")]
        public List<string> fabricated = new List<string>();

        public StatusList()
        {
        }
    }
}

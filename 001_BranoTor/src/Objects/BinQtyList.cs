/*
 * Serialises two lists under a BinQtyList root, bins as repeated bin elements and quantities as
 * repeated qty elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	[XmlRootAttribute("BinQtyList")]
	public class BinQtyList
	{
		[XmlElement("bin")]
		public List<BinEntry> bins = new List<BinEntry>();
		[XmlElement("qty")]
        public List<double> qtys = new List<double>();
	}
}

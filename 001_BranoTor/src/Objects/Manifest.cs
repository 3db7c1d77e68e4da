/*
 * Holds a manifest header with counts of assets, accessories and fabricated items, print time,
 * creator and barcode, plus its UpdateItem lines as repeated item elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	[XmlRoot("Manifest")]
	public class Manifest
	{
		[XmlAttribute]
		public int dbID;
        [XmlAttribute("assets")]
		public int assetCount;
		[XmlAttribute("accs")]
        public int accessoriesCount;
        [XmlAttribute("fabs")]
		public int fabricatedCount;
		[XmlAttribute]
		public DateTime printTimeStamp;
		[XmlAttribute]
		public string creator = "";
		[XmlAttribute]
		public string barcode = "";
		[XmlElement("item")]
		public List<UpdateItem> items = new List<UpdateItem>();
	}
}

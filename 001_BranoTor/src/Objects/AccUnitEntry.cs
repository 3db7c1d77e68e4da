/*
 * Holds one accessory unit record as XML attributes; the unit's ID is written under the attribute
 * name dbID.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class AccUnitEntry
	{
		const long serialVersionUID = 4941945697433908456L;

		[XmlAttribute("dbID")]
		public int unitID = 0;
		[XmlAttribute]
		public int masterID = 0;
		[XmlAttribute]
		public string unitName;
		[XmlAttribute]
		public double quantity = 0;
		[XmlAttribute]
		public string barcode;
	}
}

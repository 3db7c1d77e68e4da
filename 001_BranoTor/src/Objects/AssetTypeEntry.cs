/*
 * Holds an asset type as XML attributes; ToString returns the description, so lists and pickers
 * show that text.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class AssetTypeEntry
	{
        const long serialVersionUID = -6852354403716761601L;

		[XmlAttribute("dbID")]
		public int id;
        [XmlAttribute("desc")]
		public string description;
		[XmlAttribute]
		public string barcode;
        
		public AssetTypeEntry ()
		{
		}

		public AssetTypeEntry(int dbID, string desc, string bc)
		{
			id = dbID;
			description = desc;
			barcode = bc;
		}

		public override string ToString()
		{
			return description;
		}
	}
}

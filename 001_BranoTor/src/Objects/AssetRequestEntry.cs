/*
 * Describes a requested asset by type ID and asset ID with a quantity and barcode, written as XML
 * attributes.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class AssetRequestEntry
	{
		const long serialVersionUID = 8046069157377007035L;

		[XmlAttribute("dbID")]
		public int typeID;
		[XmlAttribute("dbAssetID")]
		public int assetID;
		[XmlAttribute("name")]
		public string description;
		[XmlAttribute("quantity")]
		public double quantity;
		[XmlAttribute("barcode")]
		public string barcode;

		public AssetRequestEntry ()
		{
		}

		public AssetRequestEntry(int tID, int aID, string desc, double q, string bc)
		{
			typeID = tID;
			assetID = aID;
			description = desc;
			quantity = q;
			barcode = bc;
		}

		/// <summary>
		/// Copies every field, so later changes to the copy's assetID or quantity leave the source
		/// untouched.
		/// </summary>
		public AssetRequestEntry(AssetRequestEntry r)
		{
			typeID = r.typeID;
			assetID = r.assetID;
			description = r.description;
			quantity = r.quantity;
			barcode = r.barcode;
		}
	}
}

/*
 * Describes one line to add to a manifest, built either from an UpdateItem or from explicit
 * values, and written as short XML attributes.
 */
using System;
using System.Xml.Serialization;

using BranoTor.Extensions;
using BranoTor.Enums;

namespace BranoTor.Objects
{
	[XmlRoot("CreateManifestItem")]
    public class CreateManifestItem
    {
        [XmlAttribute]
        public ItemType type;
        [XmlAttribute("q")]
        public float quantity;
        [XmlAttribute("ID")]
        public int dbID;
        [XmlAttribute("pID")]
        public int projectID;
        [XmlAttribute("unitID")]
        public int unitID;
        [XmlAttribute]
        public int pickBinID;
        [XmlAttribute("sDesc")]
        public string shortDesc = "";
        [XmlAttribute("lDesc")]
        public string longDesc = "";
        [XmlAttribute]
        public string barcode = "";

		public CreateManifestItem()
        {
            
        }

        /// <summary>
        /// Copies the matching UpdateItem fields, narrowing quantity from its source type to float;
        /// unitID is not set here and stays 0.
        /// </summary>
        public CreateManifestItem(UpdateItem ui)
        {
            type = ui.type;
            shortDesc = ui.shortDescription;
            longDesc = ui.description;
            quantity = (float)ui.quantity;
            dbID = ui.dbID;
            projectID = ui.projectID;
            barcode = ui.barcode;
			pickBinID = ui.binID;
        }

        /// <summary>
        /// Leaves pickBinID and unitID at 0; barcode defaults to an empty string when omitted.
        /// </summary>
        public CreateManifestItem(ItemType t, string sDesc, string lDesc, float q, int id, int pID, string bc = "")
        {
            type = t;
            shortDesc = sDesc;
            longDesc = lDesc;
            quantity = q;
            dbID = id;
            projectID = pID;
            barcode = bc;
        }

        public override string ToString()
        {
            // Builds a key of type index and identity: a non-fitting item whose type index is 2
            // and dbID 57 gives "2|57", while fittings use shortDesc in place of dbID.
            return type.Index().ToString() + "|" + ((type == ItemType.FITTING) ? shortDesc : dbID.ToString());
        }
    }
}

/*
 * An XML root named FixedAssetList that holds a version attribute, asset types as repeated type
 * elements and assets as repeated asset elements. Both lists start empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("FixedAssetList")]
    public class AssetList
    {
        [XmlAttribute]
        public int version;
		private long serialVersionUID = -8826299046403970777L;
        [XmlElement("type")]
        public List<AssetTypeEntry> assetTypes = new List<AssetTypeEntry>();
        [XmlElement("asset")]
        public List<AssetEntry> assets = new List<AssetEntry>();

        public AssetList() { }
    }
}

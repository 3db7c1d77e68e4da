/*
 * Represents an asset as an XML attribute record and gives it value behaviour: assets sort by
 * description, and equality and hashing cover all five fields together.
 */
using System;
using System.Xml.Serialization;

using BranoTor.Utilities;

namespace BranoTor.Objects
{
	public class AssetEntry : IComparable<AssetEntry>
	{
        const long serialVersionUID = 4035146172995751369L;

		[XmlAttribute("dbID")]
		public int id;
		[XmlAttribute("desc")]
		public string description;
		[XmlAttribute("cond")]
		public string condition;
		[XmlAttribute("type")]
		public int typeID; 
		[XmlAttribute]
		public string barcode;

		public AssetEntry ()
		{
		}

		public AssetEntry(int dbID, string desc, string cond, int tID, string bc)
		{
			id = dbID;
			description = desc;
			condition = cond;
			typeID = tID;
			barcode = bc;
		}

		public override string ToString()
		{
			return description;
		}

		/// <summary>
		/// Orders assets alphabetically by description, using the culture-aware string comparison
		/// that ToString feeds into.
		/// </summary>
		public int CompareTo(AssetEntry another)
		{
            return ToString().CompareTo(another.ToString());
		}

        public override bool Equals(object o)
        {
            if(o == null)
            {
                return false;
            }
            if(o == this)
            {
                return true;
            }
            if(!(o is AssetEntry))
            {
                return false;
            }

            AssetEntry al = (AssetEntry)o;
            // Equal only when id, typeID and all three strings match; this instance's description,
            // condition and barcode must be non-null because Equals is called on them.
            return id == al.id && description.Equals(al.description) && condition.Equals(al.condition) && typeID == al.typeID && barcode.Equals(al.barcode);
        }

        public override int GetHashCode()
        {
            // Folds the same five fields as Equals into the hash, seeded with 23, so equal assets
            // get equal hashes.
            return HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(23, id), description), condition), typeID), barcode);
        }
	}
}

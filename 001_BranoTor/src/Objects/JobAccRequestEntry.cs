/*
 * Represents an accessory line requested for a job, with an inventory map from integer key to
 * quantity that XML cannot hold directly. The map is flattened into inventoryAsString as
 * alternating keys and values joined by '|'; inventoryToString brings the string up to date from
 * the map and stringToInventory rebuilds the map from it, so each must be called whenever the
 * other side has changed.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using BranoTor.Extensions;

namespace BranoTor.Objects
{
	public class JobAccRequestEntry
	{
        const long serialVersionUID = 8221396874360165671L;

		[XmlAttribute("dbID")]
		public int masterID;
		[XmlAttribute("allocated")]
		public bool allocated;
		[XmlAttribute("partID")]
		public string partID;
		[XmlAttribute("quantity")]
		public double quantity;
		[XmlAttribute("unit")]
		public int unitID;
		[XmlAttribute("description")]
		public string description;
        [XmlAttribute("group")]
		public string group = "";
		[XmlAttribute("category")]
		public string category = "";
		[XmlAttribute("baseunit")]
		public string baseUnit = "";
		[XmlAttribute("bin")]
		public int binID;
		[XmlAttribute("barcode")]
		public string barcode;
        [XmlIgnore]
		public Dictionary<int, double> inventory;
        
        [XmlIgnore]
        public bool IsOneTimeItem = false;

		[XmlAttribute("Inventory")]public string inventoryAsString = "";

		public JobAccRequestEntry()
		{
		}

		/// <summary>
		/// The constructors round-trip inventory through its string form, building a fresh
		/// dictionary; a null or empty map gives null, and inventoryAsString stays empty.
		/// </summary>
		public JobAccRequestEntry(int mID, bool a, string pID, double q, int uID, string d, string g, string cat, int bID, Dictionary<int, double> inv = null, string bc = "")
		{
			masterID = mID;
			allocated = a;
            partID = pID;
			quantity = q;
			unitID = uID;
			description = d;
            group = g;
			category = cat;
			binID = bID;
			inventory = convertStringToInv(convertInvToString(inv));
			barcode = bc;
		}

		public JobAccRequestEntry(JobAccRequestEntry a)
		{
			masterID = a.masterID;
			allocated = a.allocated;
            partID = a.partID;
			quantity = a.quantity;
			unitID = a.unitID;
			description = a.description;
            group = a.group;
			category = a.category;
			binID = a.binID;
			inventory = convertStringToInv(convertInvToString(a.inventory));
			barcode = a.barcode;
		}

		public override string ToString() {
			return partID;
		}

		/// <summary>
		/// E.g. {5: 2.5, 9: 1} becomes "5|2.5|9|1"; null or empty maps give "". Numbers use the
		/// current culture's format.
		/// </summary>
		static string convertInvToString(Dictionary<int, double> inv)
		{
			if(inv == null)
			{
				return "";
			}
			string sOut = "";
			foreach(KeyValuePair<int, double> kv in inv)
			{
				if(sOut != "")
				{
					sOut += "|";
				}
				sOut += kv.Key.ToString() + "|" + kv.Value.ToString();
			}
			return sOut;
		}

		public void inventoryToString()
		{
			inventoryAsString = convertInvToString(inventory);
		}

		/// <summary>
		/// Reads the parts two at a time as key and value; TryAdd keeps the first of duplicate
		/// keys, and "" gives null rather than an empty map.
		/// </summary>
		static Dictionary<int, double> convertStringToInv(string s)
		{
			if(s.Equals(""))
			{
				return null;
			}
			Dictionary<int, double> dOut = new Dictionary<int, double>();
			string[] split = s.Split('|');
			for(int i = 0; i < split.Length; i += 2)
			{
				dOut.TryAdd(int.Parse(split[i]), double.Parse(split[i + 1]));
			}
			return dOut;
		}

		public void stringToInventory()
		{
			inventory = convertStringToInv(inventoryAsString);
		}
	}
}

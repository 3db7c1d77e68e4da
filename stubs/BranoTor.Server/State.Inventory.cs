// Stand-in for the BranoTor back-end server: the stock of accessories by bin (inventory.xml); assets' bins are the items' (State.Items).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BranoTor.Enums;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	public class Stock
	{
		[XmlAttribute]
		public int masterID, binID;
		[XmlAttribute]
		public double qty;
	}

	[XmlRoot("Inventory")]
	public class StockList
	{
		[XmlElement("stock")]
		public List<Stock> stock = new List<Stock>();
	}

	public partial class State
	{
		StockList inventory;
		public StockList Inventory => inventory ??= Load("inventory.xml", new StockList());

		/// <summary>A bin as the app's BinEntry; refuses an unknown bin.</summary>
		public BinEntry Bin(int id)
		{
			var b = Locations.bins.FirstOrDefault(x => x.id == id) ?? throw new Refusal("Unknown location " + id);
			return new BinEntry(b.id, b.parentID, b.description, b.longDescription ?? b.description ?? "", b.mobile, b.barcode, Locations.bins.Count(x => x.parentID == id));
		}

		/// <summary>The bins holding the accessory and how many each.</summary>
		public BinQtyList Stocked(int masterID)
		{
			var r = new BinQtyList();
			foreach (var s in Inventory.stock.Where(s => s.masterID == masterID && s.qty > 0))
			{
				r.bins.Add(Bin(s.binID));
				r.qtys.Add(s.qty);
			}
			return r;
		}

		/// <summary>Sets the accessory's on-hand count in a bin (not below 0) and saves.</summary>
		public void SetStock(int masterID, int binID, double qty)
		{
			Bin(binID);
			if (!Accessories.jobAccs.Any(a => a.masterID == masterID))
				throw new Refusal("Unknown accessory " + masterID);
			if (qty < 0)
				throw new Refusal("Quantity can't be below 0");
			var s = Inventory.stock.FirstOrDefault(x => x.masterID == masterID && x.binID == binID);
			if (s == null)
				Inventory.stock.Add(s = new Stock { masterID = masterID, binID = binID });
			s.qty = qty;
			Save("inventory.xml", Inventory);
		}

		public double OnHand(int masterID, int binID) => Inventory.stock.FirstOrDefault(x => x.masterID == masterID && x.binID == binID)?.qty ?? 0;

		/// <summary>The bins of the type's assets (or of one asset) and how many of them each holds.</summary>
		public BinQtyList AssetBins(int typeID, int assetID)
		{
			var r = new BinQtyList();
			foreach (var g in AllItems().Where(i => i.type == ItemType.Asset && i.asset.typeID == typeID && (assetID == 0 || i.dbID == assetID) && i.binID != 0).GroupBy(i => i.binID))
			{
				r.bins.Add(Bin(g.Key));
				r.qtys.Add(g.Count());
			}
			return r;
		}
	}
}

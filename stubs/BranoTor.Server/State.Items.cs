// Stand-in for the BranoTor back-end server: the tracked items (seeded assets, what transmitted jobs and manifests make) and the manifests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BranoTor.Enums;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	/// <summary>What is stored about items: status/bin/project records keyed by (type, dbID), accessories allocated by manifests, manifests.</summary>
	[XmlRoot("Items")]
	public class ItemStore
	{
		[XmlAttribute]
		public int nextID = 1;
		[XmlElement("state")]
		public List<UpdateItem> states = new List<UpdateItem>();
		[XmlElement("item")]
		public List<UpdateItem> allocated = new List<UpdateItem>();
		[XmlElement("Manifest")]
		public List<Manifest> manifests = new List<Manifest>();
	}

	public partial class State
	{
		/// <summary>Job items are dbID = job dbID * 1000 + n; manifest allocations start here.</summary>
		const int AllocatedBase = 1000000;
		static readonly string[] Closed = { "Installed", "Canceled", "Returned" };
		ItemStore items;
		public ItemStore Items => items ??= Load("items.xml", new ItemStore());

		/// <summary>Every item as it stands now (fresh objects). Jobs give a fabricated item per fitting piece ("{job barcode}/{n}") and an accessory
		/// item per request ("INV{dbID}"); their asset requests reserve the asset. Lock the state around it.</summary>
		public List<UpdateItem> AllItems()
		{
			var all = new List<UpdateItem>();
			var reserved = new Dictionary<int, Job>();
			foreach (var saved in Jobs.jobs.Where(s => s.job != null && s.job.transmitted))
			{
				Job j = saved.job;
				string project = Projects.projects.FirstOrDefault(p => p.id == j.ProjectID)?.name ?? "";
				int n = 0;
				UpdateItem Make(ItemType t, string sd, string d, double q, string status)
				{
					int id = j.dbID * 1000 + ++n;
					all.Add(new UpdateItem { type = t, dbID = id, shortDescription = sd ?? "", description = d ?? "", barcode = "INV" + id, quantity = q, status = status,
						projectID = j.ProjectID, project = project, jobID = j.dbID, job = j.name ?? "" });
					return all[^1];
				}
				foreach (var f in j.fittings)
					for (int k = f.entry.ContainsKey("[Quantity]") && int.TryParse(f.entry["[Quantity]"], out int q) ? q : 1; k > 0; k--)
					{
						var piece = Make(ItemType.Fabricated, f.Code, f.name, 1, "Called-In");
						(piece.barcode, piece.fitting) = ((saved.barcode ?? "JOB" + j.dbID) + "/" + n, f);
					}
				foreach (var a in j.accessories)
					Make(ItemType.Accessory, a.partID, a.description, a.quantity, "Requested").accessory = Accessories.jobAccs.FirstOrDefault(x => x.masterID == a.masterID)
						?? new JobAccessoryEntry(a.masterID, a.partID, a.description, a.group, a.category, a.baseUnit, 0, a.barcode ?? "");
				foreach (var r in j.assets.Where(r => r.assetID > 0))
					reserved[r.assetID] = j;
			}
			foreach (var a in Assets.assets)
			{
				reserved.TryGetValue(a.id, out Job j);
				all.Add(new UpdateItem { type = ItemType.Asset, dbID = a.id, shortDescription = Assets.assetTypes.FirstOrDefault(t => t.id == a.typeID)?.description ?? "",
					description = a.description ?? "", barcode = a.barcode ?? "", quantity = 1, status = j == null ? "In Inventory" : "Reserved", asset = a,
					projectID = j?.ProjectID ?? 0, project = Projects.projects.FirstOrDefault(p => p.id == j?.ProjectID)?.name ?? "", jobID = j?.dbID ?? 0, job = j?.name ?? "" });
			}
			all.AddRange(Items.allocated.Select(i => Xml.Parse<UpdateItem>(Xml.Write(i))));
			foreach (var i in all)
			{
				var s = Items.states.FirstOrDefault(x => x.type == i.type && x.dbID == i.dbID);
				if (s != null)
				{
					(i.status, i.binID) = (s.status, s.binID);
					if (s.projectID != 0)
						(i.projectID, i.project, i.jobID, i.job) = (s.projectID, s.project, s.jobID, s.job);
				}
				var bin = Locations.bins.FirstOrDefault(b => b.id == i.binID);
				if (bin != null)
					i.property["LocDesc"] = bin.description;
			}
			return all;
		}

		/// <summary>Records an item's new status (null keeps it) and bin, and its project when given (an asset's reservation).</summary>
		public void SetItem(UpdateItem i, string status, int binID, ProjectEntry p = null)
		{
			var s = Items.states.FirstOrDefault(x => x.type == i.type && x.dbID == i.dbID);
			if (s == null)
				Items.states.Add(s = new UpdateItem { type = i.type, dbID = i.dbID });
			(s.status, s.binID) = (status ?? i.status, binID);
			if (p != null && p.id != i.projectID)
				(s.projectID, s.project, s.jobID, s.job) = (p.id, p.name, 0, "");
		}

		/// <summary>What a scanned code (text before the last "/" and after it) means: the BARCODE type name and its object, ("UNKNOWN", null) if nothing.</summary>
		public (string type, object item) Resolve(string code, string extra)
		{
			var all = AllItems();
			var m = Items.manifests.FirstOrDefault(x => x.barcode == code);
			if (m != null)
				return ("MANIFEST", new Manifest { dbID = m.dbID, assetCount = m.assetCount, accessoriesCount = m.accessoriesCount, fabricatedCount = m.fabricatedCount,
					printTimeStamp = m.printTimeStamp, creator = m.creator, barcode = m.barcode,
					items = m.items.Select(s => all.FirstOrDefault(i => i.type == s.type && i.dbID == s.dbID) ?? s).ToList() });
			var pieces = all.Where(i => i.type == ItemType.Fabricated && i.barcode.StartsWith(code + "/")).ToList();
			if (pieces.Count > 0 && extra == "")
				return ("JOB_FILE", pieces);
			if (pieces.Any(i => i.barcode == code + "/" + extra))
				return ("FABRICATED", pieces.Where(i => i.barcode == code + "/" + extra).ToList());
			Job job = Jobs.jobs.FirstOrDefault(s => s.job != null && "REQ" + s.job.dbID == code)?.job;
			UpdateItem inv = all.FirstOrDefault(i => i.type == ItemType.Accessory && i.barcode == code);
			var bin = Locations.bins.FirstOrDefault(b => b.barcode == code);
			object found = job ?? (object)inv ?? Projects.projects.FirstOrDefault(p => p.barcode == code) ?? (object)(bin == null ? null
				: new BinEntry(bin.id, bin.parentID, bin.description, bin.longDescription ?? bin.description ?? "", bin.mobile, bin.barcode, Locations.bins.Count(b => b.parentID == bin.id)))
				?? Assets.assets.FirstOrDefault(a => a.barcode == code) ?? (object)Accessories.jobAccs.FirstOrDefault(a => (a.barcode ?? "").Split('|').Contains(code))
				?? Units.accUnits.FirstOrDefault(u => (u.barcode ?? "").Split('|').Contains(code));
			return (found switch { Job _ => "REQUEST", UpdateItem _ => "JOBINV", ProjectEntry _ => "PROJECT", BinEntry _ => "BIN", AssetEntry _ => "ASSET",
				JobAccessoryEntry _ => "ITEM", AccUnitEntry _ => "UNIT", _ => "UNKNOWN" }, found);
		}

		/// <summary>Sets status and bin of the items sent (type and dbID; a scan the device could not resolve by its code); returns how many changed.</summary>
		public int UpdateItems(List<UpdateItem> sent, string status, int binID)
		{
			var all = AllItems();
			var hit = new List<UpdateItem>();
			foreach (var s in sent)
			{
				if (s.type != ItemType.Undefined)
					hit.AddRange(all.Where(i => i.type == s.type && i.dbID == s.dbID));
				else
				{
					int at = s.shortDescription.LastIndexOf('/');
					object o = (at < 0 ? Resolve(s.shortDescription, "") : Resolve(s.shortDescription.Substring(0, at), s.shortDescription.Substring(at + 1))).item;
					hit.AddRange(o is UpdateItem u ? new List<UpdateItem> { u } : o as List<UpdateItem> ?? (o as Manifest)?.items
						?? all.Where(i => i.type == ItemType.Asset && i.dbID == (o as AssetEntry)?.id));
				}
			}
			foreach (var i in hit)
				SetItem(i, status, binID);
			Save("items.xml", Items);
			return hit.Count;
		}

		/// <summary>CREATE MANIFEST / MATERIAL RECEIPT: every line to the project and bin with the manifest's status; unallocated accessories are taken
		/// from stock at their pick bin and become allocated accessory items; a fabricated line counts q pieces of its job file. Refuses (nothing changed) on a line it can't take.</summary>
		public Manifest MakeManifest(string user, bool field, List<CreateManifestItem> lines, int projectID, int binID)
		{
			var p = Projects.projects.FirstOrDefault(x => x.id == projectID) ?? throw new Refusal("Unknown project " + projectID);
			if (!Locations.bins.Any(b => b.id == binID))
				throw new Refusal("Unknown location " + binID);
			string status = field ? "At Job Site" : "Loaded for Delivery";
			var all = AllItems();
			var hit = new List<UpdateItem>();
			var made = new List<UpdateItem>();
			foreach (var l in lines)
			{
				if (l.type == ItemType.AccessoryUnallocated)
				{
					if (l.pickBinID == 0)
						throw new Refusal("No pick location for " + l.shortDesc);
					Bin(l.pickBinID);
					var acc = Accessories.jobAccs.FirstOrDefault(a => a.masterID == l.dbID) ?? throw new Refusal("Unknown accessory " + l.shortDesc);
					int id = AllocatedBase + Items.nextID + made.Count;
					made.Add(new UpdateItem { type = ItemType.Accessory, dbID = id, shortDescription = acc.partID, description = acc.description, barcode = "INV" + id,
						quantity = l.quantity, status = status, binID = binID, projectID = p.id, project = p.name, accessory = acc });
					continue;
				}
				var found = all.Where(i => i.type == l.type && i.dbID == l.dbID).ToList();
				if (l.type == ItemType.Fabricated && found.Count > 0)
				{
					string file = found[0].barcode.Split('/')[0];
					found = all.Where(i => i.type == ItemType.Fabricated && i.barcode.Split('/')[0] == file && i.dbID >= l.dbID).Take(Math.Max(1, (int)l.quantity)).ToList();
				}
				if (found.Count == 0)
					throw new Refusal("Unknown item " + l.shortDesc);
				hit.AddRange(found);
			}
			foreach (var i in hit)
				SetItem(i, status, binID, p);
			foreach (var l in lines.Where(l => l.type == ItemType.AccessoryUnallocated))
				SetStock(l.dbID, l.pickBinID, Math.Max(0, OnHand(l.dbID, l.pickBinID) - l.quantity));
			Items.allocated.AddRange(made);
			Items.nextID += made.Count;
			// The manifest keeps which items it took; BARCODE answers them as they stand.
			var m = new Manifest { dbID = Items.manifests.Count + 1, creator = user, printTimeStamp = DateTime.Now,
				items = hit.Concat(made).Select(i => new UpdateItem { type = i.type, dbID = i.dbID, barcode = i.barcode }).ToList() };
			m.barcode = "MAN" + m.dbID;
			m.assetCount = m.items.Count(i => i.type == ItemType.Asset);
			m.accessoriesCount = m.items.Count(i => i.type == ItemType.Accessory);
			m.fabricatedCount = m.items.Count(i => i.type == ItemType.Fabricated);
			Items.manifests.Add(m);
			Save("items.xml", Items);
			return m;
		}

		/// <summary>FIND ITEMS: 0, "" and Undefined match anything; inventoryOnly = no project; openCallsOnly = job items not installed, canceled or returned.</summary>
		public List<UpdateItem> FindItems(int projectID, int jobID, ItemType type, int assetTypeID, int assetID, int masterID, string status, int binID, bool inventoryOnly, bool openCallsOnly)
		{
			return AllItems().Where(i => (projectID == 0 || i.projectID == projectID) && (jobID == 0 || i.jobID == jobID) && (type == ItemType.Undefined || i.type == type)
				&& (assetTypeID == 0 || i.asset?.typeID == assetTypeID) && (assetID == 0 || i.asset?.id == assetID) && (masterID == 0 || i.accessory?.masterID == masterID)
				&& (string.IsNullOrEmpty(status) || i.status == status) && (binID == 0 || i.binID == binID) && (!inventoryOnly || i.projectID == 0)
				&& (!openCallsOnly || i.jobID != 0 && !Closed.Contains(i.status))).ToList();
		}
	}
}

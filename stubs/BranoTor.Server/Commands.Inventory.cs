// Stand-in for the BranoTor back-end server: inventory (locate, move, adjust accessories and assets, move and look up items) and saved-job upload and sync (SENDING SAVED JOBS, SYNC SAVED JOBS).
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTor.Enums;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	public static partial class Commands
	{
		static partial void RegisterInventory(Dictionary<string, Action<Connection>> h)
		{
			h["LOCATE JOB ACC"] = c => { int id = Ask<int>(c, "SEND MASTER ID"); Reply(c, s => s.Stocked(id)); };
			h["LOCATE ASSET"] = c => { int type = Ask<int>(c, "SEND TYPE ID"), id = Ask<int>(c, "SEND ASSET ID"); Reply(c, s => s.AssetBins(type, id)); };
			h["MOVE JOB ACC"] = c =>
			{
				int id = Ask<int>(c, "SEND MASTER ID");
				double qty = Ask<float>(c, "SEND QUANTITY");
				int from = Ask<int>(c, "SEND SRC BIN"), to = Ask<int>(c, "SEND DST BIN");
				Reply(c, s =>
				{
					double left = s.OnHand(id, from) - qty;
					if (qty <= 0 || left < 0)
						throw new Refusal("Only " + s.OnHand(id, from) + " on hand");
					s.Bin(to);
					s.SetStock(id, from, left);
					s.SetStock(id, to, s.OnHand(id, to) + qty);
					return s.Stocked(id);
				});
			};
			h["ADJUST JOB ACC"] = c =>
			{
				int id = Ask<int>(c, "SEND MASTER ID");
				double qty = Ask<float>(c, "SEND QUANTITY");
				int bin = Ask<int>(c, "SEND SRC BIN");
				Reply(c, s => { s.SetStock(id, bin, qty); return s.Stocked(id); });
			};
			h["MOVE ASSET"] = c =>
			{
				int id = Ask<int>(c, "SEND ASSET ID"), bin = Ask<int>(c, "SEND BIN ID");
				Reply(c, s =>
				{
					var asset = s.AllItems().FirstOrDefault(i => i.type == ItemType.Asset && i.dbID == id) ?? throw new Refusal("Unknown asset " + id);
					s.Bin(bin);
					s.SetItem(asset, null, bin);
					s.Save("items.xml", s.Items);
					return s.AssetBins(asset.asset.typeID, id);
				});
			};
			h["MOVE ITEMS"] = c =>
			{
				var items = Ask<List<UpdateItem>>(c, "SEND ITEMS");
				int bin = Ask<int>(c, "SEND BIN"), moved;
				lock (c.State)
				{
					c.State.Bin(bin);
					moved = c.State.UpdateItems(items, null, bin);
				}
				c.SendMessage(moved + " items moved");
			};
			h["LOOKUP ITEMS"] = c =>
			{
				var lines = Ask<List<CreateManifestItem>>(c, "SEND ITEMS");
				Reply(c, s =>
				{
					var all = s.AllItems();
					return lines.Select(l => l.type == ItemType.AccessoryUnallocated && s.Accessories.jobAccs.FirstOrDefault(a => a.masterID == l.dbID) is JobAccessoryEntry a
						? new CreateManifestItem(l.type, a.partID, a.description, l.quantity, a.masterID, 0, a.barcode) { pickBinID = l.pickBinID, unitID = l.unitID }
						: Find(all, l.type, l.dbID, l.barcode) is UpdateItem i ? new CreateManifestItem(i) : l).ToList();
				});
			};
			h["LOOKUP UPDATE ITEMS"] = c =>
			{
				var items = Ask<List<UpdateItem>>(c, "SEND ITEMS");
				Reply(c, s => { var all = s.AllItems(); return items.Select(x => Find(all, x.type, x.dbID, x.barcode) ?? x).ToList(); });
			};
			h["SENDING SAVED JOBS"] = c => { if (TakeJobs(c)) c.SendMessage("Saved jobs received."); };
			h["SYNC SAVED JOBS"] = SyncSavedJobs;
		}

		static UpdateItem Find(List<UpdateItem> all, ItemType type, int dbID, string barcode)
			=> all.FirstOrDefault(i => i.type == type && i.dbID == dbID && dbID != 0) ?? all.FirstOrDefault(i => !string.IsNullOrEmpty(barcode) && i.barcode == barcode);

		/// <summary>The reply built from the state under its lock, then "OK" and a last message.</summary>
		static void Reply(Connection c, Func<State, object> build)
		{
			object reply;
			lock (c.State)
				reply = build(c.State);
			c.SendObject(reply);
			c.Finish();
		}

		/// <summary>The device's jobs: "SEND DONE", false → "SEND JOB" and the job (stored if the server lacks its uid), until true. False if the client left.</summary>
		static bool TakeJobs(Connection c)
		{
			c.SendMessage("SEND DONE");
			while (true)
			{
				string xml = c.ReadFrame();
				if (xml == null)
					return false;
				if (xml.Contains("<job"))
				{
					Job job = Xml.Parse<Job>(xml);
					lock (c.State)
						if (!c.State.Jobs.jobs.Any(s => s.job?.uid == job.uid))
						{
							c.State.Jobs.jobs.Add(new SavedJob { owner = c.UserName, job = job });
							c.State.Save("jobs.xml", c.State.Jobs);
						}
					continue;
				}
				if (Xml.Parse<bool>(xml))
					return true;
				// A job may follow "SEND JOB" (the client once sent none): ask for the next answer at once and take the job when it comes.
				c.SendMessage("SEND JOB");
				c.SendMessage("SEND DONE");
			}
		}

		/// <summary>The device's uids; the ones the server lacks; their upload; then this login's jobs the device lacks, each "JOB" / "SEND JOB" / job / "OK", then "DONE".</summary>
		static void SyncSavedJobs(Connection c)
		{
			var local = Ask<List<long>>(c, "SEND UIDS");
			List<ulong> lacking;
			lock (c.State)
				lacking = local.Where(u => !c.State.Jobs.jobs.Any(s => s.job?.uid == u)).Select(u => (ulong)u).ToList();
			c.SendObject(lacking);
			if (c.ReadFrame() == null || !TakeJobs(c))
				return;
			List<Job> jobs;
			lock (c.State)
				jobs = c.State.Jobs.jobs.Where(s => s.owner == c.UserName && s.job != null && !local.Contains(s.job.uid)).Select(s => s.job).ToList();
			if (SendJobs(c, jobs))
				c.Finish(jobs.Count + " jobs sent.");
		}
	}
}

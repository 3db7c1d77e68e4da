// Stand-in for the BranoTor back-end server: barcodes, manifests and material receipts, finding items and item status.
using System;
using System.Collections.Generic;
using BranoTor.Enums;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	public static partial class Commands
	{
		static partial void RegisterItems(Dictionary<string, Action<Connection>> h)
		{
			h["BARCODE"] = Barcode;
			h["CREATE MANIFEST"] = c => CreateManifest(c, false);
			h["MATERIAL RECEIPT"] = c => CreateManifest(c, true);
			h["FIND ITEMS"] = FindItems;
			h["RETRIEVE UPDATE ITEM"] = RetrieveUpdateItem;
			h["UPDATE ITEMS"] = UpdateItems;
		}

		static T Ask<T>(Connection c, string prompt)
		{
			c.Gate(prompt);
			return c.ReadObject<T>();
		}

		/// <summary>The code, the text after its last "/", then the type name and, unless UNKNOWN, the object after "SEND OBJECT".</summary>
		static void Barcode(Connection c)
		{
			string code = Ask<string>(c, "SEND BARCODE") ?? "", extra = Ask<string>(c, "SEND EXTRA") ?? "";
			(string type, object item) found;
			lock (c.State)
				found = c.State.Resolve(code, extra);
			c.SendMessage(found.type);
			if (found.item != null)
			{
				if (c.ReadString() != "SEND OBJECT")
					throw new Refusal("Expected SEND OBJECT");
				c.SendObject(found.item);
			}
			c.Finish();
		}

		/// <summary>Lines, project, "DON'T ASK PROJECT", bin; then "MANIFEST CREATED" (or why not) and the print note.</summary>
		static void CreateManifest(Connection c, bool field)
		{
			c.Identify(true);
			var lines = Ask<List<CreateManifestItem>>(c, "SEND ITEMS");
			int project = Ask<int>(c, "SEND PROJECT ID");
			Ask<string>(c, "SEND STRING PROJECT ID");
			c.SendMessage("DON'T ASK PROJECT");
			if (c.ReadString() != "OK")
				throw new Refusal("Expected OK");
			int bin = Ask<int>(c, "SEND BIN");
			Manifest m;
			lock (c.State)
				m = c.State.MakeManifest(c.UserName, field, lines, project, bin);
			c.SendMessage("MANIFEST CREATED");
			c.Finish("Manifest " + m.barcode + " printed");
		}

		static void FindItems(Connection c)
		{
			int project = Ask<int>(c, "SEND PROJECT ID"), job = Ask<int>(c, "SEND JOB ID");
			var type = Ask<ItemType>(c, "SEND TYPE");
			int assetType = Ask<int>(c, "SEND ASSET TYPE ID"), asset = Ask<int>(c, "SEND ASSET ID"), master = Ask<int>(c, "SEND MASTER ID");
			string status = Ask<string>(c, "SEND STATUS");
			int bin = Ask<int>(c, "SEND BIN ID");
			bool inventory = Ask<bool>(c, "SEND INVENTORY ONLY"), open = Ask<bool>(c, "SEND OPEN CALLS ONLY");
			List<UpdateItem> found;
			lock (c.State)
				found = c.State.FindItems(project, job, type, assetType, asset, master, status, bin, inventory, open);
			c.SendObject(found);
			c.Finish();
		}

		static void RetrieveUpdateItem(Connection c)
		{
			var type = Ask<ItemType>(c, "SEND TYPE");
			int id = Ask<int>(c, "SEND ID");
			UpdateItem item;
			lock (c.State)
				item = c.State.AllItems().Find(i => i.type == type && i.dbID == id) ?? throw new Refusal("No such item");
			c.SendObject(item);
			c.Finish();
		}

		/// <summary>Items, status, bin; the last message (the client's notification) comes when they are changed.</summary>
		static void UpdateItems(Connection c)
		{
			c.Identify(true);
			var items = Ask<List<UpdateItem>>(c, "SEND ITEMS");
			string status = Ask<string>(c, "SEND STATUS");
			int bin = Ask<int>(c, "SEND BIN"), n;
			lock (c.State)
				n = c.State.UpdateItems(items, status, bin);
			c.SendMessage(n + " items updated");
		}
	}
}

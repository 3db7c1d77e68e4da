using System;

namespace BranoTor.Enums
{
	// Member names are wire format (XML attributes and values sent to the server).
	public enum ItemType
	{
		Undefined, All, Asset, Accessory, AccessoryUnallocated, Fabricated, FITTING, List,
		AssetAndAccessory, AssetAndFabricated, AccessoryAndFabricated, AccessoryAndFabricatedAndAsset
	}

	// Bits follow the order of Server.versionString().
	[Flags]
	public enum VersionedObjects
	{
		None = 0, PurchasableItems = 1, ItemUnits = 2, Personnel = 4, Projects = 8, Tasks = 16,
		Notes = 32, Locations = 64, Assets = 128, Users = 256, All = 511
	}

	// The value is the local notification id.
	public enum NotificationType { JobTransmitted = 1, TransmitFailed, JobsSynced, SyncFailed }

	// Matches FittingEntrySetup.type in the presets.
	public enum EntryType { SingleLine = 0, Dropdown = 1, MultiLine = 2 }

	public enum AssetType { Asset, Accessory }

	public enum PODetailType { Fabricated }

	public enum Direction { }
}

namespace BranoTor.Utilities.Barcode
{
	// Names are the server's BARCODE reply tokens.
	public enum ScannedObjectType
	{
		UNKNOWN, PROJECT, JOB_ACC, UNIT, ASSET_TYPE, ASSET, BIN, COMMAND, ASTATUS, INVSTATUS, FABSTATUS,
		ITEM, JOBINV, JOB_FILE, MANIFEST, FABRICATED, JOB, REQUEST, TICKET
	}
}

/*
 * Supplies the status lists for assets, accessories and fabricated items in process order. Each
 * getter returns the server's list from Globals.getStatusList when Server.ServerVersion() is at
 * least Server.dynamicStatusLimit. Otherwise it returns a new list built from the matching static
 * array. GetListOfType merges these lists: a single type or All gives a union in first-seen order
 * without repeats, and a combined type gives only the statuses common to every list named.
 * GetStatusOrderCount gives a status's position in its type's list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Enums;
using BranoTor.Utilities;

namespace BranoTor.Lists {
    public class ValnebexStatusLists {
        public static string[] assets = new string[] { "", "Requested", "In Inventory", "Reserved", "Staged",
            "Loaded for Delivery", "At Job Site", "Return Requested", "Loaded for Return", "Off-Loaded", "Returned" };
        public static string[] accessories = new string[] { "", "Requested", "Submittal Pending", "Submittal Out for Approval", "Submittal Approved",
            "PO Created", "On Order", "Back Ordered", "In Inventory", "Allocated / On Order", "Received", "Staged", "Loaded for Delivery", "At Job Site",
            "Installed", "Return Requested", "Loaded for Return", "Off-Loaded", "Canceled" };
        public static string[] fabricatedItems = new string[] { "", "Called-In", "Data Entered", "Ticketed", "Cut", "Assembled", "Staged",
            "Loaded for Delivery", "At Job Site", "Installed", "Return Requested", "Loaded for Return", "Off-Loaded", "Canceled" };

        /// <summary>
        /// Get the position of the status within its respective list (ordered by process flow).
        /// </summary>
        /// <param name="status"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static async Task<int> GetStatusOrderCount(string status, ItemType type) {
            // Types without a case here, such as All or the combined ones, leave the list empty,
            // so the result is -1.
            var list = new List<string>();
            switch (type) {
                case ItemType.Asset:
                    list = await Assets();
                    break;
                case ItemType.AccessoryUnallocated:
                case ItemType.Accessory:
                    list = await Accessories();
                    break;
                case ItemType.Fabricated:
                    list = await FabricatedItems();
                    break;
            }

            // Position counts from the list's first entry; e.g. "Staged" with the built-in asset
            // array gives 4.
            return list.Contains(status) ? list.IndexOf(status) : -1;
        }

        public static async Task<List<string>> Accessories() {
            // The fallback is a new list from ToList, so callers changing it leave the static
            // array as is.
            if (await Server.ServerVersion() >= Server.dynamicStatusLimit) return (await Globals.getStatusList()).accessories;
            return accessories.ToList();
        }

        public static async Task<List<string>> FabricatedItems() {
            if (await Server.ServerVersion() >= Server.dynamicStatusLimit) return (await Globals.getStatusList()).fabricated;
            return fabricatedItems.ToList();
        }

        public static async Task<List<string>> Assets() {
            if (await Server.ServerVersion() >= Server.dynamicStatusLimit) return (await Globals.getStatusList()).assets;
            return assets.ToList();
        }
        /// <summary>
        /// Keeps the order of one, dropping entries not in two and repeats; e.g. one [A,B,B,C], two
        /// [B,C,D] gives [B,C].
        /// </summary>
        private static List<string> PairList(List<string> one, List<string> two) {
            var list = new List<string>();
            foreach (string s in one) {
                if (two.Contains(s) && !list.Contains(s)) {
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Appends to the given list and returns that same list, adding source entries not already
        /// present in source order; e.g. [A,B] with [B,C] gives [A,B,C].
        /// </summary>
        private static List<string> ConcatOnlyNewFromList(List<string> list, List<string> source) {
            for (var i = 0; i < source.Count; i++) {
                if (!list.Contains(source[i])) {
                    list.Add(source[i]);
                }
            }

            return list;
        }

        public static async Task<List<string>> GetListOfType(ItemType type) {
            try {
                List<string> statuses = new List<string>();
                switch (type) {
                    // Union in order: all asset statuses, then accessory and fabricated statuses
                    // not yet seen; a status shared by several keeps its asset position.
                    case ItemType.All:
                        statuses = ConcatOnlyNewFromList(statuses, await Assets());
                        statuses = ConcatOnlyNewFromList(statuses, await Accessories());
                        statuses = ConcatOnlyNewFromList(statuses, await FabricatedItems());
                        return statuses;
                    case ItemType.Asset:
                        // Copying into a new list drops repeats and means callers never hold the
                        // server's own list.
                        return ConcatOnlyNewFromList(statuses, await Assets());
                    case ItemType.AccessoryUnallocated:
                    case ItemType.Accessory:
                        return ConcatOnlyNewFromList(statuses, await Accessories());
                    case ItemType.Fabricated:
                        return ConcatOnlyNewFromList(statuses, await FabricatedItems());
                    // Intersection in asset order, e.g. "Requested" and "Staged" appear because
                    // both lists contain them.
                    case ItemType.AssetAndAccessory:
                        var assets = await Assets();
                        var accessories = await Accessories();
                        return PairList(assets, accessories);
                    case ItemType.AssetAndFabricated:
                        assets = await Assets();
                        var fabItems = await FabricatedItems();
                        return PairList(assets, fabItems);
                    case ItemType.AccessoryAndFabricated:
                        fabItems = await FabricatedItems();
                        accessories = await Accessories();
                        // Result follows the fabricated list's order.
                        return PairList(fabItems, accessories);
                    case ItemType.AccessoryAndFabricatedAndAsset:
                        fabItems = await FabricatedItems();
                        accessories = await Accessories();
                        assets = await Assets();
                        // Three-way intersection, still in fabricated order.
                        return PairList(PairList(fabItems, accessories), assets);
                }
            } catch (System.Exception e) {
                // After a caught error, and for any type without a case, the method returns null
                // rather than an empty list.
                ValnebexErrorHandling.HandleError(e);
            }

            return null;
        }
    }
}

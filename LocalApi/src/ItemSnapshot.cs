/*
 * Builds a snapshot of the item definitions currently loaded in memory and of the player
 * inventories in loaded scenes, as a plain object ready for serialization. Capture first turns
 * each loaded ItemType into an ItemRow, then walks each PlayerInventory's linked list of stacks
 * and merges stacks of the same item type into one OwnedItemRow per type. A failure on one
 * definition, stack or inventory is logged through the log callback and counted in Skipped, and
 * the capture carries on. Output arrays are sorted by asset name and instance id so repeated
 * captures list rows in a stable order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace NivalisModdingToolkit
{
    internal static class ItemSnapshot
    {
        public static object Capture(Action<string> log)
        {
            // One counter shared by all three catch blocks, so Skipped totals failed definitions,
            // failed stacks and failed inventories together.
            int inspectionFailures = 0;
            // Unity returns every loaded object of this type here, including assets and inactive
            // objects, not only those in a scene.
            var definitions = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Nivalis.InventorySystem.ItemType>());
            var items = new List<ItemRow>();
            foreach (var loaded in definitions)
            {
                try
                {
                    var item = loaded.Cast<Nivalis.InventorySystem.ItemType>();
                    if (item == null) continue;
                    // With no localization object, DisplayName falls back to item.Name and
                    // Description stays null.
                    var localized = item.locObjRef?.Obj;
                    // A NaN or infinite basePrice becomes null, so the row never carries a float
                    // value that JSON has no literal for.
                    items.Add(new ItemRow(
                        item.GetInstanceID(),
                        item.guid?.guid,
                        item.ArticyGuid,
                        item.name,
                        localized?.displayName ?? item.Name,
                        localized?.description,
                        float.IsFinite(item.basePrice) ? item.basePrice : null,
                        item.isPlayerStorable,
                        item.isUseable,
                        item.isEquippable,
                        item.isIngredient,
                        item.isFurniture,
                        item.isFish));
                }
                catch (Exception exception)
                {
                    inspectionFailures++;
                    log($"Could not inspect loaded item definition: {exception.Message}");
                }
            }

            var inventories = new List<PlayerInventoryRow>();
            var containers = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Nivalis.InventorySystem.PlayerInventory>());
            foreach (var loaded in containers)
            {
                try
                {
                    var inventory = loaded.Cast<Nivalis.InventorySystem.PlayerInventory>();
                    if (inventory == null) continue;
                    var gameObject = inventory.gameObject;
                    // Drops objects that sit in no valid loaded scene, such as prefab assets that
                    // FindObjectsOfTypeAll also returns.
                    if (!gameObject.scene.IsValid() || !gameObject.scene.isLoaded) continue;

                    var data = inventory._items;
                    var stacks = data?._items;
                    // Reported as Initialized; an inventory with a null stack collection still
                    // gets a row, with zero items.
                    bool hasStackCollection = stacks != null;
                    var groupedItems = new Dictionary<int, OwnedItemRow>();
                    if (stacks != null)
                    {
                        // The stacks are a linked list, walked node by node until Next is null.
                        for (var stack = stacks.First; stack != null; stack = stack.Next)
                        {
                            try
                            {
                                var value = stack.Value;
                                var itemType = value?._type;
                                var instanceData = value?._instanceData;
                                // Throwing sends this stack to the per-stack catch, so it is
                                // counted as skipped while the remaining stacks are still read.
                                if (itemType == null || instanceData == null)
                                    throw new InvalidOperationException("Inventory stack has no item type or instance collection.");

                                int itemInstanceId = itemType.GetInstanceID();
                                if (groupedItems.TryGetValue(itemInstanceId, out var existing))
                                {
                                    // A later stack of a type already seen is merged into its row:
                                    // stacks holding 3 and 5 instances give Quantity 8 and
                                    // StackCount 2.
                                    groupedItems[itemInstanceId] = existing with
                                    {
                                        Quantity = existing.Quantity + instanceData.Count,
                                        StackCount = existing.StackCount + 1
                                    };
                                    continue;
                                }

                                // The first stack of a type opens its row with that stack's
                                // instance count and a StackCount of 1.
                                groupedItems.Add(itemInstanceId, new OwnedItemRow(
                                    itemInstanceId,
                                    itemType.guid?.guid,
                                    itemType.name,
                                    instanceData.Count,
                                    1));
                            }
                            catch (Exception exception)
                            {
                                inspectionFailures++;
                                log($"Could not inspect player inventory stack: {exception.Message}");
                            }
                        }
                    }

                    // Ordinal ordering keeps the sort independent of culture; the instance id
                    // breaks ties between rows with the same asset name.
                    var inventoryItems = groupedItems.Values
                        .OrderBy(item => item.AssetName, StringComparer.Ordinal)
                        .ThenBy(item => item.ItemInstanceId)
                        .ToArray();

                    // DistinctItemCount is the number of merged item types and TotalQuantity is
                    // the sum of their quantities; _money is passed through unconverted as
                    // MoneyRaw.
                    inventories.Add(new PlayerInventoryRow(
                        inventory.GetInstanceID(),
                        gameObject.name,
                        gameObject.scene.name,
                        gameObject.activeInHierarchy,
                        hasStackCollection,
                        inventory._money,
                        inventoryItems.Length,
                        inventoryItems.Sum(item => item.Quantity),
                        inventoryItems));
                }
                catch (Exception exception)
                {
                    inspectionFailures++;
                    log($"Could not inspect player inventory: {exception.Message}");
                }
            }

            // Available only shows that definitions were found, so it can be true even when every
            // one failed inspection, while Count counts only rows that were built.
            // InventoryAvailable needs at least one inventory with a stack collection.
            return new
            {
                CapturedAt = DateTimeOffset.Now,
                Scope = "Currently loaded ItemType assets; not an exhaustive game catalog. Display text uses the game's current localization and may be unavailable.",
                Available = definitions.Length > 0,
                Skipped = inspectionFailures,
                Count = items.Count,
                Items = items.OrderBy(item => item.AssetName, StringComparer.Ordinal).ThenBy(item => item.InstanceId).ToArray(),
                InventoryScope = "Existing PlayerInventory components in loaded scenes, including inactive components; excludes venue, shop, and other storage containers. MoneyRaw and BasePriceRaw preserve the native stored units.",
                InventoryAvailable = inventories.Any(inventory => inventory.Initialized),
                InventoryCount = inventories.Count,
                PlayerInventories = inventories.OrderBy(inventory => inventory.InstanceId).ToArray()
            };
        }

        /// <summary>
        /// One row per loaded item definition; BasePriceRaw is null when the stored price was not
        /// finite.
        /// </summary>
        private sealed record ItemRow(
            int InstanceId,
            string Guid,
            string ArticyGuid,
            string AssetName,
            string DisplayName,
            string Description,
            float? BasePriceRaw,
            bool IsPlayerStorable,
            bool IsUseable,
            bool IsEquippable,
            bool IsIngredient,
            bool IsFurniture,
            bool IsFish);

        /// <summary>
        /// One row per distinct item type within one inventory, summing every stack of that type.
        /// </summary>
        private sealed record OwnedItemRow(
            int ItemInstanceId,
            string ItemGuid,
            string AssetName,
            long Quantity,
            int StackCount);

        /// <summary>
        /// One row per PlayerInventory in a loaded scene; Items is already sorted by asset name,
        /// then by item instance id.
        /// </summary>
        private sealed record PlayerInventoryRow(
            int InstanceId,
            string ObjectName,
            string Scene,
            bool Active,
            bool Initialized,
            int MoneyRaw,
            int DistinctItemCount,
            long TotalQuantity,
            OwnedItemRow[] Items);
    }
}

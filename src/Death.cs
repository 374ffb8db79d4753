/*
 * Harmony patches connect player death, tombstone looting and inventory moves to
 * EquipmentSheetPlugin. On death the prefix either skips tombstone creation or applies world rules
 * and snapshots the sheet before the game runs, and the finalizer then clears the death state.
 * During MoveInventoryToGrave, preparation runs before the game's move and commit runs after it.
 * Looting moves are offered to the plugin's routing first, and name-based GetAllItems results are
 * passed to the plugin afterwards.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EquipmentSheet;

[HarmonyPatch(typeof(Player), "CreateTombStone")]
[HarmonyAfter("modauthor.brennivin")]
internal static class PlayerCreateTombStoneEquipmentSheetPatch
{
    private static bool Prefix(Player __instance)
    {
        // With world global key 23 set, the game's own tombstone creation runs unchanged; the null
        // check covers a missing zone system.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey((GlobalKeys)23))
        {
            return true;
        }

        // Returning false skips CreateTombStone entirely, so no grave is made.
        if (EquipmentSheetPlugin.HasExternalDeathProtection(__instance))
        {
            EquipmentSheetPlugin.ClearProtectionSnapshot(__instance);
            return false;
        }

        if (__instance.GetInventory() == null || __instance.GetInventory().NrOfItems() == 0)
        {
            return true;
        }

        EquipmentSheetPlugin.ApplyWorldDeathRules(__instance);
        EquipmentSheetPlugin.SnapshotSheetForDeath(__instance);
        return true;
    }

    /// <summary>
    /// A finalizer runs even when CreateTombStone throws or is skipped; returning __exception
    /// rethrows any error after the death state is reset.
    /// </summary>
    private static Exception? Finalizer(Player __instance, Exception? __exception)
    {
        EquipmentSheetPlugin.ClearDeathSnapshot(__instance);
        EquipmentSheetPlugin.ClearDeathKeptSlots();
        return __exception;
    }
}

[HarmonyPatch(typeof(TombStone), "Interact")]
internal static class TombStoneInteractEquipmentSheetPatch
{
    /// <summary>
    /// ___m_container is Harmony's injection of the private m_container field.
    /// </summary>
    private static void Prefix(TombStone __instance, Container ___m_container)
    {
        EquipmentSheetPlugin.EnsureTombstoneLayoutAndRegister(__instance, ___m_container);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll), new[] { typeof(Inventory) })]
internal static class InventoryMoveAllEquipmentSheetPatch
{
    private static void Prefix(Inventory __instance, Inventory fromInventory)
    {
        EquipmentSheetPlugin.RouteTombstoneItemsDirectly(fromInventory, Player.m_localPlayer);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
internal static class InventoryMoveItemToThisEquipmentSheetPatch
{
    private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
    {
        Player player = Player.m_localPlayer;
        // Only moves into the local player's own inventory are routed.
        if (player != null && __instance == player.GetInventory() && EquipmentSheetPlugin.TryRouteSingleTombstoneItem(fromInventory, item, player))
        {
            // Setting __result and returning false makes the caller see a successful move without
            // running the original.
            __result = true;
            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave), new[] { typeof(Inventory) })]
internal static class InventoryMoveInventoryToGraveEquipmentSheetPatch
{
    private static void Prefix(Inventory __instance, Inventory original)
    {
        EquipmentSheetPlugin.PrepareTombstoneInventory(__instance, original);
    }

    private static void Postfix(Inventory __instance, Inventory original)
    {
        EquipmentSheetPlugin.CommitSheetToTombstone(__instance, original);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAllItems), new[] { typeof(string), typeof(System.Collections.Generic.List<ItemDrop.ItemData>) })]
internal static class InventoryGetAllItemsByNameEquipmentSheetPatch
{
    private static void Postfix(Inventory __instance, string name, System.Collections.Generic.List<ItemDrop.ItemData> items)
    {
        EquipmentSheetPlugin.AddSheetUpgradeItems(__instance, name, items);
    }
}

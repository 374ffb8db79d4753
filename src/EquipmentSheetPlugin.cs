using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace EquipmentSheet;

/// <summary>
/// Starts the mod: Awake applies every patch in this assembly. The members below hold each player's
/// sheet and carry it through death into the grave and back out of it.
/// </summary>
[BepInPlugin(PluginGuid, "Equipment Sheet", "1.0.0")]
public class EquipmentSheetPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "modauthor.equipmentsheet";

    /// <summary>
    /// Another mod that keeps a player's items on death sets this key in the player's custom data.
    /// </summary>
    public const string ExternalDeathProtectionKey = "EquipmentSheet.DeathProtection";

    /// <summary>The sheet slot that an item in a grave came from, in the item's custom data.</summary>
    public const string SheetSlotKey = "EquipmentSheet.Slot";

    /// <summary>The slots of the 3 × 3 sheet, row by row.</summary>
    public static readonly string[] SlotNames = { "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Trinket", "Weapon", "Shield", "Ammo" };

    public const int SheetSize = 3;

    private static readonly Dictionary<Player, Inventory> Sheets = new();
    private static readonly Dictionary<Player, List<(ItemDrop.ItemData Item, Vector2i Slot)>> DeathSnapshots = new();
    private static readonly HashSet<Vector2i> DeathKeptSlots = new();
    private static readonly HashSet<Inventory> TombstoneInventories = new();
    private static readonly AccessTools.FieldRef<Inventory, int> InventoryWidth = AccessTools.FieldRefAccess<Inventory, int>("m_width");
    private static readonly AccessTools.FieldRef<Inventory, int> InventoryHeight = AccessTools.FieldRefAccess<Inventory, int>("m_height");

    private void Awake()
    {
        new Harmony(PluginGuid).PatchAll(typeof(EquipmentSheetPlugin).Assembly);
    }

    /// <summary>The player's sheet, made on first use.</summary>
    public static Inventory GetSheet(Player player)
    {
        if (!Sheets.TryGetValue(player, out Inventory sheet))
            Sheets[player] = sheet = new Inventory(SheetSize, SheetSize);
        return sheet;
    }

    internal static bool HasExternalDeathProtection(Player player) => player.m_customData.ContainsKey(ExternalDeathProtectionKey);

    internal static void ClearProtectionSnapshot(Player player) => player.m_customData.Remove(ExternalDeathProtectionKey);

    /// <summary>
    /// DeathKeepEquip keeps every occupied slot on the sheet; DeathDeleteItems deletes the sheet's
    /// items that are not kept.
    /// </summary>
    internal static void ApplyWorldDeathRules(Player player)
    {
        if (ZoneSystem.instance == null) return;
        Inventory sheet = GetSheet(player);
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip))
            DeathKeptSlots.UnionWith(sheet.GetAllItems().Select(item => item.m_gridPos));
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteItems))
            foreach (ItemDrop.ItemData item in sheet.GetAllItems().Where(item => !DeathKeptSlots.Contains(item.m_gridPos)).ToList())
                sheet.RemoveItem(item);
    }

    internal static void SnapshotSheetForDeath(Player player)
    {
        DeathSnapshots[player] = GetSheet(player).GetAllItems()
            .Where(item => !DeathKeptSlots.Contains(item.m_gridPos))
            .Select(item => (item, item.m_gridPos))
            .ToList();
    }

    internal static void ClearDeathSnapshot(Player player) => DeathSnapshots.Remove(player);

    internal static void ClearDeathKeptSlots() => DeathKeptSlots.Clear();

    private static Player? SnapshotOwner(Inventory original) => DeathSnapshots.Keys.FirstOrDefault(player => player.GetInventory() == original);

    /// <summary>Grows the grave so the sheet's rows fit below the inventory's before the game moves items in.</summary>
    internal static void PrepareTombstoneInventory(Inventory grave, Inventory original)
    {
        Player? owner = SnapshotOwner(original);
        if (owner == null) return;
        Inventory sheet = GetSheet(owner);
        InventoryWidth(grave) = Math.Max(grave.GetWidth(), Math.Max(original.GetWidth(), sheet.GetWidth()));
        InventoryHeight(grave) = Math.Max(grave.GetHeight(), original.GetHeight() + sheet.GetHeight());
    }

    /// <summary>Moves the snapshot's items into the grave at their slots, below the inventory's rows, each marked with its slot.</summary>
    internal static void CommitSheetToTombstone(Inventory grave, Inventory original)
    {
        Player? owner = SnapshotOwner(original);
        if (owner == null) return;
        Inventory sheet = GetSheet(owner);
        foreach ((ItemDrop.ItemData item, Vector2i slot) in DeathSnapshots[owner])
        {
            sheet.RemoveItem(item);
            item.m_customData[SheetSlotKey] = SlotNames[slot.y * SheetSize + slot.x];
            grave.AddItem(item, slot.x, original.GetHeight() + slot.y);
        }
    }

    /// <summary>Makes the grave tall enough for every stored position and registers it for routing.</summary>
    internal static void EnsureTombstoneLayoutAndRegister(TombStone tombstone, Container container)
    {
        Inventory inventory = container.GetInventory();
        int rows = inventory.GetAllItems().Select(item => item.m_gridPos.y + 1).DefaultIfEmpty(0).Max();
        InventoryHeight(inventory) = Math.Max(inventory.GetHeight(), rows);
        TombstoneInventories.Add(inventory);
    }

    internal static void RouteTombstoneItemsDirectly(Inventory from, Player? player)
    {
        if (!TombstoneInventories.Contains(from)) return;
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
            TryRouteSingleTombstoneItem(from, item, player);
    }

    /// <summary>Moves a marked item from a registered grave into its sheet slot when that slot is free.</summary>
    internal static bool TryRouteSingleTombstoneItem(Inventory from, ItemDrop.ItemData item, Player? player)
    {
        if (player == null || !TombstoneInventories.Contains(from) || !item.m_customData.TryGetValue(SheetSlotKey, out string slotName))
            return false;
        int slot = Array.IndexOf(SlotNames, slotName);
        Inventory sheet = GetSheet(player);
        int x = slot % SheetSize, y = slot / SheetSize;
        if (slot < 0 || sheet.GetItemAt(x, y) != null || !sheet.MoveItemToThis(from, item, 1, x, y)) return false;
        item.m_customData.Remove(SheetSlotKey);
        return true;
    }

    /// <summary>Lets the local player's item lookups, such as the upgrade list, see the items on the sheet.</summary>
    internal static void AddSheetUpgradeItems(Inventory inventory, string name, List<ItemDrop.ItemData> items)
    {
        Player player = Player.m_localPlayer;
        if (player != null && inventory == player.GetInventory())
            GetSheet(player).GetAllItems(name, items);
    }
}

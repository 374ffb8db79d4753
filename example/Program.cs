// Plays the host's part: loads the plug-in, sets up a world and a player, puts the items named on the
// command line on the sheet (Slot=ItemName) or in the inventory (ItemName), lets the player die and
// loot the grave, and prints where every item is.
using System.Reflection;
using BepInEx;
using EquipmentSheet;
using UnityEngine;

GameObject manager = new GameObject("BepInEx_Manager");
foreach (Type type in typeof(EquipmentSheetPlugin).Assembly.GetTypes().Where(type => type.IsDefined(typeof(BepInPlugin))))
    manager.AddComponent(type);

new GameObject("World", typeof(ZoneSystem));
Player player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
InventoryGui gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
gui.Show(null);
Inventory sheet = gui.transform.Find("root/EquipmentSheetPanel/EquipmentSheetGridRoot").GetComponent<InventoryGrid>().GetInventory();

foreach (string arg in args)
{
    string[] parts = arg.Split('=');
    ItemDrop.ItemData item = new ItemDrop.ItemData { m_shared = { m_name = parts[^1] } };
    player.GetInventory().AddItem(item);
    int slot = Array.IndexOf(EquipmentSheetPlugin.SlotNames, parts[0]);
    if (parts.Length == 2 && !sheet.MoveItemToThis(player.GetInventory(), item, 1, slot % EquipmentSheetPlugin.SheetSize, slot / EquipmentSheetPlugin.SheetSize))
        Console.WriteLine("No free sheet slot " + parts[0] + " for " + parts[1]);
}

player.OnDeath();
Print("Grave", player.m_lastTombStone?.GetComponent<Container>().GetInventory());
player.m_lastTombStone?.Interact(player, false, false);
Print("Inventory", player.GetInventory());
Print("Sheet", sheet);

static void Print(string title, Inventory? inventory)
{
    Console.WriteLine(title + ":");
    foreach (ItemDrop.ItemData item in inventory?.GetAllItems() ?? new List<ItemDrop.ItemData>())
    {
        string mark = item.m_customData.TryGetValue(EquipmentSheetPlugin.SheetSlotKey, out string slot) ? " [" + slot + "]" : "";
        Console.WriteLine($"  {item.m_shared.m_name} at ({item.m_gridPos.x}, {item.m_gridPos.y}){mark}");
    }
}

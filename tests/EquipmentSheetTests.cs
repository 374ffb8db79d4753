/*
 * Drives the equipment-sheet plug-in through the game classes and checks where items end up and
 * which marks they carry. A static constructor loads the plug-in once, NewPlayer builds a fresh
 * world and player, and Give fills the inventory and drags items onto the sheet that GetSheet
 * returns. The world and player become the ones the static ZoneSystem.instance and
 * Player.m_localPlayer return, and the game methods the tests call read them from there. Each test
 * follows one game path: opening the inventory screen, dying, looting the grave, moving single
 * items, or looking items up by name.
 */
using EquipmentSheet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class EquipmentSheetTests
{
    // The plug-in is loaded once, as the mod loader does, so its patches are applied once.
    static EquipmentSheetTests() => new GameObject("BepInEx_Manager", typeof(EquipmentSheetPlugin));

    /// <summary>
    /// Every call makes a new World and Player, and their Awake methods make them the ones
    /// ZoneSystem.instance and Player.m_localPlayer return from then on.
    /// </summary>
    private static Player NewPlayer(params GlobalKeys[] keys)
    {
        new GameObject("World", typeof(ZoneSystem));
        // Keys go in only after the world exists, because SetGlobalKey is called through
        // ZoneSystem.instance, which the World's Awake has just set.
        foreach (GlobalKeys key in keys) ZoneSystem.instance.SetGlobalKey(key);
        return new GameObject("Player", typeof(Player)).GetComponent<Player>();
    }

    /// <summary>Picks the item up into the inventory and, with a slot, drags it onto the sheet.</summary>
    private static ItemDrop.ItemData Give(Player player, string name, string? slot = null)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_shared = { m_name = name } };
        player.GetInventory().AddItem(item);
        // The slot's index in SlotNames gives its sheet cell row by row, with x = index %
        // SheetSize and y = index / SheetSize, so the first name lands at (0, 0); for a null slot
        // IndexOf gives -1, which goes unused because the drag only runs when a slot is named.
        int index = Array.IndexOf(EquipmentSheetPlugin.SlotNames, slot);
        // The drag must succeed; on a taken cell it fails and the item goes back to its inventory
        // slot.
        if (slot != null) Assert.True(Sheet(player).MoveItemToThis(player.GetInventory(), item, 1, index % EquipmentSheetPlugin.SheetSize, index / EquipmentSheetPlugin.SheetSize));
        return item;
    }

    private static Inventory Sheet(Player player) => EquipmentSheetPlugin.GetSheet(player);

    /// <summary>
    /// Throws when the last death made no grave, so tests that expect none check m_lastTombStone
    /// for null instead.
    /// </summary>
    private static Inventory Grave(Player player) => player.m_lastTombStone.GetComponent<Container>().GetInventory();

    [Fact]
    public void InventoryScreenGetsTheStyledSheetPanelBoundToTheSheet()
    {
        Player player = NewPlayer();
        InventoryGui gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
        // Show makes no use of its argument; the screen was already built by the GUI's Awake when
        // the component was added, and the player must exist first because Show reads
        // Player.m_localPlayer.
        gui.Show(null);

        Transform panel = gui.transform.Find("root/EquipmentSheetPanel");
        // Assert.Same requires the panel's grid to hold this player's very sheet object, not an
        // equal copy.
        Assert.Same(Sheet(player), panel.Find("EquipmentSheetGridRoot").GetComponent<InventoryGrid>().GetInventory());
        Sprite slotSprite = gui.m_playerGrid.m_elementPrefab.GetComponent<Image>().sprite;
        Image[] frames = panel.GetComponentsInChildren<Image>(true).Where(image => image.name.EndsWith("_Frame")).ToArray();
        Assert.Equal(9, frames.Length);
        // Every frame must hold the exact sprite object of the player grid's slot prefab, compared
        // by reference.
        Assert.All(frames, frame => Assert.Same(slotSprite, frame.sprite));
        Assert.Contains(panel.GetComponentsInChildren<TMP_Text>(true), text => text.text == "EQUIPMENT");
        // The Text labels come back in SlotNames order; each must be disabled and have exactly one
        // TMP_Text on its own object or below it, showing the same words.
        Text[] labels = panel.GetComponentsInChildren<Text>(true);
        Assert.Equal(EquipmentSheetPlugin.SlotNames, labels.Select(label => label.text));
        Assert.All(labels, label =>
        {
            Assert.False(label.enabled);
            Assert.Equal(label.text, Assert.Single(label.GetComponentsInChildren<TMP_Text>(true)).text);
        });
    }

    [Fact]
    public void DeathCarriesTheSheetIntoTheGraveBelowTheInventory()
    {
        Player player = NewPlayer();
        ItemDrop.ItemData wood = Give(player, "Wood");
        ItemDrop.ItemData helmet = Give(player, "HelmetBronze", "Helmet");
        ItemDrop.ItemData shield = Give(player, "ShieldWood", "Shield");

        player.OnDeath();

        // The grave lists the inventory's items first and the sheet's after them.
        Assert.Equal(new[] { wood, helmet, shield }, Grave(player).GetAllItems());
        Assert.Equal(new Vector2i(0, 0), wood.m_gridPos);
        // Wood keeps its cell, while sheet items move down by the inventory's height of 4 rows:
        // the helmet from sheet (0, 0) sits at (0, 4), and the shield at (1, 6) came from sheet
        // (1, 2).
        Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
        Assert.Equal(new Vector2i(1, 6), shield.m_gridPos);
        // Each sheet item carries its slot name under SheetSlotKey in the grave, the mark that
        // looting later routes by.
        Assert.Equal("Helmet", helmet.m_customData[EquipmentSheetPlugin.SheetSlotKey]);
        Assert.Equal("Shield", shield.m_customData[EquipmentSheetPlugin.SheetSlotKey]);
        Assert.Equal(0, Sheet(player).NrOfItems());
        Assert.Equal(0, player.GetInventory().NrOfItems());
    }

    [Fact]
    public void WorldKeysProtectionAndAnEmptyInventoryDecideWhatTheGraveTakes()
    {
        // Each player has a helmet on the sheet and, but for the last, wood in the inventory.
        Player Die(bool withWood, bool protectedByOtherMod, params GlobalKeys[] keys)
        {
            Player player = NewPlayer(keys);
            if (withWood) Give(player, "Wood");
            Give(player, "HelmetBronze", "Helmet");
            if (protectedByOtherMod) player.m_customData[EquipmentSheetPlugin.ExternalDeathProtectionKey] = "";
            player.OnDeath();
            return player;
        }

        // With the GlobalKeys value 23 set, which is neither named key, the grave takes only the
        // wood and the helmet stays on the sheet, unlike the death test with no keys, where the
        // sheet goes into the grave.
        Player vanilla = Die(true, false, (GlobalKeys)23);
        Assert.Equal(new[] { "Wood" }, Grave(vanilla).GetAllItems().Select(item => item.m_shared.m_name));
        Assert.Equal(1, Sheet(vanilla).NrOfItems());

        Player protectedPlayer = Die(true, true);
        // The protection key leaves no grave and keeps the sheet, and the key itself is gone from
        // the player's custom data afterwards.
        Assert.Null(protectedPlayer.m_lastTombStone);
        Assert.Empty(protectedPlayer.m_customData);
        Assert.Equal(1, Sheet(protectedPlayer).NrOfItems());

        Player keepEquip = Die(true, false, GlobalKeys.DeathKeepEquip);
        // DeathKeepEquip gives the same outcome as the key 23 case: wood in the grave, helmet
        // still on the sheet.
        Assert.Equal(new[] { "Wood" }, Grave(keepEquip).GetAllItems().Select(item => item.m_shared.m_name));
        Assert.Equal(1, Sheet(keepEquip).NrOfItems());

        Player deleteItems = Die(true, false, GlobalKeys.DeathDeleteItems);
        // DeathDeleteItems empties the sheet without putting the helmet into the grave.
        Assert.Equal(new[] { "Wood" }, Grave(deleteItems).GetAllItems().Select(item => item.m_shared.m_name));
        Assert.Equal(0, Sheet(deleteItems).NrOfItems());

        Player emptyInventory = Die(false, false);
        // With only the helmet on the sheet and nothing in the inventory, no grave is made and the
        // helmet stays on the sheet.
        Assert.Null(emptyInventory.m_lastTombStone);
        Assert.Equal(1, Sheet(emptyInventory).NrOfItems());
    }

    [Fact]
    public void LootingTheGravePutsSheetItemsBackInTheirSlots()
    {
        Player player = NewPlayer();
        ItemDrop.ItemData wood = Give(player, "Wood");
        ItemDrop.ItemData helmet = Give(player, "HelmetBronze", "Helmet");
        player.OnDeath();

        // Taking all from the grave sends the marked helmet back to sheet cell (0, 0) and clears
        // its mark, while the wood goes into the inventory.
        player.m_lastTombStone.Interact(player, false, false);

        Assert.Same(helmet, Sheet(player).GetItemAt(0, 0));
        Assert.Empty(helmet.m_customData);
        Assert.Equal(new[] { wood }, player.GetInventory().GetAllItems());
        Assert.Equal(0, Grave(player).NrOfItems());
    }

    [Fact]
    public void OnlyMarkedItemsFromARegisteredGraveWithTheirSlotFreeAreRouted()
    {
        Player player = NewPlayer();
        Give(player, "Wood");
        ItemDrop.ItemData helmet = Give(player, "HelmetBronze", "Helmet");
        player.OnDeath();
        // The inventory is empty after death, so the iron helmet first lands at (0, 0) and is then
        // dragged into the Helmet slot.
        ItemDrop.ItemData ironHelmet = Give(player, "HelmetIron", "Helmet");
        // The Helmet slot is taken, so the looted helmet goes into the inventory with its mark.
        player.m_lastTombStone.Interact(player, false, false);
        // Looting puts the wood at (0, 0) first; the helmet, kept from its taken slot, then gets
        // the next free cell row by row, (1, 0).
        Assert.Same(helmet, player.GetInventory().GetItemAt(1, 0));
        Inventory grave = Grave(player);

        // Moved back into the registered grave and out again one at a time: the inventory while the
        // slot is taken, the slot once it is free.
        Assert.True(grave.MoveItemToThis(player.GetInventory(), helmet, 1, 0, 0));
        // With the slot still taken, the helmet lands where it was dragged, at (3, 0).
        Assert.True(player.GetInventory().MoveItemToThis(grave, helmet, 1, 3, 0));
        Assert.Equal(new Vector2i(3, 0), helmet.m_gridPos);
        // Freeing the slot by hand lets the same drag as before route the helmet onto the sheet
        // instead of to (3, 0).
        Sheet(player).RemoveItem(ironHelmet);
        Assert.True(grave.MoveItemToThis(player.GetInventory(), helmet, 1, 0, 0));
        Assert.True(player.GetInventory().MoveItemToThis(grave, helmet, 1, 3, 0));
        Assert.Same(helmet, Sheet(player).GetItemAt(0, 0));
        Assert.Empty(helmet.m_customData);

        // A marked item in a container that is no registered grave is not routed.
        Inventory chest = new GameObject("Chest", typeof(Container)).GetComponent<Container>().GetInventory();
        ItemDrop.ItemData marked = new ItemDrop.ItemData { m_customData = { [EquipmentSheetPlugin.SheetSlotKey] = "Chest" } };
        chest.AddItem(marked);
        player.GetInventory().MoveAll(chest);
        Assert.Contains(marked, player.GetInventory().GetAllItems());
        // The one sheet item is the helmet routed earlier, so the chest's marked item never
        // reached the sheet.
        Assert.Equal(1, Sheet(player).NrOfItems());
    }

    [Fact]
    public void ItemLookupsOnThePlayersInventoryIncludeTheSheet()
    {
        Player player = NewPlayer();
        ItemDrop.ItemData helmet = Give(player, "HelmetBronze", "Helmet");

        List<ItemDrop.ItemData> found = new();
        // The helmet now sits only on the sheet, yet the name lookup on the player's inventory
        // still finds it.
        player.GetInventory().GetAllItems("HelmetBronze", found);
        Assert.Equal(new[] { helmet }, found);

        List<ItemDrop.ItemData> elsewhere = new();
        // An unrelated inventory of the same 8 by 4 size finds nothing, so the extra result comes
        // only through the player's inventory.
        new Inventory(8, 4).GetAllItems("HelmetBronze", elsewhere);
        Assert.Empty(elsewhere);
    }
}

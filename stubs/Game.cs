// Stand-in for the game's own classes that the plug-in calls: the world's keys, the player, items and
// inventories, graves and containers, and the inventory screen. Each does the plain part the game
// does; methods that Harmony patches are kept from being inlined.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public record struct Vector2i(int x, int y);

public enum GlobalKeys { DeathKeepEquip, DeathDeleteItems }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new();

    private void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new();
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new();

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class Inventory(int width, int height)
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private int m_width = width;
    private int m_height = height;

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos == new Vector2i(x, y));
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return true;
    }

    /// <summary>Puts the item in the first free slot, row by row.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (AddItem(item, x, y)) return true;
        return false;
    }

    /// <summary>Drag and drop: the item moves to (x, y) if that slot is free, else stays where it was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        Vector2i from = item.m_gridPos;
        fromInventory.RemoveItem(item);
        if (AddItem(item, x, y)) return true;
        fromInventory.AddItem(item, from.x, from.y);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
            if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        foreach (ItemDrop.ItemData item in original.GetAllItems().ToList())
            if (AddItem(item, item.m_gridPos.x, item.m_gridPos.y)) original.RemoveItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItems(string name, List<ItemDrop.ItemData> items) => items.AddRange(m_inventory.Where(item => item.m_shared.m_name == name));
}

public class Humanoid : MonoBehaviour
{
    protected readonly Inventory m_inventory = new(8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new();

    /// <summary>The grave that this player's last death made, if any.</summary>
    public TombStone m_lastTombStone;

    private void Awake() => m_localPlayer = this;

    public void OnDeath() => CreateTombStone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        m_lastTombStone = new GameObject("Player_tombstone", typeof(Container), typeof(TombStone)).GetComponent<TombStone>();
        m_lastTombStone.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
    }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new(8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class TombStone : MonoBehaviour
{
    private Container m_container;

    private void Awake() => m_container = GetComponent<Container>();

    /// <summary>The owner takes all: the grave's items move into the character's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        character.GetInventory().MoveAll(m_container.GetInventory());
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    private Inventory m_inventory;

    /// <summary>
    /// Only the inventory is recorded here, and the player and dragged item are ignored, whereas
    /// the game's grid builds and refreshes its slot elements from the inventory.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => m_inventory = inventory;

    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;

    /// <summary>
    /// Builds what the game's screen holds: the player's frame and inset, texts in the game's fonts,
    /// a separator, and the player grid with its slot element.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Transform root = CreateChild("root", transform).transform;
        m_player = (RectTransform)CreateChild("Player", root).transform;
        CreateChild("Bkg", m_player, typeof(Image)).GetComponent<Image>().sprite = new Sprite { name = "inventory_frame" };
        CreateChild("sunken", m_player, typeof(Image)).GetComponent<Image>().sprite = new Sprite { name = "inventory_sunken" };
        CreateChild("Separator", root, typeof(Image)).GetComponent<Image>().sprite = new Sprite { name = "panel_separator" };
        CreateChild("Title", root, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().font = new TMP_FontAsset { name = "Valheim-Norsebold" };
        CreateChild("Weight", m_player, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().font = new TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
        m_playerGrid = CreateChild("PlayerGrid", m_player, typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_playerGrid.m_elementPrefab = new GameObject("InventoryElement", typeof(RectTransform), typeof(Image));
        m_playerGrid.m_elementPrefab.GetComponent<Image>().sprite = new Sprite { name = "inventory_slot" };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container) => m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);

    private static GameObject CreateChild(string name, Transform parent, params Type[] components)
    {
        GameObject child = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        child.transform.SetParent(parent, false);
        return child;
    }
}

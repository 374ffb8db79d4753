using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EquipmentSheet;

/// <summary>
/// Adds the sheet's panel under the inventory screen's root; default priority, so the native skin's
/// Priority.Last postfix styles it afterwards.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class InventoryGuiAwakeEquipmentSheetPanelPatch
{
    // Three 64 px cells with 4 px between them fill the grid root's 200 px.
    private const float CellSize = 64f;
    private const float CellStep = 68f;

    private static void Postfix(InventoryGui __instance)
    {
        GameObject panel = CreateChild("EquipmentSheetPanel", __instance.transform.Find("root"), typeof(Image));
        GameObject gridRoot = CreateChild("EquipmentSheetGridRoot", panel.transform, typeof(InventoryGrid));
        gridRoot.GetComponent<InventoryGrid>().m_elementPrefab = __instance.m_playerGrid.m_elementPrefab;
        for (int slot = 0; slot < EquipmentSheetPlugin.SlotNames.Length; slot++)
        {
            string slotName = EquipmentSheetPlugin.SlotNames[slot];
            GameObject frame = CreateChild("EquipmentSheet_" + slotName + "_Frame", gridRoot.transform, typeof(Image));
            RectTransform rect = (RectTransform)frame.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(slot % EquipmentSheetPlugin.SheetSize * CellStep, -(slot / EquipmentSheetPlugin.SheetSize) * CellStep);
            rect.sizeDelta = new Vector2(CellSize, CellSize);
            CreateChild("EquipmentSheet_" + slotName + "_Label", frame.transform, typeof(Text)).GetComponent<Text>().text = slotName;
        }
    }

    private static GameObject CreateChild(string name, Transform parent, Type component)
    {
        GameObject child = new GameObject(name, typeof(RectTransform), component);
        child.transform.SetParent(parent, false);
        return child;
    }
}

/// <summary>Binds the panel's grid to the local player's sheet each time the screen is shown.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class InventoryGuiShowEquipmentSheetPanelPatch
{
    private static void Postfix(InventoryGui __instance)
    {
        Player player = Player.m_localPlayer;
        Transform gridRoot = __instance.transform.Find("root/EquipmentSheetPanel/EquipmentSheetGridRoot");
        if (player != null && gridRoot != null)
            gridRoot.GetComponent<InventoryGrid>().UpdateInventory(EquipmentSheetPlugin.GetSheet(player), player, null);
    }
}

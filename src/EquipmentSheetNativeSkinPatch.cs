/*
 * Applies the native skin to each InventoryGui right after its Awake method runs, through a
 * Harmony postfix.
 */
using HarmonyLib;

namespace EquipmentSheet
{
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class EquipmentSheetNativeSkinPatch
    {
        /// <summary>
        /// Priority.Last runs this after other Awake postfixes, so the skin is applied on top of
        /// their changes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance)
        {
            EquipmentSheetNativeSkin.Apply(__instance);
        }
    }
}

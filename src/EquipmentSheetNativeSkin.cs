/*
 * Restyles an equipment panel that already sits under an InventoryGui so that it borrows the
 * inventory's own look. Apply works in one pass, in this order: it copies sprites and materials
 * from the player frame, the sunken inset and the grid slot prefab, then adds a title, two
 * separators and TextMeshPro copies of the legacy Text labels. The private helpers search the gui
 * hierarchy for fonts and sprites by name, create Image objects, copy Image style and set layers.
 * A static field remembers the styled gui so that repeated calls do not add the same objects
 * again.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EquipmentSheet
{
    internal static class EquipmentSheetNativeSkin
    {
        /// <summary>
        /// Holds the gui that last passed every early check in Apply. A call with that same gui
        /// returns at once, which stops a second inset, title, separators and label set from being
        /// added, while a different gui instance is styled anew.
        /// </summary>
        private static InventoryGui? _appliedGui;

        internal static void Apply(InventoryGui gui)
        {
            // m_player is dereferenced below for the "Bkg" and "sunken" lookups, so a null value
            // has to stop the call here.
            if (gui == null || gui == _appliedGui || gui.m_player == null) return;

            // The font is looked up before anything is marked or changed, so if the gui holds no
            // TMP text with a font, _appliedGui stays unset and a later call can try again.
            TMP_FontAsset nativeFont = FindAnyNativeFont(gui);
            if (nativeFont == null) return;

            Transform panelTransform = gui.transform.Find("root/EquipmentSheetPanel");
            if (panelTransform == null)
            {
                Debug.LogWarning("[EquipmentSheet] Native skin: EquipmentSheetPanel not found.");
                return;
            }

            // The gui is marked before any styling, so if a later step throws, later calls with
            // this gui still return early and do not retry.
            _appliedGui = gui;
            // Copies the gui root's layer onto the panel and onto every child that exists right
            // now; objects created later need their own call.
            SetLayerRecursively(panelTransform.gameObject, gui.gameObject.layer);

            // The size fits the grid placed below: 12 + 200 + 12 = 224 wide, and 44 from the top
            // plus 200 of grid leaves 20 at the bottom of 264.
            if (panelTransform is RectTransform panelRect)
                panelRect.sizeDelta = new Vector2(224f, 264f);

            // Use the player's native frame plus the native sunken inset behind it.
            Image panelImage = panelTransform.GetComponent<Image>();
            Transform nativeFrame = gui.m_player.Find("Bkg");
            if (panelImage != null && nativeFrame != null)
            {
                Image source = nativeFrame.GetComponent<Image>();
                if (source != null)
                {
                    CopyImageStyle(source, panelImage);
                    // The colour is reset to white so the copied sprite is not tinted, and the
                    // panel stays a raycast target so it catches pointer events.
                    panelImage.color = Color.white;
                    panelImage.raycastTarget = true;
                    Debug.Log("[EquipmentSheet] Native frame: " + (source.sprite != null ? source.sprite.name : "none"));
                }
            }

            Transform gridRoot = panelTransform.Find("EquipmentSheetGridRoot");
            if (gridRoot != null && gridRoot is RectTransform gridRect)
            {
                // With top-left anchors and a top-left pivot, the anchored position is measured
                // from the panel's top-left corner: 12 right and 44 down.
                gridRect.anchorMin = new Vector2(0f, 1f);
                gridRect.anchorMax = new Vector2(0f, 1f);
                gridRect.pivot = new Vector2(0f, 1f);
                gridRect.anchoredPosition = new Vector2(12f, -44f);
                gridRect.sizeDelta = new Vector2(200f, 200f);
            }

            Transform sunken = gui.m_player.Find("sunken");
            if (sunken != null)
            {
                Image sunkenImage = sunken.GetComponent<Image>();
                if (sunkenImage != null)
                {
                    // The inset frames the grid with a margin: left 8 against 12, right 216
                    // against 212, top 38 against 44, bottom 256 against 244.
                    GameObject insetObject = CreateImage("EquipmentSheet_NativeInset", panelTransform);
                    RectTransform insetRect = insetObject.GetComponent<RectTransform>();
                    insetRect.anchorMin = new Vector2(0f, 1f);
                    insetRect.anchorMax = new Vector2(0f, 1f);
                    insetRect.pivot = new Vector2(0f, 1f);
                    insetRect.anchoredPosition = new Vector2(8f, -38f);
                    insetRect.sizeDelta = new Vector2(208f, 218f);

                    Image insetImage = insetObject.GetComponent<Image>();
                    CopyImageStyle(sunkenImage, insetImage);
                    insetImage.color = new Color(1f, 1f, 1f, 0.72f);
                    insetImage.raycastTarget = false;
                    // Moving it to the first sibling draws it behind the grid and the other
                    // children, and turning raycast off keeps it from blocking clicks.
                    insetObject.transform.SetAsFirstSibling();
                }
            }

            Image nativeSlot = null;
            if (gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null)
                nativeSlot = gui.m_playerGrid.m_elementPrefab.GetComponent<Image>();

            if (nativeSlot != null)
            {
                // Inactive children are included. Only names that start with "EquipmentSheet_" and
                // end with "_Frame" get the slot style, so the inset created above, also
                // "EquipmentSheet_"-prefixed, is skipped.
                Image[] cellImages = panelTransform.GetComponentsInChildren<Image>(true);
                foreach (Image cellImage in cellImages)
                {
                    if (cellImage == null) continue;
                    if (!cellImage.name.StartsWith("EquipmentSheet_", StringComparison.Ordinal)) continue;
                    if (!cellImage.name.EndsWith("_Frame", StringComparison.Ordinal)) continue;

                    CopyImageStyle(nativeSlot, cellImage);
                    cellImage.color = new Color(0.31f, 0.23f, 0.215f, 1f);
                    cellImage.raycastTarget = false;

                    // An Outline already on the frame is reused rather than a second one being
                    // added.
                    Outline outline = cellImage.GetComponent<Outline>();
                    if (outline == null) outline = cellImage.gameObject.AddComponent<Outline>();
                    outline.effectColor = new Color(0.115f, 0.065f, 0.04f, 0.98f);
                    outline.effectDistance = new Vector2(2f, -2f);
                    outline.useGraphicAlpha = false;
                }

                Debug.Log("[EquipmentSheet] Native slots: " + (nativeSlot.sprite != null ? nativeSlot.sprite.name : "none"));
            }

            // Native title/labels.
            TMP_FontAsset titleFont = FindFont(gui, "Valheim-Norsebold");
            TMP_FontAsset labelFont = FindFont(gui, "Valheim-AveriaSansLibre");

            // The object stays inactive while its components are added, parented and configured,
            // and it is activated only once text, font and layout are set.
            GameObject titleObject = new GameObject("EquipmentSheet_NativeTitle", typeof(RectTransform));
            titleObject.SetActive(false);
            titleObject.AddComponent<CanvasRenderer>();
            titleObject.AddComponent<TextMeshProUGUI>();
            titleObject.transform.SetParent(panelTransform, false);
            SetLayerRecursively(titleObject, gui.gameObject.layer);
            RectTransform titleRect = titleObject.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(0f, 1f);
            // A centre pivot at x 112 places the title at half of the 224 panel width; y -19
            // centres a 30-high box spanning 4 to 34 below the top.
            titleRect.pivot = new Vector2(0.5f, 0.5f);
            titleRect.anchoredPosition = new Vector2(112f, -19f);
            titleRect.sizeDelta = new Vector2(190f, 30f);
            TextMeshProUGUI title = titleObject.GetComponent<TextMeshProUGUI>();
            title.text = "EQUIPMENT";
            // The title prefers the named title font, then the label font, then the first font
            // found.
            title.font = titleFont != null ? titleFont : (labelFont != null ? labelFont : nativeFont);
            title.fontSize = 25f;
            title.alignment = TextAlignmentOptions.Center;
            title.color = new Color(1f, 0.718f, 0.36f, 1f);
            title.raycastTarget = false;
            titleObject.SetActive(true);
            Shadow titleShadow = titleObject.AddComponent<Shadow>();
            titleShadow.effectColor = new Color(0f, 0f, 0f, 0.78f);
            titleShadow.effectDistance = new Vector2(2f, -2f);

            // Separators copied from vanilla.
            Image separator = FindImageBySprite(gui, "panel_separator");
            if (separator != null)
            {
                // One separator sits at -36, between the title and the grid that starts at -44;
                // the other sits at -178. Each is 188 wide centred on 112, spanning 18 to 206.
                CreateSeparator(panelTransform, separator, new Vector2(112f, -36f), new Vector2(188f, 2f));
                CreateSeparator(panelTransform, separator, new Vector2(112f, -178f), new Vector2(188f, 2f));
            }

            // Each legacy Text whose name ends in "_Label" gets a TMP child stretched over its
            // whole rect.
            Text[] labels = panelTransform.GetComponentsInChildren<Text>(true);
            foreach (Text label in labels)
            {
                if (label == null) continue;
                if (!label.name.EndsWith("_Label", StringComparison.Ordinal)) continue;

                // The text is copied once, so a later change to label.text is not mirrored in the
                // TMP copy.
                string value = label.text;
                GameObject labelObject = new GameObject("NativeLabel", typeof(RectTransform));
                labelObject.SetActive(false);
                labelObject.AddComponent<CanvasRenderer>();
                labelObject.AddComponent<TextMeshProUGUI>();
                labelObject.transform.SetParent(label.transform, false);
                SetLayerRecursively(labelObject, gui.gameObject.layer);
                RectTransform rect = labelObject.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                TextMeshProUGUI tmp = labelObject.GetComponent<TextMeshProUGUI>();
                tmp.text = value;
                tmp.font = labelFont != null ? labelFont : (titleFont != null ? titleFont : nativeFont);
                tmp.fontSize = 11f;
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.color = new Color(0.86f, 0.72f, 0.48f, 0.82f);
                tmp.raycastTarget = false;
                labelObject.SetActive(true);
                Shadow labelShadow = labelObject.AddComponent<Shadow>();
                labelShadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
                labelShadow.effectDistance = new Vector2(1f, -1f);
                // The original is disabled rather than destroyed: it stays in the hierarchy and
                // keeps its rect but no longer draws.
                label.enabled = false;
            }

            Debug.Log("[EquipmentSheet] Native Valheim skin applied.");
        }

        /// <summary>
        /// The rect is anchored top-left with a centre pivot, so position gives the separator's
        /// centre measured from the parent's top-left corner.
        /// </summary>
        private static void CreateSeparator(Transform parent, Image source, Vector2 position, Vector2 size)
        {
            GameObject separatorObject = CreateImage("EquipmentSheet_NativeSeparator", parent);
            RectTransform rect = separatorObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = separatorObject.GetComponent<Image>();
            CopyImageStyle(source, image);
            image.color = Color.white;
            image.raycastTarget = false;
        }

        private static GameObject CreateImage(string name, Transform parent)
        {
            // Passing false to SetParent keeps the new object's local position, rotation and scale
            // instead of preserving its world values.
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        /// <summary>
        /// Only sprite, slicing and material settings are copied; colour and raycastTarget are left
        /// to the caller, and every caller in this class sets both right after.
        /// </summary>
        private static void CopyImageStyle(Image source, Image destination)
        {
            destination.sprite = source.sprite;
            destination.overrideSprite = source.overrideSprite;
            destination.type = source.type;
            destination.preserveAspect = source.preserveAspect;
            destination.fillCenter = source.fillCenter;
            destination.material = source.material;
            destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }

        private static TMP_FontAsset FindAnyNativeFont(InventoryGui gui)
        {
            // Returns the font of the first TMP_Text in hierarchy order that has one, inactive
            // objects included; with none, the result is null.
            TMP_Text[] all = gui.GetComponentsInChildren<TMP_Text>(true);
            foreach (TMP_Text item in all)
                if (item != null && item.font != null) return item.font;
            return null;
        }

        private static TMP_FontAsset FindFont(InventoryGui gui, string fontName)
        {
            // Makes two passes: the first looks for an exact ordinal font name match, the second
            // takes any font. The result is null only when no TMP_Text in the gui has a font.
            TMP_Text[] all = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].font != null && string.Equals(all[i].font.name, fontName, StringComparison.Ordinal))
                    return all[i].font;
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].font != null) return all[i].font;
            return null;
        }

        private static Image FindImageBySprite(InventoryGui gui, string spriteName)
        {
            Image[] images = gui.GetComponentsInChildren<Image>(true);
            foreach (Image image in images)
                if (image != null && image.sprite != null && string.Equals(image.sprite.name, spriteName, StringComparison.Ordinal))
                    return image;
            return null;
        }

        private static void SetLayerRecursively(GameObject root, int layer)
        {
            // Works depth-first from the root, setting the root and then each descendant that
            // exists at the time of the call.
            root.layer = layer;
            Transform transform = root.transform;
            for (int i = 0; i < transform.childCount; i++)
                SetLayerRecursively(transform.GetChild(i).gameObject, layer);
        }
    }
}

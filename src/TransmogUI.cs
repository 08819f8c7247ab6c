/*
 * Builds and runs a Jotunn wood-panel menu with one icon tile per entry in Transmog.TransmogItems,
 * some of which also get a hide checkbox. Awake builds the menu only in the "main" scene.
 * BuildMenu lays out the tiles, stores each tile's Image and Toggle in ItemGrid, then refreshes
 * them and hides the panel. UpdateItemGrid copies the current transmog state back into the tiles.
 * Clicking a tile's icon calls Transmog.ResetTransmog, and ticking a checkbox calls
 * Transmog.UpdateTransmog, so state flows out through listeners and returns through
 * UpdateItemGrid.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Transmog
{
    public class TransmogUI
    {
        /// <summary>
        /// Maps config anchor names to normalized anchor points. Configs.PanelAnchor.Value must be
        /// one of these keys, or the lookups in BuildMenu throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, Vector2> Anchors = new Dictionary<string, Vector2>
        {
            { "Upper-left", new Vector2(0f, 1f) },
            { "Upper-mid", new Vector2(0.5f, 1f) },
            { "Upper-right", new Vector2(1f, 1f) },
            { "Middle-left", new Vector2(0f, 0.5f) },
            { "Middle-center", new Vector2(0.5f, 0.5f) },
            { "Middle-right", new Vector2(1f, 0.5f) },
            { "Lower-left", new Vector2(0f, 0f) },
            { "Lower-center", new Vector2(0.5f, 0f) },
            { "Lower-right", new Vector2(1f, 0f) }
        };

        /// <summary>
        /// Stays null until BuildMenu runs and is replaced on every build. Its keys match
        /// Transmog.TransmogItems at build time.
        /// </summary>
        private static Dictionary<ItemCategory, ItemGridProperties> ItemGrid;

        /// <summary>
        /// Pairs a tile's icon Image with its hide checkbox. Toggle is null for categories that get
        /// no checkbox.
        /// </summary>
        public class ItemGridProperties
        {
            public Image Image;
            public Toggle Toggle;

            public ItemGridProperties(Image image, Toggle toggle)
            {
                Image = image;
                Toggle = toggle;
            }
        }

        /// <summary>
        /// Fallback sprite used whenever an item icon cannot be resolved. BuildMenu sets it from
        /// the wisp prefab.
        /// </summary>
        public static Sprite DefaultItemIcon;

        /// <summary>
        /// Root of the menu; it is null before the first build, so the open and close paths check
        /// for that.
        /// </summary>
        public static GameObject Panel;

        /// <summary>
        /// The menu is built only when the custom GUI's scene is "main"; in other scenes Panel
        /// stays as it was.
        /// </summary>
        public static void Awake()
        {
            if (GUIManager.CustomGUIBack.scene.name != "main")
            {
                return;
            }

            BuildMenu();
        }

        /// <summary>
        /// Leaves the panel closed while EnableTransmog is off, so ToggleMenu cannot open it
        /// either.
        /// </summary>
        public static void OpenMenu()
        {
            if (!Configs.EnableTransmog.Value)
            {
                return;
            }

            Panel?.SetActive(true);
        }

        public static void CloseMenu()
        {
            Panel?.SetActive(false);
        }

        public static void ToggleMenu()
        {
            if (Panel == null)
            {
                return;
            }

            if (!Panel.activeSelf)
            {
                OpenMenu();
            }
            else
            {
                CloseMenu();
            }
        }

        /// <summary>
        /// Refreshes every tile from Transmog.TransmogItems. A category missing from TransmogItems
        /// since the last build makes the indexer throw.
        /// </summary>
        public static void UpdateItemGrid()
        {
            if (ItemGrid == null)
            {
                return;
            }

            foreach (var entry in ItemGrid)
            {
                TransmogItem transmogItem = Transmog.TransmogItems[entry.Key];

                // Trinkets look up their prefab by the stable hash of ItemName; every other
                // category uses ItemHash.
                entry.Value.Image.sprite = GetItemIcon(transmogItem.ItemType == ItemDrop.ItemData.ItemType.Trinket ? transmogItem.ItemName.GetStableHashCode() : transmogItem.ItemHash, transmogItem.ItemVariant) ?? DefaultItemIcon;

                if (entry.Value.Toggle != null)
                {
                    // The box shows ticked for both Hidden and NeverHide. SetIsOnWithoutNotify
                    // keeps CheckboxToggled from firing and writing the value straight back to
                    // Transmog.
                    entry.Value.Toggle.SetIsOnWithoutNotify(transmogItem.Hidden || transmogItem.NeverHide);
                }
            }
        }

        /// <summary>
        /// Sets the given sprite as it is, with no default fallback. ItemGrid is indexed without a
        /// null check, so this must only run after BuildMenu, and only for a category the grid
        /// holds.
        /// </summary>
        public static void UpdateItemGrid(ItemCategory itemCategory, Sprite sprite)
        {
            ItemGrid[itemCategory].Image.sprite = sprite;

            if (ItemGrid[itemCategory].Toggle != null)
            {
                TransmogItem transmogItem = Transmog.TransmogItems[itemCategory];

                ItemGrid[itemCategory].Toggle.SetIsOnWithoutNotify(transmogItem.Hidden || transmogItem.NeverHide);
            }
        }

        /// <summary>
        /// Resolves the icon through ZNetScene's prefab table, with hash 0 meaning no item. An
        /// out-of-range variant falls back to the first icon. For example, variant 3 with two
        /// icons, or variant -1, both pick index 0. When nothing is found it returns
        /// DefaultItemIcon, which is still the old value while BuildMenu computes the new default.
        /// </summary>
        public static Sprite GetItemIcon(int itemHash, int itemVariant = 0)
        {
            Sprite icon = null;

            if (itemHash != 0)
            {
                GameObject itemObject = ZNetScene.instance.GetPrefab(itemHash);
                if (itemObject != null)
                {
                    ItemDrop itemDrop = itemObject.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        Sprite[] icons = itemDrop.m_itemData.m_shared.m_icons;

                        if (icons.Length > 0)
                        {
                            icon = icons[itemVariant >= 0 && itemVariant < icons.Length ? itemVariant : 0];
                        }
                    }
                }
            }

            return icon ?? DefaultItemIcon;
        }

        /// <summary>
        /// Creates the clickable icon drawn over a tile's background button; clicking it resets
        /// that category's transmog. The image is placed under Panel.
        /// </summary>
        private static Image CreateItemFrame(ItemCategory itemCategory, Sprite sprite, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Color color, float width, float height)
        {
            GameObject imageObj = new GameObject("Image", typeof(RectTransform), typeof(Image));
            RectTransform imageRectTransform = imageObj.GetComponent<RectTransform>();
            imageRectTransform.anchorMin = anchorMin;
            imageRectTransform.anchorMax = anchorMax;
            imageRectTransform.pivot = pivot;
            imageRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            imageRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            Image image = imageObj.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;

            Button itemButton = imageObj.AddComponent<Button>();
            itemButton.onClick.AddListener(() => ResetItem(itemCategory));

            // Passing false keeps the size and anchors relative to the panel. The anchored
            // position is applied after parenting so it is measured in the panel's space.
            imageObj.transform.SetParent(Panel.transform, false);
            imageRectTransform.anchoredPosition = position;
            return image;
        }

        /// <summary>
        /// Rebuilds the whole menu, including the ItemGrid lookup, and leaves the panel hidden.
        /// </summary>
        private static void BuildMenu()
        {
            // Destroys the previous panel so a rebuild does not stack duplicate menus.
            if (Panel != null && Panel.gameObject != null)
            {
                UnityEngine.Object.Destroy(Panel.gameObject);
            }

            DefaultItemIcon = GetItemIcon(Transmog.ItemHashWisp);
            float width = 1008f;
            float height = 740f;
            float padding = 24f;

            // Without weapon transmog the panel shrinks by 240, which is one 240-wide column, and
            // by 384, which is four 96-high rows.
            if (!Configs.EnableWeaponTransmog.Value)
            {
                width -= 240f;
                height -= 384f;
            }

            Panel = GUIManager.Instance.CreateWoodpanel(
                parent: GUIManager.CustomGUIFront.transform,
                anchorMin: Anchors[Configs.PanelAnchor.Value],
                anchorMax: Anchors[Configs.PanelAnchor.Value],
                position: Configs.PanelPosition.Value,
                width: width,
                height: height,
                draggable: true);

            GameObject titleObj = GUIManager.Instance.CreateText(
                text: Transmog.Localization.TryTranslate("$transmog_title"),
                parent: Panel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -padding),
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: 24,
                color: GUIManager.Instance.ValheimOrange,
                outline: true,
                outlineColor: Color.black,
                width: width - padding * 2f,
                height: 100f,
                addContentSizeFitter: false);

            RectTransform titleObjRectTransform = titleObj.GetComponent<RectTransform>();
            // A top pivot makes the title hang down from its position, padding below the panel's
            // top edge.
            titleObjRectTransform.pivot = new Vector2(0.5f, 1f);
            Text titleText = titleObj.GetComponent<Text>();
            titleText.alignment = TextAnchor.UpperCenter;

            GameObject instructionsObj = GUIManager.Instance.CreateText(
                text: Transmog.Localization.TryTranslate("$transmog_instructions"),
                parent: Panel.transform,
                anchorMin: new Vector2(0f, 1f),
                anchorMax: new Vector2(0f, 1f),
                position: new Vector2(padding, padding - 96f),
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 16,
                color: Color.white,
                outline: false,
                outlineColor: Color.black,
                width: width - padding * 2f,
                height: 64f,
                addContentSizeFitter: false);

            RectTransform instructionsObjRectTransform = instructionsObj.GetComponent<RectTransform>();
            instructionsObjRectTransform.pivot = new Vector2(0f, 1f);

            GameObject closeButtonObj = GUIManager.Instance.CreateButton(
                text: "X",
                parent: Panel.transform,
                anchorMin: new Vector2(1f, 1f),
                anchorMax: new Vector2(1f, 1f),
                position: new Vector2(-25f, -25f),
                width: 40f,
                height: 40f);

            Button closeButton = closeButtonObj.GetComponent<Button>();
            closeButton.onClick.AddListener(CloseMenu);

            // Each tile takes a 64x64 icon, and columns are 240 wide (48 times 5), with rows 96
            // high.
            float imageWidth = 64f;
            float imageHeight = 64f;
            float itemWidth = 48f * 5f;
            float itemHeight = 96f;
            // x and y form a layout cursor measured from the top-left corner, with y growing
            // downward and negated when positions are set. The first row starts 164 below the top,
            // clearing the title and instructions.
            float x = padding;
            float y = padding + 140f;

            ItemGrid = new Dictionary<ItemCategory, ItemGridProperties>();

            // Tiles are laid out in the order TransmogItems enumerates.
            foreach (KeyValuePair<ItemCategory, TransmogItem> transmogItem in Transmog.TransmogItems)
            {
                // The empty button serves as the tile's frame, and CreateItemFrame puts the icon
                // image at the same spot on top of it.
                GameObject gridRect = GUIManager.Instance.CreateButton(
                    text: string.Empty,
                    parent: Panel.transform,
                    anchorMin: new Vector2(0f, 1f),
                    anchorMax: new Vector2(0f, 1f),
                    position: new Vector2(x, -y),
                    width: imageWidth,
                    height: imageHeight);

                RectTransform gridRectTransform = gridRect.GetComponent<RectTransform>();
                gridRectTransform.pivot = new Vector2(0f, 1f);

                Image image = CreateItemFrame(
                    itemCategory: transmogItem.Key,
                    sprite: DefaultItemIcon,
                    parent: Panel.transform,
                    anchorMin: new Vector2(0f, 1f),
                    anchorMax: new Vector2(0f, 1f),
                    pivot: new Vector2(0f, 1f),
                    position: new Vector2(x, -y),
                    color: new Color(1f, 1f, 1f, 0.75f),
                    width: imageWidth,
                    height: imageHeight);

                // When no checkbox follows, the label drops 14 pixels lower. Shields always get a
                // checkbox, so their label is never shifted.
                GameObject itemLabelObj = GUIManager.Instance.CreateText(
                    text: transmogItem.Value.ItemLabel,
                    parent: Panel.transform,
                    anchorMin: new Vector2(0f, 1f),
                    anchorMax: new Vector2(0f, 1f),
                    position: new Vector2(x + imageWidth + 8f, -y - 8f - ((!transmogItem.Value.CanBeHidden && transmogItem.Key != ItemCategory.SHIELD) ? 14f : 0f)),
                    font: GUIManager.Instance.AveriaSerif,
                    fontSize: 16,
                    color: Color.white,
                    outline: false,
                    outlineColor: Color.black,
                    width: itemWidth,
                    height: 32f,
                    addContentSizeFitter: false);

                RectTransform itemLabelRectTransform = itemLabelObj.GetComponent<RectTransform>();
                itemLabelRectTransform.pivot = new Vector2(0f, 1f);

                Toggle hideCheckbox = null;

                // A shield gets a checkbox even when it cannot be hidden; in that case the label
                // reads "never hide" instead of "hide".
                if (transmogItem.Value.CanBeHidden || transmogItem.Key == ItemCategory.SHIELD)
                {
                    GameObject hideCheckboxObj = GUIManager.Instance.CreateToggle(
                        parent: Panel.transform,
                        width: 20f,
                        height: 20f);

                    RectTransform hideCheckboxRectTransform = hideCheckboxObj.GetComponent<RectTransform>();
                    hideCheckboxRectTransform.anchorMin = new Vector2(0f, 1f);
                    hideCheckboxRectTransform.anchorMax = new Vector2(0f, 1f);
                    hideCheckboxRectTransform.pivot = new Vector2(0f, 1f);
                    hideCheckboxRectTransform.anchoredPosition = new Vector2(x + imageWidth + 8f, -y - 34f);

                    hideCheckbox = hideCheckboxObj.GetComponent<Toggle>();
                    // This starts unticked and is set before any listener is attached, so no
                    // callback fires. The UpdateItemGrid call at the end loads the real state.
                    hideCheckbox.isOn = false;

                    GameObject hideLabelObj = GUIManager.Instance.CreateText(
                        text: string.Empty,
                        parent: Panel.transform,
                        anchorMin: new Vector2(0f, 1f),
                        anchorMax: new Vector2(0f, 1f),
                        position: new Vector2(x + imageWidth + 8f + 14f + 14f, -y - 34f - 1f),
                        font: GUIManager.Instance.AveriaSerif,
                        fontSize: 16,
                        color: Color.white,
                        outline: false,
                        outlineColor: Color.black,
                        width: itemWidth,
                        height: 32f,
                        addContentSizeFitter: false);

                    Text hideLabel = hideLabelObj.GetComponent<Text>();

                    if (transmogItem.Value.CanBeHidden)
                    {
                        hideLabel.text = Transmog.Localization.TryTranslate("$transmog_hide");
                    }
                    else
                    {
                        hideLabel.text = Transmog.Localization.TryTranslate("$transmog_never_hide");
                    }

                    RectTransform hideLabelRectTransform = hideLabelObj.GetComponent<RectTransform>();
                    hideLabelRectTransform.pivot = new Vector2(0f, 1f);
                }

                // The cursor moves one column, then wraps if another column would not fit. With
                // width 1008, x runs 24, 264, 504 and 744; at 744 the check is 744+240+24=1008,
                // which is not greater, so a fourth column follows. Next x is 984, and 1248
                // exceeds the width, so the row wraps. This gives four columns, or three at width
                // 768.
                x += itemWidth;

                if (x + itemWidth + padding > width)
                {
                    y += itemHeight;
                    x = padding;
                }

                ItemGrid.Add(transmogItem.Key, new ItemGridProperties(image, hideCheckbox));

                if (hideCheckbox != null)
                {
                    // Each lambda reports its own category. CheckboxToggled reads the value back
                    // through ItemGrid, so the tile must be added to ItemGrid before the box can
                    // change.
                    hideCheckbox.onValueChanged.AddListener(e => CheckboxToggled(transmogItem.Key));
                }
            }

            // Loads the actual icons and checkbox states, then hides the panel so the menu starts
            // closed.
            UpdateItemGrid();
            Panel.SetActive(false);
        }

        private static void ResetItem(ItemCategory itemCategory)
        {
            Transmog.ResetTransmog(itemCategory);
        }

        private static void CheckboxToggled(ItemCategory itemCategory)
        {
            // Throws if ItemGrid has no entry for this category or its Toggle is null, but it is
            // only attached to tiles that have a checkbox.
            Transmog.UpdateTransmog(itemCategory, ItemGrid[itemCategory].Toggle.isOn);
        }
    }
}

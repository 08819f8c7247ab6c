// Stand-in for the game's own classes: players and their equipment, items, the inventory and its
// window, item prefabs, save packages and the screens that take the keyboard's focus. The game's
// server and renderer are not rebuilt: VisEquipment keeps what the model would show.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same number for the same text in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This stub hashes with FNV-1a, so its numbers differ from the game's, which builds
            // its stable hash from two running hashes over alternate characters.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }

            return (int)hash;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, Crossbows,
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType
        {
            /// <summary>
            /// The game's enum has more members and other numbers; the host parses these by name,
            /// so only the names match.
            /// </summary>
            Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Trinket, TwoHandedWeapon, Torch,
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Atgeir, TwoHandedAxe, Crossbow, Knives, Staves, Greatsword, DualAxes,
        }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_variant;
        public int m_quality = 1;
        public Vector2i m_gridPos;

        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Torch;

        public class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public AnimationState m_animationState;
            public Sprite[] m_icons = [];
        }
    }
}

public class Inventory
{
    public readonly int m_width = 8;
    public readonly int m_height = 4;
    public readonly List<ItemDrop.ItemData> m_inventory = new();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Puts the item into the first free cell, row by row.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int i = 0; i < m_width * m_height; i++)
        {
            if (GetItemAt(i % m_width, i / m_width) == null)
            {
                item.m_gridPos = new Vector2i(i % m_width, i / m_width);
                m_inventory.Add(item);
                return true;
            }
        }

        return false;
    }

    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class UIInputHandler : MonoBehaviour
{
}

public class InventoryGrid
{
    public Inventory m_inventory;

    /// <summary>The item a press or click picked up, which then follows the cursor.</summary>
    public ItemDrop.ItemData m_dragItem;

    /// <summary>One button a cell, row by row, laid out by the host.</summary>
    public readonly List<UIInputHandler> m_elements = new();

    public Vector2i GetButtonPos(GameObject go)
    {
        int index = m_elements.FindIndex(e => e.gameObject == go);
        return index < 0 ? new Vector2i(-1, -1) : new Vector2i(index % m_inventory.m_width, index / m_inventory.m_width);
    }

    public void OnLeftDown(UIInputHandler clickHandler) => PickUp(clickHandler);

    public void OnLeftClick(UIInputHandler clickHandler) => PickUp(clickHandler);

    private void PickUp(UIInputHandler clickHandler)
    {
        var pos = GetButtonPos(clickHandler.gameObject);
        m_dragItem = m_inventory.GetItemAt(pos.x, pos.y);
    }
}

public class InventoryGui
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid = new();

    private bool visible;

    public static bool IsVisible() => instance != null && instance.visible;

    /// <summary>
    /// Show takes no container here and only sets the flag; the game's Show also takes the
    /// container to open beside the inventory and animates the window.
    /// </summary>
    public void Show() => visible = true;

    public void Hide() => visible = false;
}

public class ZNetScene
{
    public static ZNetScene instance;

    /// <summary>The item prefabs by the stable hash of their name, registered by the host.</summary>
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    public GameObject GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);
}

public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(string base64) : this()
    {
        stream.Write(Convert.FromBase64String(base64));
        stream.Position = 0;
    }

    public void Write(string data) => writer.Write(data);

    public void Write(bool data) => writer.Write(data);

    public void Write(int data) => writer.Write(data);

    public string ReadString() => reader.ReadString();

    public bool ReadBool() => reader.ReadBoolean();

    public int ReadInt() => reader.ReadInt32();

    public string GetBase64() => Convert.ToBase64String(stream.ToArray());
}

/// <summary>What the model shows: prefab hashes (0 for nothing), the trinket's name, variants and qualities.</summary>
public class VisEquipment
{
    public int m_helmet, m_chest, m_legs, m_utility, m_shoulder, m_shoulderVariant;
    public string m_trinket = string.Empty;
    public int m_left, m_leftVariant, m_right, m_leftBack, m_leftBackVariant, m_leftBackQuality, m_rightBack, m_rightBackQuality;

    public void SetHelmetItem(int itemHash) => m_helmet = itemHash;

    public void SetChestItem(int itemHash) => m_chest = itemHash;

    public void SetLegItem(int itemHash) => m_legs = itemHash;

    public void SetUtilityItem(int itemHash) => m_utility = itemHash;

    public void SetTrinketItem(string name) => m_trinket = name;

    public void SetShoulderItem(int itemHash, int variant) => (m_shoulder, m_shoulderVariant) = (itemHash, variant);

    public void SetLeftItem(int itemHash, int variant) => (m_left, m_leftVariant) = (itemHash, variant);

    public void SetRightItem(int itemHash) => m_right = itemHash;

    public void SetLeftBackItem(int itemHash, int variant, int quality) => (m_leftBack, m_leftBackVariant, m_leftBackQuality) = (itemHash, variant, quality);

    public void SetRightBackItem(int itemHash, int quality) => (m_rightBack, m_rightBackQuality) = (itemHash, quality);
}

public class Humanoid : MonoBehaviour
{
    public VisEquipment m_visEquipment = new();
    public ItemDrop.ItemData m_leftItem, m_rightItem, m_hiddenLeftItem, m_hiddenRightItem;
    public ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem;

    private readonly Inventory inventory = new();

    public Inventory GetInventory() => inventory;

    /// <summary>
    /// Puts an item of the inventory into its slot: a shield or bow in the left hand, other weapons
    /// in the right; a bow or two-handed weapon takes both hands. Then rebuilds the look.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !inventory.ContainsItem(item))
        {
            return false;
        }

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Material: return false;
            default:
                bool left = item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow;
                if (TakesBothHands(item) || TakesBothHands(left ? m_rightItem : m_leftItem))
                {
                    (m_leftItem, m_rightItem) = (null, null);
                }

                if (left)
                {
                    m_leftItem = item;
                }
                else
                {
                    m_rightItem = item;
                }

                (m_hiddenLeftItem, m_hiddenRightItem) = (null, null);
                break;
        }

        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        m_leftItem = m_leftItem == item ? null : m_leftItem;
        m_rightItem = m_rightItem == item ? null : m_rightItem;
        m_helmetItem = m_helmetItem == item ? null : m_helmetItem;
        m_chestItem = m_chestItem == item ? null : m_chestItem;
        m_legItem = m_legItem == item ? null : m_legItem;
        m_shoulderItem = m_shoulderItem == item ? null : m_shoulderItem;
        m_utilityItem = m_utilityItem == item ? null : m_utilityItem;
        m_trinketItem = m_trinketItem == item ? null : m_trinketItem;
        SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>Puts the hand items away on the back.</summary>
    public void HideHandItems()
    {
        (m_hiddenLeftItem, m_hiddenRightItem) = (m_leftItem, m_rightItem);
        (m_leftItem, m_rightItem) = (null, null);
        SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>Sets every part of the model from the equipped items, 0 or "" for an empty slot.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetLeftItem(Hash(m_leftItem), m_leftItem?.m_variant ?? 0);
        visEq.SetRightItem(Hash(m_rightItem));
        visEq.SetLeftBackItem(Hash(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0, m_hiddenLeftItem?.m_quality ?? 0);
        visEq.SetRightBackItem(Hash(m_hiddenRightItem), m_hiddenRightItem?.m_quality ?? 0);
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(Hash(m_utilityItem));
        visEq.SetTrinketItem(m_trinketItem?.m_dropPrefab.name ?? string.Empty);
    }

    private static bool TakesBothHands(ItemDrop.ItemData item) =>
        item?.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon;

    private static int Hash(ItemDrop.ItemData item) => item == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>Saved with the character.</summary>
    public Dictionary<string, string> m_customData = new();

    /// <summary>Set by the host.</summary>
    public bool m_dead, m_inCutscene, m_teleporting;

    /// <summary>
    /// OnSpawned and Update do nothing in this stub, unlike the game, where they set the player up
    /// after spawning and handle its input and state each frame.
    /// </summary>
    public void OnSpawned()
    {
    }

    /// <summary>One frame of the player.</summary>
    public void Update()
    {
    }

    public bool IsDead() => m_dead;

    public bool InCutscene() => m_inCutscene;

    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// The message type is ignored and the text only collected for the host; the game shows the
    /// message on its HUD at the given place.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.m_shown.Add(msg);
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
    }

    /// <summary>The messages shown, for the host to read.</summary>
    public static readonly List<string> m_shown = new();
}

// The screens that take the keyboard's focus; the host opens them.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() => m_focused;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;

    public bool IsVisible() => m_visible;
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Minimap
{
    public static bool m_open;

    public static bool IsOpen() => m_open;
}

public class GameCamera
{
    public static bool m_freeFly;

    public static bool InFreeFly() => m_freeFly;
}

public class PlayerCustomizaton
{
    public static bool m_barberVisible;

    public static bool IsBarberGuiVisible() => m_barberVisible;
}

// The host's part, played on the stand-ins: what the loader and the game do around the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using Transmog;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    /// <summary>The loader's object that holds the plug-in.</summary>
    public static GameObject Loader;

    /// <summary>The GUI root of the start scene.</summary>
    public static GameObject StartSceneGUI;

    /// <summary>The saved characters by name.</summary>
    public static readonly Dictionary<string, Player> Characters = new();

    /// <summary>A player nearby who is not the local player.</summary>
    public static Player Other;

    /// <summary>The local player's ragdoll, once it has died.</summary>
    public static VisEquipment Ragdoll;

    public static Player Player => Player.m_localPlayer;

    /// <summary>
    /// Registers the item prefabs of the items file, creates the plug-in as the loader does, loads
    /// the languages and the start and main scenes, and spawns the local player.
    /// </summary>
    public static void Start(string pluginFolder, string configFolder, string itemsFile)
    {
        Paths.PluginPath = pluginFolder;
        Paths.ConfigPath = configFolder;
        ZNetScene.instance = new ZNetScene();
        foreach (var line in File.ReadLines(itemsFile).Where(l => l.Trim() != string.Empty && !l.StartsWith('#')))
        {
            var fields = line.Split(',', StringSplitOptions.TrimEntries);
            var prefab = new GameObject(fields[0]);
            var item = prefab.AddComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = prefab;
            item.m_shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(fields[1]);
            item.m_shared.m_skillType = Enum.Parse<Skills.SkillType>(fields[2]);
            item.m_shared.m_animationState = Enum.Parse<ItemDrop.ItemData.AnimationState>(fields[3]);
            item.m_shared.m_icons = Enumerable.Range(0, int.Parse(fields[4]))
                .Select(v => new Sprite { name = v == 0 ? fields[0] : $"{fields[0]} v{v}" }).ToArray();
            ZNetScene.instance.m_namedPrefabs[fields[0].GetStableHashCode()] = prefab;
        }

        InventoryGui.instance = new InventoryGui();
        Chat.instance = new GameObject("Chat").AddComponent<Chat>();
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Transmog.Transmog>();
        LocalizationManager.OnLocalizationAdded();
        LoadScene("start");
        StartSceneGUI = GUIManager.CustomGUIFront;
        LoadScene("main");
        Spawn("Viking");
    }

    public static void LoadScene(string name)
    {
        GUIManager.CustomGUIFront = new GameObject("CustomGUIFront") { scene = new Scene { name = name } };
        GUIManager.CustomGUIBack = new GameObject("CustomGUIBack") { scene = new Scene { name = name } };
        GUIManager.OnCustomGUIAvailable();
    }

    /// <summary>Spawns the character from its saved data, a new one if it has none.</summary>
    public static Player Spawn(string character)
    {
        if (!Characters.TryGetValue(character, out var player))
        {
            Characters[character] = player = new GameObject(character).AddComponent<Player>();
        }

        player.m_dead = false;
        Player.m_localPlayer = player;
        var grid = InventoryGui.instance.m_playerGrid;
        grid.m_inventory = player.GetInventory();
        while (grid.m_elements.Count < grid.m_inventory.m_width * grid.m_inventory.m_height)
        {
            grid.m_elements.Add(new GameObject("Cell").AddComponent<UIInputHandler>());
        }

        player.OnSpawned();
        return player;
    }

    public static ItemDrop.ItemData Give(string prefabName, int variant = 0, Player player = null)
    {
        var prefab = ZNetScene.instance.GetPrefab(prefabName.GetStableHashCode()) ?? throw new ArgumentException($"No item named {prefabName}.");
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        var item = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = prefab, m_variant = variant };
        (player ?? Player).GetInventory().AddItem(item);
        return item;
    }

    public static ItemDrop.ItemData Item(string prefabName) =>
        Player.GetInventory().m_inventory.FirstOrDefault(i => i.m_dropPrefab.name == prefabName) ?? throw new ArgumentException($"No {prefabName} in the inventory.");

    /// <summary>Drops the item out of the inventory and unequips it, which rebuilds the look.</summary>
    public static void Drop(string prefabName)
    {
        var item = Item(prefabName);
        Player.GetInventory().RemoveItem(item);
        Player.UnequipItem(item);
    }

    /// <summary>One frame in which the key is released while the modifiers are held.</summary>
    public static void Frame(KeyCode released = KeyCode.None, params KeyCode[] held)
    {
        (Input.KeyReleased, Input.KeysHeld) = (released, held);
        Player.Update();
        (Input.KeyReleased, Input.KeysHeld) = (KeyCode.None, []);
    }

    /// <summary>A left press and click on an inventory cell.</summary>
    public static void Click(int x, int y)
    {
        var grid = InventoryGui.instance.m_playerGrid;
        var cell = grid.m_elements[y * grid.m_inventory.m_width + x];
        grid.OnLeftDown(cell);
        grid.OnLeftClick(cell);
    }

    /// <summary>The window's icon and checkbox of a slot.</summary>
    public static TransmogUI.ItemGridProperties Slot(ItemCategory category) =>
        ((Dictionary<ItemCategory, TransmogUI.ItemGridProperties>)typeof(TransmogUI)
            .GetField("ItemGrid", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[category];

    public static void ClickSlot(ItemCategory category) => Slot(category).Image.gameObject.GetComponent<Button>().onClick.Invoke();

    public static void Check(ItemCategory category) => Slot(category).Toggle.isOn = !Slot(category).Toggle.isOn;

    public static void ClickClose() =>
        TransmogUI.Panel.transform.children.Select(t => t.gameObject.GetComponent<Button>())
            .First(b => b != null && b.gameObject.GetComponent<Text>().text == "X").onClick.Invoke();

    /// <summary>Changes a setting of the plug-in, as a configuration manager does.</summary>
    public static void Set(string setting, string value) =>
        ((BepInEx.Configuration.ConfigEntryBase)(typeof(Configs).GetField(setting) ?? throw new ArgumentException($"No setting named {setting}.")).GetValue(null))
            .SetSerializedValue(value);

    /// <summary>The local player dies and its ragdoll is dressed.</summary>
    public static void Die()
    {
        Player.m_dead = true;
        Ragdoll = new VisEquipment();
        Player.SetupVisEquipment(Ragdoll, true);
    }

    /// <summary>Another player nearby takes the item and equips it.</summary>
    public static void EquipOther(string prefabName)
    {
        Other ??= new GameObject("Stranger").AddComponent<Player>();
        Other.EquipItem(Give(prefabName, 0, Other));
    }
}

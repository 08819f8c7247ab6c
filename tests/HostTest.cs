using System;
using System.IO;
using Transmog;
using UnityEngine;
using Xunit;
using Plugin = Transmog.Transmog;

// The tests share the plug-in's patches and statics, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in once, as the host does, and gives each test a new character.</summary>
public abstract class HostTest
{
    private static int characters;

    static HostTest()
    {
        var output = AppContext.BaseDirectory;
        var root = Directory.CreateTempSubdirectory("transmog-tests").FullName;
        // The folder's name holds a language key and a dash, so the plug-in would take the
        // manifest.json beside the DLL for an English translation if it did not skip it.
        var plugins = Directory.CreateDirectory(Path.Combine(root, "EN-Transmog")).FullName;
        File.Copy(Path.Combine(output, "Transmog.dll"), Path.Combine(plugins, "Transmog.dll"));
        File.Copy(Path.Combine(output, "EN-Transmog.json"), Path.Combine(plugins, "EN-Transmog.json"));
        File.WriteAllText(Path.Combine(plugins, "manifest.json"), """{ "name": "Transmog", "version_number": "3.3.0" }""");
        Host.Start(plugins, Path.Combine(root, "config"), Path.Combine(output, "items.txt"));
    }

    protected HostTest()
    {
        InventoryGui.instance.Hide();
        Chat.instance.m_focused = false;
        MessageHud.m_shown.Clear();
        Host.Spawn($"Tester{++characters}");
    }

    protected static VisEquipment Model => Host.Player.m_visEquipment;

    protected static TransmogItem Entry(ItemCategory category) => Plugin.TransmogItems[category];

    protected static int Hash(string prefabName) => prefabName.GetStableHashCode();

    protected static void OpenWindow()
    {
        InventoryGui.instance.Show();
        Host.Frame(KeyCode.T);
    }

    /// <summary>Wears the first item and gives the second's look to its slot through the window.</summary>
    protected static void WearWithLook(string worn, string look)
    {
        Host.Player.EquipItem(Host.Give(worn));
        var item = Host.Give(look);
        OpenWindow();
        Host.Click(item.m_gridPos.x, item.m_gridPos.y);
    }
}

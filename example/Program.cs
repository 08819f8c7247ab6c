// The example host: starts the plug-in as the loader and the game do, then runs the commands typed
// on standard input, one a line, and after each prints what a player would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Transmog;
using UnityEngine;
using UnityEngine.UI;

// The plug-in folder is the program's own folder and the settings file goes to a config folder
// inside it, so the values written on one run are read back on the next.
var output = AppContext.BaseDirectory;
// A first argument names another items file; Start registers its items before creating the plug-in
// and spawns the first character only after both scenes are loaded.
Host.Start(output, Path.Combine(output, "config"), args.Length > 0 ? args[0] : Path.Combine(output, "items.txt"));
Show();

string line;
// Console is written in full because a global Console class among the game's classes shares the
// name.
while ((line = System.Console.ReadLine()) != null)
{
    // Blank lines and lines of spaces give no words and are skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    if (words[0] == "quit")
    {
        break;
    }

    try
    {
        var released = KeyCode.None;
        var held = Array.Empty<KeyCode>();
        switch (words[0])
        {
            case "give": Host.Give(words[1], words.Length > 2 ? int.Parse(words[2]) : 0); break;
            case "drop": Host.Drop(words[1]); break;
            case "equip": Host.Player.EquipItem(Host.Item(words[1])); break;
            case "unequip": Host.Player.UnequipItem(Host.Item(words[1])); break;
            case "holster": Host.Player.HideHandItems(); break;
            case "inventory": InventoryGui.instance.Show(); break;
            case "close": InventoryGui.instance.Hide(); break;
            // For example "key equals leftalt" releases Equals while LeftAlt is held; names ignore
            // case, and the keys only reach the game in the frame run after the switch.
            case "key": (released, held) = (Enum.Parse<KeyCode>(words[1], true), words[2..].Select(k => Enum.Parse<KeyCode>(k, true)).ToArray()); break;
            case "click": Host.Click(int.Parse(words[1]), int.Parse(words[2])); break;
            case "slot": Host.ClickSlot(Enum.Parse<ItemCategory>(words[1], true)); break;
            case "check": Host.Check(Enum.Parse<ItemCategory>(words[1], true)); break;
            case "x": Host.ClickClose(); break;
            // The rest of the line is joined with single spaces, so a value such as "LeftAlt +
            // Equals" survives the split into words.
            case "set": Host.Set(words[1], string.Join(' ', words[2..])); break;
            case "chat": Chat.instance.m_focused = !Chat.instance.m_focused; break;
            case "die": Host.Die(); break;
            // Without a name the current character is spawned again from the saved one, keeping
            // its inventory and data.
            case "relog": Host.Spawn(words.Length > 1 ? words[1] : Host.Player.name); break;
            case "other": Host.EquipOther(words[1]); break;
            // An unknown command runs no frame and prints nothing else.
            default: System.Console.WriteLine($"Unknown command: {words[0]}"); continue;
        }

        // Each command is followed by one frame of the game.
        Host.Frame(released, held);
        Show();
    }
    catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException or KeyNotFoundException or NullReferenceException)
    {
        // A missing word, an unknown name or a number that cannot be parsed lands here and the
        // loop goes on; any other exception ends the program.
        System.Console.WriteLine($"Cannot do that: {e.Message}");
    }
}

// The game exits and destroys the plug-in.
UnityEngine.Object.Destroy(Host.Loader);

static void Show()
{
    System.Console.WriteLine(TransmogUI.Panel?.activeSelf == true ? "Window: open" : "Window: closed");
    if (TransmogUI.Panel?.activeSelf == true)
    {
        // One line for the title, the instructions and the X, then one a slot, from its icon on.
        var parts = new List<string>();
        foreach (var child in TransmogUI.Panel.transform.children.Select(t => t.gameObject))
        {
            // The count check keeps a panel whose first child is an icon from printing an empty
            // line.
            if (child.name == "Image" && parts.Count > 0)
            {
                System.Console.WriteLine("  " + string.Join("  ", parts));
                parts.Clear();
            }

            if (child.GetComponent<Toggle>() is { } toggle)
            {
                parts.Add(toggle.isOn ? "[x]" : "[ ]");
            }
            else if (child.name == "Image")
            {
                parts.Add($"<{child.GetComponent<Image>().sprite?.name ?? "no icon"}>");
            }
            else if (child.GetComponent<Text>() is { text: not "" } text)
            {
                parts.Add(text.text);
            }
        }

        System.Console.WriteLine("  " + string.Join("  ", parts));
    }

    if (InventoryGui.IsVisible())
    {
        // An item in column 1 of row 0 with variant 2 prints as "1 0 name v2"; variant 0 adds
        // nothing.
        System.Console.WriteLine("Inventory: " + string.Join(", ", Host.Player.GetInventory().m_inventory
            .Select(i => $"{i.m_gridPos.x} {i.m_gridPos.y} {i.m_dropPrefab.name}{(i.m_variant > 0 ? $" v{i.m_variant}" : "")}")));
    }

    System.Console.WriteLine($"{Host.Player.name}: {Model(Host.Player.m_visEquipment)}");
    if (Host.Ragdoll != null)
    {
        System.Console.WriteLine($"Ragdoll: {Model(Host.Ragdoll)}");
    }

    if (Host.Other != null)
    {
        System.Console.WriteLine($"{Host.Other.name}: {Model(Host.Other.m_visEquipment)}");
    }

    foreach (var message in MessageHud.m_shown)
    {
        System.Console.WriteLine($"Message: {message}");
    }

    // Cleared so that each message is printed once.
    MessageHud.m_shown.Clear();
}

static string Model(VisEquipment v) =>
    $"helmet {Name(v.m_helmet)}, chest {Name(v.m_chest)}, legs {Name(v.m_legs)}, shoulder {Name(v.m_shoulder)} v{v.m_shoulderVariant}, " +
    $"utility {Name(v.m_utility)}, trinket {(v.m_trinket == string.Empty ? "-" : v.m_trinket)}, " +
    $"left hand {Name(v.m_left)} v{v.m_leftVariant}, right hand {Name(v.m_right)}, back left {Name(v.m_leftBack)}, back right {Name(v.m_rightBack)}";

// A hash with no registered prefab prints as its number.
static string Name(int hash) => hash == 0 ? "-" : ZNetScene.instance.GetPrefab(hash)?.name ?? hash.ToString();

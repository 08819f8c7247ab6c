/*
 * Checks the rules the jobs rest on: which slot a look goes to, how hotkeys with and without
 * modifiers match, how older save layouts are read, the never-hide rule for one-handed weapons,
 * and that only the local player's model is changed. Load and Write build a save package by hand
 * in a given version's layout and store it in the character's custom data, then spawn the
 * character again so that the save is read.
 */
using System;
using Transmog;
using UnityEngine;
using Xunit;
using Plugin = Transmog.Transmog;

/// <summary>The rules and branches the jobs rest on.</summary>
public class RuleTests : HostTest
{
    [Fact]
    public void A_look_goes_to_the_slot_of_the_same_type_skill_and_animation()
    {
        Host.Give("PickaxeIron");
        Host.Give("KnifeCopper");
        Host.Give("CrossbowArbalest");
        var sledge = Host.Give("SledgeIron");
        OpenWindow();
        // Each item goes to its own category, not to a neighbouring one: the pickaxe is not taken
        // as a two-handed club, the knife not as fists, and the crossbow not as a bow.
        Host.Click(0, 0);
        Host.Click(1, 0);
        Host.Click(2, 0);
        Assert.Equal((Hash("PickaxeIron"), 0), (Entry(ItemCategory.PICKAXE).ItemHash, Entry(ItemCategory.TWO_HANDED_CLUB).ItemHash));
        Assert.Equal((Hash("KnifeCopper"), 0), (Entry(ItemCategory.ONE_HANDED_KNIFE).ItemHash, Entry(ItemCategory.FISTS).ItemHash));
        Assert.Equal((Hash("CrossbowArbalest"), 0), (Entry(ItemCategory.CROSSBOW).ItemHash, Entry(ItemCategory.BOW).ItemHash));

        // The sledge was never clicked, so when it is equipped it shows its own model; the
        // pickaxe's look does not leak onto it.
        Host.Player.EquipItem(sledge);
        Assert.Equal(Hash("SledgeIron"), Model.m_right);
    }

    [Fact]
    public void A_hotkey_with_modifiers_needs_them_held_and_one_without_takes_its_key_alone()
    {
        // Equals alone does not toggle, because the hotkey also needs LeftAlt held.
        Host.Frame(KeyCode.Equals);
        Assert.Empty(MessageHud.m_shown);
        InventoryGui.instance.Show();
        // T has no modifiers, so it opens the window even with LeftShift held.
        Host.Frame(KeyCode.T, KeyCode.LeftShift);
        Assert.True(TransmogUI.Panel.activeSelf);

        Host.Set(nameof(Configs.HotKeyOpenTransmogPanel), "LeftShift + Y");
        try
        {
            // Once the hotkey is LeftShift + Y, Y alone leaves the window open, and only Y with
            // LeftShift closes it.
            Host.Frame(KeyCode.Y);
            Assert.True(TransmogUI.Panel.activeSelf);
            Host.Frame(KeyCode.Y, KeyCode.LeftShift);
            Assert.False(TransmogUI.Panel.activeSelf);
        }
        finally
        {
            Host.Set(nameof(Configs.HotKeyOpenTransmogPanel), "T");
        }
    }

    [Fact]
    public void Saves_of_versions_3_and_4_load_and_an_unknown_category_stops_the_loading()
    {
        // In the 3.0 layout the shield entry is written with a prefab name and a variant only, and
        // the helmet entry adds a hidden flag.
        Load("3.0", 2, p => Write(p, "SHIELD", "ShieldWood", 0, "HELMET", "HelmetIron", 0, true));
        Assert.Equal((Hash("ShieldWood"), Hash("HelmetIron"), true), (Entry(ItemCategory.SHIELD).ItemHash, Entry(ItemCategory.HELMET).ItemHash, Entry(ItemCategory.HELMET).Hidden));

        // In the 4.0 layout every entry ends in a flag. The shield's flag is read as NeverHide,
        // and the trinket is kept by name.
        Load("4.0", 2, p => Write(p, "SHIELD", "ShieldWood", 0, true, "TRINKET", "TrinketIronStamina", 0, false));
        Assert.Equal((true, "TrinketIronStamina"), (Entry(ItemCategory.SHIELD).NeverHide, Entry(ItemCategory.TRINKET).ItemName));

        // CLOAK is not a category, so the loading stops there: the helmet before it is loaded but
        // the legs after it are not.
        Load(Plugin.SaveDataVersion, 3, p => Write(p, "HELMET", Hash("HelmetIron"), 0, false, "CLOAK", 1, 0, "LEGS", Hash("ArmorIronLegs"), 0, false));
        Assert.Equal((Hash("HelmetIron"), 0), (Entry(ItemCategory.HELMET).ItemHash, Entry(ItemCategory.LEGS).ItemHash));
    }

    [Fact]
    public void Never_hide_keeps_the_last_one_handed_weapon_on_the_back_only_when_set_and_not_in_hand()
    {
        var sword = Host.Give("SwordBronze");
        Host.Player.EquipItem(sword);
        OpenWindow();
        // With the never-hide box ticked but the weapon setting off, an unequipped sword is not
        // shown on the back.
        Host.Check(ItemCategory.SHIELD);
        Host.Player.UnequipItem(sword);
        Assert.Equal(0, Model.m_rightBack);

        Host.Set(nameof(Configs.NeverHideAlsoAppliesToWeapons), "true");
        try
        {
            // With the setting on, the last one-handed weapon appears on the back, and it leaves
            // the back as soon as another weapon is in hand.
            Host.Player.SetupVisEquipment(Model, false);
            Assert.Equal(Hash("SwordBronze"), Model.m_rightBack);
            Host.Player.EquipItem(Host.Give("AxeBronze"));
            Assert.Equal(0, Model.m_rightBack);
        }
        finally
        {
            Host.Set(nameof(Configs.NeverHideAlsoAppliesToWeapons), "false");
        }
    }

    [Fact]
    public void Another_players_equipment_is_left_alone()
    {
        WearWithLook("HelmetBronze", "HelmetIron");
        // The other player's model keeps its own helmet even though the local character has an
        // iron look on that slot.
        Host.EquipOther("HelmetBronze");
        Assert.Equal(Hash("HelmetBronze"), Host.Other.m_visEquipment.m_helmet);
    }

    /// <summary>Stores a save of the given version with these entries, then spawns the character again.</summary>
    private static void Load(string version, int count, Action<ZPackage> writeEntries)
    {
        // The header is the version, a true flag and the entry count. The entries that
        // writeEntries adds must follow the version's layout, and their number must match the
        // count.
        var package = new ZPackage();
        package.Write(version);
        package.Write(true);
        package.Write(count);
        writeEntries(package);
        // The save is stored as Base64 under the plug-in's key, and spawning again reads it.
        Host.Player.m_customData[Plugin.CustomDataKey] = package.GetBase64();
        Host.Spawn(Host.Player.name);
    }

    private static void Write(ZPackage package, params object[] values)
    {
        foreach (var value in values)
        {
            // Values of any other type are skipped without being written.
            switch (value)
            {
                case string text: package.Write(text); break;
                case int number: package.Write(number); break;
                case bool flag: package.Write(flag); break;
            }
        }
    }
}

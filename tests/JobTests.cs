/*
 * Drives each job of the plug-in through the host as a player would: loading and unloading,
 * translations, building the window, the hotkeys, clicks on inventory items and slot icons, the
 * hide and never-hide boxes, saving per character and the panel anchor setting. Each test starts
 * from the closed inventory, unfocused chat, empty message list and fresh character that HostTest
 * sets up. A test that changes a setting puts it back in a finally block, because the plug-in, its
 * settings and its window are shared by every test that runs after it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Transmog;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Plugin = Transmog.Transmog;

/// <summary>One test a job of the plug-in, driven as the host drives it.</summary>
public class JobTests : HostTest
{
    [Fact]
    public void Loading_binds_the_settings_and_patches_the_game_until_the_plugin_is_destroyed()
    {
        // The config file must already hold every setting with its default value, written when the
        // plug-in bound them at start.
        var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Transmog.cfg"));
        Assert.All(
            new[] { "Enable Transmog = true", "Hot Key Open Transmog Panel = T", "Hot Key Toggle Transmog = LeftAlt + Equals", "Panel Anchor = Middle-center", "Panel Position = 0, 0", "Enable Weapon Transmog = true", "Never Hide Also Applies To Weapons = false" },
            setting => Assert.Contains(setting, config));
        WearWithLook("HelmetBronze", "HelmetIron");
        Assert.Equal(Hash("HelmetIron"), Model.m_helmet);

        // Destroy on the loader object calls the plug-in's OnDestroy through the stub. Setting up
        // the model again then shows the worn bronze helmet, so the look is no longer applied.
        UnityEngine.Object.Destroy(Host.Loader);
        Host.Player.SetupVisEquipment(Model, false);
        Assert.Equal(Hash("HelmetBronze"), Model.m_helmet);

        // The loader starts it again for the tests that follow.
        Host.Loader = new GameObject("BepInEx_Manager");
        // AddComponent calls Awake, so this starts the plug-in again. The iron look comes back
        // without another click because it is saved with the character.
        Host.Loader.AddComponent<Plugin>();
        Host.Player.SetupVisEquipment(Model, false);
        Assert.Equal(Hash("HelmetIron"), Model.m_helmet);
    }

    [Fact]
    public void Translations_beside_the_dll_are_loaded_but_not_the_manifest()
    {
        // A missing key would come back in square brackets, so no item label may hold one. "$name"
        // is a key of the manifest.json written beside the DLL, and it stays untranslated, which
        // shows the manifest was not read as a translation.
        Assert.Equal("Transmog", Plugin.Localization.TryTranslate("$transmog_title"));
        Assert.All(Plugin.TransmogItems.Values, item => Assert.DoesNotContain("[", item.ItemLabel));
        Assert.Equal("[$name]", Plugin.Localization.TryTranslate("$name"));
    }

    [Fact]
    public void Weapon_slots_and_the_window_size_follow_the_setting_read_at_start()
    {
        // With weapon transmog on at start there is one entry for each category.
        Assert.Equal(Enum.GetValues<ItemCategory>().Length, Plugin.TransmogItems.Count);
        // Changing the setting alone does nothing until the localization and GUI events are raised
        // again, and those rebuild the entries and the window.
        Configs.EnableWeaponTransmog.Value = false;
        try
        {
            LocalizationManager.OnLocalizationAdded();
            GUIManager.OnCustomGUIAvailable();
            // With weapons off, only the first six categories remain, in enum order, and the
            // window shrinks to fit them.
            Assert.Equal(Enum.GetValues<ItemCategory>().Take(6), Plugin.TransmogItems.Keys);
            Assert.Equal(new Vector2(768f, 356f), TransmogUI.Panel.GetComponent<RectTransform>().sizeDelta);
        }
        finally
        {
            // Both events are raised again after the setting is restored, so the tests that follow
            // get all the slots and the full-size window.
            Configs.EnableWeaponTransmog.Value = true;
            LocalizationManager.OnLocalizationAdded();
            GUIManager.OnCustomGUIAvailable();
        }
    }

    [Fact]
    public void The_window_is_built_in_the_main_scene_with_a_slot_for_each_entry()
    {
        // The start scene's GUI root is left empty; the panel is built under the main scene's
        // front GUI root.
        Assert.Empty(Host.StartSceneGUI.transform.children);
        Assert.Same(GUIManager.CustomGUIFront.transform, TransmogUI.Panel.transform.parent);
        var texts = TransmogUI.Panel.transform.children.Select(c => c.gameObject.GetComponent<Text>()?.text).ToList();
        Assert.Contains("Transmog", texts);
        Assert.Contains(Plugin.Localization.TryTranslate("$transmog_instructions"), texts);
        foreach (var (category, item) in Plugin.TransmogItems)
        {
            Assert.Contains(item.ItemLabel, texts);
            // Every empty slot shows the "Wisp" placeholder icon.
            Assert.Equal("Wisp", Host.Slot(category).Image.sprite.name);
            // An entry that can be hidden gets a checkbox, and so does the shield, whose box is
            // the never-hide box.
            Assert.Equal(item.CanBeHidden || category == ItemCategory.SHIELD, Host.Slot(category).Toggle != null);
        }

        // This gives six "Hide" labels and one "Never hide" label.
        Assert.Equal(6, texts.Count(t => t == "Hide"));
        Assert.Single(texts, "Never hide");
        OpenWindow();
        Host.ClickClose();
        Assert.False(TransmogUI.Panel.activeSelf);
    }

    [Fact]
    public void The_open_hotkey_works_only_with_the_inventory_open_and_the_window_closes_with_it()
    {
        // With the inventory closed, T does not open the window.
        Host.Frame(KeyCode.T);
        Assert.False(TransmogUI.Panel.activeSelf);
        OpenWindow();
        Assert.True(TransmogUI.Panel.activeSelf);
        // A second T closes the window, and closing the inventory closes it too.
        Host.Frame(KeyCode.T);
        Assert.False(TransmogUI.Panel.activeSelf);
        OpenWindow();
        InventoryGui.instance.Hide();
        Assert.False(TransmogUI.Panel.activeSelf);

        OpenWindow();
        // Turning transmog off closes an open window on the next frame.
        Configs.EnableTransmog.Value = false;
        try
        {
            Host.Frame();
            Assert.False(TransmogUI.Panel.activeSelf);
        }
        finally
        {
            Configs.EnableTransmog.Value = true;
        }
    }

    [Fact]
    public void A_click_on_an_inventory_item_gives_its_look_to_its_slot_without_picking_it_up()
    {
        Host.Player.EquipItem(Host.Give("SwordBronze"));
        Host.Give("SwordIron");
        Host.Give("Torch");
        OpenWindow();
        // Items fill row 0 from the left in the order they were given, so (1, 0) is the iron
        // sword; the worn bronze sword is at (0, 0).
        Host.Click(1, 0);
        Assert.Equal("SwordIron", Host.Slot(ItemCategory.ONE_HANDED_SWORD).Image.sprite.name);
        Assert.Equal(Hash("SwordIron"), Model.m_right);
        // The clicked item is not picked up: the grid holds no drag item.
        Assert.Null(InventoryGui.instance.m_playerGrid.m_dragItem);

        // The torch at (2, 0) and the empty cell (5, 3) give no look, so the saved data stays the
        // same.
        var saved = Host.Player.m_customData[Plugin.CustomDataKey];
        Host.Click(2, 0);
        Host.Click(5, 3);
        Assert.Equal(saved, Host.Player.m_customData[Plugin.CustomDataKey]);
        Assert.Null(InventoryGui.instance.m_playerGrid.m_dragItem);
    }

    [Fact]
    public void A_click_on_a_slot_icon_resets_the_slot()
    {
        WearWithLook("HelmetBronze", "HelmetIron");
        // Clicking the slot icon puts back the worn helmet's own model and the placeholder icon.
        Host.ClickSlot(ItemCategory.HELMET);
        Assert.Equal(Hash("HelmetBronze"), Model.m_helmet);
        Assert.Equal("Wisp", Host.Slot(ItemCategory.HELMET).Image.sprite.name);
    }

    [Fact]
    public void The_hide_checkbox_hides_an_armour_slot_and_is_saved()
    {
        WearWithLook("HelmetBronze", "HelmetIron");
        // A hidden slot shows no model, which the model records as hash 0.
        Host.Check(ItemCategory.HELMET);
        Assert.Equal(0, Model.m_helmet);

        // Spawning the same character again keeps the helmet hidden and loads its checkbox as
        // ticked; unticking it shows the iron look again.
        Host.Spawn(Host.Player.name);
        Assert.Equal(0, Model.m_helmet);
        OpenWindow();
        Assert.True(Host.Slot(ItemCategory.HELMET).Toggle.isOn);
        Host.Check(ItemCategory.HELMET);
        Assert.Equal(Hash("HelmetIron"), Model.m_helmet);
    }

    [Fact]
    public void Looks_show_only_on_worn_slots_and_on_the_ragdoll()
    {
        var chest = Host.Give("ArmorBronzeChest");
        Host.Give("ArmorIronChest");
        Host.Player.EquipItem(Host.Give("CapeDeerHide"));
        Host.Give("CapeLinen", 2);
        Host.Player.EquipItem(Host.Give("TrinketBronzeHealth"));
        Host.Give("TrinketIronStamina");
        OpenWindow();
        // These clicks hit the iron chest, the linen cape given with variant 2, and the stamina
        // trinket. The bronze chest is only carried, while the cape and the trinket are worn.
        Host.Click(1, 0);
        Host.Click(3, 0);
        Host.Click(5, 0);
        // A look on a slot with nothing worn shows nothing. The cape keeps its variant, and the
        // trinket is kept by prefab name rather than by hash.
        Assert.Equal(0, Model.m_chest);
        Assert.Equal((Hash("CapeLinen"), 2), (Model.m_shoulder, Model.m_shoulderVariant));
        Assert.Equal("TrinketIronStamina", Model.m_trinket);

        // Equipping the chest shows its look, and after death the ragdoll carries the same look.
        Host.Player.EquipItem(chest);
        Assert.Equal(Hash("ArmorIronChest"), Model.m_chest);
        Host.Die();
        Assert.Equal(Hash("ArmorIronChest"), Host.Ragdoll.m_chest);
    }

    [Fact]
    public void A_never_hidden_shield_stays_on_the_back_until_it_is_dropped()
    {
        var shield = Host.Give("ShieldWood");
        Host.Give("ShieldBronzeBuckler");
        Host.Player.EquipItem(shield);
        OpenWindow();
        Host.Click(1, 0);
        Assert.Equal(Hash("ShieldBronzeBuckler"), Model.m_left);
        // The SHIELD checkbox is the never-hide box: after unequipping, the shield's look stays on
        // the back.
        Host.Check(ItemCategory.SHIELD);
        Host.Player.UnequipItem(shield);
        Assert.Equal(Hash("ShieldBronzeBuckler"), Model.m_leftBack);

        // Dropping the shield clears the back.
        Host.Drop("ShieldWood");
        Assert.Equal(0, Model.m_leftBack);
        // Forgotten: picked up again, it is not shown until it is equipped again.
        Host.Player.GetInventory().AddItem(shield);
        Host.Player.SetupVisEquipment(Model, false);
        Assert.Equal(0, Model.m_leftBack);
    }

    [Fact]
    public void The_toggle_hotkey_and_the_setting_turn_transmog_off_and_on()
    {
        WearWithLook("HelmetBronze", "HelmetIron");
        // LeftAlt + Equals turns transmog off and shows exactly one message.
        Host.Frame(KeyCode.Equals, KeyCode.LeftAlt);
        Assert.Equal(["Transmog = off."], MessageHud.m_shown);
        // The off state outlasts spawning again, and the same hotkey turns transmog back on with a
        // second message.
        Host.Spawn(Host.Player.name);
        Assert.Equal(Hash("HelmetBronze"), Model.m_helmet);
        Host.Frame(KeyCode.Equals, KeyCode.LeftAlt);
        Assert.Equal("Transmog = on.", MessageHud.m_shown.Last());
        Assert.Equal(Hash("HelmetIron"), Model.m_helmet);

        // Turning the setting off puts back the worn item's own model on the next frame.
        Configs.EnableTransmog.Value = false;
        try
        {
            Host.Frame();
            Assert.Equal(Hash("HelmetBronze"), Model.m_helmet);
        }
        finally
        {
            Configs.EnableTransmog.Value = true;
        }
    }

    [Fact]
    public void Looks_are_saved_with_the_character_and_not_inherited_by_another()
    {
        WearWithLook("HelmetBronze", "HelmetIron");
        var character = Host.Player.name;
        // A new character wearing the same kind of helmet gets no look from the first one.
        Host.Spawn("Newcomer").EquipItem(Host.Give("HelmetBronze"));
        Assert.Equal(Hash("HelmetBronze"), Model.m_helmet);

        // Going back to the first character restores both the look and the slot icon.
        Host.Spawn(character);
        Assert.Equal(Hash("HelmetIron"), Model.m_helmet);
        Assert.Equal("HelmetIron", Host.Slot(ItemCategory.HELMET).Image.sprite.name);
    }

    [Fact]
    public void A_new_panel_anchor_rebuilds_the_open_window_there()
    {
        OpenWindow();
        var before = TransmogUI.Panel;
        try
        {
            // Changing the anchor while the window is open builds a new, still-open panel;
            // "Lower-right" gives anchorMin (1, 0).
            Host.Set(nameof(Configs.PanelAnchor), "Lower-right");
            Assert.NotSame(before, TransmogUI.Panel);
            Assert.True(TransmogUI.Panel.activeSelf);
            Assert.Equal(new Vector2(1f, 0f), TransmogUI.Panel.GetComponent<RectTransform>().anchorMin);

            // For an unknown name, the panel ends at whatever anchor Anchors gives for the value
            // the setting holds afterwards.
            Host.Set(nameof(Configs.PanelAnchor), "Nowhere");
            Assert.Equal(TransmogUI.Anchors[Configs.PanelAnchor.Value], TransmogUI.Panel.GetComponent<RectTransform>().anchorMin);
        }
        finally
        {
            Host.Set(nameof(Configs.PanelAnchor), "Middle-center");
        }
    }

    [Fact]
    public void Hotkeys_do_nothing_while_the_chat_has_focus_or_the_player_is_dead()
    {
        // Each press below would act if the chat were not focused or the player were alive. The
        // window staying closed and the message list staying empty show that every press was
        // ignored.
        InventoryGui.instance.Show();
        Chat.instance.m_focused = true;
        Host.Frame(KeyCode.T);
        Host.Frame(KeyCode.Equals, KeyCode.LeftAlt);
        Chat.instance.m_focused = false;
        Host.Player.m_dead = true;
        Host.Frame(KeyCode.T);
        Host.Frame(KeyCode.Equals, KeyCode.LeftAlt);
        Assert.False(TransmogUI.Panel.activeSelf);
        Assert.Empty(MessageHud.m_shown);
    }
}

/*
 * Registers the mod's settings with a BepInEx config file and keeps each returned entry in a
 * static field, so SetupConfigs must run before any field is read. Each display key is derived
 * from a PascalCase name by GenerateConfigKey. The panel anchor is limited to the keys of
 * TransmogUI.Anchors, so that table must be filled first. Changes to anchor or position rebuild
 * the transmog panel through PanelSettingsChanged.
 */
using System;
using System.Linq;

using BepInEx.Configuration;

using UnityEngine;

namespace Transmog
{
  public static class Configs
  {
    public static ConfigEntry<bool> EnableTransmog;
    public static ConfigEntry<KeyboardShortcut> HotKeyOpenTransmogPanel;
    public static ConfigEntry<KeyboardShortcut> HotKeyToggleTransmog;
    public static ConfigEntry<string> PanelAnchor;
    public static ConfigEntry<Vector2> PanelPosition;
    public static ConfigEntry<bool> EnableWeaponTransmog;
    public static ConfigEntry<bool> NeverHideAlsoAppliesToWeapons;

    public static void SetupConfigs(ConfigFile config)
    {
      // The list is copied from the anchor table at bind time, so anchors added to the table later
      // are not accepted values.
      AcceptableValueList<string> anchorValues = new(TransmogUI.Anchors.Keys.ToArray());
      // The IsAdminOnly attribute is passed to configuration manager tools; the server override
      // described in the text is not done in this method.
      EnableTransmog = config.Bind(
        "General",
        GenerateConfigKey("EnableTransmog"),
        true,
        new ConfigDescription(
          "Enable the Transmog mod. When installed on a server, the server setting applies to all connected clients: disabling it disables Transmog for everyone on that server. Without Transmog on the server, this setting only enables or disables your own transmogs and menu; other players can still display their own transmogs, which remain visible to you. When the server has Transmog, its value overrides your local setting. Saved transmog selections are preserved.",
          null,
          new ConfigurationManagerAttributes { IsAdminOnly = true }));

      HotKeyOpenTransmogPanel = config.Bind(
        "General",
        GenerateConfigKey("HotKeyOpenTransmogPanel"),
        new KeyboardShortcut(KeyCode.T),
        "Hotkey to open the transmog panel. Make sure your inventory is open before using the hotkey. Examples: Q, C, LeftShift + Q, LeftShift + Alpha1, LeftAlt + F1. It is recommended that you use a configuration manager mod to easily change the hotkey in-game.");

      HotKeyToggleTransmog = config.Bind(
        "General",
        GenerateConfigKey("HotKeyToggleTransmog"),
        new KeyboardShortcut(KeyCode.Equals, KeyCode.LeftAlt),
        "Hotkey to switch the transmog on and off. Examples: Q, C, LeftShift + Q, LeftShift + Alpha1, LeftAlt + F1. It is recommended that you use a configuration manager mod to easily change the hotkey in-game.");

      PanelAnchor = config.Bind(
        "General",
        GenerateConfigKey("PanelAnchor"),
        "Middle-center",
        new ConfigDescription("Defines the starting point of the transmog panel.", anchorValues));

      PanelPosition = config.Bind(
        "General",
        GenerateConfigKey("PanelPosition"),
        new Vector2(0, 0),
        "Defines the starting position of the transmog panel.");

      EnableWeaponTransmog = config.Bind(
        "Mechanics",
        GenerateConfigKey("EnableWeaponTransmog"),
        true,
        "Enable transmog for weapons. When disabled, only armor pieces will be available for transmog.");

      NeverHideAlsoAppliesToWeapons = config.Bind(
        "Mechanics",
        GenerateConfigKey("NeverHideAlsoAppliesToWeapons"),
        false,
        "The option to never hide a shield will also apply to weapons.");

      // Both panel settings share one handler, so a change to either rebuilds the whole panel.
      PanelAnchor.SettingChanged += PanelSettingsChanged;
      PanelPosition.SettingChanged += PanelSettingsChanged;
    }

    public static string GenerateConfigKey(string key) => GenerateConfigKey(key, null);

    /// <summary>
    /// Puts a space before each uppercase letter and trims the leading one; for example,
    /// "EnableTransmog" becomes " Enable Transmog" and then "Enable Transmog", and with unit "s" it
    /// becomes "Enable Transmog (s)". Runs of capitals split per letter, so "AB" gives "A B". A
    /// null key throws.
    /// </summary>
    public static string GenerateConfigKey(string key, string unit)
    {
      key = string.Concat(key.Select(x => char.IsUpper(x) ? " " + x : x.ToString())).TrimStart(' ');
      if (!string.IsNullOrEmpty(unit)) { key += $" ({unit})"; }
      return key;
    }

    private static void PanelSettingsChanged(object sender, EventArgs e)
    {
      // The open state is read before Awake rebuilds the panel, so a panel the player had open is
      // reopened afterwards and a closed one stays closed.
      bool panelActive = TransmogUI.Panel.activeSelf;
      TransmogUI.Awake();
      if (panelActive) { TransmogUI.OpenMenu(); }
    }
  }
}

/*
 * Replaces the local player's visible armor, trinket, held items and back items with chosen
 * appearances, while the real equipment stays in place. Choices for each category live in the
 * static TransmogItems dictionary. It is built once localization loads, cleared and refilled from
 * the player's custom data on spawn, and written back as a base64 ZPackage after every change.
 * Inventory clicks, UI calls and hotkeys store a choice and then re-run SetupVisEquipment. Harmony
 * prefixes on the VisEquipment setters then swap the hash, name or variant just before the game
 * applies it, for the local player's own VisEquipment or its ragdoll only.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Jotunn.Utils;

namespace Transmog
{
    /// <summary>
    /// Jotunn's network compatibility check requires clients to have this plugin and compares
    /// versions up to the minor number.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Transmog : BaseUnityPlugin
    {
        public const string PluginGUID = "Transmog";
        public const string PluginName = "Transmog";
        public const string PluginVersion = "3.3.0";
        /// <summary>
        /// Written first in every save package. LoadData also accepts "3.0" and "4.0" and reads
        /// their entries in a different layout.
        /// </summary>
        public const string SaveDataVersion = "5.0";
        /// <summary>
        /// Key in Player.m_customData under which the base64 save package is stored.
        /// </summary>
        public const string CustomDataKey = "Daltario-Transmog";

        public static int ItemHashWisp = "Wisp".GetStableHashCode();
        
        /// <summary>
        /// Fetched once when the class is initialized. Both the translation fallback and the
        /// category display names go through it.
        /// </summary>
        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();
        /// <summary>
        /// Stays null until SetupTransmogItems runs from the localization callback, and every patch
        /// below indexes it directly. It holds six armor categories, and weapon categories only
        /// when EnableWeaponTransmog is on.
        /// </summary>
        public static Dictionary<ItemCategory, TransmogItem> TransmogItems;
        /// <summary>
        /// Runtime on/off switch flipped by the toggle hotkey and persisted in the save package. It
        /// is reset to true on each spawn before loading.
        /// </summary>
        private static bool TransmogEnabled = true;
        /// <summary>
        /// Last seen value of the EnableTransmog config. Player.Update compares against it so the
        /// visuals are rebuilt only once, on the frame the setting changes.
        /// </summary>
        private static bool lastEnableTransmog = true;
        /// <summary>
        /// Last shield and last one-handed weapon the local player equipped, recorded by the
        /// EquipItem postfix. GetBackItem uses them to keep showing them on the back when NeverHide
        /// is on.
        /// </summary>
        private static ItemDrop.ItemData lastEquippedShield;
        private static ItemDrop.ItemData lastEquippedWeapon;
        /// <summary>
        /// Non-null only while SetupVisEquipment runs for the local player's ragdoll. During that
        /// window ShouldApplyTransmog also accepts the ragdoll's VisEquipment.
        /// </summary>
        private static VisEquipment localRagdollEquipment;
        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches applied under this plugin's GUID.
        /// </summary>
        private static Harmony harmony;

        /// <summary>
        /// Both the config switch and the hotkey switch must be on for any override to apply.
        /// </summary>
        private static bool IsTransmogActive => Configs.EnableTransmog.Value && TransmogEnabled;

        /// <summary>
        /// Configs are bound first because every later step reads them. TransmogItems is not built
        /// here; that waits for the localization callback so that category names can be translated.
        /// </summary>
        private void Awake()
        {
            Configs.SetupConfigs(Config);

            GUIManager.OnCustomGUIAvailable += AddTransmogUI;
            LocalizationManager.OnLocalizationAdded += OnLocalizationLoaded;

            // Applies every [HarmonyPatch] class in this assembly, including the nested patch
            // classes below, with the plugin GUID as the Harmony id.
            harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), PluginGUID);
        }

        private void OnDestroy()
        {
            // The null check covers a plugin destroyed before Awake reached the patching step.
            harmony?.UnpatchSelf();
        }

        private void AddTransmogUI()
        {
            // The UI is built only once Jotunn reports that custom GUI can be created.
            TransmogUI.Awake();
        }

        private void OnLocalizationLoaded()
        {
            // A result wrapped in square brackets for the title token is taken to mean that no
            // translation was loaded. In that case JSON files from the mod folder are added by
            // hand.
            if (Localization.TryTranslate("$transmog_title").StartsWith("[") && Localization.TryTranslate("$transmog_title").EndsWith("]"))
            {
                Jotunn.Logger.LogWarning("Could not load localization/translation files. " +
                                         "Attempting to load files from the root folder as a work-around due to a bug with the Thunderstore mod manager...");
                // Files whose path ends with these names are skipped, so that non-translation JSON
                // is not fed to the localization.
                var blacklistedFiles = new[] { "manifest.json" };
                // Scans the top level of the mod folder only, for files with a .json extension.
                foreach (var file in Directory.GetFiles(Helper.GetModFolder(), "*.json"))
                {
                    var allowed = true;
                    foreach (var blacklistedFile in blacklistedFiles)
                    {
                        if (file.EndsWith(blacklistedFile))
                        {
                            allowed = false;
                            break;
                        }
                    }

                    if (allowed)
                    {
                        foreach (var pair in Helper.GetLanguages())
                        {
                            // A file is added under the pair's value when its path contains the
                            // pair's key followed by a hyphen. The break means each file is added
                            // for the first matching pair only.
                            if (file.Contains($"{pair.Key}-"))
                            {
                                Localization.AddJsonFile(pair.Value, File.ReadAllText(file));
                                Jotunn.Logger.LogInfo($"Loaded localization file: {file} ({pair.Value})");
                                break;
                            }
                        }
                    }
                }
            }

            // Runs after any fallback loading so that the category names below translate with the
            // files just added. The dictionary is rebuilt each time this callback fires, replacing
            // any earlier entries.
            SetupTransmogItems();
        }

        /// <summary>
        /// Armor entries match by item type alone and can be hidden. Weapon entries also carry an
        /// animation state and a skill, because several categories share one item type. For
        /// example, a crossbow has ItemType.Bow like a bow but fails the BOW entry on its
        /// animation, so CROSSBOW matches. No two weapon entries share all three of type, animation
        /// and skill, so at most one entry matches any item.
        /// </summary>
        private void SetupTransmogItems()
        {
            // A fresh dictionary each call, so the Add calls below cannot collide with keys from
            // an earlier run.
            TransmogItems = new Dictionary<ItemCategory, TransmogItem>()
            {
                { ItemCategory.HELMET, 
                    new (Localization.TryTranslate("$transmog_category_helmet"), ItemDrop.ItemData.ItemType.Helmet, canBeHidden: true) },
                { ItemCategory.CHEST, 
                    new (Localization.TryTranslate("$transmog_category_chest"), ItemDrop.ItemData.ItemType.Chest, canBeHidden: true) },
                { ItemCategory.LEGS, 
                    new (Localization.TryTranslate("$transmog_category_legs"), ItemDrop.ItemData.ItemType.Legs, canBeHidden: true) },
                { ItemCategory.SHOULDER, 
                    new (Localization.TryTranslate("$transmog_category_shoulder"), ItemDrop.ItemData.ItemType.Shoulder, canBeHidden: true) },
                { ItemCategory.UTILITY, 
                    new (Localization.TryTranslate("$transmog_category_utility"), ItemDrop.ItemData.ItemType.Utility, canBeHidden: true) },
                { ItemCategory.TRINKET, 
                    new (Localization.TryTranslate("$transmog_category_trinket"), ItemDrop.ItemData.ItemType.Trinket, canBeHidden: true) },
            };

            // When this is off, no weapon or shield category exists. The weapon-side patches then
            // find no match, and GetBackItem's NeverHide fallback is disabled.
            if (Configs.EnableWeaponTransmog.Value)
            {
                // The final false is canBeHidden. Weapon categories store no Hidden flag in the
                // save data, and SHIELD stores NeverHide in its place.
                TransmogItems.Add(ItemCategory.SHIELD,
                                 new(Localization.TryTranslate("$transmog_category_shield"), ItemDrop.ItemData.ItemType.Shield,
                                     ItemDrop.ItemData.AnimationState.Shield, Skills.SkillType.Blocking, false));
                TransmogItems.Add(ItemCategory.FISTS,
                                 new(Localization.TryTranslate("$transmog_category_fists"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.Unarmed, Skills.SkillType.Unarmed, false));
                TransmogItems.Add(ItemCategory.BOW,
                                 new(Localization.TryTranslate("$transmog_category_bow"), ItemDrop.ItemData.ItemType.Bow,
                                     ItemDrop.ItemData.AnimationState.Bow, Skills.SkillType.Bows, false));
                TransmogItems.Add(ItemCategory.CROSSBOW,
                                 new(Localization.TryTranslate("$transmog_category_crossbow"), ItemDrop.ItemData.ItemType.Bow,
                                     ItemDrop.ItemData.AnimationState.Crossbow, Skills.SkillType.Crossbows, false));
                TransmogItems.Add(ItemCategory.STAFF_ELEMENTAL,
                                 new(Localization.TryTranslate("$transmog_category_staff_elemental"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.Staves, Skills.SkillType.ElementalMagic, false));
                TransmogItems.Add(ItemCategory.STAFF_BLOOD,
                                 new(Localization.TryTranslate("$transmog_category_staff_blood"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.Staves, Skills.SkillType.BloodMagic, false));
                TransmogItems.Add(ItemCategory.ONE_HANDED_KNIFE,
                                 new(Localization.TryTranslate("$transmog_category_one_handed_knife"), ItemDrop.ItemData.ItemType.OneHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.Unarmed, Skills.SkillType.Knives, false));
                TransmogItems.Add(ItemCategory.ONE_HANDED_AXE,
                                 new(Localization.TryTranslate("$transmog_category_one_handed_axe"), ItemDrop.ItemData.ItemType.OneHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.OneHanded, Skills.SkillType.Axes, false));
                TransmogItems.Add(ItemCategory.ONE_HANDED_CLUB,
                                 new(Localization.TryTranslate("$transmog_category_one_handed_club"), ItemDrop.ItemData.ItemType.OneHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.OneHanded, Skills.SkillType.Clubs, false));
                TransmogItems.Add(ItemCategory.ONE_HANDED_SWORD,
                                 new(Localization.TryTranslate("$transmog_category_one_handed_sword"), ItemDrop.ItemData.ItemType.OneHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.OneHanded, Skills.SkillType.Swords, false));
                TransmogItems.Add(ItemCategory.DUAL_KNIFE,
                                 new(Localization.TryTranslate("$transmog_category_dual_knife"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.Knives, Skills.SkillType.Knives, false));
                TransmogItems.Add(ItemCategory.TWO_HANDED_AXE,
                                 new(Localization.TryTranslate("$transmog_category_two_handed_axe"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.TwoHandedAxe, Skills.SkillType.Axes, false));
                TransmogItems.Add(ItemCategory.TWO_HANDED_CLUB,
                    new(Localization.TryTranslate("$transmog_category_two_handed_club"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                        ItemDrop.ItemData.AnimationState.TwoHandedClub, Skills.SkillType.Clubs, false));
                TransmogItems.Add(ItemCategory.TWO_HANDED_SWORD,
                                 new(Localization.TryTranslate("$transmog_category_two_handed_sword"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.Greatsword, Skills.SkillType.Swords, false));
                TransmogItems.Add(ItemCategory.DUAL_AXE,
                                 new(Localization.TryTranslate("$transmog_category_dual_axe"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.DualAxes, Skills.SkillType.Axes, false));
                TransmogItems.Add(ItemCategory.SPEAR,
                                 new(Localization.TryTranslate("$transmog_category_spear"), ItemDrop.ItemData.ItemType.OneHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.OneHanded, Skills.SkillType.Spears, false));
                TransmogItems.Add(ItemCategory.POLEARM,
                                 new(Localization.TryTranslate("$transmog_category_polearm"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.Atgeir, Skills.SkillType.Polearms, false));
                TransmogItems.Add(ItemCategory.PICKAXE,
                                 new(Localization.TryTranslate("$transmog_category_pickaxe"), ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                                     ItemDrop.ItemData.AnimationState.TwoHandedClub, Skills.SkillType.Pickaxes, false));
            }
        }

        /// <summary>
        /// Writes the whole state in a fixed layout: version string, enabled flag, entry count,
        /// then for each entry its category name, the item (a name for the trinket, a hash
        /// otherwise), the variant, and a trailing bool if there is one. For example, HELMET with
        /// hash H, variant 0 and not hidden is written as "HELMET", H, 0, false.
        /// Player.m_localPlayer must be non-null.
        /// </summary>
        private static void SaveData()
        {
            var zPackage = new ZPackage();
            zPackage.Write(SaveDataVersion);
            zPackage.Write(TransmogEnabled);

            // The count tells LoadData how many entries follow. Each entry's length depends on its
            // category, so the reader needs the category to know how much to read.
            zPackage.Write(TransmogItems.Count);
            foreach (var kvp in TransmogItems)
            {
                // Stored by enum name rather than number, so LoadData parses it back with
                // Enum.TryParse.
                zPackage.Write(kvp.Key.ToString());

                // Chosen by item type here but by category in LoadData. The two agree because
                // TRINKET is the only entry with the Trinket type.
                if (kvp.Value.ItemType == ItemDrop.ItemData.ItemType.Trinket)
                {
                    zPackage.Write(kvp.Value.ItemName);
                }
                else
                {
                    zPackage.Write(kvp.Value.ItemHash);
                }

                zPackage.Write(kvp.Value.ItemVariant);
                
                // Hideable categories end with Hidden, SHIELD ends with NeverHide, and the other
                // weapon categories write no bool. LoadData mirrors this exact branching to stay
                // aligned with the stream.
                if (kvp.Value.CanBeHidden)
                {
                    zPackage.Write(kvp.Value.Hidden);
                }
                else if (kvp.Key == ItemCategory.SHIELD)
                {
                    zPackage.Write(kvp.Value.NeverHide);
                }
            }

            // Overwrites an existing entry or adds a new one under the same key.
            if (Player.m_localPlayer.m_customData.ContainsKey(CustomDataKey))
            {
                Player.m_localPlayer.m_customData[CustomDataKey] = zPackage.GetBase64();
            }
            else
            {
                Player.m_localPlayer.m_customData.Add(CustomDataKey, zPackage.GetBase64());
            }

            Jotunn.Logger.LogInfo("Transmog data saved successfuly!");
        }

        /// <summary>
        /// Fills TransmogItems from a package written by SaveData or by one of the older accepted
        /// versions. A package with any other version string is ignored after its first read, so
        /// the spawn defaults stay in place.
        /// </summary>
        private static void LoadData(ZPackage package)
        {
            Jotunn.Logger.LogInfo("Loading transmog data...");

            var saveDataVersion = package.ReadString();
            if (saveDataVersion is "3.0" or "4.0" or SaveDataVersion)
            {
                TransmogEnabled = package.ReadBool();

                var count = package.ReadInt();

                // Entries are read one by one. If a category cannot be parsed or is absent from
                // TransmogItems, the loop stops, because the rest of the stream can no longer be
                // aligned. Entries read before that point stay applied. For example, weapon
                // categories saved while EnableWeaponTransmog was on will stop the load if it is
                // now off.
                for (var i = 0; i < count; i++)
                {
                    var strItemCategory = package.ReadString();
                    if (System.Enum.TryParse<ItemCategory>(strItemCategory, out var itemCategory))
                    {
                        if (TransmogItems.ContainsKey(itemCategory))
                        {
                            if (saveDataVersion == SaveDataVersion)
                            {
                                if (itemCategory != ItemCategory.TRINKET)
                                {
                                    TransmogItems[itemCategory].ItemHash = package.ReadInt();
                                }
                                else
                                {
                                    TransmogItems[itemCategory].ItemName = package.ReadString();
                                }
                            }
                            else
                            {
                                // Older packages hold the prefab name for non-trinket entries, so
                                // it is hashed here to match the current hash-based format.
                                if (itemCategory != ItemCategory.TRINKET)
                                {
                                    TransmogItems[itemCategory].ItemHash = package.ReadString().GetStableHashCode();
                                }
                                else
                                {
                                    TransmogItems[itemCategory].ItemName = package.ReadString();
                                }
                            }

                            TransmogItems[itemCategory].ItemVariant = package.ReadInt();

                            // CanBeHidden comes from the current entry, so the bool is read only
                            // for categories that wrote one under the same rules.
                            if (TransmogItems[itemCategory].CanBeHidden)
                            {
                                TransmogItems[itemCategory].Hidden = package.ReadBool();
                            }
                            else if (itemCategory == ItemCategory.SHIELD && (saveDataVersion == "4.0" || saveDataVersion == SaveDataVersion))
                            {
                                TransmogItems[itemCategory].NeverHide = package.ReadBool();
                            }
                        }
                        else
                        {
                            Jotunn.Logger.LogError($"Could not find item category '{itemCategory}'. Aborting the loading.");
                            break;
                        }
                    }
                    else
                    {
                        Jotunn.Logger.LogWarning($"Could not parse item category '{strItemCategory}'. Aborting the loading.");
                        break;
                    }
                }

                Jotunn.Logger.LogInfo("Transmog data loading completed.");
            }
        }

        /// <summary>
        /// Returns false while chat, the console, a text prompt, the store, the menu, a text
        /// viewer, the map, free-fly camera or the barber UI has the screen, or while the local
        /// player is dead, in a cutscene or teleporting. Player.m_localPlayer must be non-null.
        /// </summary>
        public static bool TakeInput()
        {
            // Chat.instance and TextViewer.instance are tested for existence before their methods
            // are called, since either can be absent.
            var takeInput = !Chat.instance || !Chat.instance.HasFocus();
            takeInput &= !Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible() && !Menu.IsVisible();
            takeInput &= !TextViewer.instance || !TextViewer.instance.IsVisible();
            takeInput &= !Minimap.IsOpen() && !GameCamera.InFreeFly() && !PlayerCustomizaton.IsBarberGuiVisible();

            if (Player.m_localPlayer.IsDead() || Player.m_localPlayer.InCutscene() || Player.m_localPlayer.IsTeleporting())
            {
                takeInput = false;
            }

            return takeInput;
        }

        /// <summary>
        /// Limits every override to the local player's own VisEquipment and to its ragdoll during
        /// setup, so other characters keep the game's visuals.
        /// </summary>
        private static bool ShouldApplyTransmog(VisEquipment visEquipment)
        {
            return IsTransmogActive && Player.m_localPlayer != null &&
                   (visEquipment == Player.m_localPlayer.m_visEquipment || visEquipment == localRagdollEquipment);
        }

        /// <summary>
        /// Returns the item to draw on the back for the given side (left for the shield, right for
        /// the weapon). The game's own hidden item wins whenever it exists. The remembered shield
        /// or weapon is used only when NeverHide is on for SHIELD, that item is still in the
        /// inventory, and the side's own conditions allow it. Otherwise the result is null.
        /// </summary>
        private static ItemDrop.ItemData GetBackItem(bool left)
        {
            var player = Player.m_localPlayer;
            ItemDrop.ItemData backItem = left ? player.m_hiddenLeftItem : player.m_hiddenRightItem;

            // A missing SHIELD entry also ends the search here, so the fallback below needs
            // EnableWeaponTransmog as well as NeverHide.
            if (backItem is not null ||
                !TransmogItems.TryGetValue(ItemCategory.SHIELD, out var shieldTransmog) || !shieldTransmog.NeverHide)
            {
                return backItem;
            }

            var itemToShow = left ? lastEquippedShield : lastEquippedWeapon;
            if (itemToShow is null)
            {
                return null;
            }

            var inventory = player.GetInventory();
            // A remembered item that has left the inventory is forgotten, so later calls stop
            // checking it.
            if (!inventory.ContainsItem(itemToShow))
            {
                if (left)
                {
                    lastEquippedShield = null;
                }
                else
                {
                    lastEquippedWeapon = null;
                }

                return null;
            }

            if (left)
            {
                // A shield already held in the left hand means none is drawn on the back.
                if (player.m_leftItem is { m_shared: { m_itemType: ItemDrop.ItemData.ItemType.Shield } })
                {
                    return null;
                }
            }
            else
            {
                // The right side looks at what the left side would show. This recursion ends
                // because the left branch never calls back in. It can also clear
                // lastEquippedShield as a side effect.
                var leftBackItem = GetBackItem(true);
                // The weapon is shown only when NeverHideAlsoAppliesToWeapons is on, the left back
                // item is not a non-torch weapon, the right hand holds no one-handed weapon and
                // the left hand holds no shield.
                if (!Configs.NeverHideAlsoAppliesToWeapons.Value ||
                    (leftBackItem != null && leftBackItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch && leftBackItem.IsWeapon()) ||
                    player.m_rightItem is { m_shared: { m_itemType: ItemDrop.ItemData.ItemType.OneHandedWeapon } } ||
                    player.m_leftItem is { m_shared: { m_itemType: ItemDrop.ItemData.ItemType.Shield } })
                {
                    return null;
                }
            }

            return itemToShow;
        }

        /// <summary>
        /// Clears the category's appearance but keeps NeverHide. The state changes before
        /// SetupVisEquipment so the setter prefixes read the cleared values, and the save comes
        /// last. Icon (0, 0) is the same empty key that the cleared fields now hold.
        /// </summary>
        public static void ResetTransmog(ItemCategory itemCategory)
        {
            TransmogItems[itemCategory].ItemName = string.Empty;
            TransmogItems[itemCategory].ItemHash = 0;
            TransmogItems[itemCategory].ItemVariant = 0;
            TransmogItems[itemCategory].Hidden = false;

            TransmogUI.UpdateItemGrid(itemCategory, TransmogUI.GetItemIcon(0, 0));

            Player.m_localPlayer.SetupVisEquipment(Player.m_localPlayer.m_visEquipment, false);

            SaveData();
        }

        /// <summary>
        /// Sets a hash-based appearance, for every category except the trinket. A null hidden
        /// leaves the Hidden flag as it was. The caller's sprite is used as the icon when given;
        /// otherwise the icon is looked up from the hash and variant.
        /// </summary>
        public static void UpdateTransmog(ItemCategory itemCategory, int itemHash, int itemVariant, bool? hidden = null, Sprite sprite = null)
        {
            TransmogItems[itemCategory].ItemHash = itemHash;
            TransmogItems[itemCategory].ItemVariant = itemVariant;

            if (hidden != null)
            {
                TransmogItems[itemCategory].Hidden = hidden.Value;
            }

            TransmogUI.UpdateItemGrid(itemCategory, sprite ?? TransmogUI.GetItemIcon(itemHash, itemVariant));

            Player.m_localPlayer.SetupVisEquipment(Player.m_localPlayer.m_visEquipment, false);

            SaveData();
        }

        /// <summary>
        /// Name-based overload used for the trinket, whose setter takes a prefab name. The icon
        /// lookup hashes the name to reach the same key form that the hash overload uses.
        /// </summary>
        public static void UpdateTransmog(ItemCategory itemCategory, string itemName, int itemVariant, bool? hidden = null, Sprite sprite = null)
        {
            TransmogItems[itemCategory].ItemName = itemName;
            TransmogItems[itemCategory].ItemVariant = itemVariant;

            if (hidden != null)
            {
                TransmogItems[itemCategory].Hidden = hidden.Value;
            }

            TransmogUI.UpdateItemGrid(itemCategory, sprite ?? TransmogUI.GetItemIcon(itemName.GetStableHashCode(), itemVariant));

            Player.m_localPlayer.SetupVisEquipment(Player.m_localPlayer.m_visEquipment, false);

            SaveData();
        }

        /// <summary>
        /// The UI toggle sets Hidden for hideable categories and NeverHide for SHIELD. For the
        /// other weapon categories it only refreshes the visuals and saves.
        /// </summary>
        public static void UpdateTransmog(ItemCategory itemCategory, bool toggleIsOn)
        {
            if (TransmogItems[itemCategory].CanBeHidden)
            {
                TransmogItems[itemCategory].Hidden = toggleIsOn;
            }
            else if (itemCategory == ItemCategory.SHIELD)
            {
                TransmogItems[itemCategory].NeverHide = toggleIsOn;
            }

            Player.m_localPlayer.SetupVisEquipment(Player.m_localPlayer.m_visEquipment, false);

            SaveData();
        }

        #region Patches

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        public class Player_OnSpawned_Patch
        {
            /// <summary>
            /// On each local spawn every entry and all runtime state is reset before loading, so
            /// nothing carries over from a previous character or session. lastEnableTransmog is
            /// synced to the current config so the next Update sees no change.
            /// </summary>
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                TransmogEnabled = true;
                lastEnableTransmog = Configs.EnableTransmog.Value;
                lastEquippedShield = null;
                lastEquippedWeapon = null;
                localRagdollEquipment = null;
                
                foreach (var transmogItem in TransmogItems.Values)
                {
                    transmogItem.ItemName = string.Empty;
                    transmogItem.ItemHash = 0;
                    transmogItem.ItemVariant = 0;
                    transmogItem.Hidden = false;
                    transmogItem.NeverHide = false;
                }

                if (__instance.m_customData.ContainsKey(CustomDataKey))
                {
                    // Without saved data the reset defaults stand: transmog enabled and no
                    // overrides.
                    LoadData(new ZPackage(__instance.m_customData[CustomDataKey]));
                }

                // The panel is closed, the grid is refreshed from the loaded data, and then the
                // visuals are rebuilt so the overrides show right after spawn.
                TransmogUI.CloseMenu();
                TransmogUI.UpdateItemGrid();
                __instance.SetupVisEquipment(__instance.m_visEquipment, false);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        public class Player_Update_Patch
        {
            /// <summary>
            /// Runs every frame for the local player only. It rebuilds the visuals once when the
            /// config switch changes, keeps the panel shut while that switch is off, and handles
            /// the two hotkeys.
            /// </summary>
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                // Nothing runs until the network scene exists.
                if (ZNetScene.instance == null)
                {
                    return;
                }

                if (lastEnableTransmog != Configs.EnableTransmog.Value)
                {
                    lastEnableTransmog = Configs.EnableTransmog.Value;

                    Player.m_localPlayer.SetupVisEquipment(Player.m_localPlayer.m_visEquipment, false);
                }

                // When transmog is disabled by config, the menu is forced closed every frame and
                // the hotkeys are ignored.
                if (!Configs.EnableTransmog.Value)
                {
                    TransmogUI.CloseMenu();
                    return;
                }

                // A shortcut without modifiers is tested as a plain key release of its main key.
                // Any shortcut is also accepted through IsUp.
                if ((Configs.HotKeyOpenTransmogPanel.Value.Modifiers.Count() == 0 && Input.GetKeyUp(Configs.HotKeyOpenTransmogPanel.Value.MainKey)) || Configs.HotKeyOpenTransmogPanel.Value.IsUp())
                {
                    // The panel opens only over the open inventory and when no other UI holds
                    // input.
                    if (TakeInput() && InventoryGui.IsVisible())
                    {
                        TransmogUI.ToggleMenu();
                    }
                }

                // The toggle key works with the inventory closed too. It flips the persisted
                // switch, rebuilds the visuals, saves and shows the new state top left.
                if ((Configs.HotKeyToggleTransmog.Value.Modifiers.Count() == 0 && Input.GetKeyUp(Configs.HotKeyToggleTransmog.Value.MainKey)) || Configs.HotKeyToggleTransmog.Value.IsUp())
                {
                    if (TakeInput())
                    {
                        TransmogEnabled = !TransmogEnabled;

                        Player.m_localPlayer.SetupVisEquipment(Player.m_localPlayer.m_visEquipment, false);

                        SaveData();

                        __instance.Message(MessageHud.MessageType.TopLeft, $"Transmog = {(TransmogEnabled ? "on" : "off")}.");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnLeftDown))]
        public static class InventoryGrid_OnLeftDown_Patch
        {
            /// <summary>
            /// While the transmog panel is open, returning false skips the original, so a press
            /// cannot pick up or move an inventory item.
            /// </summary>
            public static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
            {
                if (TransmogUI.Panel.activeSelf)
                {
                    return false;
                }
                
                return true;
            }
        }
        
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnLeftClick))]
        public static class InventoryGrid_OnLeftClick_Patch
        {
            /// <summary>
            /// While the panel is open, a left click on an item copies its appearance into the
            /// first matching category and skips the original, so the item itself stays where it
            /// is. A click on an empty slot does nothing.
            /// </summary>
            public static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
            {
                if (TransmogUI.Panel.activeSelf)
                {
                    var buttonPos = __instance.GetButtonPos(clickHandler.gameObject);
                    ItemDrop.ItemData itemAt = __instance.m_inventory.GetItemAt(buttonPos.x, buttonPos.y);
                    if (itemAt != null)
                    {
                        // Matches on item type, and on skill and animation only where the entry
                        // defines them. For example, a two-handed item with the Atgeir animation
                        // and Polearms skill matches POLEARM.
                        var kvp = TransmogItems.FirstOrDefault(x =>
                        { 
                            if (x.Value.ItemType != itemAt.m_shared.m_itemType)
                            {
                                return false;
                            }
                            
                            if (x.Value.ItemSkill is not null && x.Value.ItemSkill != itemAt.m_shared.m_skillType)
                            {
                                return false;
                            }
                            
                            if (x.Value.ItemAnim is not null && x.Value.ItemAnim != itemAt.m_shared.m_animationState)
                            {
                                return false;
                            }
                            
                            return true;
                        });

                        // No match yields the default pair, whose value is null. Every real entry
                        // holds a non-null TransmogItem, so this comparison separates the two
                        // cases.
                        if (!kvp.Equals(default(KeyValuePair<ItemCategory, TransmogItem>)))
                        {
                            // The trinket stores the prefab name; every other category stores that
                            // name's stable hash. In both cases the new choice is made visible
                            // (hidden false) and the clicked item's own icon is used.
                            if (kvp.Value.ItemType == ItemDrop.ItemData.ItemType.Trinket)
                            {
                                Transmog.UpdateTransmog(kvp.Key, itemAt.m_dropPrefab.name, itemAt.m_variant, false, sprite: itemAt.GetIcon());
                            }
                            else
                            {
                                Transmog.UpdateTransmog(kvp.Key, itemAt.m_dropPrefab.name.GetStableHashCode(), itemAt.m_variant, false, sprite: itemAt.GetIcon());
                            }
                        }
                    }

                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        public static class InventoryGui_Hide_Patch
        {
            /// <summary>
            /// Closes the transmog panel whenever the inventory closes, but only while a local
            /// player exists.
            /// </summary>
            public static void Postfix()
            {
                if (Player.m_localPlayer == null)
                {
                    return;
                }

                TransmogUI.CloseMenu();
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        public static class Humanoid_EquipItem_Patch
        {
            /// <summary>
            /// Records the local player's last successfully equipped shield or one-handed weapon
            /// for GetBackItem. Nothing is recorded while transmog is inactive.
            /// </summary>
            public static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || !IsTransmogActive || Player.m_localPlayer == null
                    || __instance.gameObject != Player.m_localPlayer.gameObject
                    || item is null)
                {
                    return;
                }

                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Shield:
                        lastEquippedShield = item;
                        break;
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                        lastEquippedWeapon = item;
                        break;
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
        public static class Humanoid_SetupVisEquipment_Patch
        {
            /// <summary>
            /// The previous ragdoll reference is saved in __state. While the local player's ragdoll
            /// is set up, localRagdollEquipment points at it so the setter prefixes treat it like
            /// the player's own visuals.
            /// </summary>
            public static void Prefix(Humanoid __instance, VisEquipment visEq, bool isRagdoll, out VisEquipment __state)
            {
                __state = localRagdollEquipment;
                if (isRagdoll && __instance == Player.m_localPlayer)
                {
                    localRagdollEquipment = visEq;
                }
            }

            /// <summary>
            /// Harmony runs the finalizer even when the original throws, so the ragdoll window
            /// always closes.
            /// </summary>
            public static void Finalizer(VisEquipment __state)
            {
                localRagdollEquipment = __state;
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetHelmetItem))]
        public static class VisEquipment_SetHelmetItem_Patch
        {
            /// <summary>
            /// Overrides apply only while a helmet is actually worn. Hidden takes priority and
            /// passes a hash of 0. Otherwise a non-zero stored hash replaces the worn item's hash,
            /// and a stored 0 with Hidden off leaves the worn item as it is.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                if (TransmogItems[ItemCategory.HELMET].ItemHash != 0 || TransmogItems[ItemCategory.HELMET].Hidden)
                {
                    if (Player.m_localPlayer.m_helmetItem != null)
                    {
                        itemHash = TransmogItems[ItemCategory.HELMET].Hidden ? 0 : TransmogItems[ItemCategory.HELMET].ItemHash;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetChestItem))]
        public static class VisEquipment_SetChestItem_Patch
        {
            /// <summary>
            /// Same rule as the helmet, for the chest slot: needs a worn chest item, Hidden passes
            /// 0, and otherwise a non-zero stored hash replaces it.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                if (TransmogItems[ItemCategory.CHEST].ItemHash != 0 || TransmogItems[ItemCategory.CHEST].Hidden)
                {
                    if (Player.m_localPlayer.m_chestItem != null)
                    {
                        itemHash = TransmogItems[ItemCategory.CHEST].Hidden ? 0 : TransmogItems[ItemCategory.CHEST].ItemHash;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLegItem))]
        public static class VisEquipment_SetLegItem_Patch
        {
            /// <summary>
            /// Same rule as the helmet, for the leg slot.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                if (TransmogItems[ItemCategory.LEGS].ItemHash != 0 || TransmogItems[ItemCategory.LEGS].Hidden)
                {
                    if (Player.m_localPlayer.m_legItem != null)
                    {
                        itemHash = TransmogItems[ItemCategory.LEGS].Hidden ? 0 : TransmogItems[ItemCategory.LEGS].ItemHash;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetUtilityItem))]
        public static class VisEquipment_SetUtilityItem_Patch
        {
            /// <summary>
            /// Same rule as the helmet, for the utility slot.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                if (TransmogItems[ItemCategory.UTILITY].ItemHash != 0 || TransmogItems[ItemCategory.UTILITY].Hidden)
                {
                    if (Player.m_localPlayer.m_utilityItem != null)
                    {
                        itemHash = TransmogItems[ItemCategory.UTILITY].Hidden ? 0 : TransmogItems[ItemCategory.UTILITY].ItemHash;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetTrinketItem))]
        public static class VisEquipment_SetTrinketItem_Patch
        {
            /// <summary>
            /// The trinket setter works on a prefab name, so the test uses an empty name as "no
            /// override" and Hidden passes an empty string.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref string name)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                if (TransmogItems[ItemCategory.TRINKET].ItemName != string.Empty || TransmogItems[ItemCategory.TRINKET].Hidden)
                {
                    if (Player.m_localPlayer.m_trinketItem != null)
                    {
                        name = TransmogItems[ItemCategory.TRINKET].Hidden ?
                            string.Empty : 
                            TransmogItems[ItemCategory.TRINKET].ItemName;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetShoulderItem))]
        public static class VisEquipment_SetShoulderItem_Patch
        {
            /// <summary>
            /// Like the helmet rule, but the stored variant is also passed. It is passed even when
            /// Hidden forces the hash to 0.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash, ref int variant)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                if (TransmogItems[ItemCategory.SHOULDER].ItemHash != 0 || TransmogItems[ItemCategory.SHOULDER].Hidden)
                {
                    if (Player.m_localPlayer.m_shoulderItem != null)
                    {
                        itemHash = TransmogItems[ItemCategory.SHOULDER].Hidden ? 0 : TransmogItems[ItemCategory.SHOULDER].ItemHash;
                        variant = TransmogItems[ItemCategory.SHOULDER].ItemVariant;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftItem))]
        public static class VisEquipment_SetLeftItem_Patch
        {
            /// <summary>
            /// Finds the category of the item in the left hand using the same type, skill and
            /// animation matching as the inventory click. A non-zero stored hash and its variant
            /// replace what the game would draw. Armor categories never match a held item's type.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash, ref int variant)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                if (Player.m_localPlayer.m_leftItem == null)
                {
                    return;
                }

                var kvp = TransmogItems.FirstOrDefault(x =>
                    { 
                        if (x.Value.ItemType != Player.m_localPlayer.m_leftItem.m_shared.m_itemType)
                        {
                            return false;
                        }
                            
                        if (x.Value.ItemSkill is not null && x.Value.ItemSkill != Player.m_localPlayer.m_leftItem.m_shared.m_skillType)
                        {
                            return false;
                        }
                            
                        if (x.Value.ItemAnim is not null && x.Value.ItemAnim != Player.m_localPlayer.m_leftItem.m_shared.m_animationState)
                        {
                            return false;
                        }
                            
                        return true;
                    });

                if (!kvp.Equals(default(KeyValuePair<ItemCategory, TransmogItem>)) && kvp.Value.ItemHash != 0)
                {
                    itemHash = kvp.Value.ItemHash;
                    variant = kvp.Value.ItemVariant;
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightItem))]
        public static class VisEquipment_SetRightItem_Patch
        {
            /// <summary>
            /// Same matching as the left hand, for the right hand. This setter takes no variant, so
            /// only the hash is replaced.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                if (Player.m_localPlayer.m_rightItem == null)
                {
                    return;
                }

                var kvp = TransmogItems.FirstOrDefault(x =>
                    { 
                        if (x.Value.ItemType != Player.m_localPlayer.m_rightItem.m_shared.m_itemType)
                        {
                            return false;
                        }
                            
                        if (x.Value.ItemSkill is not null && x.Value.ItemSkill != Player.m_localPlayer.m_rightItem.m_shared.m_skillType)
                        {
                            return false;
                        }
                            
                        if (x.Value.ItemAnim is not null && x.Value.ItemAnim != Player.m_localPlayer.m_rightItem.m_shared.m_animationState)
                        {
                            return false;
                        }
                            
                        return true;
                    });

                if (!kvp.Equals(default(KeyValuePair<ItemCategory, TransmogItem>)) && kvp.Value.ItemHash != 0)
                {
                    itemHash = kvp.Value.ItemHash;
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftBackItem))]
        public static class VisEquipment_SetLeftBackItem_Patch
        {
            /// <summary>
            /// Starts from GetBackItem, which may return a remembered shield the game itself would
            /// not draw. Its hash, variant and quality are filled in first, and then a matching
            /// category's non-zero hash and variant replace them.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash, ref int variant, ref int quality)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                // Null means nothing should be drawn beyond what the game passed, so the arguments
                // stay untouched.
                ItemDrop.ItemData item = GetBackItem(true);
                if (item is null)
                {
                    return;
                }

                itemHash = item.m_dropPrefab.name.GetStableHashCode();
                variant = item.m_variant;
                quality = item.m_quality;

                var kvp = TransmogItems.FirstOrDefault(x =>
                    { 
                        if (x.Value.ItemType != item.m_shared.m_itemType)
                        {
                            return false;
                        }
                            
                        if (x.Value.ItemSkill is not null && x.Value.ItemSkill != item.m_shared.m_skillType)
                        {
                            return false;
                        }
                            
                        if (x.Value.ItemAnim is not null && x.Value.ItemAnim != item.m_shared.m_animationState)
                        {
                            return false;
                        }
                            
                        return true;
                    });

                if (!kvp.Equals(default(KeyValuePair<ItemCategory, TransmogItem>)) && kvp.Value.ItemHash != 0)
                {
                    itemHash = kvp.Value.ItemHash;
                    variant = kvp.Value.ItemVariant;
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightBackItem))]
        public static class VisEquipment_SetRightBackItem_Patch
        {
            /// <summary>
            /// Right-side version: GetBackItem(false) supplies the remembered weapon under the
            /// NeverHide rules. Only hash and quality are passed, so a matching category changes
            /// just the hash.
            /// </summary>
            public static void Prefix(VisEquipment __instance, ref int itemHash, ref int quality)
            {
                if (!ShouldApplyTransmog(__instance))
                {
                    return;
                }

                ItemDrop.ItemData item = GetBackItem(false);
                if (item is null)
                {
                    return;
                }

                itemHash = item.m_dropPrefab.name.GetStableHashCode();
                quality = item.m_quality;

                var kvp = TransmogItems.FirstOrDefault(x =>
                    { 
                        if (x.Value.ItemType != item.m_shared.m_itemType)
                        {
                            return false;
                        }
                            
                        if (x.Value.ItemSkill is not null && x.Value.ItemSkill != item.m_shared.m_skillType)
                        {
                            return false;
                        }
                            
                        if (x.Value.ItemAnim is not null && x.Value.ItemAnim != item.m_shared.m_animationState)
                        {
                            return false;
                        }
                            
                        return true;
                    });

                if (!kvp.Equals(default(KeyValuePair<ItemCategory, TransmogItem>)) && kvp.Value.ItemHash != 0)
                {
                    itemHash = kvp.Value.ItemHash;
                }
            }
        }

        #endregion
    }
}

/*
 * Holds the transmog state of one equipment slot: its label and item type, an optional animation
 * and skill to match, the chosen item's name, hash and variant, and flags for hiding.
 */
using static ItemDrop.ItemData;

using static Skills;

namespace Transmog
{
  public class TransmogItem
  {
    public string ItemLabel;
    public ItemType ItemType;
    public AnimationState? ItemAnim;
    public SkillType? ItemSkill;
    public string ItemName;
    public int ItemHash;
    public int ItemVariant;
    public bool CanBeHidden;
    public bool Hidden;
    public bool NeverHide;

    /// <summary>
    /// A new slot starts with an empty item name, a zero hash and variant, and both hide flags
    /// false.
    /// </summary>
    public TransmogItem(string itemLabel, ItemType itemType, AnimationState? itemAnim = null, SkillType? itemSkill = null, bool canBeHidden = false)
    {
      this.ItemType = itemType;
      this.ItemAnim = itemAnim;
      this.ItemSkill = itemSkill;
      this.ItemLabel = itemLabel;
      this.CanBeHidden = canBeHidden;
      this.ItemName = string.Empty;
      this.ItemHash = 0;
    }
  }
}

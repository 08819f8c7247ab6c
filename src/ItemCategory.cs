/*
 * Names the equipment slots and weapon kinds that can be transmogged; TransmogUI uses these values
 * as keys both for Transmog.TransmogItems and for its own tile grid.
 */
namespace Transmog
{
    public enum ItemCategory
    {
        HELMET,
        CHEST,
        LEGS,
        SHOULDER,
        UTILITY,
        TRINKET,

        SHIELD,

        BOW,
        CROSSBOW,

        STAFF_ELEMENTAL,
        STAFF_BLOOD,

        ONE_HANDED_KNIFE,
        ONE_HANDED_AXE,
        ONE_HANDED_CLUB,
        ONE_HANDED_SWORD,

        TWO_HANDED_AXE,
        TWO_HANDED_CLUB,
        TWO_HANDED_SWORD,

        DUAL_KNIFE,
        DUAL_AXE,

        FISTS,
        SPEAR,
        POLEARM,
        PICKAXE,
    }
}

/*
 * Defines the player's weapon classes for the combat playbook and maps them to and from game data.
 * PlaybookWeapons gives each class a Russian display name, holds one nominal swing value per class
 * in enum order, and picks a class from a skill name and a two-handed flag. The AtlasItem overload
 * only works out those two inputs and hands them to the string overload. PlaybookOverlayLine is a
 * plain record of hand-written values that change or add to the derived fields of a playbook
 * entry.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Класс оружия игрока.</summary>
    public enum PlaybookWeapon : byte { Fists, Knife, Sword, Axe, Club, Spear, Polearm, GreatSword, GreatAxe, Sledge }

    /// <summary>Ручная правка поверх выводимых полей записи.</summary>
    public sealed class PlaybookOverlayLine
    {
        /// <summary>
        /// Prefabs, Item and Why start empty rather than null, so an overlay line built without
        /// them can still be read safely.
        /// </summary>
        public string[] Prefabs = Array.Empty<string>();
        public string Item = "";
        public PlaybookField Fields;
        public PlaybookDefence Defence;
        public PlaybookDefence Fallback;
        public PlaybookRoll Roll;
        public PlaybookBand Band;
        public float KeepRange;
        public int PunishCap;
        public int PackRank;
        public PlaybookFlags AddFlags;
        public PlaybookFlags RemoveFlags;
        public PlaybookConsumable[] Consumables;
        public string Why = "";
    }


    public static class PlaybookWeapons
    {
        /// <summary>
        /// Must equal the number of PlaybookWeapon members, because arrays such as PunishSwings are
        /// sized by it and indexed by (int)weapon.
        /// </summary>
        public const int Count = 10;

        public static string Name(PlaybookWeapon weapon)
        {
            switch (weapon)
            {
                case PlaybookWeapon.Fists: return "кулаки";
                case PlaybookWeapon.Knife: return "нож";
                case PlaybookWeapon.Sword: return "меч";
                case PlaybookWeapon.Axe: return "топор";
                case PlaybookWeapon.Club: return "булава";
                case PlaybookWeapon.Spear: return "копьё";
                case PlaybookWeapon.Polearm: return "атгейр";
                case PlaybookWeapon.GreatSword: return "двуручный меч";
                case PlaybookWeapon.GreatAxe: return "двуручный топор";
                // Sledge and any value outside the enum both land here.
                default: return "молот"; // Sledge
            }
        }

        /// <summary>
        /// Indexed by (int)PlaybookWeapon, so the order must follow the enum: Fists and Knife 0.55,
        /// Sword and Axe 0.85, up to Sledge 1.5.
        /// </summary>
        public static readonly float[] NominalSwing =
        {
            0.55f, 0.55f,
            0.85f, 0.85f,
            0.95f, 0.95f, 1.15f, 1.25f, 1.3f, 1.5f
        };

        public static PlaybookWeapon Classify(string skill, bool twoHanded)
        {
            // A null skill becomes "", and any unlisted skill name goes to the default, so unknown
            // weapons count as Sword, or GreatSword when two-handed.
            switch (skill ?? "")
            {
                case "Unarmed": return PlaybookWeapon.Fists;
                case "Knives": return PlaybookWeapon.Knife;
                case "Axes": return twoHanded ? PlaybookWeapon.GreatAxe : PlaybookWeapon.Axe;
                case "Clubs": return twoHanded ? PlaybookWeapon.Sledge : PlaybookWeapon.Club;
                case "Spears": return PlaybookWeapon.Spear;
                case "Polearms": return PlaybookWeapon.Polearm;
                default: return twoHanded ? PlaybookWeapon.GreatSword : PlaybookWeapon.Sword;
            }
        }

        public static PlaybookWeapon Classify(AtlasItem item)
        {
            // Both TwoHandedWeapon and TwoHandedWeaponLeft count as two-handed. Only the skill's
            // enum name reaches the switch.
            return Classify(item.Skill.ToString(), item.Type == AtlasItemType.TwoHandedWeapon || item.Type == AtlasItemType.TwoHandedWeaponLeft);
        }
    }
}

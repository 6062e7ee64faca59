/*
 * Holds the data model that the playbook builder fills and the tactics composer reads. The enums
 * give each creature and attack a fighting band, a defence, a roll direction, an attack shape and
 * how much a consumable is needed. PlaybookConsumable works out its item and effect names from its
 * kind alone. PlaybookAttack stores the raw and resolved facts for one attack and derives whether
 * it does damage, is melee or is ranged. PlaybookEntry gathers the attacks, flags, consumables and
 * per-weapon punish counts for one creature, and offers lookups over them.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PlaybookBand : byte { Free, Flank, Shield, KeepRange, NeverMelee, Ranged, Hold, Melee }
    public enum PlaybookDefence { Auto, Parry, Block, Roll, StepOut, Ignore, KeepRange }
    /// <summary>
    /// The order of members matters: HasConsumable compares needs with &gt;=, so None &lt; Useful
    /// &lt; Required.
    /// </summary>
    public enum PlaybookNeed : byte { None, Useful, Required }
    public enum PlaybookShape : byte { Unknown, Melee, Lunge, Projectile, Hitscan, Area, Cloud, Volley, Support, Hazard, Utility }

    // Куда уходить из линии его удара при кувырке или выходе из зоны.
    public enum PlaybookRoll : byte { None, Through, Back, Aside }

    /// <summary>Расходник, который стоит выпить до боя.</summary>
    public sealed class PlaybookConsumable
    {
        public readonly PlaybookConsumableKind Kind;
        public readonly PlaybookNeed Need;
        public readonly string Item;
        public readonly string Effect;
        public readonly string Why;
        public readonly bool Overlay;

        /// <summary>
        /// A null reason is stored as "". Item and Effect come only from the kind, so two
        /// consumables of the same kind always share them.
        /// </summary>
        public PlaybookConsumable(PlaybookConsumableKind kind, PlaybookNeed need, string why, bool overlay)
        {
            Kind = kind; Need = need; Why = why ?? ""; Overlay = overlay;
            Item = ItemOf(kind);
            Effect = EffectOf(kind);
        }

        /// <summary>
        /// FrostResist and any value outside the enum fall to the default.
        /// </summary>
        public static string ItemOf(PlaybookConsumableKind kind)
        {
            switch (kind)
            {
                case PlaybookConsumableKind.FireResist: return "BarleyWine";
                case PlaybookConsumableKind.PoisonResist: return "MeadPoisonResist";
                default: return "MeadFrostResist";
            }
        }

        public static string EffectOf(PlaybookConsumableKind kind)
        {
            switch (kind)
            {
                case PlaybookConsumableKind.FireResist: return "Potion_barleywine";
                case PlaybookConsumableKind.PoisonResist: return "Potion_poisonresist";
                default: return "Potion_frostresist";
            }
        }
    }

    public sealed class PlaybookAttack
    {
        /// <summary>
        /// Made from the item and the primary or secondary slot, for example "X/primary".
        /// </summary>
        public string Label { get { return Item + (Secondary ? "/secondary" : "/primary"); } }
        public AtlasMobAttack Source;
        public bool Secondary;
        public string Item = "";
        public string Animation = "";
        public string Projectile = "";
        public AtlasAttackType Type;
        public PlaybookShape Shape;
        public PlaybookSupport Support;
        public float Range;
        public float Angle;
        public float AiRange;
        public float AiRangeMin;
        public float Interval;
        public float Force;
        public float Velocity;
        public float DenyInside;
        public bool StaggerImmuneTarget;
        public int Chain;
        public int Shots;
        public float RawL1;
        public float PoisonShare;
        public float FrostShare;
        public float FireShare;
        public PlaybookHit L1;
        public PlaybookHit L3;
        public bool BlockSafe;
        public bool ParryWorth;
        public bool RollNeeded;
        public bool Lethal;
        public bool Trivial;
        public PlaybookDefence Defence;  // resolved answer
        public PlaybookDefence Fallback;
        public PlaybookRoll Roll;
        public PlaybookField Overlaid;
        public string WhyDefence = "";
        public string WhyRoll = "";

        /// <summary>
        /// Only Support and Unknown count as harmless, so Hazard, Utility and Area count as
        /// damaging.
        /// </summary>
        public bool Damaging { get { return Shape != PlaybookShape.Support && Shape != PlaybookShape.Unknown; } }
        public bool Melee { get { return Shape == PlaybookShape.Melee || Shape == PlaybookShape.Lunge; } }
        /// <summary>
        /// Projectile, Volley and Cloud count as ranged here. Hitscan does not.
        /// </summary>
        public bool RangedKind { get { return Damaging && (Shape == PlaybookShape.Projectile || Shape == PlaybookShape.Volley || Shape == PlaybookShape.Cloud); } }
    }

    public sealed class PlaybookNote
    {
        public readonly string Item;
        public readonly PlaybookField Fields;
        public readonly string Why;
        public readonly PlaybookConsumableKind[] Meads;

        public PlaybookNote(string item, PlaybookField fields, string why, PlaybookConsumableKind[] meads = null)
        {
            Item = item;
            Fields = fields;
            Why = why;
            // A null meads array becomes an empty one, so callers can loop over Meads without a
            // null check.
            Meads = meads ?? Array.Empty<PlaybookConsumableKind>();
        }
    }

    public sealed class PlaybookEntry
    {
        public string Prefab = "";
        public string Name = "";
        public AtlasCreature Creature;
        public int Tier;
        public bool TierDerived;
        public PlaybookAttack[] Attacks = Array.Empty<PlaybookAttack>();
        public PlaybookBand Band;
        public float KeepRangeMeters;
        public PlaybookDefence Defence;
        public PlaybookRoll Roll;
        public string PackWhy = "";
        public AtlasDamageKind[] Weak = Array.Empty<AtlasDamageKind>();
        public AtlasDamageKind[] Avoid = Array.Empty<AtlasDamageKind>();
        public PlaybookAttack Worst;
        public PlaybookField Overlaid;
        public bool BandOverlay;
        /// <summary>
        /// True as soon as any field was overlaid or any note was attached.
        /// </summary>
        public bool HasOverlay { get { return Overlaid != PlaybookField.None || Notes.Count > 0; } }
        public PlaybookFlags Flags;
        public float DenyRangeMeters;
        public bool DenyAllRanged;
        public float CloseMeleeMeters;
        public bool NeverBehind;
        public int PackRank;             // see CreatureRank
        public float MaxReach;
        public AtlasDamageKind BestKind;
        public AtlasDamageKind BestPhysical;
        public float BestKindMultiplier;
        public float BestPhysicalMultiplier;
        public bool PhysicalEdge;
        public string[] BestWeapons = Array.Empty<string>();
        public PlaybookConsumable[] Consumables = Array.Empty<PlaybookConsumable>();
        public float CadenceSeconds;
        public float WindowSeconds;
        public int PunishCap;
        public bool NoPunish;
        /// <summary>
        /// One slot per weapon class, indexed by (int)PlaybookWeapon.
        /// </summary>
        public int[] PunishSwings = new int[PlaybookWeapons.Count];
        /// <summary>
        /// Finds an attack in three steps, using ordinal comparison. An attack with the same item
        /// and the same animation is returned at once. Otherwise it returns the first attack with
        /// the same item and the same secondary flag, and failing that the first attack with the
        /// same item. Example: with attacks (X, primary, anim a) and (X, secondary, anim b), the
        /// call ("X", "b", false) returns the second, and ("X", "", false) returns the first. It
        /// returns null for an empty item or when no attack has that item.
        /// </summary>
        public PlaybookAttack AttackOf(string item, string animation, bool secondary)
        {
            if (String.IsNullOrEmpty(item)) return null;
            PlaybookAttack first = null, byItem = null;
            foreach (var a in Attacks)
            {
                if (!String.Equals(a.Item, item, StringComparison.Ordinal)) continue;
                if (byItem == null) byItem = a;
                // An empty animation never matches, so the search falls back to the secondary
                // flag.
                if (!String.IsNullOrEmpty(animation) && String.Equals(a.Animation, animation, StringComparison.Ordinal)) return a;
                if (first == null && a.Secondary == secondary) first = a;
            }
            return first ?? byItem;
        }
        public List<PlaybookNote> Notes = new List<PlaybookNote>();

        public bool ParryStaggers(PlaybookAttack attack)
        {
            // True only when the resolved defence is Parry and the creature lacks StaggerImmune. A
            // null attack gives false.
            return attack != null && attack.Defence == PlaybookDefence.Parry && !Has(PlaybookFlags.StaggerImmune);
        }

        public bool Has(PlaybookFlags flag)
        {
            // Every bit of the argument must be set. HasAny is for a mask where any one bit is
            // enough.
            return (Flags & flag) == flag;
        }

        public bool HasAny(PlaybookFlags mask)
        {
            return (Flags & mask) != 0;
        }

        public bool HasConsumable(PlaybookConsumableKind kind, PlaybookNeed least)
        {
            // A Required consumable also meets a Useful threshold, because the check is Need >=
            // least.
            foreach (var c in Consumables)
                if (c.Kind == kind && c.Need >= least) return true;
            return false;
        }
    }
}

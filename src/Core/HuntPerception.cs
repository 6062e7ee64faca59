namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One creature as seen in one look.
    /// </summary>
    public struct HuntSighting
    {
        public int Id;
        public string Prefab;
        /// <summary>The host's Character.GetLevel(), 1..100, re-read every look.</summary>
        public int Level;
        public float X, Y, Z;
        public float Distance;
        public float HealthRatio;
        /// <summary>The host's maximum health at this look; 0 until those numbers arrive.</summary>
        public float MaxHealth;
        public bool Visible;
        public bool Dead;
        public bool Tamed;
        public bool IsPlayer;
        /// <summary>A boss prefab.</summary>
        public bool IsBoss;
        /// <summary>Below the water surface.</summary>
        public bool InWater;
        public bool Unsimulated;
        public bool Alerted;
        public bool TargetsNpc;
        public bool TargetsCommander;
        public bool HasAttack;
        /// <summary>The largest conceivable hit of the animal's default attack.</summary>
        public float MaxHit;
        /// <summary>Whether the animal attacks of its own accord.</summary>
        public bool Aggressive;
        /// <summary>How much of the wanted item one kill of the prefab yields.</summary>
        public float WantedPerKill;
        public float ViewRange;
        public float ViewAngle;
        /// <summary>The unit horizontal facing; (0,0) while the host has no reliable answer.</summary>
        public float FacingX, FacingZ;

        public bool Valid
        {
            get
            {
                // Level must be 1..100. HealthRatio may overshoot 1 by up to 0.05. MaxHealth may
                // be 0, so a creature whose numbers have not arrived stays valid.
                return Id != 0 && !string.IsNullOrEmpty(Prefab) && Level >= 1 && Level <= 100 &&
                    Finite(X) && Finite(Y) && Finite(Z) && Finite(Distance) && Distance >= 0 &&
                    Finite(HealthRatio) && HealthRatio >= 0 && HealthRatio <= 1.05f &&
                    Finite(MaxHealth) && MaxHealth >= 0 &&
                    Finite(MaxHit) && MaxHit >= 0 && Finite(WantedPerKill) && WantedPerKill >= 0;
            }
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// A new point is built on each read.
        /// </summary>
        public CampaignPoint Point { get { return new CampaignPoint(X, Y, Z); } }
    }

    /// <summary>
    /// What the hunter is, for the hunter and a print.
    ///
    /// FreeSlots counts entirely empty inventory slots, not how much a stack could still hold.
    /// </summary>
    public struct HuntSelf
    {
        public float X, Y, Z;
        public float HealthRatio;
        public float StaminaRatio;
        public float MaxHealth;
        public float Armor;
        public bool Dead;
        public bool InWater;
        public bool Encumbered;
        public bool Defending;
        public bool HasMelee;
        public bool HasBow;
        public int Ammo;
        public int FreeSlots;

        /// <summary>
        /// Whether this release carries a graded shot at all: false on a charging draw or a failed
        /// probe, where AttacksReleased may still have ticked and the remaining fields are zero.
        /// </summary>
        public bool ShotKnown;
        public int AttacksReleased;
        /// <summary>"" on a full aim; on an early one the stock note, e.g. "zoom inactive".</summary>
        public string ShotNote;
        /// <summary>The aim point's distance and the target's displacement over the last host second.</summary>
        public float LastShotDistance;
        public float LastShotPreySpeed;
        public float LastShotDraw;
        /// <summary>
        /// Whether the last release happened while the prey was not the selected target.
        /// </summary>
        public bool PreyUnselected;

        public bool Valid
        {
            get
            {
                // Unlike a creature sighting, MaxHealth must be above 0 here. Ammo, FreeSlots and
                // the shot fields are not checked.
                return Finite(X) && Finite(Y) && Finite(Z) && Finite(HealthRatio) && HealthRatio >= 0 &&
                    HealthRatio <= 1.05f && Finite(StaminaRatio) && StaminaRatio >= 0 && StaminaRatio <= 1.05f &&
                    Finite(MaxHealth) && MaxHealth > 0 && Finite(Armor) && Armor >= 0;
            }
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        public CampaignPoint Point { get { return new CampaignPoint(X, Y, Z); } }
    }

    /// <summary>One ItemDrop in the game's own Drops list, still on the ground.</summary>
    public struct HuntDropSighting
    {
        /// <summary>
        /// The key for pickup attempts and de-duplication. 0 makes the sighting invalid.
        /// </summary>
        public int Id;
        /// <summary>The dropped item's prefab name.</summary>
        public string Item;
        public int Stack;
        public float X, Y, Z;
        public float Distance;
        public bool Visible;

        public bool Valid
        {
            get
            {
                // Coordinates only need to be non-NaN, while Distance must be finite and not
                // negative. Stack must be 1..100000.
                return Id != 0 && !string.IsNullOrEmpty(Item) && Stack >= 1 && Stack <= 100000 &&
                    !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsNaN(Z) &&
                    !float.IsNaN(Distance) && !float.IsInfinity(Distance) && Distance >= 0;
            }
        }

        public CampaignPoint Point { get { return new CampaignPoint(X, Y, Z); } }
    }

    /// <summary>
    /// Where an animal tends to be.
    /// </summary>
    public sealed class HuntHabitat
    {
        public int MinAltitude;
        public int MaxAltitude;
        public bool Night;
        public string Biomes = "";
    }

    /// <summary>
    /// One request to scout for this exact search: the animal, its wanted item and its habitat.
    /// </summary>
    public sealed class HuntScoutRequest
    {
        /// <summary>
        /// Where the scouting starts from.
        /// </summary>
        public CampaignPoint From;
        /// <summary>
        /// Where the animal was last seen.
        /// </summary>
        public CampaignPoint LastSeen;
        public float CheckedRadius;
        public int Attempt;
        public string Creature = "";
        public string Item = "";
        public string Habitat = "";
        public string Reason = "";
    }
}

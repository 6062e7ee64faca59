using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What one dungeon errand is for and the limits it runs under: the place and its entrance,
    /// the wanted item and amount, where it may be found, and the health, load, time, distance and
    /// risk budgets. Strings and lists start non-null.
    /// </summary>
    public sealed class DungeonSpec
    {
        /// <summary>The location id of the dungeon.</summary>
        public string Location = "";
        /// <summary>The name shown to the player.</summary>
        public string Display = "";
        /// <summary>Other location ids naming the same place.</summary>
        public List<string> Aliases = new List<string>();
        public string Item = "";
        public int Needed;
        /// <summary>Secondary items worth taking, most wanted first.</summary>
        public List<string> Extras = new List<string>();
        /// <summary>Take everything worth taking instead of stopping once Needed is in hand.</summary>
        public bool Sweep;
        public DungeonLootSources Sources = new DungeonLootSources();
        public DungeonPoint Entrance = DungeonPoint.Unknown;
        /// <summary>Home, where the errand ends; Unknown when there is none.</summary>
        public DungeonPoint Base = DungeonPoint.Unknown;

        /// <summary>Health fraction needed to go in.</summary>
        public float EnterHealth = 0.6f;
        /// <summary>Stamina fraction needed to go in.</summary>
        public float EnterStamina = 0.5f;
        /// <summary>Below this health fraction she turns back.</summary>
        public float RetreatHealth = 0.35f;
        /// <summary>Carried weight as a fraction of the limit.</summary>
        public float MaximumWeight = 0.9f;
        public int MinimumFreeSlots = 2;
        public double MaxSeconds = 1800;
        public double MaxInteriorSeconds = 1200;
        public float MaxInteriorMeters = 600;
        public int MaxReentries = 2;
        public int MaxContainers = 12;
        /// <summary>0 (most careful) .. 3 (boldest).</summary>
        public int RiskCeiling = 1;
        public bool AllowNightApproach;
        public DungeonTactic Tactics = DungeonTactic.FightInDoorway | DungeonTactic.PullOneByOne;

        /// <summary>
        /// A spec needs a place, an item, a non-negative amount and sane limits; why names the
        /// first thing wrong.
        /// </summary>
        public bool Valid(out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(Location)) why = "no location";
            else if (string.IsNullOrEmpty(Item)) why = "no item";
            else if (Needed < 0) why = "negative amount";
            else if (Display == null || Aliases == null || Extras == null || Sources == null) why = "missing part";
            else if (!Fraction(EnterHealth) || !Fraction(EnterStamina) || !Fraction(RetreatHealth)) why = "bad health or stamina gate";
            else if (float.IsNaN(MaximumWeight) || MaximumWeight <= 0f) why = "bad weight limit";
            else if (MinimumFreeSlots < 0) why = "bad free slots";
            else if (double.IsNaN(MaxSeconds) || MaxSeconds <= 0 || double.IsNaN(MaxInteriorSeconds) || MaxInteriorSeconds <= 0)
                why = "bad time budget";
            else if (float.IsNaN(MaxInteriorMeters) || MaxInteriorMeters <= 0f) why = "bad distance budget";
            else if (MaxReentries < 0 || MaxContainers < 0) why = "bad counts";
            return why.Length == 0;
        }

        private static bool Fraction(float v)
        {
            return !float.IsNaN(v) && v >= 0f && v <= 1f;
        }
    }
}

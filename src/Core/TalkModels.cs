/*
 * Plain data holders that carry a companion's food, stacks, remembered places and general
 * condition into the talk logic. They contain no behavior beyond constructors that turn a null
 * name into an empty string.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class TalkFood
    {
        public string Name = "";
        public float SecondsLeft;
        public TalkFood() { }
        public TalkFood(string name, float secondsLeft)
        {
            Name = name ?? "";
            SecondsLeft = secondsLeft;
        }
    }

    public sealed class TalkStack
    {
        public string Name = "";
        public int Count;
        public TalkStack() { }
        public TalkStack(string name, int count)
        {
            Name = name ?? "";
            Count = count;
        }
    }

    public struct TalkPlace
    {
        public MapMarkerSubkind Subkind;
        public float X, Z;
        /// <summary>
        /// Kept as raw ticks, and nothing here converts or interprets them.
        /// </summary>
        public long LastSeenTicks;
        public TalkPlace(MapMarkerSubkind subkind, float x, float z, long lastSeenTicks)
        {
            Subkind = subkind;
            X = x; Z = z;
            LastSeenTicks = lastSeenTicks;
        }
    }

    // NaN means "not declared".
    public sealed class CompanionTalkFacts
    {
        public float Health = float.NaN, MaxHealth = float.NaN, Stamina = float.NaN, MaxStamina = float.NaN;
        public List<TalkFood> ActiveFoods = new List<TalkFood>();
        public List<TalkStack> FoodStacks = new List<TalkStack>();
        public bool AutoEatAllowed = true;
        /// <summary>
        /// Unlike the float fields, this has no NaN marker and starts at 0.
        /// </summary>
        public int FoodUnits;
        public string RangedWeapon = "";
        public bool RangedIsCrossbow;
        public int AmmoForWeapon;
        public List<TalkStack> AmmoStacks = new List<TalkStack>();
        public float CarryWeight = float.NaN, MaxCarryWeight = float.NaN;
        public List<TalkStack> Pack = new List<TalkStack>();
        public string BrokenTool = "";
        // Day and time of day default to "absent" until declared.
        public string Activity = "";
        /// <summary>
        /// -1 is the absent value for Day, as NaN is for DayFraction.
        /// </summary>
        public int Day = -1;
        public float DayFraction = float.NaN;
        /// <summary>
        /// Unlike the other timing fields, this has a concrete default of 1800 seconds rather than
        /// an absent marker.
        /// </summary>
        public float DayLengthSeconds = 1800f;
    }
}

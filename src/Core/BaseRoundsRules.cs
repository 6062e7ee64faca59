/*
 * Data holders for the home rounds. Readings of fires and of stations describe what is observed.
 * FireTarget, FireRound, TendPlan and CoalPlan describe what to carry where. Beyond their Any
 * checks, they hold no logic of their own.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Показания одного огня или очага.</summary>
    public sealed class FireReading
    {
        /// <summary>
        /// String fields start as empty strings instead of null.
        /// </summary>
        public string Key = "", FuelItem = "";
        public float Fuel, MaxFuel;
        public double SecondsPerFuel;
        public bool Lit, Serviceable;
        public float Distance;
    }

    /// <summary>Цель обхода: сколько топлива подложить в огонь и на сколько его хватит.</summary>
    public sealed class FireTarget
    {
        public string Key { get; }
        public string FuelItem { get; }
        public int Units { get; }
        public UpkeepNeed Need { get; }
        public double BurnSeconds { get; }

        /// <summary>
        /// The constructor is internal, so targets can only be created inside this assembly. The
        /// properties are read-only after construction.
        /// </summary>
        internal FireTarget(string key, string fuel, int units, UpkeepNeed need, double burn)
        {
            Key = key; FuelItem = fuel; Units = units; Need = need; BurnSeconds = burn;
        }
    }

    /// <summary>Круг по огням дома: цели, остаток дров и неисполненное.</summary>
    public sealed class FireRound
    {
        public List<FireTarget> Targets { get; } = new List<FireTarget>();
        /// <summary>
        /// Fuel is keyed ordinally, so item keys that differ only in case are counted separately.
        /// </summary>
        public Dictionary<string, int> Fuel { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public int Empty, Low, Units, Short;
        public bool Any => Targets.Count > 0;
    }

    /// <summary>Показания печи, кузницы или другой станции вблизи.</summary>
    public sealed class StationReading
    {
        public string Key = "";
        public SmelterSpec Spec = new SmelterSpec();
        public SmelterObservation Obs;
        /// <summary>
        /// Inputs are keyed ordinally by item, with a count for each.
        /// </summary>
        public Dictionary<string, int> Inputs = new Dictionary<string, int>(StringComparer.Ordinal);
        public bool Serviceable, OutputChest;
        public float Distance;
        public int FuelAvailable;
        public bool Active;
        public int Lying;
    }

    /// <summary>План обслуживания одной станции: что и сколько поднести.</summary>
    public sealed class TendPlan
    {
        public string Key = "";
        public UpkeepNeed Need = UpkeepNeed.None;
        public string Input = "", Output = "";
        public int Units, FuelUnits;
        public bool Short, CoalOreWaiting, FuelOnly, CoalReady;
        public TendMode Mode;
        public bool MillNoChest;
        /// <summary>
        /// Any requires a need, a non-empty key and at least one unit. FuelUnits alone does not
        /// make a plan count.
        /// </summary>
        public bool Any => Need != UpkeepNeed.None && Key.Length > 0 && Units > 0;
    }

    /// <summary>Сколько дров отнести в угольную печь.</summary>
    public readonly struct CoalPlan
    {
        public UpkeepNeed Need { get; }
        public int WoodUnits { get; }
        public bool NoKiln { get; }
        public bool NoWood { get; }

        internal CoalPlan(UpkeepNeed need, int wood, bool noKiln, bool noWood)
        {
            Need = need; WoodUnits = wood; NoKiln = noKiln; NoWood = noWood;
        }

        /// <summary>
        /// Any ignores NoKiln and NoWood. Those flags only explain why a plan has no need or no
        /// wood.
        /// </summary>
        public bool Any => Need != UpkeepNeed.None && WoodUnits > 0;
    }
}

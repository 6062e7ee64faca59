using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Exactly what one smelter prefab accepts and produces.
    ///
    /// Built from the registered prefab. No field names any single smelter, so one build
    /// path serves the whole generic conveyor and a new smelter is a new observation, not
    /// a new branch.
    /// </summary>
    public sealed class SmelterSpec
    {
        public string Prefab = "";
        /// <summary>Input item -> product item.</summary>
        public readonly List<KeyValuePair<string, string>> Conversions = new();
        /// <summary>Fuel item; empty when the smelter takes no fuel.</summary>
        public string FuelItem = "";
        /// <summary>
        /// Load and PlanLoad never queue past this capacity.
        /// </summary>
        public int MaxOre;
        public int MaxFuel;
        /// <summary>
        /// Zero is allowed. FuelNeeded then still asks for one unit when the machine is empty.
        /// </summary>
        public int FuelPerProduct;
        /// <summary>Seconds to produce one item while the smelter has fuel; strictly positive.</summary>
        public float SecPerProduct;
        public bool RequiresRoof;
        /// <summary>Wind turbines report power, not queued ore, and don't own the product stack.</summary>
        public bool PoweredByWind;
        public bool SpawnStack;

        /// <summary>Fuelled smelters take fuel with ore; others do not.</summary>
        public bool UsesFuel => FuelItem.Length > 0 && MaxFuel > 0;

        /// <summary>
        /// A fuel item with no fuel capacity is rejected. Capacity without a fuel item is valid and
        /// simply takes no fuel.
        /// </summary>
        public bool Valid =>
            Prefab.Length > 0 && Prefab.Length <= 128
            && MaxOre >= 1 && MaxOre <= 1000
            && MaxFuel >= 0 && MaxFuel <= 1000
            && FuelPerProduct >= 0 && FuelPerProduct <= 1000
            // NaN and infinity name no real smelter, so reject them by construction.
            && !float.IsNaN(SecPerProduct) && !float.IsInfinity(SecPerProduct)
                && SecPerProduct > 0f && SecPerProduct <= 3600f
            && Conversions.Count >= 1 && Conversions.Count <= 128
            && Conversions.TrueForAll(c => c.Key.Length > 0 && c.Key.Length <= 128
                && c.Value.Length > 0 && c.Value.Length <= 128)
            && FuelItem.Length <= 128 && (FuelItem.Length == 0 || MaxFuel >= 1);

        /// <summary>
        /// Wind-powered machines do not use the ore queue this loader acts on, so they are
        /// never supported even when their description is valid.
        /// </summary>
        public bool Supported => Valid && !PoweredByWind;

        public bool Converts(string from)
        {
            // String equality is ordinal, and with duplicate inputs the first pair wins.
            foreach (KeyValuePair<string, string> c in Conversions) if (c.Key == from) return true;
            return false;
        }

        public string OutputOf(string from)
        {
            foreach (KeyValuePair<string, string> c in Conversions) if (c.Key == from) return c.Value;
            return "";
        }
    }

    public readonly struct SmelterObservation
    {
        public int Queued { get; }
        public float Fuel { get; }
        public int Processed { get; }
        public SmelterObservation(int queued, float fuel, int processed)
        { Queued = queued; Fuel = fuel; Processed = processed; }
        /// <summary>
        /// Callers refuse or hold on a reading outside these ranges instead of reasoning from it.
        /// </summary>
        public bool Valid => Queued >= 0 && Queued <= 10000
            && Processed >= 0 && Processed <= 100000
            && !float.IsNaN(Fuel) && !float.IsInfinity(Fuel) && Fuel >= 0f && Fuel <= 100000f;
    }
}

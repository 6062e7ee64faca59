using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // ---------------------------------------------------------------- vocabulary
    //
    // Declarative data tables: items, recipes, conversions, devices, pieces,
    // stations and sources. Adding one is an edit to data, not to the governor.

    /// <summary>One resource line: an item and how much of it.
    /// </summary>
    public sealed class CkIngredient
    {
        public readonly string Item;
        public readonly int Amount;
        /// <summary>
        /// Amount is not checked, so zero or negative lines pass through.
        /// </summary>
        public CkIngredient(string item, int amount) { Item = item ?? ""; Amount = amount; }
    }

    /// <summary>
    /// One item and what kind of thing it is.
    /// </summary>
    public sealed class CkItem
    {
        public readonly string Id;
        public readonly string English;
        public readonly string Type;
        public readonly string Skill;
        public readonly string SetName;
        public readonly int ToolTier;
        public readonly int SetSize;
        public readonly bool HarvestTool;
        public readonly bool NonCombat;

        /// <summary>
        /// Null strings become empty, so Length checks and comparisons below never meet null. Type
        /// defaults to Material.
        /// </summary>
        public CkItem(string id, string english = "", string type = "Material",
            string skill = "", int toolTier = 0, string setName = "", int setSize = 0,
            bool harvestTool = false, bool nonCombat = false)
        {
            this.Id = id ?? "";
            this.English = english ?? "";
            this.Type = type ?? "";
            this.Skill = skill ?? "";
            this.ToolTier = toolTier;
            this.SetName = setName ?? "";
            this.SetSize = setSize;
            this.HarvestTool = harvestTool;
            this.NonCombat = nonCombat;
        }

        // Derived from Type.

        public bool IsArmor { get { return Type == "Helmet" || Type == "Chest" || Type == "Legs" || Type == "Shoulder"; } }
        /// <summary>
        /// Type is matched exactly against these names, case included.
        /// </summary>
        public bool IsBow { get { return Type == "Bow"; } }

        public bool IsWeapon
        {
            // A bow counts as both a weapon and a bow.
            get { return Type == "OneHandedWeapon" || Type == "TwoHandedWeapon" || Type == "Bow" || Type == "TwoHandedWeaponLeft"; }
        }
        public bool IsAmmo { get { return Type == "Ammo" || Type == "AmmoNonEquipable"; } }
        public bool IsTrophy { get { return Type == "Trophy"; } }
        public bool IsConsumable { get { return Type == "Consumable"; } }

        /// <summary>A tool by type, by the harvest flag, or by a skill and tool tier
        /// on anything that is not armor.</summary>
        public bool IsTool
        {
            // A weapon with a skill and a positive ToolTier is also a tool, so IsWeapon and IsTool
            // can both be true.
            get { return Type == "Tool" || HarvestTool || (Skill.Length > 0 && ToolTier > 0 && !IsArmor); }
        }
    }

    /// <summary>
    /// A crafting recipe: output, station and inputs.
    /// </summary>
    public sealed class CkRecipe
    {
        public readonly string Id;
        public readonly string Output;
        public readonly string Station;
        public readonly int OutputAmount;
        public readonly int StationLevel;
        public readonly bool IsUpgrade;
        public readonly IReadOnlyList<CkIngredient> Inputs;

        public CkRecipe(string id, string output, int outputAmount, string station, int stationLevel, IEnumerable<CkIngredient> inputs, bool isUpgrade = false)
        {
            this.Id = id ?? "";
            this.Output = output ?? "";
            this.OutputAmount = outputAmount;
            this.Station = station ?? "";
            this.StationLevel = stationLevel;
            // Inputs are copied, so later changes to the caller's sequence do not reach the
            // recipe. Null gives no inputs.
            this.Inputs = (inputs ?? new CkIngredient[0]).ToArray();
            this.IsUpgrade = isUpgrade;
        }
    }

    /// <summary>A timed crafting-device job turning one input into an output.
    /// </summary>
    public sealed class CkConversion
    {
        public readonly string Device;
        public readonly string Input;
        public readonly string Output;
        public readonly int OutputAmount;
        public readonly int Seconds;
        public readonly int InputAmount;

        /// <summary>InputAmount defaults to OutputAmount when below one.</summary>
        public CkConversion(string device, string input, string output, int outputAmount = 1, int seconds = 30, int inputAmount = 0)
        {
            this.Device = device ?? "";
            this.Input = input ?? "";
            this.Output = output ?? "";
            this.OutputAmount = outputAmount;
            this.Seconds = seconds;
            // outputAmount 2 with inputAmount 0 gives InputAmount 2. With inputAmount 3 it gives
            // 3.
            this.InputAmount = inputAmount < 1 ? outputAmount : inputAmount;
        }

        /// <summary>
        /// Two conversions on the same device from the same input share this Id.
        /// </summary>
        public string Id { get { return Device + ">" + Input; } }
    }

    /// <summary>A crafting device whose job may consume fuel per product.
    /// </summary>
    public sealed class CkDevice
    {
        public readonly string Id;
        public readonly string FuelItem;
        public readonly int FuelPerProduct;
        public CkDevice(string id, string fuelItem = "", int fuelPerProduct = 0) { Id = id ?? ""; FuelItem = fuelItem ?? ""; FuelPerProduct = fuelPerProduct; }
        /// <summary>
        /// Both a fuel item and a positive rate are needed. Either one alone means no fuel.
        /// </summary>
        public bool UsesFuel { get { return FuelItem.Length > 0 && FuelPerProduct > 0; } }
    }

    /// <summary>A buildable: what it costs and which station it needs.
    /// </summary>
    public sealed class CkPiece
    {
        public readonly string Id;
        public readonly string English;
        public readonly string Category;
        public readonly string Station;
        public readonly int StationLevel;
        public readonly IReadOnlyList<CkIngredient> Inputs;

        /// <summary>Tool needed to build this piece; empty when none is named.</summary>
        public readonly string BuildTool;

        public CkPiece(string id, string english, string category, string station,
            int stationLevel, IEnumerable<CkIngredient> inputs, string buildTool = "")
        {
            this.Id = id ?? "";
            this.English = english ?? "";
            this.Category = category ?? "";
            this.Station = station ?? "";
            this.StationLevel = stationLevel;
            this.Inputs = (inputs ?? new CkIngredient[0]).ToArray();
            this.BuildTool = buildTool ?? "";
        }
    }

    /// <summary>
    /// A piece that adds levels to a station.
    /// </summary>
    public sealed class CkExtension
    {
        public readonly string Piece;
        public readonly int LevelBonus;
        public readonly bool Stacks;

        public CkExtension(string piece, int levelBonus = 1, bool stacks = false) { Piece = piece ?? ""; LevelBonus = levelBonus; Stacks = stacks; }
    }

    /// <summary>A crafting station and the extensions that raise its level.
    /// </summary>
    public sealed class CkStation
    {
        public readonly string Id;
        public readonly string English;
        public readonly IReadOnlyList<CkExtension> Extensions;
        public CkStation(string id, string english, IEnumerable<CkExtension> extensions) { Id = id ?? ""; English = english ?? ""; Extensions = (extensions ?? new CkExtension[0]).ToArray(); }
    }

    /// <summary>
    /// What a thing comes from, one line at a time.
    /// </summary>
    public sealed class CkSource
    {
        public readonly CkSourceKind Kind;
        public readonly string Id;
        public readonly string Item;
        public readonly string Skill;
        public readonly int MinTier;
        public readonly int Yield;
        public readonly int ChancePermille;
        public readonly bool Deposit;
        public readonly IReadOnlyList<string> Biomes;
        public readonly string Via;

        public CkSource(CkSourceKind kind, string id, string item, string skill = "", int minTier = 0,
            int yield = 1, int chancePermille = 1000, bool deposit = false,
            IEnumerable<string> biomes = null, string via = "")
        {
            this.Kind = kind;
            this.Id = id ?? "";
            this.Item = item ?? "";
            this.Skill = skill ?? "";
            this.MinTier = minTier;
            // Yield is raised to at least 1. ChancePermille is out of 1000, so the default of 1000
            // means every time, and it is not clamped.
            this.Yield = yield < 1 ? 1 : yield;
            this.ChancePermille = chancePermille;
            this.Deposit = deposit;
            this.Biomes = (biomes ?? new string[0]).ToArray();
            this.Via = via ?? "";
        }

        public string Key { get { return Kind.ToString() + ":" + Id + ":" + Item; } }
    }
}

/*
 * Describes the tameable animal species as an immutable catalog and offers lookups from a spawned
 * prefab name to a species. HusbandrySpecies holds names in both languages, food lists, ranges,
 * young prefabs and an egg item. HusbandryCatalog builds every entry through S, which fixes the
 * fed and taming times. ByPrefab, OfAnimal and IndexOf each clean the name first and then compare
 * ordinally against All. Matching is case-sensitive, so "boar" does not find "Boar".
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable once built; the constructor is internal, so entries come from the catalog's own
    /// list.
    /// </summary>
    public sealed class HusbandrySpecies
    {
        public string Prefab { get; }
        public string Group { get; }
        public string Ru { get; }
        public string RuOf { get; }
        public string RuMany { get; }
        public string En { get; }
        public string EnMany { get; }
        public IReadOnlyList<string> Foods { get; }
        public IReadOnlyList<string> Preference { get; }
        public float FedSeconds { get; }
        public float TamingSeconds { get; }
        public float ViewRange { get; }
        public float HearRange { get; }
        public float AlertRange { get; }
        public bool Commandable { get; }
        public bool NeedsPen { get; }
        public IReadOnlyList<string> Young { get; }
        public string Egg { get; }

        internal HusbandrySpecies(string prefab, string group, string ru, string ruOf, string ruMany, string en, string enMany,
            string[] foods, string[] preference, float fed, float taming, float view, float hear, float alert,
            bool commandable, bool needsPen, string[] young, string egg)
        {
            Prefab = prefab;
            Group = group;
            Ru = ru;
            RuOf = ruOf;
            RuMany = ruMany;
            En = en;
            EnMany = enMany;
            Foods = foods;
            Preference = preference;
            FedSeconds = fed;
            TamingSeconds = taming;
            ViewRange = view;
            HearRange = hear;
            AlertRange = alert;
            Commandable = commandable;
            NeedsPen = needsPen;
            Young = young;
            Egg = egg;
        }

        public string Name(bool english) => english ? En : Ru;
        /// <summary>
        /// English has no separate genitive form, so the plain English name is returned.
        /// </summary>
        public string NameOf(bool english) => english ? En : RuOf;
        public string Many(bool english) => english ? EnMany : RuMany;

        /// <summary>
        /// Linear ordinal search of Foods; null or empty items are never eaten.
        /// </summary>
        public bool Eats(string item)
        {
            if (string.IsNullOrEmpty(item))
            {
                return false;
            }
            for (int i = 0; i < Foods.Count; i++)
            {
                if (string.Equals(Foods[i], item, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear ordinal search of Young prefabs; null or empty input is never young.
        /// </summary>
        public bool IsYoung(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }
            for (int i = 0; i < Young.Count; i++)
            {
                if (string.Equals(Young[i], prefab, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public static class HusbandryCatalog
    {
        public const string Build = "25730771";

        public const float StockConsumeSearchRange = 5f;
        public const float StockConsumeRange = 2f;
        public const float StockConsumeSearchInterval = 10f;
        public const float StockAlertForgetSeconds = 30f;
        public const float StockTameTickSeconds = 3f;
        public const float StockTamingBoostRange = 60f;
        public const float StockTamingBoostMultiplier = 2f;
        public const int StockProcreationMaxCreatures = 4;
        public const float StockProcreationCheckRange = 10f;
        public const float StockPartnerRange = 3f;
        public const float DropThrowReach = 3f;
        public const string ButcherKnife = "KnifeButcher";
        public const float ButcherKnifeDamage = 1000f;

        /// <summary>
        /// Every species built here gets 600 s fed time and 1800 s taming time; Egg defaults to an
        /// empty string for species without one.
        /// </summary>
        private static HusbandrySpecies S(string prefab, string group, string ru, string ruOf, string ruMany, string en, string enMany,
            string[] foods, string[] preference, float view, float hear, float alert, bool commandable, bool needsPen,
            string[] young, string egg = "")
        {
            return new HusbandrySpecies(prefab, group, ru, ruOf, ruMany, en, enMany, foods, preference, 600f, 1800f, view, hear, alert, commandable, needsPen, young, egg);
        }

        /// <summary>
        /// Cuts everything from the first "(Clone)" onward and trims, for example "Boar(Clone) "
        /// gives "Boar"; null gives an empty string.
        /// </summary>
        public static string Clean(string prefab)
        {
            string value = prefab ?? "";
            int i = value.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i >= 0 ? value[..i] : value).Trim();
        }

        public static HusbandrySpecies ByPrefab(string prefab)
        {
            string wanted = Clean(prefab);
            for (int i = 0; i < All.Count; i++)
            {
                if (string.Equals(All[i].Prefab, wanted, StringComparison.Ordinal))
                {
                    return All[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Adult prefabs win first; otherwise a young prefab maps to its parent species with young
        /// set, for example "Boar_piggy(Clone)" gives Boar and young true, and "Chicken" gives Hen.
        /// </summary>
        public static HusbandrySpecies OfAnimal(string prefab, out bool young)
        {
            string wanted = Clean(prefab);
            young = false;
            HusbandrySpecies exact = ByPrefab(wanted);
            if (exact != null)
            {
                return exact;
            }
            for (int i = 0; i < All.Count; i++)
            {
                if (All[i].IsYoung(wanted))
                {
                    young = true;
                    return All[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the species' position in All, or -1, matching adult prefabs only, not young
        /// ones.
        /// </summary>
        public static int IndexOf(string prefab)
        {
            string wanted = Clean(prefab);
            for (int i = 0; i < All.Count; i++)
            {
                if (string.Equals(All[i].Prefab, wanted, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// For each species here, Preference lists the same items as Foods, only reordered.
        /// </summary>
        public static readonly IReadOnlyList<HusbandrySpecies> All = new[]
        {
            S("Boar", "boar", "кабан", "кабана", "кабаны", "boar", "boars",
                new[] { "Carrot", "Turnip", "Onion", "Mushroom", "Raspberry", "Blueberries" },
                new[] { "Raspberry", "Blueberries", "Mushroom", "Carrot", "Turnip", "Onion" },
                view: 20f, hear: 20f, alert: 6f, commandable: false, needsPen: true, young: new[] { "Boar_piggy" }),
            S("Wolf", "wolf", "волк", "волка", "волки", "wolf", "wolves",
                new[] { "NeckTail", "RawMeat", "LoxMeat", "Sausages", "FishRaw", "DeerMeat", "ChickenMeat" },
                new[] { "NeckTail", "RawMeat", "DeerMeat", "FishRaw", "ChickenMeat", "LoxMeat", "Sausages" },
                view: 30f, hear: 9999f, alert: 20f, commandable: true, needsPen: true, young: new[] { "Wolf_cub" }),
            S("Lox", "lox", "локс", "локса", "локсы", "lox", "loxen",
                new[] { "Cloudberry", "Barley", "Flax" }, new[] { "Cloudberry", "Barley", "Flax" },
                view: 25f, hear: 15f, alert: 6f, commandable: false, needsPen: true, young: new[] { "Lox_Calf" }),
            S("Asksvin", "asksvin", "пеплозавр", "пеплозавра", "пеплозавры", "asksvin", "asksvins",
                new[] { "Vineberry", "Fiddleheadfern", "MushroomSmokePuff" }, new[] { "MushroomSmokePuff", "Fiddleheadfern", "Vineberry" },
                view: 35f, hear: 30f, alert: 10f, commandable: false, needsPen: true, young: new[] { "Asksvin_hatchling" }, egg: "AsksvinEgg"),
            S("Hen", "chicken", "курица", "курицу", "куры", "hen", "hens",
                new[] { "Dandelion", "Barley", "BeechSeeds", "BirchSeeds", "CarrotSeeds", "OnionSeeds", "TurnipSeeds" },
                new[] { "Dandelion", "BeechSeeds", "BirchSeeds", "Barley", "CarrotSeeds", "TurnipSeeds", "OnionSeeds" },
                view: 20f, hear: 20f, alert: 6f, commandable: false, needsPen: false, young: new[] { "Chicken" }, egg: "ChickenEgg"),
            S("Moose", "moose", "лось", "лося", "лоси", "moose", "moose",
                new[] { "Lingonberry" }, new[] { "Lingonberry" },
                view: 25f, hear: 15f, alert: 6f, commandable: false, needsPen: true, young: new[] { "Moose_calf" })
        };
    }
}

/*
 * Turns a companion's animal-tending dialogue orders into jobs on its CompanionHusbandry component
 * and answers each with an accepted or rejected localized message. Order splits the intent's
 * Resource into verb, species and mode. The feed switches and the cap only edit and save settings.
 * Tame, feed and butcher need an idle keeper and unlocked inventory; they read nearby animals
 * through HusbandryWorld, ask a rules or planner class for a verdict or plan, and start the
 * matching keeper job. Status and Cancel answer straight from the keeper, and TryStartNextTame
 * lets a count order move on to the next animal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Turns animal-tending dialogue orders into keeper jobs. Each verb is one call and one answer.
    /// </summary>
    static class HusbandryDialogueAdapter
    {
        /// <summary>
        /// True only when the current language code is exactly "en"; it is passed to Name and Many
        /// so species words match the language, and it picks the fallback words in TryChooseWild
        /// and Butcher.
        /// </summary>
        static bool English { get { return CompanionLocalization.CurrentLanguage == "en"; } }
        static string T(string key, params object[] args) { return CompanionHusbandry.T(key, args); }
        /// <summary>
        /// Most refusals go through here so the key and its arguments are localized in one place;
        /// TryChooseWild's refusal and the feed rejections are already built text and skip it.
        /// </summary>
        static DialogueExecutionResult No(string key, params object[] args)
        {
            return DialogueExecutionResult.Rejected(T(key, args));
        }
        /// <summary>
        /// Rounds to the nearest whole number and formats it without culture, so figures in
        /// messages never show decimals or a local separator, e.g. 14f becomes "14".
        /// </summary>
        static string N(float v) { return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture); }

        internal static DialogueExecutionResult Order(CompanionHumanoid body, DialogueIntent intent)
        { 
            var keeper = body.GetComponent<CompanionHusbandry>();
            // A missing component, a dead body or a state that is not ready all get the same
            // generic refusal as every other failure.
            if (keeper == null || body.IsDead() || !body.StateReady) return No("husb.refuse.notready");
            // Resource is expected as "verb|species|mode", e.g. "butcher|Boar|surplus"; null
            // becomes an empty string, which splits into one part and is refused on the next line.
            string[] parts = (intent.Resource ?? "").Split('|');
            if (parts.Length < 3) return No("husb.refuse.notready");
            string verb = parts[0], species = parts[1], mode = parts[2];
            // Any exception from the world, planner or keeper calls is turned into the generic
            // refusal, so a dialogue answer is still returned.
            try
            {
                if (verb == "feedon")
                {
                    HusbandrySettings s = keeper.Settings; s.Feed = true;
                    // The order is only reported as accepted when Save returns true.
                    if (!keeper.Save(s)) return No("husb.refuse.notready");
                    return DialogueExecutionResult.Accepted(T("husb.feed.on"));
                }
                if (verb == "feedoff")
                {
                    HusbandrySettings s = keeper.Settings; s.Feed = false;
                    if (!keeper.Save(s)) return No("husb.refuse.notready");
                    return DialogueExecutionResult.Accepted(T("husb.feed.off"));
                }
                if (verb == "cap")
                {
                    // The per-species cap, asked for by prefab name.
                    HusbandrySpecies cap = HusbandryCatalog.ByPrefab(species);
                    if (cap == null) return No("husb.refuse.notready");
                    // The message reads the cap back with s.Cap rather than echoing intent.Amount,
                    // so it shows what the settings actually hold after SetCap.
                    HusbandrySettings s = keeper.Settings; s.SetCap(cap.Prefab, intent.Amount);
                    if (!keeper.Save(s)) return No("husb.refuse.notready");
                    return DialogueExecutionResult.Accepted(T("husb.cap.set", cap.Many(English), s.Cap(cap.Prefab)));
                }
                // The settings verbs above run before this check, so they still work while a job
                // is running; the job verbs below refuse and describe the current job.
                if (keeper.Active) return No("husb.refuse.busy", keeper.Describe());
                if (body.InventoryMutationLocked) return No("husb.refuse.notready");
                if (verb == "tame") return Tame(body, keeper, species, intent.Amount);
                if (verb == "feed") return Feed(body, keeper, species);
                if (verb == "butcher") return Butcher(body, keeper, species, mode, intent.Amount);
            }
            catch (Exception) { return No("husb.refuse.notready"); }
            // An unrecognised verb falls through to the generic refusal.
            return No("husb.refuse.notready");
        }

        static DialogueExecutionResult Tame(CompanionHumanoid body, CompanionHusbandry keeper, string species, int amount)
        {
            Character animal; AnimalReading reading; HusbandrySpecies kind; string refusal;
            // The refusal from TryChooseWild is already localized text, so it is wrapped directly
            // instead of going through No.
            if (!TryChooseWild(body, species, out animal, out reading, out kind, out refusal)) return DialogueExecutionResult.Rejected(refusal);
            Dictionary<string, int> pack = HusbandryWorld.Pack(body);
            Dictionary<string, int> stock = HusbandryWorld.ChestStock(body, kind.Foods);
            // Food is chosen from the pack and from chest stock limited to this species' foods;
            // pick.InPack later decides whether the answer adds a fetch note.
            FoodPick pick = FoodRules.Choose(kind, pack, stock);
            int left; bool pen = HusbandryWorld.Penned(animal, out left);
            PenShape shape = new PenShape();
            Door door = null;
            // A pen to lure into is only searched for when the species needs one, the animal is
            // not already penned, and it is neither tame nor dead; because of short-circuiting,
            // shape and door keep their defaults when no search runs.
            bool lure = kind.NeedsPen && !pen && !reading.Tamed && !reading.Dead
                && HusbandryWorld.TryFindPen(body, animal, Commander(body), out shape, out door);
            // A pen that can be reached by luring counts as a pen for the verdict, so the
            // needs-pen refusal only comes when neither exists.
            var verdict = TamingRules.CanTame(kind, reading, pen || lure, pick.Found);
            if (verdict == TamingRules.TameVerdict.AlreadyTamed) return No("husb.refuse.tamed", kind.Name(English));
            if (verdict == TamingRules.TameVerdict.NeedsPen) return No("husb.refuse.needspen", kind.Name(English), N(14f));
            if (verdict == TamingRules.TameVerdict.NoFood) return No("husb.refuse.nofood", kind.Name(English), string.Join(", ", kind.Preference.Select(ItemName)));
            // Any other verdict is reported as no suitable animal within 40, the same radius
            // TryChooseWild searches.
            if (verdict != TamingRules.TameVerdict.Ok) return No("husb.refuse.none", N(40f), kind.Name(English));
            // No pen around the animal: it is lured into one the keeper found.
            if (kind.NeedsPen && !pen)
            {
                // The companion's own health percentage is part of the lure check; a Danger
                // refusal gets the health message, and every other refusal is reported as needing
                // a pen.
                var refuse = PenLureRules.CanLure(kind, reading, shape, lure, body.GetHealthPercentage());
                if (refuse == PenLureRules.Refusal.None)
                {
                    // The last argument is how many more animals remain after this one: amount 3
                    // gives 2, and amount 0 or 1 gives 0.
                    keeper.StartLure(animal, reading, kind, shape, door, pick.Prefab, Mathf.Max(1, amount) - 1);
                    // The gate point takes the companion's own height, so the reported trip is
                    // horizontal distance only.
                    float trip = Vector3.Distance(body.transform.position, new Vector3(shape.GateX, body.transform.position.y, shape.GateZ));
                    string told = T(shape.HasDoor ? "husb.lure.accepted" : "husb.lure.accepted.open", kind.NameOf(English), N(trip));
                    if (!pick.InPack) told += T("husb.tame.fetch");
                    return DialogueExecutionResult.Accepted(told);
                }
                if (refuse == PenLureRules.Refusal.Danger) return No("husb.lure.refuse.health");
                return No("husb.refuse.needspen", kind.Name(English), N(14f));
            }
            // Whether a boost is near the animal changes both the feedings needed and the calm
            // time below.
            bool near = HusbandryWorld.BoostNear(animal.transform.position);
            int feedings = TamingRules.FeedingsLeft(reading.Remaining, kind.FedSeconds, near);
            // Seconds become minutes before rounding, e.g. 200 s gives 3.33, shown as "3".
            float calm = TamingRules.CalmSecondsLeft(reading.Remaining, near) / 60f;
            // At least one animal is always wanted; the message reports the full count while
            // StartTame gets the count still left after this animal.
            int wanted = Math.Max(1, amount);
            keeper.StartTame(animal, reading, kind, pick.Prefab, feedings, wanted - 1);
            string said = T("husb.tame.accepted", kind.NameOf(English), ItemName(pick.Prefab),
                N(TamingRules.StandOff(kind)), N(calm), feedings, wanted);
            if (!pick.InPack) said += T("husb.tame.fetch");
            return DialogueExecutionResult.Accepted(said);
        }

        static Player Commander(CompanionHumanoid body)
        {
            // Looks up the online player whose ID matches the companion's Commander; null when
            // none matches, and the result is handed to the pen search.
            long id = body.Commander;
            foreach (Player one in Player.GetAllPlayers()) if (one != null && one.GetPlayerID() == id) return one;
            return null;
        }

        /// <summary>The nearest adult wild animal the companion may work on. An animal that is
        /// already tame is not taken; when nothing fits, the reason names what was seen.</summary>
        static bool TryChooseWild(CompanionHumanoid body, string species, out Character animal, out AnimalReading reading, out HusbandrySpecies kind, out string refusal)
        {
            // kind is set from the requested species first so a refusal can name it; when it does
            // not resolve, a generic word for an animal is used instead.
            animal = null; reading = new AnimalReading(); kind = HusbandryCatalog.ByPrefab(species); refusal = "";
            Dictionary<long, Character> map = new Dictionary<long, Character>();
            // Around fills map keyed by reading Id, which is how a chosen reading is turned back
            // into its Character.
            List<AnimalReading> found = HusbandryWorld.Around(body.transform.position, 40f, map);
            float best = float.MaxValue; bool alreadyTame = false;
            foreach (var one in found)
            {
                if (one.Dead || one.Young) continue;
                if (species != "*" && one.Prefab != species) continue;
                if (one.Tamed) { alreadyTame = true; continue; }
                // An animal already being tamed is strongly preferred.
                float score = Vector3.Distance(body.transform.position, map[one.Id].transform.position) - (one.BeingTamed ? 1000f : 0);
                if (score < best) { best = score; reading = one; animal = map[one.Id]; }
            }
            if (animal != null)
            {
                // kind is re-resolved from the chosen animal, which matters when species is "*";
                // an animal missing from the catalog makes this return false with refusal still
                // empty.
                kind = HusbandryCatalog.ByPrefab(reading.Prefab);
                return kind != null;
            }
            string words = kind != null ? kind.Name(English) : (English ? "animal" : "зверь");
            // The already-tamed refusal is used only when a matching tame adult was seen and the
            // species resolved; otherwise the answer is that nothing was found within 40.
            refusal = alreadyTame && kind != null ? T("husb.refuse.tamed", kind.Name(English)) : T("husb.refuse.none", N(40f), words);
            return false;
        }

        /// <summary>
        /// Starts the next animal of a count order and tells the commander the answer.
        /// </summary>
        internal static void TryStartNextTame(CompanionHumanoid body, CompanionHusbandry keeper, string species, int left)
        {
            try
            {
                // Stops when the count is used up or another job is already running; passing left
                // as the amount makes Tame queue left - 1 after this animal.
                if (left < 1 || keeper.Active) return;
                var result = Tame(body, keeper, species, left);
                body.TellCommander(result.Message);
            }
            catch (Exception) { }
        }

        static DialogueExecutionResult Feed(CompanionHumanoid body, CompanionHusbandry keeper, string species)
        {
            Dictionary<long, Character> map = new Dictionary<long, Character>();
            List<AnimalReading> around = HusbandryWorld.Around(body.transform.position, 30f, map);
            // The filter compares the catalog species resolved from each animal's prefab, not the
            // raw prefab, against the requested species.
            if (species != "*") around = around.Where(a => { bool y; var kind = HusbandryCatalog.OfAnimal(a.Prefab, out y); return kind != null && kind.Prefab == species; }).ToList();
            HusbandrySettings settings = keeper.Settings;
            // Every species' food, by prefab.
            HashSet<string> foods = new HashSet<string>(StringComparer.Ordinal);
            // The food set covers every catalog species even when the order names one, and it is
            // what chest stock is counted against.
            foreach (var one in HusbandryCatalog.All) foreach (string f in one.Foods) foods.Add(f);
            // With DirectFeed on, the keeper hand-feeds through a separate planner that also keeps
            // a seed reserve back.
            if (HusbandryConfig.DirectFeed) return HandFeed(body, keeper, around, map, settings, foods);
            FeedPlan plan = FeedPlanner.Plan(around, settings.Cap, HusbandryWorld.Pack(body), HusbandryWorld.ChestStock(body, foods));
            bool en = English;
            // The held species names and the second and third tuple fields are each joined into
            // their own comma list, in the same order, and filled into one message.
            string held = plan.Held.Count > 0 ? T("husb.feed.held", string.Join(", ", plan.Held.Select(h => h.Item1.Many(en))), string.Join(", ", plan.Held.Select(h => h.Item2)), string.Join(", ", plan.Held.Select(h => h.Item3))) : "";
            string nofood = plan.NoFood.Count > 0 ? T("husb.feed.nofood", string.Join(", ", plan.NoFood.Select(s => s.Many(en) + " (" + string.Join(", ", s.Preference.Select(ItemName)) + ")"))) : "";
            // With nothing to feed, the held and no-food explanations are preferred over the plain
            // none message whenever either exists.
            if (plan.Units == 0)
            {
                string none = T("husb.feed.none", N(30f));
                if (held.Length + nofood.Length > 0) return DialogueExecutionResult.Rejected((held + nofood).Trim());
                return DialogueExecutionResult.Rejected(none);
            }
            keeper.StartFeed(plan, map);
            // Each plan line becomes "species — food (animal count)", with lines separated by
            // semicolons.
            string what = string.Join("; ", plan.Lines.Select(l => l.Species.Many(en) + " — " + ItemName(l.Food) + " (" + l.Animals.Count.ToString(CultureInfo.InvariantCulture) + ")"));
            return DialogueExecutionResult.Accepted(T("husb.feed.accepted", what) + held + nofood);
        }

        /// <summary>Hand-feeding: every animal is fed by the keeper itself, with a seed reserve
        /// kept back from the food that may be used.</summary>
        static DialogueExecutionResult HandFeed(CompanionHumanoid body, CompanionHusbandry keeper,
            List<AnimalReading> animals, Dictionary<long, Character> map, HusbandrySettings settings, HashSet<string> foods)
        {
            // The reserve is handed to the planner so that amount of food is left unused.
            Dictionary<string, int> reserve = CompanionHusbandry.SeedReserve();
            HandFeedPlan plan = HandFeedPlanner.Plan(animals, settings.Cap, HusbandryWorld.Pack(body), HusbandryWorld.ChestStock(body, foods), reserve);
            bool en = English;
            string held = plan.Held.Count > 0 ? T("husb.feed.held", string.Join(", ", plan.Held.Select(h => h.Item1.Many(en))), string.Join(", ", plan.Held.Select(h => h.Item2)), string.Join(", ", plan.Held.Select(h => h.Item3))) : "";
            // Species with no food and species left short are reported together in one no-food
            // line.
            var nofood = plan.NoFood.Concat(plan.Short).ToList();
            string nofood_line = nofood.Count > 0 ? T("husb.feed.nofood", string.Join(", ", nofood.Select(s => s.Many(en) + " (" + string.Join(", ", s.Preference.Select(ItemName)) + ")"))) : "";
            // The reserve is named only when some species went without food.
            if (nofood_line.Length > 0 && HusbandryConfig.SeedReserve > 0) nofood_line += T("husb.feed.reservenote", HusbandryConfig.SeedReserve);
            if (plan.Units == 0)
            {
                string none = T("husb.feed.none", N(30f));
                if (held.Length + nofood_line.Length > 0) return DialogueExecutionResult.Rejected((held + nofood_line).Trim());
                return DialogueExecutionResult.Rejected(none);
            }
            keeper.StartHandFeed(plan, map);
            // Assignments are grouped by species prefab and food so each pair appears once with
            // the number of assignments in it.
            string what = string.Join("; ", plan.Assignments.GroupBy(a => a.Species.Prefab + "|" + a.Food).Select(g => g.First().Species.Many(en) + " — " + ItemName(g.First().Food) + " (" + g.Count().ToString(CultureInfo.InvariantCulture) + ")"));
            return DialogueExecutionResult.Accepted(T("husb.feed.accepted", what) + held + nofood_line);
        }

        static DialogueExecutionResult Butcher(CompanionHumanoid body, CompanionHusbandry keeper, string species, string mode, int amount)
        {
            Dictionary<long, Character> map = new Dictionary<long, Character>();
            List<AnimalReading> animals = HusbandryWorld.Around(body.transform.position, 30f, map);
            // The knife counts only when an item with prefab KnifeButcher is anywhere in the
            // companion's inventory; null items and items without shared data are skipped.
            bool knife = body.GetInventory().GetAllItems().Any(i => i?.m_shared != null && EconomyInventory.Prefab(i) == "KnifeButcher");
            // "surplus" and "all" map to their own modes; any other mode text means a counted
            // order using amount.
            ButcherMode kind = mode == "surplus" ? ButcherMode.Surplus : (mode == "all" ? ButcherMode.All : ButcherMode.Count);
            HusbandrySettings settings = keeper.Settings;
            // One reading decides the eligible list, the count and the plan the keeper will work.
            ButcherPlan plan = ButcherRules.Choose(animals, species, kind, amount, settings.Cap, knife, true);
            HusbandrySpecies word = HusbandryCatalog.ByPrefab(species);
            // When the species does not resolve, a generic plural is used in the refusal texts.
            string many = word != null ? word.Many(English) : (English ? "animals" : "животные");
            switch (plan.Refusal)
            {
                case ButcherRefusal.NoKnife: return No("husb.butcher.noknife");
                case ButcherRefusal.NoSurplus: return No("husb.butcher.nosurplus");
                case ButcherRefusal.KeepPair: return No("husb.butcher.keeppair", many, plan.Eligible);
                case ButcherRefusal.None:
                    keeper.StartButcher(plan.Victims, map, word);
                    // Victim ids are mapped back to their readings and grouped by prefab, giving
                    // text such as "Boars 2, Wolves 1".
                    string what = string.Join(", ", plan.Victims.Select(id => animals.First(a => a.Id == id)).GroupBy(a => a.Prefab)
                        .Select(g => (HusbandryCatalog.ByPrefab(g.Key)?.Many(English) ?? g.Key) + " " + g.Count()));
                    return DialogueExecutionResult.Accepted(T("husb.butcher.accepted", what, plan.Victims.Count, plan.Kept));
            }
            // Any refusal not handled above is reported as no animals of this kind to butcher.
            return No("husb.butcher.none", many);
        }

        /// <summary>How many animals are out there and in what state, per species.</summary>
        internal static DialogueExecutionResult Status(CompanionHumanoid body, DialogueIntent intent)
        {
            CompanionHusbandry keeper = body.GetComponent<CompanionHusbandry>();
            // No Character map is needed here, so null is passed; an empty resource means every
            // species.
            List<SpeciesCount> rows = HusbandryCensus.Count(HusbandryWorld.Around(body.transform.position, 30f, null), string.IsNullOrEmpty(intent.Resource) ? "*" : intent.Resource);
            // Without a keeper, default settings supply the caps and the feeding flag for the
            // report.
            HusbandrySettings settings = keeper != null ? keeper.Settings : new HusbandrySettings();
            bool en = English;
            var parts = new List<string>();
            foreach (SpeciesCount row in rows)
            {
                // Rows with no animals, none being tamed and none wild are left out of the report.
                if (row.Total == 0 && row.Taming == 0 && row.Wild == 0) continue;
                parts.Add(T("husb.status.row", row.Species.Many(en), row.Adults, row.Young, row.Hungry, row.Taming, row.BestTameness, row.Wild, settings.Cap(row.Species.Prefab)));
            }
            string line = parts.Count == 0 ? T("husb.status.none", N(30f)) : string.Join(". ", parts) + ".";
            // The running job and the automatic-feeding flag are appended after the per-species
            // rows.
            if (keeper != null && keeper.Active) line += T("husb.status.job", keeper.Describe());
            if (settings.Feed) line += T("husb.status.feeding");
            return DialogueExecutionResult.Accepted(line);
        }

        /// <summary>Stops the running job. Null when there is nothing to stop.</summary>
        internal static DialogueExecutionResult? Cancel(CompanionHumanoid body)
        {
            CompanionHusbandry keeper = body.GetComponent<CompanionHusbandry>();
            // Returns null rather than a rejection when there is no keeper or it is idle.
            return keeper != null && keeper.Active ? DialogueExecutionResult.Accepted(keeper.Cancel()) : (DialogueExecutionResult?)null;
        }
        /// <summary>The item's localized display name, or the prefab name when it has none.</summary>
        internal static string ItemName(string prefab)
        {
            try
            {
                // Resolves the item prefab through ObjectDB; a missing database, prefab or name,
                // or any exception, falls back to the prefab name itself.
                var drop = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                string name = drop?.m_itemData?.m_shared?.m_name ?? "";
                if (name.Length > 0 && Localization.instance != null) return Localization.instance.Localize(name);
            }
            catch (Exception) { }
            return prefab;
        }
    }
}

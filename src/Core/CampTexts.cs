/*
 * Holds every camp message as a pair of Russian and English texts in one table, keyed by short
 * ids. The switch methods turn plan outcomes, build phases, pause causes and reasons for giving up
 * into those ids. ArgsOf and StatusArgs build the placeholder arrays each text expects, and
 * CostText renders a list of materials. A caller picks a key with KeyOf or StatusKey, builds the
 * arguments from the same plan or camp list, and fills Ru(key) or En(key) with them. The key and
 * the arguments must come from the same source, or the placeholders and the array will not line
 * up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The words spoken when a camp is made: the start, the progress and every way it can end without
    // one. Pure, so the texts and the placeholders are tested without Valheim. Each pair follows the
    // convention of the mod: the same facts and the same role, so Russian and English
    // do not tell two different stories.
    public static class CampTexts
    {
        /// <summary>
        /// KeyOf returns this key for a ready plan. ArgsOf then fills all three placeholders, with
        /// {2} rendered by CostText.
        /// </summary>
        public const string Start = "camp.start";                  // {0} place, {1} plan, {2} the materials
        public const string Working = "camp.working";              // {0} place, {1} plan, {2} part done, {3} part count
        /// <summary>
        /// ArgsOf gives this text the same three arguments as Start, so both name the same place,
        /// parts and cost.
        /// </summary>
        public const string NeedRight = "camp.need_right";         // {0} place, {1} plan, {2} the materials
        public const string NeedHammer = "camp.need_hammer";       // {0} place
        public const string NeedMaterials = "camp.need_materials"; // {0} place, {1} what is missing
        public const string NoSite = "camp.no_site";               // {0} why
        /// <summary>
        /// ArgsOf supplies only the radius, rounded to whole metres. For example, the default of 35
        /// reads as "35".
        /// </summary>
        public const string Dangerous = "camp.dangerous";          // {0} how far around
        public const string NoPieces = "camp.no_pieces";           // {0} what is unknown
        public const string NoDesign = "camp.no_design";           // {0} why
        public const string Unsupported = "camp.unsupported";      // {0} why
        /// <summary>
        /// KeyOf gives this key for CampOutcome.Reuse. ArgsOf fills {0} with the old camp's rounded
        /// coordinates when a reused record exists, and with the planned site otherwise.
        /// </summary>
        public const string Reuse = "camp.reuse";                  // {0} the old camp, {1} what it has
        /// <summary>
        /// This text shares its argument branch in ArgsOf with Reuse, so both placeholders mean the
        /// same things here.
        /// </summary>
        public const string Complete = "camp.complete";            // {0} the old camp, {1} what it has
        public const string Done = "camp.done";                    // {0} place, {1} what was built
        public const string Damaged = "camp.damaged";              // {0} place, {1} what was broken
        public const string Blocked = "camp.blocked";              // {0} place, {1} why it stopped
        /// <summary>
        /// This text has no placeholders, which matches the empty array StatusArgs returns when no
        /// camp is left standing.
        /// </summary>
        public const string StatusNone = "camp.status.none";
        /// <summary>
        /// The text puts {3} straight after the full stop with no space, so every fragment
        /// StatusArgs adds to it starts with its own space.
        /// </summary>
        public const string StatusLine = "camp.status.line";       // {0} place, {1} how far away, {2} the plan, {3} what is missing
        public const string StatusBuilding = "camp.status.building"; // {0} place, {1} how far it has got
        /// <summary>
        /// This text takes no placeholders.
        /// </summary>
        public const string Busy = "camp.busy";

        // The phases of the plan, in words of their own.
        public const string PhaseBench = "camp.phase.bench";
        public const string PhaseShelter = "camp.phase.shelter";
        public const string PhaseBed = "camp.phase.bed";
        public const string PhaseFire = "camp.phase.fire";
        public const string PhaseChest = "camp.phase.chest";
        public const string PhaseTorch = "camp.phase.torch";
        /// <summary>
        /// PhaseKey falls back to the torch key, so any phase kind it does not list reads as a
        /// torch.
        /// </summary>
        public const string PhaseForge = "camp.phase.forge";
        public const string PhaseForgeRoof = "camp.phase.forge_roof";
        public const string PhaseSmelter = "camp.phase.smelter";

        // What is gathered around the camp before it is built. {0} the place, {1} what is lacking;
        // for an item, {0} what, {1} how much has been got already, {2} the whole.
        public const string GatherStart = "camp.gather.start";
        public const string GatherItem = "camp.gather.item";
        public const string GatherDone = "camp.gather.done";
        // What still stands in the way when it cannot be gathered alone: {0} what.
        public const string GatherAsk = "camp.gather.ask";
        public const string GatherNoTool = "camp.gather.no_tool"; // {0} what needs a tool
        /// <summary>
        /// The {1} of {2} pair reads as a count against the need, as in "(3 of 10)".
        /// </summary>
        public const string GatherNothing = "camp.gather.nothing"; // {0} what, {1} how much there is, {2} how much is needed
        public const string GatherNoRoom = "camp.gather.no_room"; // {0} what
        public const string GatherBusy = "camp.gather.busy";
        /// <summary>
        /// This text's single {0} names what is lacking.
        /// </summary>
        public const string GatherOff = "camp.gather.off";

        public const string Walk = "camp.walk";                    // {0} place
        public const string ResumePrompt = "camp.resume.prompt";   // {0} place, {1} what is missing
        public const string ResumeNone = "camp.resume.none";
        /// <summary>
        /// This text's {0} is the place only, so no materials are repeated when work resumes.
        /// </summary>
        public const string ResumeGo = "camp.resume.go";           // {0} place

        public const string PausedAway = "camp.paused.away"; // {0} place
        public const string PausedThreat = "camp.paused.threat"; // {0} place
        /// <summary>
        /// The {1} reads as one of the lower-case pause clauses below, which PauseKey selects.
        /// </summary>
        public const string Suspended = "camp.suspended"; // {0} place, {1} why

        // Why a camp stopped: what was built stands.
        public const string PauseReload = "camp.pause.reload";
        public const string PauseAway = "camp.pause.away";
        public const string PauseThreat = "camp.pause.threat";
        public const string PauseNoTool = "camp.pause.no_tool";
        public const string PauseNothing = "camp.pause.nothing";
        public const string PauseNoRoom = "camp.pause.no_room";
        public const string PauseBusy = "camp.pause.busy";
        /// <summary>
        /// PauseKey falls back to this clause for CampPause.Blocked and for any value it does not
        /// list.
        /// </summary>
        public const string PauseBlocked = "camp.pause.blocked";
        public const string PauseRight = "camp.pause.right";
        /// <summary>
        /// The Why texts below are lower-case clauses that read naturally as this sentence's {1}.
        /// ReasonKey picks one of them.
        /// </summary>
        public const string Abandon = "camp.abandon"; // {0} place, {1} why he gave up

        // Why a camp is given up, in words of its own.
        public const string WhyStall = "camp.why.stall";
        public const string WhyDanger = "camp.why.danger";
        public const string WhyBlocks = "camp.why.blocks";
        public const string WhyResites = "camp.why.resites";
        public const string WhyTime = "camp.why.time";

        // Pack up: the camp he set up stands, and he takes nothing down. {0} the place, {1} what stays.
        public const string PackUp = "camp.packup";
        public const string PackUpNone = "camp.packup.none";
        /// <summary>
        /// Unlike PackUp, this text has only {0}, because nothing was built that could be listed.
        /// </summary>
        public const string PackUpEmpty = "camp.packup.empty";   // {0} the place

        // What is found at the camp when it is kept up.
        public const string KeepRepair = "camp.keep.repair"; // {0} the place, {1} what was broken
        public const string KeepShort = "camp.keep.short";   // {0} the place, {1} broken, {2} what lacks
        public const string KeepGone = "camp.keep.gone";     // {0} the place
        /// <summary>
        /// This text takes only the place, with no list of damage.
        /// </summary>
        public const string KeepGiveUp = "camp.keep.giveup"; // {0} the place

        public const string Disabled = "camp.disabled";
        /// <summary>
        /// This text takes no placeholders, like Disabled.
        /// </summary>
        public const string MetalOff = "camp.metal_off";

        // The smelter of the camp and the roof over the fire.
        public const string SmelterStart = "camp.smelter.start"; // {0} the place
        public const string SmelterBusy = "camp.smelter.busy";
        public const string SmelterWorking = "camp.smelter.working"; // {0} the progress
        public const string SmelterBlocked = "camp.smelter.blocked"; // {0} the reason
        /// <summary>
        /// The fire roof phase is declared here among the smelter keys, not with the other phases.
        /// PhaseKey still maps CampPhaseKind.FireRoof to it.
        /// </summary>
        public const string PhaseFireRoof = "camp.phase.fire_roof";
        /// <summary>
        /// This text takes no placeholders.
        /// </summary>
        public const string Persist = "camp.persist";

        // Settling at the finished camp: going to the fire and the place to rest.
        public const string Settle = "camp.settle";
        public const string Settled = "camp.settled";
        /// <summary>
        /// The {0} gives the reason the roof did not fit; the text then says the fire stays open.
        /// </summary>
        public const string FireOpen = "camp.fire_open"; // {0} why no roof went over it
        // 'Make camp where we are' when it is night.
        public const string NightOffer = "camp.night.offer"; // {0} how far to home
        public const string NightGo = "camp.night.go"; // {0} how far to home
        /// <summary>
        /// Both placeholders are weights in kilograms, the planned total against the carry limit.
        /// </summary>
        public const string Staged = "camp.staged"; // {0} what the whole camp would weigh, {1} the limit
        /// <summary>
        /// All three weight placeholders are in kilograms: the current load, the limit, and the
        /// extra the first part needs.
        /// </summary>
        public const string PackFull = "camp.pack_full"; // {0} place, {1} what he carries, {2} the limit, {3} what the start needs
        public const string Overloaded = "camp.overloaded"; // {0} what he carries, {1} the limit
        /// <summary>
        /// The {1} gives the cause of the stall as a clause after the colon.
        /// </summary>
        public const string Stalled = "camp.stalled"; // {0} place, {1} why

        /// <summary>
        /// Sorts keys by ordinal comparison, so the order is fixed and does not depend on how the
        /// dictionary enumerates.
        /// </summary>
        public static IEnumerable<string> Keys
        {
            get { return Table.Keys.OrderBy(k => k, StringComparer.Ordinal); }
        }

        /// <summary>
        /// Item1 of each pair is the Russian text. An unknown key returns the key itself, so a
        /// missing entry shows its id instead of failing; a null key makes the dictionary lookup
        /// throw.
        /// </summary>
        public static string Ru(string key) { (string, string) pair; return Table.TryGetValue(key, out pair) ? pair.Item1 : key; }
        /// <summary>
        /// Item2 of each pair is the English text, with the same fallback to the key as Ru.
        /// </summary>
        public static string En(string key) { (string, string) pair; return Table.TryGetValue(key, out pair) ? pair.Item2 : key; }

        /// <summary>
        /// Any kind not listed, including Torch itself, returns PhaseTorch.
        /// </summary>
        public static string PhaseKey(CampPhaseKind kind)
        {
            switch (kind)
            {
                case CampPhaseKind.Bench: return PhaseBench;
                case CampPhaseKind.Shelter: return PhaseShelter;
                case CampPhaseKind.Bed: return PhaseBed;
                case CampPhaseKind.Fire: return PhaseFire;
                case CampPhaseKind.Chest: return PhaseChest;
                case CampPhaseKind.Forge: return PhaseForge;
                case CampPhaseKind.ForgeRoof: return PhaseForgeRoof;
                case CampPhaseKind.Smelter: return PhaseSmelter;
                case CampPhaseKind.FireRoof: return PhaseFireRoof;
                default: return PhaseTorch;
            }
        }

        /// <summary>
        /// CampPause.Blocked has no case of its own and reaches PauseBlocked through the default,
        /// as any new pause value would.
        /// </summary>
        public static string PauseKey(CampPause pause)
        {
            switch (pause)
            {
                case CampPause.Reload: return PauseReload;
                case CampPause.CommanderAway: return PauseAway;
                case CampPause.Threat: return PauseThreat;
                case CampPause.NoTool: return PauseNoTool;
                case CampPause.NothingFound: return PauseNothing;
                case CampPause.NoRoom: return PauseNoRoom;
                case CampPause.Busy: return PauseBusy;
                case CampPause.RightGone: return PauseRight;
                default: return PauseBlocked;
            }
        }

        /// <summary>
        /// Stall and every unlisted reason return WhyStall.
        /// </summary>
        public static string ReasonKey(CampAbandonReason reason)
        {
            switch (reason)
            {
                case CampAbandonReason.Danger: return WhyDanger;
                case CampAbandonReason.Blocks: return WhyBlocks;
                case CampAbandonReason.Resites: return WhyResites;
                case CampAbandonReason.TimeBudget: return WhyTime;
                default: return WhyStall;
            }
        }

        /// <summary>
        /// This method can return only the start, reuse, complete, need and failure keys. Ready
        /// maps to Start, and every unlisted outcome, including Unsupported, falls to the default.
        /// </summary>
        public static string KeyOf(CampOutcome outcome)
        {
            switch (outcome)
            {
                case CampOutcome.Ready: return Start;
                case CampOutcome.Reuse: return Reuse;
                case CampOutcome.Complete: return Complete;
                case CampOutcome.NeedRight: return NeedRight;
                case CampOutcome.NeedHammer: return NeedHammer;
                case CampOutcome.NeedMaterials: return NeedMaterials;
                case CampOutcome.NoSite: return NoSite;
                case CampOutcome.Dangerous: return Dangerous;
                case CampOutcome.NoPieces: return NoPieces;
                case CampOutcome.NoStableDesign: return NoDesign;
                default: return Unsupported;
            }
        }

        // The materials in the voice of the game.
        public static string CostText(IEnumerable<KeyValuePair<string, int>> cost,
            Func<string, string> itemName, bool english = false)
        {
            // Drops zero and negative counts, then sorts by item id with ordinal comparison, not
            // by display name. For example, {Wood: 10, Stone: 0, Flint: 5} gives "5 " plus Flint's
            // name, then "10 " plus Wood's name. Numbers use the invariant culture.
            var parts = cost.Where(c => c.Value > 0)
                .OrderBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => c.Value.ToString(CultureInfo.InvariantCulture) + " " + itemName(c.Key)).ToList();
            // When every count is filtered out, the result is the word for nothing in the chosen
            // language, not an empty string.
            return parts.Count == 0 ? (english ? "nothing" : "ничего") : string.Join(", ", parts);
        }

        // The placeholders in the order the table gives them.
        public static object[] ArgsOf(CampPlan plan, Func<string, string> itemName,
            float dangerRadius = 35f, bool english = false)
        {
            // With no site, the place reads as "?" instead of throwing on Describe.
            var place = plan.Site == null ? "?" : plan.Site.Describe();
            // When nothing is planned yet, the parts text falls back to the wished parts, so the
            // message still names what the camp would contain.
            var part = CampMemory.PartsText(plan.Planned == CampParts.None ? plan.Options.Wanted
                : plan.Planned, english);
            // Each branch returns exactly as many arguments as the text that KeyOf picks for the
            // same outcome uses.
            switch (plan.Outcome)
            {
                case CampOutcome.Ready: return new object[] { place, part, CostText(plan.Cost, itemName, english) };
                case CampOutcome.NeedRight: return new object[] { place, part, CostText(plan.Cost, itemName, english) };
                case CampOutcome.NeedHammer: return new object[] { place };
                // The missing items keep the order of plan.Missing and are not sorted. An empty
                // list joins to an empty string, with no "nothing" fallback as in CostText.
                case CampOutcome.NeedMaterials: return new object[] { place,
                    string.Join(", ", plan.Missing.Select(m => m.Lack.ToString(CultureInfo.InvariantCulture) + " " + itemName(m.Item))) };
                case CampOutcome.Reuse:
                // The reused camp's coordinates are rounded to whole metres. For example, X 12.6
                // and Z -3.2 read as "(13, -3)". The parts text then comes from what the old camp
                // already has.
                case CampOutcome.Complete: return new object[] { plan.Reused != null
                    ? "(" + plan.Reused.X.ToString("0", CultureInfo.InvariantCulture) + ", " + plan.Reused.Z.ToString("0", CultureInfo.InvariantCulture) + ")" : place,
                    plan.Reused != null ? CampMemory.PartsText(plan.Reused.Parts, english) : part };
                // This is the only branch without the place, since the Dangerous text speaks of
                // every fit place.
                case CampOutcome.Dangerous: return new object[] { dangerRadius.ToString("0", CultureInfo.InvariantCulture) };
                case CampOutcome.NoPieces:
                case CampOutcome.NoSite:
                case CampOutcome.NoStableDesign:
                // These four failure texts take the plan's Detail as it stands, as their single
                // reason.
                case CampOutcome.Unsupported: return new object[] { plan.Detail };
                // Outcome values with no branch of their own get only the place.
                default: return new object[] { place };
            }
        }

        /// <summary>
        /// This uses the same "not gone" test as StatusArgs, so StatusLine is chosen exactly when
        /// StatusArgs returns four arguments. An empty list gives StatusNone.
        /// </summary>
        public static string StatusKey(IReadOnlyList<CampRecord> camps)
        {
            return camps.Any(c => c.Condition != ObservedPlaceCondition.Gone)
                ? CampTexts.StatusLine : StatusNone;
        }

        // The camp he is at or nearest, with what it still lacks if the call is to work at it again.
        public static object[] StatusArgs(IReadOnlyList<CampRecord> camps, float x, float z,
            CampParts wanted, string building, bool english = false)
        {
            // Gone camps are dropped and the rest are ordered by flat distance from (x, z). Ties
            // are broken by PlaceId, so the same camp is reported each time.
            var live = camps.Where(c => c.Condition != ObservedPlaceCondition.Gone)
                .OrderBy(c => Distance(c, x, z)).ThenBy(c => c.PlaceId).ToList();
            // With no camp standing, the empty array matches StatusNone, which has no
            // placeholders.
            if (live.Count == 0) return new object[0];
            var c = live[0];
            // Holds the wanted parts this camp still lacks, as computed by CampRecord.Missing.
            var short_ = c.Missing(wanted);
            // The leading space is needed because StatusLine puts {3} right after a full stop.
            // With nothing missing, the fragment stays empty.
            var lack = short_ == CampParts.None ? ""
                : (english ? " Missing: " : " Не хватает: ") + CampMemory.PartsText(short_, english) + ".";
            // The current building text, when given, follows after a single space.
            if (!string.IsNullOrEmpty(building)) lack += " " + building;
            // The total is added only when more than one camp stands. For example, three live
            // camps add " Camps in total: 3.".
            if (live.Count > 1) lack += (english ? " Camps in total: " : " Лагерей всего: ") + live.Count.ToString(CultureInfo.InvariantCulture) + ".";
            // The arguments are the rounded coordinates, the rounded distance, the parts the camp
            // has, and the lack text. For example, a camp at (100, 50) seen from (97, 46) has dx 3
            // and dz 4, so the distance reads as "5".
            return new object[] { "(" + c.X.ToString("0", CultureInfo.InvariantCulture) + ", " + c.Z.ToString("0", CultureInfo.InvariantCulture) + ")",
                Distance(c, x, z).ToString("0", CultureInfo.InvariantCulture), CampMemory.PartsText(c.Parts, english), lack };
        }

        /// <summary>
        /// Height is ignored, so this is distance across the ground in the XZ plane.
        /// </summary>
        static float Distance(CampRecord c, float x, float z) { float dx = c.X - x, dz = c.Z - z; return (float)Math.Sqrt(dx * dx + dz * dz); }

        /// <summary>
        /// Keys are compared ordinally, so case matters. The index initializer uses the indexer, so
        /// a repeated key silently replaces the earlier pair instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> Table = new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // In every pair, both texts must use the same placeholder indexes, and none past the
            // end of the array that ArgsOf or StatusArgs returns for that key.
            [Start] = ("Разбиваю лагерь у {0}: {1}. Материалы: {2}.", "Making camp at {0}: {1}. Materials: {2}."),
            [Working] = ("Строю лагерь у {0}: {1} (часть {2} из {3}).", "Building the camp at {0}: {1} (part {2} of {3})."),
            [NeedRight] = ("Лагерь у {0} ({1}) обойдётся в {2}. Разреши мне строить (право «Строить» во вкладке «Права» или «разрешаю кампании»), и я его разобью сам.", "A camp at {0} ({1}) costs {2}. Let me build (the \"Build\" right in the Rights tab or \"I allow the campaign\") and I will make it myself."),
            [NeedHammer] = ("Для лагеря у {0} нужен молоток, а у меня его нет.", "The camp at {0} needs a hammer and I have none."),
            [NeedMaterials] = ("Для лагеря у {0} не хватает: {1}. Сначала соберу недостающее, если ты разрешишь отойти.", "The camp at {0} lacks: {1}. I will gather it first if you let me go for it."),
            [NoSite] = ("Не нашёл ровного сухого места под лагерь рядом с работой ({0}).", "I found no level dry place for a camp near the work ({0})."),
            [Dangerous] = ("Рядом опасность: в радиусе {0} м от всех подходящих мест замечены враги, лагерь не разбиваю.", "There is danger near: enemies were seen within {0} m of every fit place, so I will not make camp."),
            [NoPieces] = ("Для лагеря мне не хватает известных деталей: {0}.", "I do not know the pieces a camp needs: {0}."),
            [NoDesign] = ("Не нашёл надёжной крыши над верстаком для лагеря: {0}.", "I found no sound roof over the bench for a camp: {0}."),
            [Unsupported] = ("Лагерь с такими пожеланиями построить нельзя: {0}.", "A camp with these wishes cannot be built: {0}."),
            [Reuse] = ("Лагерь у {0} уже стоит: {1}. Пользуюсь им, новый не строю.", "The camp at {0} already stands: {1}. I use it and build no new one."),
            [Complete] = ("Лагерь у {0} цел: {1}.", "The camp at {0} is whole: {1}."),
            [Done] = ("Лагерь у {0} готов: {1}.", "The camp at {0} is ready: {1}."),
            [Damaged] = ("В лагере у {0} повреждено: {1}. Починю, что сломано, остальное оставлю.", "The camp at {0} is damaged: {1}. I will repair what is broken and leave the rest."),
            [Blocked] = ("Лагерь у {0} остановлен: {1}.", "The camp at {0} stopped: {1}."),
            [Busy] = ("Лагерь не начинаю: я занят другой стройкой.", "I will not start a camp: I am busy with another building."),
            [StatusNone] = ("Лагеря у меня нет.", "I have no camp."),
            [StatusLine] = ("Лагерь у {0}, до него {1} м: {2}.{3}", "Camp at {0}, {1} m away: {2}.{3}"),
            [StatusBuilding] = ("Строю лагерь у {0}: {1}.", "Building the camp at {0}: {1}."),
            [PhaseBench] = ("верстак", "workbench"),
            [PhaseShelter] = ("крыша над верстаком", "roof over the bench"),
            [PhaseBed] = ("кровать под крышей", "bed under the roof"),
            [PhaseFire] = ("костёр", "fire pit"),
            [PhaseChest] = ("сундук", "chest"),
            [PhaseTorch] = ("факел", "torch"),
            [PhaseForge] = ("кузница", "forge"),
            [PhaseForgeRoof] = ("крыша над кузницей", "roof over the forge"),
            [PhaseSmelter] = ("плавильня", "smelter"),
            [GatherStart] = ("Для лагеря у {0} не хватает: {1}. Собираю это вокруг лагеря.", "The camp at {0} lacks: {1}. I gather it around the camp."),
            [GatherItem] = ("Собираю для лагеря {0}: {1} из {2}.", "Gathering {0} for the camp: {1} of {2}."),
            [GatherDone] = ("Всё нужное для лагеря собрано, берусь за стройку.", "I have everything the camp needs, so I start building."),
            [GatherAsk] = ("Для лагеря нужно то, что я не могу собрать сам: {0}. Принеси это или скажи, какую часть лагеря не строить.", "The camp needs what I cannot gather myself: {0}. Bring it, or tell me which part of the camp to leave out."),
            [GatherNoTool] = ("Для лагеря нужно добыть {0}, а подходящего инструмента у меня нет.", "The camp needs {0} and I have no tool that gets it."),
            [GatherNothing] = ("Рядом с лагерем больше нет {0} ({1} из {2}), дальше от лагеря не пойду.", "There is no more {0} near the camp ({1} of {2}) and I will not go farther from it."),
            [GatherNoRoom] = ("В рюкзаке нет места для {0}, лагерь жду.", "There is no room in my pack for {0}, so the camp waits."),
            [GatherBusy] = ("Сбор для лагеря не начался: я занят другим приказом.", "I could not start gathering for the camp: I am busy with another order."),
            [GatherOff] = ("Для лагеря не хватает: {0}. Сбор материалов для лагеря выключен в настройках.", "The camp lacks: {0}. Gathering materials for the camp is switched off in the settings."),
            [Walk] = ("Иду к лагерю у {0}.", "Walking to the camp at {0}."),
            [ResumePrompt] = ("Лагерь у {0} не достроен: {1}. Скажи «продолжи лагерь», и я дострою.", "The camp at {0} is not finished: {1}. Say \"continue the camp\" and I will finish it."),
            [ResumeNone] = ("Незаконченного лагеря у меня нет.", "I have no unfinished camp."),
            [ResumeGo] = ("Продолжаю лагерь у {0}.", "Continuing the camp at {0}."),
            [PausedAway] = ("Лагерь у {0} жду: ты далеко. Подойди ближе.", "I wait on the camp at {0}: you are far away. Come closer."),
            [PausedThreat] = ("Лагерь у {0} приостановлен: рядом опасность.", "The camp at {0} is on hold: there is danger near."),
            [Suspended] = ("Лагерь у {0} отложен: {1}. Построенное стоит, скажи «продолжи лагерь», когда можно.", "The camp at {0} is put aside: {1}. What is built stands; say \"continue the camp\" when it is time."),
            [PauseReload] = ("игра была перезапущена", "the game was restarted"),
            [PauseAway] = ("ты слишком долго был далеко", "you were away for too long"),
            [PauseThreat] = ("опасность не уходила", "the danger did not go away"),
            [PauseNoTool] = ("нет подходящего инструмента", "no fit tool"),
            [PauseNothing] = ("рядом с лагерем нечего собирать", "nothing to gather near the camp"),
            [PauseNoRoom] = ("в рюкзаке нет места", "no room in the pack"),
            [PauseBusy] = ("я занят другим приказом", "I am busy with another order"),
            [PauseBlocked] = ("стройка остановилась", "the building stopped"),
            [PauseRight] = ("право строить снято", "the right to build was withdrawn"),
            [Abandon] = ("Бросаю лагерь у {0}: {1}. Что построено, остаётся стоять; новое место выберу в стороне от этого.", "I give up the camp at {0}: {1}. What is built stays; a new camp will go somewhere else."),
            [WhyStall] = ("дело не двигается", "nothing moves"),
            [WhyDanger] = ("рядом враги", "enemies are near"),
            [WhyBlocks] = ("стройка раз за разом упирается в препятствие", "the building keeps running into obstacles"),
            [WhyResites] = ("подходящего места нет", "there is no fit place"),
            [WhyTime] = ("сбор материалов занял слишком много времени", "gathering took too long"),
            [PackUp] = ("Лагерь у {0} свёрнут: {1} остаются стоять, ничего не разбираю. Чинить его без приказа не буду.", "The camp at {0} is packed up: {1} stay standing and I take nothing down. I will not repair it unasked."),
            [PackUpNone] = ("Сворачивать нечего: лагеря рядом нет.", "There is nothing to pack up: no camp near."),
            [PackUpEmpty] = ("Работу над лагерем у {0} прекратил: ничего построить не успел, материалы остались при мне.", "I stopped the camp work at {0}: nothing was built yet, the materials stay in my pack."),
            [KeepRepair] = ("В лагере у {0} повреждено: {1}. Чиню.", "The camp at {0} is damaged: {1}. Repairing it."),
            [KeepShort] = ("В лагере у {0} повреждено: {1}, но не хватает: {2}. Скажи «разбей лагерь», когда материалы будут.", "The camp at {0} is damaged: {1}, but it lacks: {2}. Say \"make camp\" when the materials are there."),
            [KeepGone] = ("Лагеря у {0} больше нет: верстака на месте не нашёл.", "The camp at {0} is gone: I found no workbench there."),
            [KeepGiveUp] = ("Лагерь у {0} не получается починить, оставляю его как есть.", "I cannot repair the camp at {0} and leave it as it is."),
            [Disabled] = ("Походные лагеря выключены в настройках.", "Portable camps are switched off in the settings."),
            [MetalOff] = ("Кузница и плавильня в лагере выключены в настройках.", "The forge and the smelter in a camp are switched off in the settings."),
            [Persist] = ("Не могу сохранить ход лагеря, поэтому новый лагерь не начинаю.", "I cannot save the camp's progress, so I do not start a new camp."),
            [SmelterStart] = ("Плавильню для лагеря у {0} строит строитель станций.", "The station builder makes the smelter for the camp at {0}."),
            [SmelterBusy] = ("Плавильню не начинаю: идёт кампания.", "I do not start the smelter: a campaign is running."),
            [SmelterWorking] = ("Плавильня для лагеря: {0}.", "The smelter for the camp: {0}."),
            [SmelterBlocked] = ("Плавильню для лагеря построить не удалось: {0}.", "The smelter for the camp could not be built: {0}."),
            [PhaseFireRoof] = ("навес над костром", "roof over the fire"),
            [Settle] = ("Лагерь у {0} готов, иду к огню под крышу.", "The camp at {0} is ready; I go to the fire under the roof."),
            [Settled] = ("Я на месте отдыха в лагере у {0}.", "I am at the resting place of the camp at {0}."),
            [FireOpen] = ("Навес над костром здесь не встаёт: {0}. Костёр будет без крыши.", "No roof over the fire fits here: {0}. The fire stays without a roof."),
            [NightOffer] = ("Ночь, до дома далеко ({0} м). Скажи «поставь лагерь», и я разобью лагерь здесь.", "It is night and home is far ({0} m). Say \"make camp\" and I will make one here."),
            [NightGo] = ("Ночь, до дома далеко ({0} м): ставлю лагерь.", "It is night and home is far ({0} m): I am making camp."),
            [Staged] = ("Весь лагерь за раз не унести: с материалами рюкзак весил бы {0} кг при пределе {1} кг. Строю по частям, недостающее подберу по пути.", "I cannot carry the whole camp at once: with the materials my pack would weigh {0} kg against a limit of {1} kg. I build it in parts and fetch the rest on the way."),
            [PackFull] = ("Для лагеря у {0} в рюкзаке нет места: он весит {1} кг из {2} кг, а первой части лагеря нужно ещё {3} кг. Положи лишнее в сундук или забери у меня, и я начну.", "There is no room in my pack for the camp at {0}: it weighs {1} kg of {2} kg and the first part of the camp needs {3} kg more. Put the surplus in a chest or take it from me and I will start."),
            [Stalled] = ("Лагерь у {0} стоит на месте: {1}. Продолжу, как только смогу.", "The camp at {0} stands still: {1}. I will go on as soon as I can."),
            [Overloaded] = ("Лагерь не начинаю: я перегружен ({0} кг при пределе {1} кг) и с таким грузом ничего не построю. Забери лишнее или положи в сундук и скажи ещё раз.", "I do not start the camp: I am overloaded ({0} kg against a limit of {1} kg) and cannot build with this load. Take the surplus or put it in a chest and ask again."),
        };
    }
}

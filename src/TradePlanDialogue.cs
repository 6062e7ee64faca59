/*
 * Trade chat is answered here. Text is parsed into a trade phrase, with item words resolved
 * against the validated knowledge base. The phrase is then answered from campaign facts gathered
 * for the companion. Sell-permission phrases change the companion's permission directly. Other
 * phrases read facts built from the goal world, placed map icons and player pins. An executable
 * buy plan can start a trade trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Knowledge;
namespace Altarex.Valheim.LivingCompanion
{
    // Parse a trade conversation and answer from the same knowledge and campaign
    // state. Vendor camps count as known through placed icons or nearby map pins.
    internal static class TradePlanDialogue
    {
        /// <summary>
        /// The minimap's private pin list is read by reflection. When the field is missing, Pins is
        /// null and AddPinned returns without adding anything.
        /// </summary>
        private static readonly FieldInfo Pins = typeof(Minimap).GetField("m_pins",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        /// <summary>
        /// The radius is compared squared: a pin 30 units east and 20 north of a camp gives 900 +
        /// 400 = 1300, within 1600, so the camp counts as known.
        /// </summary>
        private const float PinRadius = 40f;
        /// <summary>
        /// Returns false only when the text does not parse as a trade phrase or the parser throws,
        /// so other handlers can try it. Once parsed, it always returns true, with either the
        /// answer or the localized invalid-trade text.
        /// </summary>
        internal static bool TryAnswer(string text, CompanionHumanoid body, out string answer)
        {
            answer = "";
            KnowledgeBase kb = Base();
            TradePhrase phrase;
            try
            {
                if (!TradePhraseParser.TryParse(text,
                        spoken => Resolve(kb, spoken), out phrase)) return false;
            }
            catch (Exception) { return false; }
            try { answer = Answer(body, kb, phrase); }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "trade-plan", $"answer {e.GetType().Name}");
                answer = CompanionTrade.Text("trade.invalid");
            }
            return true;
        }
        /// <summary>
        /// Only a knowledge source in validated-pack mode is used. Any other mode, or an exception,
        /// yields null, and most phrase kinds then get the generic offer text.
        /// </summary>
        private static KnowledgeBase Base()
        {
            try
            {
                IGameKnowledge k = GameKnowledgeProvider.Current;
                return k != null && k.Mode == KnowledgeMode.ValidatedPack ? k.Base : null;
            }
            catch (Exception) { return null; }
        }
        private static bool Russian => string.Equals(CompanionLocalization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The localized text is looked up for key, with TradePlanTexts supplying both fallbacks.
        /// </summary>
        private static string T(string key)
            => CompanionLocalization.Text(key, TradePlanTexts.Text(key, true), TradePlanTexts.Text(key, false));
        /// <summary>
        /// The trader catalog's display name is preferred, with the campaign name used for ids the
        /// catalog does not know.
        /// </summary>
        private static string Name(string id)
            => TraderCatalog.Display(id, Russian) ?? CompanionCampaign.Name(id);
        /// <summary>
        /// Matches the spoken text against each item's normalized id and campaign name. The first
        /// match in knowledge-base order wins.
        /// </summary>
        private static string Resolve(KnowledgeBase kb, string spoken)
        {
            if (kb == null || string.IsNullOrEmpty(spoken)) return null;
            foreach (KbItem item in kb.Items)
                if (TradePhraseParser.Normalize(item.Id) == spoken ||
                    TradePhraseParser.Normalize(CompanionCampaign.Name(item.Id)) == spoken) return item.Id;
            return null;
        }
        private static string Answer(CompanionHumanoid body, KnowledgeBase kb, TradePhrase phrase)
        {
            CompanionTrade trade = body.GetComponent<CompanionTrade>();
            if (phrase.Kind == TradePhraseKind.AllowSell || phrase.Kind == TradePhraseKind.ForbidSell)
            {
                // Only the local player who commands this companion may change sell permission.
                if (trade == null || Player.m_localPlayer == null ||
                    Player.m_localPlayer.GetPlayerID() != body.Commander)
                    return CompanionTrade.Text("trade.authority");
                // A phrase with any refused item leaves the permission unchanged, while the answer
                // is still produced.
                if (phrase.Refused.Count == 0) trade.SellPermission = TradePhraseParser.Apply(trade.SellPermission, phrase);
                return TradeAnswers.Permission(phrase, T, Name, Russian);
            }
            if (kb == null) return CompanionTrade.Text("trade.offer");
            TradeGoalFacts facts = Facts(body, kb, trade);
            GoalSourceAtlas atlas = GoalResolverRuntime.Resolver?.Atlas;
            // Without a resolver atlas, the tier and boss lookups are null, and the answer helpers
            // receive them as null.
            Func<int, int> tierOf = atlas == null ? null : new Func<int, int>(atlas.TierOf);
            Func<string, string> bossOf = atlas == null ? null : new Func<string, string>(atlas.BossOfKey);
            switch (phrase.Kind)
            {
                case TradePhraseKind.Coins: return TradeAnswers.Coins(facts, T);
                case TradePhraseKind.WhereTrader: return TradeAnswers.Where(kb, TraderCatalog.Get(phrase.Trader), facts, tierOf, T, Russian);
                case TradePhraseKind.HildirQuest: return TradeAnswers.Hildir(HildirPlanner.Next(kb, facts, tierOf), T, Name, Russian);
                case TradePhraseKind.Advice:
                    // When no trader is named, advice is given for Haldor.
                    return TradeAnswers.Advice(kb, TraderCatalog.Get(phrase.Trader.Length > 0 ? phrase.Trader : "Haldor"), facts, T, Name, Russian);
                default:
                    TradeGoalPlan plan = TradeGoalPlanner.Plan(kb, facts, phrase.Item, phrase.Amount, tierOf, bossOf, phrase.Words);
                    string voiced = TradeAnswers.Buy(plan, T, Name, Russian);
                    // A trip starts only for an executable plan that needs no grant and a
                    // companion with a trip component. The trip's reply then replaces the voiced
                    // plan.
                    if (plan.Executable && !plan.NeedsGrant)
                    {
                        CompanionTradeTrip trip = body.GetComponent<CompanionTradeTrip>();
                        if (trip != null) return trip.Start(plan, voiced, Player.m_localPlayer);
                    }
                    return voiced;
            }
        }
        /// <summary>
        /// Campaign facts are copied into a fresh TradeGoalFacts. Map icons and pins then add known
        /// places, and trade permission and remaining budget come from the trade component when
        /// present.
        /// </summary>
        private static TradeGoalFacts Facts(CompanionHumanoid body, KnowledgeBase kb, CompanionTrade trade)
        {
            // A companion without campaign state is measured against an empty context.
            CampaignContext context = body.GetComponent<CompanionCampaign>()?.GoalFacts ?? new CampaignContext();
            GoalWorld world = GoalResolverRuntime.World(body, context);
            TradeGoalFacts f = new TradeGoalFacts { Rights = world.Rights, HomeTier = world.HomeTier,
                CarryLimit = world.CarryLimit };
            foreach (var pair in world.Pack) f.Pack[pair.Key] = pair.Value;
            foreach (var pair in world.Chests) f.Chests[pair.Key] = pair.Value;
            foreach (string item in world.Equipped) f.Equipped.Add(item);
            foreach (string flag in world.GlobalKeys) f.GlobalKeys.Add(flag);
            foreach (string place in world.KnownPlaces) f.KnownPlaces.Add(place);
            // Anbieterorte, deren Kartensymbol bereits gesetzt ist, gelten als bekannt.
            try { if (ZoneSystem.instance != null)
                foreach (string placed in TraderCatalog.IconWhenPlaced)
                    if (ZoneSystem.instance.GetLocationIcon(placed, out _)) f.KnownPlaces.Add(placed);
            } catch (Exception) { }
            // Map failures are swallowed so that they cannot stop an answer; the affected places
            // just stay unknown.
            try { AddPinned(f); } catch (Exception) { }
            if (trade != null) { f.Sell = trade.SellPermission;
                // TradeRight reports both whether trading is allowed and the budget left through
                // its out value.
                f.TradeAllowed = trade.TradeRight(out int left); f.TradeBudgetLeft = left; }
            return f;
        }
        // Echte Karten-Pins nahe einem Anbieterlager oder Hildir-Dungeon machen
        // diesen Ort bekannt.
        private static void AddPinned(TradeGoalFacts facts)
        {
            if (Minimap.instance == null || ZoneSystem.instance == null) return;
            // When there is no pin list, or it is empty, no places are added.
            if (!(Pins?.GetValue(Minimap.instance) is List<Minimap.PinData> pins) || pins.Count == 0) return;
            // Trader camps and Hildir dungeons are both matched by exact location prefab name.
            HashSet<string> camps = new HashSet<string>(
                TraderCatalog.All.Select(t => t.Camp).Concat(HildirQuests.All.Select(q => q.Dungeon)), System.StringComparer.Ordinal);
            int scanned = 0;
            foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.GetLocationList())
            {
                // The scan stops after 50000 locations, and each location checks at most 1024
                // pins.
                if (++scanned > 50000) return;
                string prefab = location.m_location != null ? location.m_location.m_prefabName ?? "" : "";
                // Locations that are not camps, or already known, are skipped before any pin
                // distance is computed.
                if (!camps.Contains(prefab) || facts.KnownPlaces.Contains(prefab)) continue;
                for (int i = 0; i < pins.Count && i < 1024; i++)
                {
                    Minimap.PinData pin = pins[i];
                    if (pin == null) continue;
                    float dx = pin.m_pos.x - location.m_position.x, dz = pin.m_pos.z - location.m_position.z;
                    // Only horizontal x and z distance counts, and one nearby pin is enough to
                    // mark the camp known.
                    if (dx * dx + dz * dz <= PinRadius * PinRadius) { facts.KnownPlaces.Add(prefab); break; }
                }
            }
        }
    }
}

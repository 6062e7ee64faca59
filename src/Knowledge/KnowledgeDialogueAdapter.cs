/*
 * Turns dialogue requests into knowledge answers. Answer splits the intent's "topic:value"
 * resource, runs the one-time recipe check, and then either reports status or asks
 * KnowledgeExplainer. TryAnswerCraftableNow parses a craftable-now question, takes a live snapshot
 * and hands it with the base to CraftableNowDialogue. Both paths catch exceptions and reply with
 * the localized unavailable text holding the exception type name. Display resolves ids to shown
 * names for both.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Knowledge
{
    /// <summary>The bridge between the dialogue layer (<see cref="DialogueIntent"/> with a
    /// "topic:value" resource) and the provider-backed explainer.</summary>
    internal static class KnowledgeDialogueAdapter
    {
        internal const bool ExecutionWired = false;

        internal static string Answer(DialogueIntent intent)
        {
            try
            {
                var resource = intent.Resource ?? "";
                int colon = resource.IndexOf(':');
                // With no colon, or a colon at index 0, topic and value are both empty; "a:b:c"
                // gives topic "a" and value "b:c".
                string topic = colon > 0 ? resource.Substring(0, colon) : "";
                string value = colon > 0 ? resource.Substring(colon + 1) : "";
                // Must run before Current is read, since it can replace the base with unavailable
                // knowledge.
                GameKnowledgeProvider.VerifyAgainstGame();
                var knowledge = GameKnowledgeProvider.Current;
                var explainer = new KnowledgeExplainer(knowledge, GameKnowledgeProvider.NameIndex(), Template, Display, false);
                // The status reply adds the consistency line only while the base is active.
                if (topic == "status")
                    return explainer.Status(GameKnowledgeProvider.Strong) + (knowledge.Mode == KnowledgeMode.Base ? "\n" + explainer.ConsistencyLine(GameKnowledgeProvider.Consistency) : "");
                // An amount of zero or less becomes 1.
                return explainer.Answer(topic, value, intent.Amount > 0 ? intent.Amount : 1);
            }
            catch (Exception ex)
            {
                return CompanionLocalization.Text("kb.unavailable.failed", KnowledgeTexts.Ru("kb.unavailable.failed"), KnowledgeTexts.En("kb.unavailable.failed")).Replace("{0}", ex.GetType().Name);
            }
        }

        internal static bool TryAnswerCraftableNow(string text, CompanionHumanoid actor, out string answer)
        {
            answer = "";
            // False only when the text is not a craftable-now question; once parsed, the method
            // returns true with some answer.
            if (!CraftableNowDialogue.TryParse(text, out var kind)) return false;
            try
            {
                GameKnowledgeProvider.VerifyAgainstGame();
                var kb = GameKnowledgeProvider.Current.Base;
                var names = GameKnowledgeProvider.NameIndex();
                // Without a base, a name index or base mode, the reply is the unavailable text
                // with "UnavailableKnowledge" as its detail.
                if (kb == null || names == null || GameKnowledgeProvider.Current.Mode != KnowledgeMode.Base)
                {
                    answer = CompanionLocalization.Text("kb.unavailable.failed", KnowledgeTexts.Ru("kb.unavailable.failed"), KnowledgeTexts.En("kb.unavailable.failed")).Replace("{0}", "UnavailableKnowledge");
                    return true;
                }
                // The snapshot's result is ignored; when it fails, facts stays null and is passed
                // on as is.
                CraftableNowLiveSnapshot.TryRead(actor, kb, out var facts, out _);
                // Russian is used when Localization is missing or the selected language is
                // "Russian".
                var russian = Localization.instance == null || Localization.instance.GetSelectedLanguage() == "Russian";
                // Ids known as stations are named as pieces; all others as items.
                answer = CraftableNowDialogue.Answer(kb, facts, names, kind, id => Display(kb.TryGetStation(id, out _) ? NameKind.Piece : NameKind.Item, id), russian);
                return true;
            }
            catch (Exception ex)
            {
                answer = CompanionLocalization.Text("kb.unavailable.failed", KnowledgeTexts.Ru("kb.unavailable.failed"), KnowledgeTexts.En("kb.unavailable.failed")).Replace("{0}", ex.GetType().Name);
                return true;
            }
        }

        private static string Template(string key)
        {
            return CompanionLocalization.Text(key, KnowledgeTexts.Ru(key), KnowledgeTexts.En(key));
        }

        /// <summary>
        /// Looks up the id's localization token and English name by kind. A localized token wins
        /// only when it is non-empty and differs from the token; otherwise the English name is
        /// used, and otherwise the id itself. Locations carry no token, and any exception returns
        /// the id.
        /// </summary>
        private static string Display(NameKind kind, string id)
        {
            try
            {
                var kb = GameKnowledgeProvider.Current.Base; if (kb == null) return id;
                string token = "", english = "";
                switch (kind)
                {
                    case NameKind.Item: if (kb.TryGetItem(id, out var item)) { token = item.Token; english = item.English; } break;
                    case NameKind.Creature: if (kb.TryGetCreature(id, out var creature)) { token = creature.Token; english = creature.English; } break;
                    case NameKind.Location: if (kb.TryGetLocation(id, out var location)) { english = location.Name; } break;
                    case NameKind.Piece: if (kb.TryGetStation(id, out var station)) { token = station.Token; english = station.English; } else if (kb.TryGetPiece(id, out var piece)) { token = piece.Token; english = piece.English; } break;
                }
                if (token.Length > 0 && Localization.instance != null) { var localized = Localization.instance.Localize(token); if (!string.IsNullOrEmpty(localized) && localized != token) return localized; }
                return english.Length > 0 ? english : id;
            }
            catch (Exception) { return id; }
        }
    }
}

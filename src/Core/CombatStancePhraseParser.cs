/*
 * Maps a cleaned-up phrase to a combat intent by exact lookup in two ordinal string tables built
 * once at type load. One table holds target-focus orders; the other holds stance orders and stance
 * questions. TryParse strips punctuation, extra spaces and a few leading hedge words, then checks
 * the focus table before the stance table, so a phrase found in both resolves as a focus order. A
 * focus hit yields a StanceGuardCommander intent carrying the focus key as its value, and a stance
 * hit yields the table's kind with value 0. Any text not spelled exactly as a key returns false
 * with a default result.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Parses the combat-stance and target-focus phrases.
    /// </summary>
    public static class CombatStancePhraseParser
    {
        /// <summary>
        /// Focus keys carried by a guard-commander intent.
        /// </summary>
        public const int FocusAttackMyTarget = 2;
        /// <summary>
        /// Stance intents from TryParse always carry value 0, so these nonzero keys are what set a
        /// focused guard-commander intent apart from an unfocused one.
        /// </summary>
        public const int FocusThisEnemy = 3;

        /// <summary>
        /// Builds the stance table. Each loop writes through the indexer rather than Add, so a
        /// phrase listed twice does not throw and the later loop's kind wins. "дальний бой" sits in
        /// both ranged lists, for example, and both give the same kind.
        /// </summary>
        private static Dictionary<string, DialogueIntentKind> Build()
        {
            // Ordinal comparison means a key matches only the exact same characters, so casing and
            // spacing have to agree with the lowercase, single-spaced keys by the time TryParse
            // looks them up.
            var m = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal);

            // Passive spellings include "dont ..." forms, which an input with an apostrophe
            // reaches because TryParse drops the apostrophe: "don't join fights" becomes "dont
            // join fights".
            foreach (string p in new[]
            {
                // ─── Passive ───────────────────────────────────────────────
                "не лезь в драку", "не лезь в драку пассивно",
                "не лезь в драку / пассивно", "пассивно",
                "будь пассивным", "стань пассивным", "веди себя пассивно",
                "не лезь в бой", "не ввязывайся в драку", "не ввязывайся в драки",
                "не вступай в бой", "не участвуй в драках",
                "пассивный бой", "пассивная стойка",
                "be passive", "passive stance", "stay out of fights",
                "dont join fights", "dont start fights", "avoid fights",
            })
                m[p] = DialogueIntentKind.StancePassive;

            // Ranged orders. Several kinds are spread over more than one loop below, so finding
            // every phrase for one kind means checking every loop, not just the first one labelled
            // with it.
            foreach (string p in new[]
            {
                // ─── Ranged ────────────────────────────────────────────────
                "стреляй из лука", "стреляй из арбалета", "стреляй издалека",
                "бей издалека", "дерись издалека", "сражайся издалека",
                "используй лук", "используй арбалет", "бей из лука",
                "дальний бой", "стойка дальнего боя", "дерись из лука",
                "shoot from range", "shoot with your bow", "use your bow",
                "use your crossbow", "fight from range", "fight from a distance",
                "ranged stance", "ranged combat",
            })
                m[p] = DialogueIntentKind.StanceRanged;

            // Melee orders; the bare word "melee" is added by a later loop.
            foreach (string p in new[]
            {
                // ─── Melee ─────────────────────────────────────────────────
                "дерись в ближнем бою", "бейся в ближнем бою",
                "сражайся в ближнем бою", "бей в ближнем бою",
                "ближний бой", "стойка ближнего боя", "дерись мечом", "бей мечом",
                "fight in melee", "fight up close", "melee stance", "melee combat",
                "use melee",
            })
                m[p] = DialogueIntentKind.StanceMelee;

            // Repeats "дальний бой" from the first ranged list with the same kind, so the
            // overwrite changes nothing.
            foreach (string p in new[]
            {
                // ─── Ranged — further spellings ────────────────────────────
                "держи дистанцию и стреляй", "держи дистанцию",
                "из арбалета стреляй", "из лука стреляй", "стреляй издали",
                "стреляй с дистанции", "стреляй с расстояния",
                "дальний бой", "дистанционный бой", "дальняя стойка",
                "ranged",
            })
                m[p] = DialogueIntentKind.StanceRanged;

            // Further melee spellings. The balanced, guard and held-fire lists that follow map to
            // StanceBalanced, StanceGuardCommander and StanceHoldFire; guard phrases from this
            // table carry no focus, since only the focus table sets one.
            foreach (string p in new[]
            {
                // ─── Melee — further spellings ─────────────────────────────
                "в ближнем бою дерись", "в ближнем бою сражайся",
                "дерись вблизи", "бей вблизи", "сражайся вблизи",
                "дерись в рукопашную", "дерись вплотную",
                "melee",
            })
                m[p] = DialogueIntentKind.StanceMelee;

            // ─── Balanced ──────────────────────────────────────────────────
            foreach (string p in new[]
            {
                "обычный бой", "дерись как обычно", "сражайся как обычно",
                "стандартный бой", "обычная стойка", "обычная боевая стойка",
                "сбалансированный бой", "сбалансированная стойка",
                "fight normally", "normal combat", "balanced stance",
                "default combat stance", "standard combat",
            })
                m[p] = DialogueIntentKind.StanceBalanced;

            // ─── Guard the commander ───────────────────────────────────────
            foreach (string p in new[]
            {
                "прикрывай меня", "защищай меня", "будь рядом и защищай", "прикрой меня",
                "guard me", "cover me", "protect me", "guard stance",
            })
                m[p] = DialogueIntentKind.StanceGuardCommander;

            // ─── Held fire ─────────────────────────────────────────────────
            foreach (string p in new[]
            {
                "не стреляй первым", "не открывай огонь", "прекрати огонь", "не начинай бой",
                "hold fire", "cease fire", "dont shoot first", "dont open fire",
            })
                m[p] = DialogueIntentKind.StanceHoldFire;

            // The bare words "стойка" and "stance" map to StanceStatus, so a one-word utterance of
            // either is read as a question, not an order.
            foreach (string p in new[]
            {
                // ─── The status ask ────────────────────────────────────────
                "какая у тебя боевая стойка", "какая у тебя стойка", "какая стойка",
                "как ты дерешься", "как ты сражаешься", "каков твой стиль боя",
                "какой у тебя стиль боя", "боевая стойка", "стойка",
                "what is your combat stance", "what is your stance", "how do you fight",
                "combat stance", "your stance", "stance",
            })
                m[p] = DialogueIntentKind.StanceStatus;

            // Stay-behind orders share StanceGuardCommander with the guard list, and both come out
            // of TryParse with focus 0.
            foreach (string p in new[]
            {
                // ─── Stay behind ───────────────────────────────────────────
                "держись сзади", "держись позади", "держись позади меня",
                "держись сзади меня", "будь сзади", "будь позади", "стой сзади",
                "stay behind", "stay behind me", "keep behind me", "stay back",
            })
                m[p] = DialogueIntentKind.StanceGuardCommander;

            // Covering from range is a ranged stance, not a guard stance, so "cover me from range"
            // and "cover me" lead to different kinds.
            foreach (string p in new[]
            {
                // ─── Cover from range ──────────────────────────────────────
                "прикрывай издалека", "прикрывай меня издалека",
                "прикрой меня издалека", "прикрой издалека",
                "cover me from range", "cover me from a distance",
                "cover from range",
            })
                m[p] = DialogueIntentKind.StanceRanged;

            // Why-questions about dodging, retreating or blocking get the same StanceStatus kind
            // as "what is your stance".
            foreach (string p in new[]
            {
                // ─── Self-explanation ──────────────────────────────────────
                "почему ты уклоняешься", "почему уклоняешься",
                "почему ты постоянно уклоняешься", "почему ты все время уклоняешься",
                "зачем ты уклоняешься", "почему ты кувыркаешься",
                "почему ты отступил", "почему отступил", "почему ты отступаешь",
                "почему отступаешь", "почему ты отходишь", "почему ты убегаешь",
                "почему ты не атакуешь", "почему не атакуешь", "почему ты не бьешь",
                "почему не бьешь", "почему ты блокируешь", "почему ты закрываешься щитом",
                "почему ты так дерешься", "объясни как ты дерешься",
                "объясни свой бой", "что было в бою",
                "why are you dodging", "why do you keep dodging",
                "why did you retreat", "why are you retreating",
                "why dont you attack", "why are you blocking",
                "explain your fighting",
            })
                m[p] = DialogueIntentKind.StanceStatus;

            return m;
        }

        /// <summary>
        /// Builds the focus table from the two focus-key constants. Because TryParse reads it
        /// first, any key here shadows the same key in the stance table.
        /// </summary>
        private static Dictionary<string, int> BuildFocus()
        {
            var m = new Dictionary<string, int>(StringComparer.Ordinal);
            // Orders to join the commander's fight map to FocusAttackMyTarget, value 2.
            foreach (string p in new[]
            {
                // ─── Attack what the commander attacks ─────────────────────
                "атакуй мою цель", "бей мою цель", "нападай на мою цель",
                "атакуй мою", "бей того же", "бей того же что и я",
                "атакуй того же", "бей кого я бью", "атакуй кого я бью",
                "помоги мне с ним", "помоги с ним", "помоги мне его убить",
                "attack my target", "hit my target", "attack what i attack",
                "help me with this one", "help me kill it",
            })
                m[p] = CombatStancePhraseParser.FocusAttackMyTarget;

            // Orders naming one enemy to take first map to FocusThisEnemy, value 3.
            foreach (string p in new[]
            {
                // ─── One specific enemy first ──────────────────────────────
                "сначала этот враг", "сначала этого", "сначала этого врага", "сначала его",
                "бей этого первым", "бей сначала этого", "атакуй сначала этого",
                "атакуй этого первым", "этого первым", "этот враг первым",
                "убей этого первым",
                "this one first", "focus this one", "attack this one first",
                "kill this one first",
            })
                m[p] = CombatStancePhraseParser.FocusThisEnemy;

            return m;
        }

        /// <summary>
        /// Tries the focus table first, then the stance table.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            // Every false return leaves this default result in place.
            result = default(DialogueParseResult);
            if (normalized == null) return false;

            // Removes commas, semicolons, straight and angle quotes and apostrophes; other
            // punctuation, such as a slash, stays in the text.
            string t = normalized.Replace(",", "").Replace(";", "").Replace("\"", "")
                                 .Replace("«", "").Replace("»", "").Replace("'", "");
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            // The loop above collapses runs of spaces before trimming. For example, "guard  ,  me"
            // loses its comma to become "guard    me" and ends as "guard me".
            t = t.Trim();

            // Hedges are stripped once each in a fixed order, so "пожалуйста ты прикрой меня"
            // loses both prefixes, while "ты пожалуйста прикрой меня" keeps "пожалуйста" and finds
            // no key. 11 is the length of "пожалуйста" plus its space.
            if (t.StartsWith("пожалуйста ", StringComparison.Ordinal)) t = t.Substring(11);
            // 7 is the length of "please ".
            if (t.StartsWith("please ", StringComparison.Ordinal)) t = t.Substring(7);
            // 3 is the length of "ты ".
            if (t.StartsWith("ты ", StringComparison.Ordinal)) t = t.Substring(3);

            int focus;
            // Focus is checked first, and a hit returns before the stance table is read.
            if (Focus.TryGetValue(t, out focus))
            {
                // Example: "please attack my target" becomes "attack my target", finds key 2, and
                // yields StanceGuardCommander with value 2, an empty resource and the remaining
                // fields null, 0 and false.
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.StanceGuardCommander, focus, "", null, 0f, false));
                return true;
            }

            DialogueIntentKind hit;
            // A miss in both tables returns false with the default result still set.
            if (!Phrases.TryGetValue(t, out hit)) return false;
            // Stance intents always carry value 0 and an empty resource.
            result = DialogueParseResult.Parsed(new DialogueIntent(hit, 0, "", null, 0f, false));
            return true;
        }

        /// <summary>
        /// Static initializers run before TryParse can first read these tables. Each table is built
        /// once and reused for every lookup.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntentKind> Phrases = Build();

        /// <summary>Focus spellings: exact, normalized phrases only.</summary>
        private static readonly Dictionary<string, int> Focus = BuildFocus();
    }
}

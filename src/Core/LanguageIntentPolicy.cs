/*
 * Defines the fixed table of dialogue intents a language module may propose, each with a risk
 * tier, an argument shape and the canonical Russian phrase used to rebuild the command. The table
 * is indexed once by intent name. Lookups by name (TryGetRule) and by kind (Classify) both read
 * this same array, and Whitelist is the subset not marked Forbidden. Row order matters only for
 * the fallback value of TryGetRule and for which entry Classify meets first.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One row of the policy table; the constructor is internal, so code outside this assembly
    /// cannot add rules.
    /// </summary>
    public sealed class LanguageIntentRule
    {
        public DialogueIntentKind Kind { get; private set; }
        public string Name { get; private set; }
        public LanguageIntentRisk Risk { get; private set; }
        public LanguageIntentShape Shape { get; private set; }
        public string CanonicalPhrase { get; private set; }
        /// <summary>
        /// Name is the enum member's text, so an intent kind sent by the module must spell the
        /// member exactly, with matching case, e.g. "Harvest".
        /// </summary>
        internal LanguageIntentRule(DialogueIntentKind kind,LanguageIntentRisk risk,LanguageIntentShape shape,string phrase){Kind=kind;Name=kind.ToString();Risk=risk;Shape=shape;CanonicalPhrase=phrase;}
        /// <summary>
        /// Lower-case label for each risk tier; Forbidden and any other unmatched value, including
        /// Unlisted, map to "forbidden".
        /// </summary>
        public string RiskLabel { get { switch(Risk){case LanguageIntentRisk.Query:return "query"; case LanguageIntentRisk.SafeControl:return "safe_control"; case LanguageIntentRisk.Task:return "task"; case LanguageIntentRisk.Confirm:return "needs_player_confirmation"; default:return "forbidden"; } } }
        /// <summary>
        /// Describes the arguments each shape accepts, with the same ranges and resource names that
        /// LanguageModuleValidator enforces; shapes without arguments describe an empty object.
        /// </summary>
        public string ArgumentDescription { get { if(Shape==LanguageIntentShape.Harvest) return "{\"amount\":\"integer 1..20\",\"resource\":\"Wood|CopperOre|IronScrap\",\"radius\":\"optional 12..64\"}"; if(Shape==LanguageIntentShape.TargetGather) return "{\"amount\":\"integer 1..20\",\"resource\":\"Raspberry|Stone|Flint|Wood|Ooze|Dandelion\",\"radius\":\"optional 12..64\"}"; if(Shape==LanguageIntentShape.Craft) return "{\"amount\":\"integer 1..10\",\"resource\":\"Hammer|Club|AxeStone\"}"; return "{}"; } }
    }
    public static class LanguageIntentPolicy
    {
        /// <summary>
        /// Rows are grouped by risk tier. Forbidden rows have empty phrases because the validator
        /// rejects them before any phrase is built. The first row doubles as the fallback value of
        /// TryGetRule.
        /// </summary>
        private static readonly LanguageIntentRule[] Rules = new[]
        {
            // Queries
            new LanguageIntentRule(DialogueIntentKind.Status,LanguageIntentRisk.Query,LanguageIntentShape.None,"что ты делаешь"),
            new LanguageIntentRule(DialogueIntentKind.WhyStopped,LanguageIntentRisk.Query,LanguageIntentShape.None,"почему остановился"),
            new LanguageIntentRule(DialogueIntentKind.Needs,LanguageIntentRisk.Query,LanguageIntentShape.None,"что тебе нужно"),
            new LanguageIntentRule(DialogueIntentKind.Capabilities,LanguageIntentRisk.Query,LanguageIntentShape.None,"что ты умеешь"),
            new LanguageIntentRule(DialogueIntentKind.Memory,LanguageIntentRisk.Query,LanguageIntentShape.None,"что ты помнишь"),
            new LanguageIntentRule(DialogueIntentKind.Personality,LanguageIntentRisk.Query,LanguageIntentShape.None,"какой у тебя характер"),
            new LanguageIntentRule(DialogueIntentKind.MapVisited,LanguageIntentRisk.Query,LanguageIntentShape.None,"где ты был"),
            new LanguageIntentRule(DialogueIntentKind.MapDanger,LanguageIntentRisk.Query,LanguageIntentShape.None,"покажи опасные места"),
            new LanguageIntentRule(DialogueIntentKind.MapResources,LanguageIntentRisk.Query,LanguageIntentShape.None,"покажи найденные ресурсы"),
            // Safe controls
            new LanguageIntentRule(DialogueIntentKind.Stay,LanguageIntentRisk.SafeControl,LanguageIntentShape.None,"стой"),
            new LanguageIntentRule(DialogueIntentKind.Retreat,LanguageIntentRisk.SafeControl,LanguageIntentShape.None,"отступаем"),
            // Task grammar
            new LanguageIntentRule(DialogueIntentKind.Follow,LanguageIntentRisk.Task,LanguageIntentShape.None,"иди за мной"),
            new LanguageIntentRule(DialogueIntentKind.FollowAndGather,LanguageIntentRisk.Task,LanguageIntentShape.None,"следуй за мной и собирай"),
            new LanguageIntentRule(DialogueIntentKind.Guard,LanguageIntentRisk.Task,LanguageIntentShape.None,"охраняй эту точку"),
            new LanguageIntentRule(DialogueIntentKind.Collect,LanguageIntentRisk.Task,LanguageIntentShape.None,"подбирай предметы рядом"),
            new LanguageIntentRule(DialogueIntentKind.Forage,LanguageIntentRisk.Task,LanguageIntentShape.None,"собирай дикорастущие ресурсы"),
            new LanguageIntentRule(DialogueIntentKind.Equip,LanguageIntentRisk.Task,LanguageIntentShape.None,"экипировать доступное"),
            new LanguageIntentRule(DialogueIntentKind.ReturnHome,LanguageIntentRisk.Task,LanguageIntentShape.None,"домой"),
            new LanguageIntentRule(DialogueIntentKind.NoAttackFirst,LanguageIntentRisk.Task,LanguageIntentShape.None,"не нападай первым"),
            new LanguageIntentRule(DialogueIntentKind.NoChase,LanguageIntentRisk.Task,LanguageIntentShape.None,"не преследуй"),
            new LanguageIntentRule(DialogueIntentKind.Resume,LanguageIntentRisk.Task,LanguageIntentShape.None,"продолжай"),
            new LanguageIntentRule(DialogueIntentKind.Eat,LanguageIntentRisk.Task,LanguageIntentShape.None,"съешь подходящую еду"),
            new LanguageIntentRule(DialogueIntentKind.Scout,LanguageIntentRisk.Task,LanguageIntentShape.None,"разведай окрестности и вернись"),
            new LanguageIntentRule(DialogueIntentKind.BuildPlatform,LanguageIntentRisk.Task,LanguageIntentShape.None,"покажи план настила"),
            new LanguageIntentRule(DialogueIntentKind.BuildFence,LanguageIntentRisk.Task,LanguageIntentShape.None,"покажи план ограды"),
            new LanguageIntentRule(DialogueIntentKind.TargetGather,LanguageIntentRisk.Task,LanguageIntentShape.TargetGather,"собери"),
            new LanguageIntentRule(DialogueIntentKind.Harvest,LanguageIntentRisk.Task,LanguageIntentShape.Harvest,"добудь"),
            // Player-confirmed
            new LanguageIntentRule(DialogueIntentKind.Cancel,LanguageIntentRisk.Confirm,LanguageIntentShape.None,"отмени задачу"),
            new LanguageIntentRule(DialogueIntentKind.SetHome,LanguageIntentRisk.Confirm,LanguageIntentShape.None,"это наш дом"),
            new LanguageIntentRule(DialogueIntentKind.AttackFirst,LanguageIntentRisk.Confirm,LanguageIntentShape.None,"разрешаю атаковать первым"),
            new LanguageIntentRule(DialogueIntentKind.Craft,LanguageIntentRisk.Confirm,LanguageIntentShape.Craft,"создай"),
            // Forbidden from this module
            new LanguageIntentRule(DialogueIntentKind.BuildConfirm,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,""),
            new LanguageIntentRule(DialogueIntentKind.MapGive,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,""),
            new LanguageIntentRule(DialogueIntentKind.MapReceive,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,""),
            new LanguageIntentRule(DialogueIntentKind.MapExchange,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,""),
            new LanguageIntentRule(DialogueIntentKind.MapNew,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,""),
            new LanguageIntentRule(DialogueIntentKind.BuildHouse,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,""),
            new LanguageIntentRule(DialogueIntentKind.BuildShelter,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,""),
            new LanguageIntentRule(DialogueIntentKind.BuildStorage,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,""),
            new LanguageIntentRule(DialogueIntentKind.Gather,LanguageIntentRisk.Forbidden,LanguageIntentShape.None,"")
        };
        /// <summary>
        /// Static field initialisers run in text order, so Rules is already filled when this index
        /// is built from it.
        /// </summary>
        private static readonly Dictionary<string,LanguageIntentRule> ByName = BuildIndex();
        /// <summary>
        /// Keys are ordinal and case-sensitive. If two rows shared a kind, the later one would
        /// replace the earlier in this index, while Classify would still return the earlier one's
        /// risk.
        /// </summary>
        private static Dictionary<string,LanguageIntentRule> BuildIndex() { Dictionary<string,LanguageIntentRule> map=new Dictionary<string,LanguageIntentRule>(StringComparer.Ordinal); foreach(LanguageIntentRule rule in Rules) map[rule.Name]=rule; return map; }
        public static IReadOnlyList<LanguageIntentRule> AllRules { get { return Rules; } }
        /// <summary>
        /// Computed once at type initialisation; it holds every rule except the Forbidden ones, in
        /// table order.
        /// </summary>
        public static IReadOnlyList<LanguageIntentRule> Whitelist { get; } = Array.FindAll(Rules, r => r.Risk != LanguageIntentRisk.Forbidden);
        /// <summary>
        /// On a miss, including a null name, the out value is the first table entry rather than
        /// null, so callers must check the return value before using it.
        /// </summary>
        public static bool TryGetRule(string name,out LanguageIntentRule rule) { LanguageIntentRule found; if(name!=null && ByName.TryGetValue(name,out found)) { rule=found; return true; } rule=Rules[0]; return false; }
        /// <summary>
        /// Linear scan of the table; a kind with no row yields Unlisted.
        /// </summary>
        public static LanguageIntentRisk Classify(DialogueIntentKind kind) { foreach(LanguageIntentRule rule in Rules) if(rule.Kind==kind) return rule.Risk; return LanguageIntentRisk.Unlisted; }
    }
}

/*
 * Maps tree-felling safety outcomes to stable dialog keys and holds the Russian and English
 * sentence for each key. The two KeyOf overloads turn a settle decision or a stand refusal into
 * one of the key constants. The All table pairs each key with its two texts, so a key returned by
 * KeyOf is looked up there to find what the companion says. The remaining constants are not
 * produced by KeyOf and are named directly.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The tree-safety reasons that companions say as a sentence, in the dialog language (ru/en).
/// The keys live in one place, and the two languages stand side by side key for key.
/// </summary>
public static class TreeSafetyTexts
{
    /// <summary>
    /// Each constant is the key of exactly one row in All. Changing a value changes the key that
    /// row is found under, so the constant should be used rather than the literal.
    /// </summary>
    public const string Falling = "tree.safety.settle.falling";
    public const string Rolling = "tree.safety.settle.rolling";
    public const string Calm = "tree.safety.settle.calm";
    public const string StepAside = "tree.safety.step_aside";
    public const string Uphill = "tree.safety.uphill";
    public const string NearBase = "tree.safety.base.near";
    public const string BaseCone = "tree.safety.base.cone";
    public const string NoStand = "tree.safety.nostand";
    public const string Species = "tree.safety.species";
    public const string SettleTimeout = "tree.safety.settle.timeout";
    public const string Character = "tree.safety.character";
    public const string CharacterSkip = "tree.safety.character_skip";
    public const string LogUphill = "tree.safety.log_uphill";
    public const string NoneEligible = "tree.safety.none_eligible";
    public const string NoneEligibleWhy = "tree.safety.none_eligible_why";
    public const string LogPerson = "tree.safety.log_person";
    public const string LogOtherSide = "tree.safety.log_other_side";
    public const string LogPersonSkip = "tree.safety.log_person_skip";

    /// <summary>
    /// Four settle decisions have a sentence, and ReleaseTimeout maps to the text saying the
    /// companion carries on while logs still move. Any other decision value gets no key, only an
    /// empty string.
    /// </summary>
    public static string KeyOf(TreeSettleDecision decision) => decision switch
    {
        TreeSettleDecision.ReleaseTimeout => SettleTimeout,
        TreeSettleDecision.HoldCalm => Calm,
        TreeSettleDecision.HoldRolling => Rolling,
        TreeSettleDecision.HoldFalling => Falling,
        _ => "",
    };

    /// <summary>
    /// NoSafeStand and Degenerate share the NoStand sentence, so the text does not tell them apart.
    /// CharacterInEveryCone uses the come-back-later text, not the waiting one. Unlisted refusals
    /// give an empty string.
    /// </summary>
    public static string KeyOf(TreeStandRefusal refusal) => refusal switch
    {
        TreeStandRefusal.CharacterInEveryCone => CharacterSkip,
        TreeStandRefusal.BaseInEveryCone => BaseCone,
        TreeStandRefusal.NearBase => NearBase,
        TreeStandRefusal.NoSafeStand or TreeStandRefusal.Degenerate => NoStand,
        _ => "",
    };

    /// <summary>
    /// Rows are (Key, Ru, En) tuples in the same order as the constants. Species takes one
    /// composite-format argument, NoneEligible takes two (near buildings, then on the do-not-fell
    /// list) and NoneEligibleWhy takes one. These texts need a formatter given that many values;
    /// the rest are plain sentences.
    /// </summary>
    public static readonly (string Key, string Ru, string En)[] All = new (string Key, string Ru, string En)[]
    {
        (Falling, "Жду, пока дерево упадёт", "Waiting for the tree to fall"),
        (Rolling, "Жду, пока брёвна перестанут катиться", "Waiting for the logs to stop rolling"),
        (Calm, "Даю брёвнам окончательно замереть", "Letting the logs come fully to rest"),
        (StepAside, "Отхожу от места падения дерева", "Stepping away from where the tree falls"),
        (Uphill, "Захожу к дереву с верхней стороны склона", "Going to the tree from the uphill side"),
        (NearBase, "Это дерево рядом с постройкой — не рублю", "This tree is close to a building - not felling it"),
        (BaseCone, "Это дерево упало бы на постройку с любой стороны — не рублю",
            "This tree would fall on a building from every side - not felling it"),
        (NoStand, "У этого дерева нет безопасной позиции — не рублю", "There is no safe place to stand at this tree - not felling it"),
        (Species, "Эти деревья ({0}) в списке «не рубить» — пропускаю",
            "These trees ({0}) are on the do-not-fell list - skipping them"),
        (SettleTimeout, "Брёвна всё ещё двигаются, но жду дольше нельзя — продолжаю осторожно",
            "The logs are still moving, but I cannot wait longer - carrying on carefully"),
        (Character, "Жду: кто-то стоит там, куда упадёт дерево", "Waiting: someone stands where the tree would fall"),
        (CharacterSkip, "Под этим деревом стоят — пока не рублю, вернусь позже",
            "People stand under this tree - not felling it now, I will come back"),
        (LogUphill, "Бью бревно с верхней стороны склона, чтобы оно не покатилось на меня",
            "Striking the log from the uphill side so it cannot roll onto me"),
        (NoneEligible, "Рядом нет деревьев, которые можно рубить (у построек: {0}, из списка «не рубить»: {1})",
            "There are no trees nearby that may be felled (near buildings: {0}, on the do-not-fell list: {1})"),
        (NoneEligibleWhy, "остальные источники не прошли штатную проверку: {0}",
            "the other sources failed the stock check: {0}"),
        (LogPerson, "Отойди, бревно может покатиться", "Step back, the log may roll"),
        (LogOtherSide, "Иду к бревну с другой стороны: рядом люди", "Going to the log from the other side: people are near"),
        (LogPersonSkip, "Рядом с бревном стоят — вернусь к нему позже", "People stand by this log - I will come back to it"),
    };
}

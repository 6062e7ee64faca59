/*
 * Builds the companion's spoken lines for group fight tactics, each as a Russian and English pair.
 * Counted lines take their numbers through N, which formats with the invariant culture so digits
 * read the same under any locale. All() yields every line with its key, filling counted lines with
 * fixed numbers so one sweep covers each key without a live fight.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Spoken lines, in Russian and English, for the group fight tactics.</summary>
public static class GroupFightTexts
{
    public const string RerouteRu = "отступаю в сторону от другой группы, а не через неё";
    public const string RerouteEn = "retreating away from another group, not through it";

    private static string N(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// atOnce is how many can reach the companion together and melee is the whole melee count, so
    /// the text reads as 2 of 4.
    /// </summary>
    public static string AnchorRu(int atOnce, int melee)
        => "Встаю спиной к стене или скале: здесь меня одновременно достанут не больше "
           + N(atOnce) + " из " + N(melee);

    public static string AnchorEn(int atOnce, int melee)
        => "Putting my back to a wall or rock: here at most " + N(atOnce)
           + " of " + N(melee) + " can reach me at once";

    public static string HoldAnchorRu(int atOnce)
        => "Стая бегает быстрее меня, убегать бесполезно: встаю спиной к стене, "
           + "чтобы до меня доставали не больше " + N(atOnce);

    public static string HoldAnchorEn(int atOnce)
        => "The pack runs faster than me, running is useless: I put my back to a wall "
           + "so that at most " + N(atOnce) + " reach me";

    /// <summary>
    /// joiners counts only the extra foes that would wake; the line says that many more, not
    /// counting the one being fought.
    /// </summary>
    public static string PullRefusedRu(int joiners)
        => "бой с ним разбудит ещё " + N(joiners) + ", а вместе с ними это толпа, "
           + "от которой я сразу отступлю";

    public static string PullRefusedEn(int joiners)
        => "fighting it wakes " + N(joiners) + " more, and together that is a crowd "
           + "I would retreat from at once";

    public static string ChaseHoldRu(int joiners)
        => "Не иду за ним: рядом с ним ещё " + N(joiners)
           + ", которых я разбужу; жду здесь и бью тех, кто подойдёт";

    public static string ChaseHoldEn(int joiners)
        => "Not following it: " + N(joiners) + " more stand near it and would wake up; "
           + "I wait here and fight whoever comes";

    /// <summary>Every taught entry, for the registration sweep.</summary>
    public static IEnumerable<(string Key, string Ru, string En)> All()
    {
        yield return ("group.anchor", AnchorRu(2, 4), AnchorEn(2, 4));
        yield return ("group.hold_anchor", HoldAnchorRu(3), HoldAnchorEn(3));
        yield return ("group.pull_refused", PullRefusedRu(2), PullRefusedEn(2));
        yield return ("group.chase_hold", ChaseHoldRu(3), ChaseHoldEn(3));
        // The reroute entry reuses the constants, so editing them changes both what is spoken and
        // what All yields.
        yield return ("group.reroute", RerouteRu, RerouteEn);
    }
}

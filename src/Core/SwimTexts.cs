/*
 * Holds every swimming and floating status line as a lookup key with a Russian and an English
 * sentence. Fixed sentences are constants, and turn-back reasons are rendered through two parallel
 * switch methods. All yields one flat list of (Key, Ru, En) triples that covers the fixed lines
 * and one derived key per listed reason, so a consumer can register or check every text in a
 * single pass.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// Exact render-neutral seam for every UI-visible swimming and floating sentence.
public static class SwimTexts
{
    /// <summary>
    /// Keys share the "move.swim." prefix. Each key constant has matching Ru and En constants
    /// below, and All keeps those three together.
    /// </summary>
    public const string FollowKey = "move.swim.follow";
    public const string TreadKey = "move.swim.tread";
    public const string WaitKey = "move.swim.wait";
    public const string TooFarKey = "move.swim.toofar";
    public const string DeepSeaKey = "move.swim.deepsea";
    public const string SerpentKey = "move.swim.serpent";
    public const string BackKey = "move.swim.back";
    public const string TaskKey = "move.swim.task";
    public const string HeavyKey = "move.swim.heavy";

    public const string FollowRu = "Плыву за тобой";
    public const string FollowEn = "Swimming after you";
    public const string TreadRu = "Держусь на воде рядом с тобой";
    public const string TreadEn = "Treading water next to you";
    public const string WaitRu = "Жду на берегу: на заплыв за тобой пока не хватает выносливости (плавание тратит силы и с WorkWithoutStamina)";
    public const string WaitEn = "Waiting on the bank: not enough stamina to swim after you yet (swimming costs stamina even with WorkWithoutStamina)";
    public const string TooFarRu = "Жду на берегу: заплыв слишком длинный для моей выносливости";
    public const string TooFarEn = "Waiting on the bank: the swim is too long for my stamina";
    public const string DeepSeaRu = "В открытое море не поплыву: глубоко и далеко от берега. Жду на берегу";
    public const string DeepSeaEn = "I will not swim into the open sea: deep and far from land. Waiting on the bank";
    public const string SerpentRu = "Рядом морской змей: в воду не полезу";
    public const string SerpentEn = "A sea serpent is near: I stay out of the water";
    public const string BackRu = "Поворачиваю к ближайшему берегу, на который могу выбраться";
    public const string BackEn = "Turning to the nearest bank I can climb out on";
    public const string TaskRu = "Переплываю к месту поручения";
    public const string TaskEn = "Swimming across to the order's site";
    public const string HeavyRu = "перегружен: плыву только коротко, вещи не бросаю";
    public const string HeavyEn = "overloaded: short swims only, I keep the load";

    /// <summary>
    /// The nine fixed triples come first in a fixed order, followed by the reason-specific back
    /// texts. Adding a new constant triple means adding a yield here as well.
    /// </summary>
    public static IEnumerable<(string Key, string Ru, string En)> All()
    {
        yield return (FollowKey, FollowRu, FollowEn);
        yield return (TreadKey, TreadRu, TreadEn);
        yield return (WaitKey, WaitRu, WaitEn);
        yield return (TooFarKey, TooFarRu, TooFarEn);
        yield return (DeepSeaKey, DeepSeaRu, DeepSeaEn);
        yield return (SerpentKey, SerpentRu, SerpentEn);
        yield return (BackKey, BackRu, BackEn);
        yield return (TaskKey, TaskRu, TaskEn);
        yield return (HeavyKey, HeavyRu, HeavyEn);
        // Reason keys append the enum's integer value to BackKey, giving keys like BackKey + ".3".
        // Renumbering TurnBackReason therefore changes these keys. The five listed reasons must
        // each have a case in both switch methods.
        foreach (var reason in new[]
        {
            SwimRules.TurnBackReason.Serpent,
            SwimRules.TurnBackReason.Danger,
            SwimRules.TurnBackReason.DeepSea,
            SwimRules.TurnBackReason.Stamina,
            SwimRules.TurnBackReason.Time
        })
            yield return (BackKey + "." + (int)reason, BackReasonRu(reason), BackReasonEn(reason));
    }

    /// <summary>
    /// Returns a short Russian clause for one reason. Any reason without a case gets an empty
    /// string rather than an exception.
    /// </summary>
    public static string BackReasonRu(SwimRules.TurnBackReason reason)
    {
        switch (reason)
        {
            case SwimRules.TurnBackReason.Time: return "плыву слишком долго";
            case SwimRules.TurnBackReason.Stamina: return "силы на исходе";
            case SwimRules.TurnBackReason.DeepSea: return "ты уплываешь в открытое море";
            case SwimRules.TurnBackReason.Danger: return "рядом опасность";
            case SwimRules.TurnBackReason.Serpent: return "рядом морской змей";
            default: return "";
        }
    }

    /// <summary>
    /// This is the English twin of BackReasonRu, with the same cases and the same empty-string
    /// default, so both languages cover an identical set of reasons.
    /// </summary>
    public static string BackReasonEn(SwimRules.TurnBackReason reason)
    {
        switch (reason)
        {
            case SwimRules.TurnBackReason.Time: return "the swim has lasted too long";
            case SwimRules.TurnBackReason.Stamina: return "my stamina is running out";
            case SwimRules.TurnBackReason.DeepSea: return "you are heading into the open sea";
            case SwimRules.TurnBackReason.Danger: return "danger is near";
            case SwimRules.TurnBackReason.Serpent: return "a sea serpent is near";
            default: return "";
        }
    }
}

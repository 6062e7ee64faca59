namespace Altarex.Valheim.LivingCompanion.Core;


/// <summary>
/// Player-visible refusals of the bring-me request parser.
///</summary>
public static class BringMeParseTexts
{
    /// <summary>The amount lies outside 1 to {0}.</summary>
    public static readonly CoreLine AmountRange = new(
        "core.bringme.parse.amount",
        "Количество — целое число от 1 до {0}. Ничего не начато.",
        "The amount is a whole number from 1 to {0}. Nothing was started.");

    /// <summary>A fractional amount.</summary>
    public static readonly CoreLine Fraction = new(
        "core.bringme.parse.fraction",
        "Количество — целое число от 1 до {0}, без дроби. Ничего не начато.",
        "The amount is a whole number from 1 to {0}, no fractions. Nothing was started.");

    /// <summary>A number and «all» in one sentence.</summary>
    public static readonly CoreLine NumberOrAll = new(
        "core.bringme.parse.number_or_all",
        "Скажи либо число, либо «всё», но не вместе. Ничего не начато.",
        "Say either a number or \"all\", not both. Nothing was started.");

    /// <summary>A word that names no single kind of item.</summary>
    public static readonly CoreLine Broad = new(
        "core.bringme.parse.broad",
        "Это слишком широко: всё подряд из сундуков не понесу. Назови один вид, например «принеси мне 20 дерева из сундука» или «принеси мне молот из сундука»; ничего не начато.",
        "That is too broad: I will not fetch everything from the chests. Name one kind, for example \"bring me 20 wood from the chest\" or \"bring me the hammer from the chest\"; nothing was started.");

    /// <summary>No item after the verb and the source.</summary>
    public static readonly CoreLine WhatBring = new(
        "core.bringme.parse.what",
        "Что именно принести? Назови предмет, например «принеси мне 20 дерева из сундука» или «принеси мне 5 угля из сундуков»; ничего не начато.",
        "What exactly should I bring? Name an item, for example \"bring me 20 wood from the chest\" or \"bring me 5 coal from the chests\"; nothing was started.");

    /// <summary>A vague amount with neither a number nor «all».</summary>
    public static readonly CoreLine Vague = new(
        "core.bringme.parse.vague",
        "Не знаю, сколько это: назови число или «всё», например «принеси мне 5 стрел из сундука». Ничего не начато.",
        "I cannot guess how much that is: say a number or \"all\", for example \"bring me 5 arrows from the chest\". Nothing was started.");

    /// <summary>
    /// This is declared last on purpose: static field initializers run in textual order, so every
    /// line above is already set when this type is handed to Collect. The {0} in AmountRange and
    /// Fraction is filled with MaximumAmount.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(
        typeof(BringMeParseTexts));
}

/*
 * Defines the eleven lowercase mode tokens a knowledge query can carry, plus a membership check
 * against them.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>
/// The closed set of knowledge query mode tokens, one per answer shape.
/// </summary>
public static class KnowledgeModes
{
    public const string How = "how";
    public const string Need = "need";
    public const string Where = "where";
    public const string Boss = "boss";
    public const string Order = "order";
    public const string Danger = "danger";
    public const string Tool = "tool";
    public const string Station = "station";
    public const string Fuel = "fuel";
    public const string Set = "set";
    public const string Status = "status";

    /// <summary>
    /// IsMode only accepts tokens listed here, so any new constant must also be added to this
    /// array.
    /// </summary>
    public static readonly string[] All =
    {
        How, Need, Where, Boss, Order, Danger, Tool, Station, Fuel, Set, Status,
    };

    /// <summary>
    /// Matching is case-sensitive, so "How" is rejected, and null returns false instead of
    /// throwing.
    /// </summary>
    public static bool IsMode(string? mode) => mode != null && Array.IndexOf(All, mode) >= 0;
}

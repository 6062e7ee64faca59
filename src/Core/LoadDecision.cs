/*
 * Immutable result that pairs a load action with an overloaded flag and a percentage.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public readonly struct LoadDecision
{
    public readonly LoadAction Action; public readonly bool Overloaded; public readonly int Percent;
    public LoadDecision(LoadAction action, bool overloaded, int percent)
    { Action=action; Overloaded=overloaded; Percent=percent; }
}

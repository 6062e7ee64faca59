/*
 * Holds one collection scan's state: a center point, a facts object and two lookups from long ids
 * to source components and item drops.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal sealed class CollectScan
{
    internal Vector3 Center;
    internal readonly CollectFacts Facts = new CollectFacts();
    internal readonly Dictionary<long, Component> Sources = new Dictionary<long, Component>();
    internal readonly Dictionary<long, ItemDrop> Drops = new Dictionary<long, ItemDrop>();
}

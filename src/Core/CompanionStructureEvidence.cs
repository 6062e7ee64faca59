/*
 * Declares three vocabularies for structure reasoning: the kinds of fact observed about a build,
 * the building materials, and what blocked a structure task. Only the last is stored as a byte,
 * with None as its zero default.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum StructureFactKind
    {
        Roof,
        Rain,
        Fire,
        Smoke,
        Enclosure,
        Station,
        Bed,
        Terrain,
        Height,
        Span,
        Comfort,
        World,
    }

    public enum StructureMaterial
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient,
        Ice,
        Timberwood,
    }

    /// <summary>What blocked a structure task.</summary>
    public enum StructureBlockCause : byte
    {
        None,
        Station,
        Materials,
        Tool,
    }
}

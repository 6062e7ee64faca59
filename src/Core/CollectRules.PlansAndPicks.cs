/*
 * Describes a collection pass for a companion as plain data, and applies the rules that decide
 * what it may take. CollectFacts carries the inputs: home and body positions, flock counts,
 * candidate sources and loose drops. CollectPlan carries the outcome: chosen targets, expected
 * units per item and a refusal. EggRules, CollectOwnership, CollectDropSpots and CollectPickRules
 * are stateless checks. They work only on the numbers, ids and flags passed in, so they can be
 * called in any order.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable snapshot of one collectable source; a null item becomes an empty string, and Room
    /// is true unless the caller says otherwise.
    /// </summary>
    public readonly struct CollectSource
    {
        public long Id { get; }
        public CollectKind Kind { get; }
        public string Item { get; }
        public float X { get; }
        public float Z { get; }
        public int Level { get; }
        public int Max { get; }
        public bool Ours { get; }
        public bool Access { get; }
        public bool Room { get; }

        public CollectSource(long id, CollectKind kind, string item, float x, float z, int level, int max, bool ours, bool access, bool room = true)
        {
            Id = id;
            Kind = kind;
            Item = item ?? "";
            X = x;
            Z = z;
            Level = level;
            Max = max;
            Ours = ours;
            Access = access;
            Room = room;
        }
    }

    /// <summary>
    /// Immutable snapshot of an item lying on the ground; a null prefab becomes an empty string so
    /// later comparisons need no null checks.
    /// </summary>
    public readonly struct LooseDrop
    {
        public long Id { get; }
        public string Prefab { get; }
        public int Stack { get; }
        public float X { get; }
        public float Z { get; }
        public bool Warm { get; }

        public LooseDrop(long id, string prefab, int stack, float x, float z, bool warm)
        {
            Id = id;
            Prefab = prefab ?? "";
            Stack = stack;
            X = x;
            Z = z;
            Warm = warm;
        }
    }

    /// <summary>
    /// Mutable input bag filled by the caller before planning. The Sources and Loose lists are
    /// created once and only their contents change. Radius, FlockCap, MinUnits and FreeWeight start
    /// at 24, 4, 3 and NaN when the caller leaves them alone.
    /// </summary>
    public sealed class CollectFacts
    {
        public float HomeX;
        public float HomeZ;
        public float BodyX;
        public float BodyZ;
        public int Hens;
        public int Chicks;
        public bool Force;
        public readonly List<CollectSource> Sources = new();
        public IReadOnlyDictionary<string, float> Weights;
        public readonly List<LooseDrop> Loose = new();
        public float Radius = 24f;
        public int FlockCap = 4;
        public int MinUnits = 3;
        public float FreeWeight = float.NaN;
    }

    public sealed class CollectTarget
    {
        public long Id { get; }
        public CollectKind Kind { get; }
        public string Item { get; }
        public float X { get; }
        public float Z { get; }
        public int Expect { get; }
        public bool Warm { get; }
        /// <summary>
        /// Only the Eggs and Tap kinds report true here; every other kind is false.
        /// </summary>
        public bool NeedsExtract => Kind == CollectKind.Eggs || Kind == CollectKind.Tap;

        public CollectTarget(long id, CollectKind kind, string item, float x, float z, int expect, bool warm = false)
        {
            Id = id;
            Kind = kind;
            Item = item;
            X = x;
            Z = z;
            Expect = expect;
            Warm = warm;
        }
    }

    public sealed class CollectPlan
    {
        public List<CollectTarget> Targets { get; } = new();
        /// <summary>
        /// Keys compare ordinally, so item names that differ only in case are counted under
        /// separate entries.
        /// </summary>
        public Dictionary<string, int> Expected { get; } = new(StringComparer.Ordinal);
        public CollectRefusal Refusal { get; set; }
        public int EggsLeft { get; set; }
        public int EggsTaken { get; set; }
        public int Hens { get; set; }
        public int Chicks { get; set; }
        public int FlockCap { get; set; }
        public int Dropped { get; set; }
        public int FullSources { get; set; }
        /// <summary>
        /// A plan with targets is still not worth running once any refusal is set.
        /// </summary>
        public bool Worth => Refusal == CollectRefusal.None && Targets.Count > 0;
        /// <summary>
        /// Recomputed on every read by summing the Expected values, so it is 0 for an empty plan
        /// and always matches the dictionary's current contents.
        /// </summary>
        public int TotalUnits
        {
            get
            {
                int n = 0;
                foreach (KeyValuePair<string, int> e in Expected)
                {
                    n += e.Value;
                }
                return n;
            }
        }
    }

    public static class EggRules
    {
        public const int DefaultFlock = 4;
        public const int MinimumFlock = 1;
        public const int MaximumFlock = 30;
        public const string Egg = "ChickenEgg";
        public const string Feathers = "Feathers";

        /// <summary>
        /// Keeps a configured cap within 1..30, for example 0 becomes 1 and 50 becomes 30.
        /// </summary>
        public static int ClampFlock(int cap) => cap < MinimumFlock ? MinimumFlock : cap > MaximumFlock ? MaximumFlock : cap;

        /// <summary>
        /// Eggs to take from the farm so that hens and chicks, together with the eggs already lying around,
        /// never exceed the flock cap. Warm eggs leave first.
        /// </summary>
        public static void Surplus(int hens, int chicks, int warmEggs, int coldEggs, int cap, out int takeWarm, out int takeCold)
        {
            // Worked example: 3 hens, 0 chicks, 2 warm eggs, 1 cold egg and cap 4 give room 1,
            // takeWarm 1 and takeCold 1. With 2 hens, 1 warm egg and 3 cold eggs, room is 2,
            // takeWarm is 0, and flock plus warm is 3, below 4, so takeCold is 0.
            int limit = ClampFlock(cap);
            // Negative counts are treated as zero, and the sum is a long so two large counts
            // cannot overflow.
            long flock = Math.Max(0, hens) + Math.Max(0, chicks);
            int warm = Math.Max(0, warmEggs);
            int cold = Math.Max(0, coldEggs);
            int roomForEggs = (int)Math.Max(0L, limit - flock);
            /* cold eggs are a surplus only once the flock and warm eggs reach the cap */
            takeWarm = Math.Max(0, warm - roomForEggs);
            takeCold = flock + warm >= limit ? cold : 0;
        }
    }

    public static class CollectOwnership
    {
        /* an animal belongs to its owner; other players' animals are not ours to work */
        public static bool Ours(long creator, long commander) => commander != 0 && creator == commander;
    }

    public static class CollectDropSpots
    {
        public const float Radius = 6f;

        public static bool Near(float x, float z, IReadOnlyList<(float X, float Z)> spots)
        {
            // Non-finite query coordinates or a null list give false rather than a distance test;
            // non-finite spots are skipped, not treated as matches.
            if (spots is null || float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(z) || float.IsInfinity(z))
            {
                return false;
            }
            foreach ((float X, float Z) in spots)
            {
                if (float.IsNaN(X) || float.IsInfinity(X) || float.IsNaN(Z) || float.IsInfinity(Z))
                {
                    continue;
                }
                double dx = x - X, dz = z - Z;
                // Compares squared distance against 36 to avoid a square root, for example an
                // offset of (3, 4) gives 25 and is near.
                if (dx * dx + dz * dz <= Radius * Radius)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public readonly struct PickCandidate
    {
        public long Id { get; }
        public int Stack { get; }
        public bool Warm { get; }

        public PickCandidate(long id, int stack, bool warm)
        {
            Id = id;
            Stack = stack;
            Warm = warm;
        }
    }

    public static class CollectPickRules
    {
        /// <summary>
        /// Returns the ids to pick up around a target and never returns null; a null candidate list
        /// gives an empty list.
        /// </summary>
        public static List<long> Choose(CollectKind kind, long target, int expect, bool targetWarm, IReadOnlyList<PickCandidate> near)
        {
            List<long> ids = new();
            if (near is null)
            {
                return ids;
            }
            if (kind == CollectKind.Eggs)
            {
                // For eggs, only the first candidate whose id equals the target is looked at, so
                // the result holds at most one id.
                foreach (PickCandidate pick in near)
                {
                    if (pick.Id != target)
                    {
                        continue;
                    }
                    // The stack must be between 1 and the expected count, with an expect of 0 or
                    // less treated as 1. A warm egg is taken only when the target itself was warm.
                    if (pick.Stack >= 1 && pick.Stack <= Math.Max(1, expect) && (!pick.Warm || targetWarm))
                    {
                        ids.Add(pick.Id);
                    }
                    break;
                }
                return ids;
            }
            // Every other kind takes all candidates with a positive stack, whatever their id or
            // warmth.
            foreach (PickCandidate pick in near)
            {
                if (pick.Stack >= 1)
                {
                    ids.Add(pick.Id);
                }
            }
            return ids;
        }
    }

    public readonly struct LyingItem
    {
        public long Id { get; }
        public int Stack { get; }
        public float X { get; }
        public float Z { get; }

        public LyingItem(long id, int stack, float x, float z)
        {
            Id = id;
            Stack = stack;
            X = x;
            Z = z;
        }
    }
}

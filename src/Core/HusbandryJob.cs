/*
 * Defines the instruction and snapshot types for husbandry work, shaped like the hand-feed ones
 * with an added phase, a crouch flag, a knife flag and a search range.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable instruction; fields that do not matter for Kind keep their defaults.
    /// </summary>
    public readonly struct HusbandryAction
    {
        public HusbandryAction(HusbandryActionKind kind, HusbandryPhase phase,
            float x = 0f, float z = 0f, float stop = 0f, bool crouch = false,
            string food = "", int units = 0, long target = 0L,
            HusbandryEnd end = HusbandryEnd.None)
        {
            Kind = kind;
            Phase = phase;
            X = x;
            Z = z;
            Stop = stop;
            Crouch = crouch;
            // A null food becomes an empty string.
            Food = food ?? "";
            Units = units;
            Target = target;
            End = end;
        }

        /// <summary>
        /// Что делать.
        /// </summary>
        public HusbandryActionKind Kind { get; }

        public float X { get; }

        public float Z { get; }

        public float Stop { get; }

        /// <summary>
        /// Пройти, пригнувшись.
        /// </summary>
        public bool Crouch { get; }

        public string Food { get; }

        public int Units { get; }

        public long Target { get; }

        public HusbandryEnd End { get; }

        public HusbandryPhase Phase { get; }

        /// <summary>
        /// Always includes the phase, as Kind/Phase, plus a slash and the end reason when End is
        /// set.
        /// </summary>
        public override string ToString()
        {
            return Kind + "/" + Phase + (End != HusbandryEnd.None ? "/" + End : "");
        }
    }

    public sealed class HusbandryView
    {
        public double Now;

        public float X;
        public float Z;
        public bool FetchRunning;
        public bool HasKnife;
        public bool Facing;

        public IReadOnlyDictionary<string, int> Pack = new Dictionary<string, int>();

        public IReadOnlyDictionary<long, AnimalReading> Animals = new Dictionary<long, AnimalReading>();

        /// <summary>
        /// Defaults to 5 unless the caller sets it.
        /// </summary>
        public float ConsumeSearchRange = 5f;
    }
}

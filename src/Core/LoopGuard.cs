namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The geometry, sorted once.</summary>
    public enum LoopKind
    {
        /// <summary>
        /// None is 0, so a zeroed verdict has no loop kind.
        /// </summary>
        None = 0,
        /// <summary>A large ring: closed but fills in. Sweeping a clearing.</summary>
        Sweep,
        /// <summary>A line: turns back on itself. Between and settling.</summary>
        Pacing,
        /// <summary>A small ring that never opens. Around an obstacle.</summary>
        Circling,
    }

    /// <summary>Loop says whether to interrupt.</summary>
    public struct LoopVerdict
    {
        public bool Loop;
        /// <summary>None when not looping. Severity to spend.</summary>
        public int Level;
        /// <summary>None when not looping. Step to take.</summary>
        public StuckStep Rung;
        public bool ProbeDoors;
        public LoopKind Kind;
        /// <summary>
        /// Travel and Net are lengths. Efficiency and the two gains are stored as given, not
        /// recomputed here.
        /// </summary>
        public float Travel;
        public float Net;
        public float Efficiency;
        public float Gain;
        public float RouteGain;
    }
}

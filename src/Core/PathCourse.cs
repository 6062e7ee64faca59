namespace Altarex.Valheim.LivingCompanion.Core
{
    // Fixed-capacity list of road points a companion follows, with the index of the waypoint it
    // is heading for and the goal the road was planned toward.
    public sealed class PathCourse
    {
        public const int Capacity = 128;

        private readonly float[] x = new float[Capacity];
        private readonly float[] y = new float[Capacity];
        private readonly float[] z = new float[Capacity];

        public int Count { get; private set; }
        public int Next { get; set; }
        public float PlannedAt { get; set; }
        public float GoalX { get; private set; }
        public float GoalZ { get; private set; }

        /// <summary>
        /// Points beyond Count are not zeroed; Count alone bounds them. Goal and PlannedAt are
        /// kept.
        /// </summary>
        public void Clear()
        {
            Count = 0;
            Next = 0;
        }

        /// <summary>
        /// Rejects a full course, NaN in any coordinate, and infinite x or z. Callers get false and
        /// the point is not stored.
        /// </summary>
        public bool Add(float px, float py, float pz)
        {
            if (Count >= Capacity || float.IsNaN(px) || float.IsNaN(py) || float.IsNaN(pz)
                || float.IsInfinity(px) || float.IsInfinity(pz))
            {
                return false;
            }
            x[Count] = px;
            y[Count] = py;
            z[Count] = pz;
            Count++;
            return true;
        }

        public void SetGoal(float gx, float gz)
        {
            GoalX = gx;
            GoalZ = gz;
        }

        /// <summary>
        /// Indices are checked only against the array size. Indices from Count to Capacity-1 return
        /// stale values.
        /// </summary>
        public float X(int i) { return x[i]; }
        public float Y(int i) { return y[i]; }
        public float Z(int i) { return z[i]; }

        /// <summary>
        /// Next equal to Count means every waypoint has been passed.
        /// </summary>
        public bool Valid { get { return Count >= 1 && Next < Count; } }

        public float EndX { get { return Count <= 0 ? 0f : x[Count - 1]; } }
        public float EndZ { get { return Count <= 0 ? 0f : z[Count - 1]; } }

        // Shortens the course to its first `newCount` points, keeping Next within range.
        public void Drop(int newCount)
        {
            // Only shrinks: a negative count, or one not below Count, is ignored. Next is clamped
            // to the new Count, which makes Valid false.
            if (newCount >= 0 && newCount < Count)
            {
                Count = newCount;
                if (Next > Count) { Next = Count; }
            }
        }
    }
}

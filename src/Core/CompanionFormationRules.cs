namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CompanionFormationRules
    {
        public const float RowSpacing = 1.4f;
        public const float SideStep = 0.45f;

        public static void Slot(
            int index,
            int count,
            float cmdX,
            float cmdZ,
            float headingX,
            float headingZ,
            float commanderSpeed,
            out float x,
            out float z)
        {
            // Odd ranks take the left, and each pair shares a row: rank 4 is row 2 on the right.
            int rank = index < 0 ? 0 : index;
            int rows = count < 1 ? 1 : count;
            bool left = rank % 2 == 1;
            int row = rank / 2;
            MovementFollowRules.Slot(cmdX, cmdZ, headingX, headingZ, commanderSpeed, left, out float baseX, out float baseZ);
            // A lone companion, or the first pair, takes the plain follow slot unchanged.
            if (rows == 1 || row == 0)
            {
                x = baseX;
                z = baseZ;
                return;
            }

            float headingLength = (float)System.Math.Sqrt(headingX * headingX + headingZ * headingZ);
            float forwardX = headingLength < 0.0001f ? 0f : headingX / headingLength;
            float forwardZ = headingLength < 0.0001f ? 1f : headingZ / headingLength;
            float rightX = forwardZ;
            float rightZ = -forwardX;
            float sign = left ? -1f : 1f;
            // Each further row steps 1.4 m back along the heading and 0.45 m outward on its own
            // side: row 2 sits 2.8 m back and 0.9 m out.
            x = baseX - forwardX * RowSpacing * row + rightX * sign * SideStep * row;
            z = baseZ - forwardZ * RowSpacing * row + rightZ * sign * SideStep * row;
        }

        /// <summary>
        /// Passage order for equal intent: the lower UID is served first. Returns how many of the
        /// first <paramref name="count"/> ids sort before the claimant's (0-based). Returns -1
        /// when the claimant is not in the set or the arguments are unusable.
        /// </summary>
        public static int Rank(long id, long[] ids, int count)
        {
            if (ids == null || count <= 0 || count > ids.Length) return -1;
            int before = 0;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                // Copies of the claimant's own id only mark it found and never count as before it.
                if (ids[i] == id) found = true;
                else if (ids[i] < id) before++;
            }
            return found ? before : -1;
        }
    }
}

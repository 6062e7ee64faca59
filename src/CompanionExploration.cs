using System;
using System.Collections;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The companion's own exploration map: one cell per minimap pixel of one world, marked when
    /// the companion passed within explore range of it (visited) or when the player handed over
    /// their map (received). A cell is known when either mark is set.
    /// </summary>
    public sealed class CompanionExploration
    {
        internal const byte Visited = 1, Received = 2;
        private readonly byte[] cells;

        public CompanionExploration(long worldUid, int side, float pixelSize)
        {
            if (side <= 0 || side > 8192) throw new ArgumentOutOfRangeException(nameof(side));
            if (!(pixelSize > 0f) || float.IsInfinity(pixelSize)) throw new ArgumentOutOfRangeException(nameof(pixelSize));
            WorldUid = worldUid;
            Side = side;
            PixelSize = pixelSize;
            cells = new byte[side * side];
        }

        public long WorldUid { get; }
        public int Side { get; }
        public float PixelSize { get; }
        public int PixelCount => cells.Length;
        /// <summary>UTC ticks of the last change, 0 while nothing was marked.</summary>
        public long UpdatedTicks { get; internal set; }

        internal byte Cell(int index) => cells[index];
        internal void SetCell(int index, byte marks) => cells[index] = marks;

        public bool IsKnown(int index) => index >= 0 && index < cells.Length && cells[index] != 0;

        /// <summary>The pixel under a world point, as the minimap places it: the map's centre is
        /// the world origin. False when the point is off the map.</summary>
        public bool WorldToPixel(float x, float z, out int px, out int pz)
        {
            int half = Side / 2;
            px = (int)Math.Round(x / PixelSize + half, MidpointRounding.ToEven);
            pz = (int)Math.Round(z / PixelSize + half, MidpointRounding.ToEven);
            return px >= 0 && pz >= 0 && px < Side && pz < Side;
        }

        /// <summary>Marks every pixel within radius metres of the point as visited, in the
        /// minimap's own disc; returns how many were not visited before.</summary>
        public int ObservePosition(float x, float z, float radius, long nowTicks)
        {
            if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z) || !(radius >= 0f)) return 0;
            int reach = (int)Math.Ceiling(radius / PixelSize);
            WorldToPixel(x, z, out int cx, out int cz);
            int added = 0;
            for (int pz = Math.Max(0, cz - reach); pz <= Math.Min(Side - 1, cz + reach); pz++)
                for (int px = Math.Max(0, cx - reach); px <= Math.Min(Side - 1, cx + reach); px++)
                {
                    int dx = px - cx, dz = pz - cz;
                    if (dx * dx + dz * dz > reach * reach) continue;
                    int i = pz * Side + px;
                    if ((cells[i] & Visited) != 0) continue;
                    cells[i] |= Visited;
                    added++;
                }
            if (added > 0) UpdatedTicks = nowTicks;
            return added;
        }

        /// <summary>Takes the player's explored pixels as received; returns how many pixels
        /// became known that were not before.</summary>
        public int ReceivePlayerExploration(BitArray explored, long nowTicks)
        {
            if (explored == null) throw new ArgumentNullException(nameof(explored));
            if (explored.Length != cells.Length) throw new ArgumentException("Exploration size differs");
            int added = 0;
            bool changed = false;
            for (int i = 0; i < cells.Length; i++)
            {
                if (!explored[i] || (cells[i] & Received) != 0) continue;
                if (cells[i] == 0) added++;
                cells[i] |= Received;
                changed = true;
            }
            if (changed) UpdatedTicks = nowTicks;
            return added;
        }

        public int CountVisited() => Count(Visited);
        public int CountReceived() => Count(Received);
        public int CountKnown()
        {
            int n = 0;
            foreach (byte c in cells) if (c != 0) n++;
            return n;
        }

        private int Count(byte mark)
        {
            int n = 0;
            foreach (byte c in cells) if ((c & mark) != 0) n++;
            return n;
        }
    }
}

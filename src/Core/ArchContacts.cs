using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core {
    // Pure spatial support analysis. Two boxes touch when they overlap or share a face
    // on every axis. Ground is sampled at the footprint centre, the edge midpoints and
    // the four corners and never from a single point.
    public static class ArchContacts {
        public static bool Touch(ArchBox a, ArchBox b) {
            // A penetration of zero counts, so boxes sharing only a face or an edge still touch.
            return a.PenetrationX(b) >= 0 && a.PenetrationY(b) >= 0 && a.PenetrationZ(b) >= 0;
        }

        public static bool TouchesGround(ArchBox box, IArchTerrain terrain) {
            // Midpoints use integer division, e.g. 1 and 4 give 2. Nine columns are sampled in
            // all.
            int[] xs = { box.X0, box.X1, (box.X0 + box.X1) / 2 };
            int[] zs = { box.Z0, box.Z1, (box.Z0 + box.Z1) / 2 };
            foreach (var x in xs) {
                foreach (var z in zs) {
                    int g;
                    // Columns with no reading, or int.MinValue, are skipped. With none left, the
                    // box is not grounded.
                    if (!terrain.TryGroundQ(x, z, out g)) continue;
                    if (g == int.MinValue) continue;
                    // One unit of tolerance above and below the box.
                    if (g >= box.Y0 - 1 && g <= box.Y1 + 1) return true;
                }
            }
            return false;
        }

        // Fills every piece's SupportedBy, which is the list of EARLIER piece indices it
        // physically touches, and its Grounded flag. The caller must have built the
        // blueprint in build order.
        public static void Compute(ArchBlueprint bp, IArchTerrain terrain) {
            var pieces = bp.Pieces;
            for (var i = 0; i < pieces.Count; i++) {
                pieces[i].Grounded = TouchesGround(pieces[i].Box, terrain);
                // Each call replaces every list, so running it twice does not double entries. The
                // cost grows with the square of the piece count.
                var list = new List<int>();
                for (var j = 0; j < i; j++) {
                    if (Touch(pieces[j].Box, pieces[i].Box)) list.Add(j);
                }
                pieces[i].SupportedBy = list.ToArray();
            }
        }
    }
}

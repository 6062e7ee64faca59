/*
 * Describes one generated building candidate as plain data: an ArchSpec with the generation
 * inputs, a list of ArchPiece placements in quarter units, and a footprint grid of cells. Each
 * piece carries its position, quarter-turn yaw, catalogue spec, slots, group and support data, and
 * the blueprint's queries walk that list to count roles or to total costs and stations from each
 * piece's spec. ArchPalette is a fixed set of five named material schemes. The blueprint refers to
 * its palette only by name through Spec.Palette, and that name is resolved again on each PaletteOf
 * access.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One placed construction, in quarters. Everything the emitter and the validator need; nothing host specific.</summary>
    public sealed class ArchPiece
    {
        public int Index;
        public string Prefab = "";
        public ArchRole Role;
        public ArchFamily Family;
        public ArchStage Stage;
        public int Level;

        /// <summary>Position in quarters, blueprint local.</summary>
        public int X, Y, Z;
        /// <summary>Yaw, in quarter turns.</summary>
        public int Yaw;
        public ArchBox Box;

        public ArchPieceSpec Spec;
        /// <summary>
        /// Defaults to an empty array, so callers can iterate Slots without a null check.
        /// </summary>
        public ArchSlot[] Slots = new ArchSlot[0];

        /// <summary>Pieces with the same non empty group value belong together (the two leaves of a gate and their arch). Empty means a piece stands alone.</summary>
        public string Group = "";
        public int[] SupportedBy = new int[0];
        public bool Grounded;

        /// <summary>Optimiser only. Never persisted.</summary>
        internal int Phase, Sub;
        /// <summary>Optimiser only: plan order. Never persisted.</summary>
        internal int Seq;

        /// <summary>
        /// Formats as index:prefab@x,y,z/yaw; for example, piece 3 at (8,0,16) with one quarter
        /// turn prints "3:wall@8,0,16/1" for a prefab named wall.
        /// </summary>
        public override string ToString() => Index + ":" + Prefab + "@" + X + "," + Y + "," + Z + "/" + Yaw;
    }

    /// <summary>A named set of material families for the parts of a building.</summary>
    public sealed class ArchPalette
    {
        /// <summary>
        /// The arguments run name, then the base, frame, wall, floor, roof and accent families,
        /// then the stone base flag. Across the five palettes, wall, floor and roof are always
        /// Wood, and StoneBase is true exactly when Base is Stone.
        /// </summary>
        public static readonly ArchPalette Wood = new ArchPalette("wood", ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, false);
        public static readonly ArchPalette StoneBaseWood = new ArchPalette("stonebase", ArchFamily.Stone, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Stone, true);
        public static readonly ArchPalette CoreFrame = new ArchPalette("coreframe", ArchFamily.Wood, ArchFamily.CoreWood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.CoreWood, false);
        public static readonly ArchPalette StoneCoreFrame = new ArchPalette("stonecore", ArchFamily.Stone, ArchFamily.CoreWood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Stone, true);
        public static readonly ArchPalette DarkFrame = new ArchPalette("darkframe", ArchFamily.Wood, ArchFamily.Darkwood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Wood, ArchFamily.Darkwood, false);

        /// <summary>
        /// Names are distinct, and each pairing of stone base and frame family occurs once, so
        /// ByName and WithStrongFrame match at most one entry. For example,
        /// StoneBaseWood.WithStrongFrame(CoreWood) gives StoneCoreFrame, while
        /// StoneBaseWood.WithStrongFrame(Darkwood) returns StoneBaseWood because no stone base
        /// palette has a dark frame.
        /// </summary>
        public static IReadOnlyList<ArchPalette> All { get; } = new[] { Wood, StoneBaseWood, CoreFrame, StoneCoreFrame, DarkFrame };

        public readonly string Name;

        public readonly ArchFamily Base;
        public readonly ArchFamily Frame;
        public readonly ArchFamily Wall;
        public readonly ArchFamily Floor;
        public readonly ArchFamily Roof;
        public readonly ArchFamily Accent;
        public readonly bool StoneBase;

        public ArchPalette(string name, ArchFamily baseFamily, ArchFamily frame, ArchFamily wall, ArchFamily floor, ArchFamily roof, ArchFamily accent, bool stoneBase)
            => (Name, Base, Frame, Wall, Floor, Roof, Accent, StoneBase) = (name, baseFamily, frame, wall, floor, roof, accent, stoneBase);

        public static ArchPalette ByName(string name)
        {
            // The comparison is ordinal and case sensitive, and a null or unknown name falls
            // through to Wood rather than failing.
            foreach (ArchPalette k in All) if (string.Equals(k.Name, name, System.StringComparison.Ordinal)) return k;
            return Wood;
        }

        /// <summary>The palette with the same stone base and the given frame family, or this one when there is none.</summary>
        public ArchPalette WithStrongFrame(ArchFamily frame)
        {
            if (Frame == frame) return this;
            foreach (ArchPalette p in All) if (p.StoneBase == StoneBase && p.Frame == frame) return p;
            return this;
        }
    }

    /// <summary>The inputs to the pipeline; a player never names a piece.</summary>
    public sealed class ArchSpec
    {
        public ArchKind Kind;
        public ArchShape Shape;
        /// <summary>
        /// Describe prints Axis and Cross as "4x3" and shows Wing only when it is positive.
        /// </summary>
        public int Axis = 4, Cross = 3, Wing;
        public int Levels = 1;
        public ArchRoofMode Roof = ArchRoofMode.Gable;
        /// <summary>Roof pitch in degrees.</summary>
        public int Pitch = 26;
        public ArchSide Entrance;
        public ArchWindows Windows = ArchWindows.Normal;
        public string Palette = "wood";
        public int Seed;
        public bool StationPrelude;
        public ArchStyle Style;
        /// <summary>
        /// Has no default and may be null. Clone and Describe both handle null, and Describe
        /// appends the furnish count only for the Nordic style.
        /// </summary>
        public string[] Furnish;
        public bool WithInterior = true;
        public bool WithExterior = true;
        public string[] Extras = new string[0];

        public ArchSpec Clone()
        {
            // MemberwiseClone shares the array references, so the next two lines give the clone
            // its own arrays. Extras is copied without a null check, so it must stay non-null.
            ArchSpec c = (ArchSpec)MemberwiseClone();
            c.Extras = (string[])Extras.Clone();
            c.Furnish = Furnish == null ? null : (string[])Furnish.Clone();
            return c;
        }

        public string Describe()
        {
            // With the defaults apart from the enum fields, the middle reads "4x3 L1 Gable26", the
            // windows part reads "wNormal", then "wood s0" follows, with " +bench" only when
            // StationPrelude is set.
            return Kind + " " + Shape + " " + Axis + "x" + Cross + (Wing > 0 ? "+" + Wing : "") + " L" + Levels + " " + Roof + Pitch + " " + Entrance + " w" + Windows + " " + Palette + " s" + Seed + (StationPrelude ? " +bench" : "")
                + (Style == ArchStyle.Nordic ? " nordic" + (Furnish == null ? "" : "/" + Furnish.Length) : "");
        }
    }

    /// <summary>A complete candidate, grid relative until aligned to a site.</summary>
    public sealed class ArchBlueprint
    {
        public string Id = "";
        public ArchSpec Spec = new ArchSpec();
        public List<ArchPiece> Pieces = new List<ArchPiece>();
        public string CatalogFingerprint = "";

        public int CellsX, CellsZ;
        /// <summary>
        /// Indexed [cx, cz] and must measure CellsX by CellsZ, since HasCell and CellCount index it
        /// within those bounds. The default pairs an empty array with zero cell counts, so
        /// CellCount is 0.
        /// </summary>
        public bool[,] Footprint = new bool[0, 0];
        public int FloorTopQ, WallTopQ, ApexQ;
        /// <summary>
        /// Cell is 8 quarters, so CellsX * Cell is always even and the halving is exact. For
        /// example, 5 cells give a centre at 20 quarters.
        /// </summary>
        public int CenterXQ => CellsX * ArchGrid.Cell / 2;
        public int CenterZQ => CellsZ * ArchGrid.Cell / 2;

        /// <summary>
        /// An unknown palette name resolves to Wood, following ByName.
        /// </summary>
        public ArchPalette PaletteOf => ArchPalette.ByName(Spec.Palette);

        /// <summary>Door and gate pieces.</summary>
        public int DoorCount { get { IReadOnlyList<ArchPiece> ps = Pieces; int n = 0; for (int i = 0; i < ps.Count; i++) if (ps[i].Role == ArchRole.Door || ps[i].Role == ArchRole.Gate) n++; return n; } }

        public int WindowCount { get { IReadOnlyList<ArchPiece> ps = Pieces; int n = 0; for (int i = 0; i < ps.Count; i++) if (ps[i].Role == ArchRole.Window) n++; return n; } }

        public int CountRole(ArchRole role) { IReadOnlyList<ArchPiece> ps = Pieces; int n = 0; for (int i = 0; i < ps.Count; i++) if (ps[i].Role == role) n++; return n; }

        /// <summary>
        /// The bounds are tested before the array is read, so negative or out of range cells return
        /// false instead of throwing.
        /// </summary>
        public bool HasCell(int cx, int cz) => cx >= 0 && cz >= 0 && cx < CellsX && cz < CellsZ && Footprint[cx, cz];

        public int CellCount { get { int n = 0; for (int a = 0; a < CellsX; a++) for (int b = 0; b < CellsZ; b++) if (Footprint[a, b]) n++; return n; } }

        /// <summary>Resource cost as the item name to quantity sum over every piece's catalogued costs.</summary>
        public Dictionary<string, int> Cost()
        {
            // Keys compare ordinally, so item names that differ only in case are totalled
            // separately.
            Dictionary<string, int> total = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (ArchPiece p in Pieces)
            {
                if (p.Spec == null) continue;
                // Pieces without a spec add nothing. Repeated items are summed, so two pieces each
                // costing 2 of the same item give 4.
                foreach (ArchCost c in p.Spec.Costs) total[c.Item] = (total.TryGetValue(c.Item, out int n) ? n : 0) + c.Amount;
            }

            return total;
        }

        /// <summary>Stations the layout uses.</summary>
        public HashSet<string> Stations()
        {
            HashSet<string> s = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (ArchPiece p in Pieces)
            {
                // An empty Station means the piece needs none. Station must not be null, and the
                // set keeps each station once however many pieces name it.
                if (p.Spec != null && p.Spec.Station.Length > 0) s.Add(p.Spec.Station);
            }

            return s;
        }

        /// <summary>
        /// Plan size in quarters. For example, 5 cells give 40 quarters, which is 10 m at 0.25 m
        /// per quarter.
        /// </summary>
        public int PlanWidthQ => CellsX * ArchGrid.Cell;
        public int PlanDepthQ => CellsZ * ArchGrid.Cell;
    }
}

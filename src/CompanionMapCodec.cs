/*
 * Converts a CompanionExploration to a byte array and back. Encode writes a fixed header, then
 * scans the cells from first to last and writes each run of equal mark bytes as the mark followed
 * by a 7-bit-encoded run length. TryDecode reads the same layout in the same order and checks the
 * header against the caller's world and geometry. It reports every mismatch or malformed input
 * through its error text and a false result rather than by throwing.
 */
using System;
using System.IO;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Stores a CompanionExploration on the companion's ZDO: a header (format, world, map
    /// geometry, last change) and the cells as runs of equal marks, so a mostly unexplored map
    /// stays small. Decoding refuses another world's or another geometry's map and corrupt bytes
    /// rather than guessing.
    /// </summary>
    public static class CompanionMapCodec
    {
        private const uint Magic = 0x314D434C; // "LCM1"
        private const byte Version = 1;

        public static byte[] Encode(CompanionExploration map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                w.Write(Magic); w.Write(Version);
                // The field order here must match the reads in TryDecode, which compares the
                // world, side and pixel size exactly.
                w.Write(map.WorldUid); w.Write(map.Side); w.Write(map.PixelSize); w.Write(map.UpdatedTicks);
                int i = 0;
                while (i < map.PixelCount)
                {
                    byte marks = map.Cell(i);
                    // The run grows while the next cell has the same marks: cells 0,0,0,1 are
                    // written as (0, run 3) then (1, run 1).
                    int run = 1;
                    while (i + run < map.PixelCount && map.Cell(i + run) == marks) run++;
                    // In 7-bit form a run under 128 takes one byte, so long stretches of
                    // unexplored cells cost little.
                    w.Write(marks); w.Write7BitEncodedInt(run);
                    i += run;
                }
                // Flushing first makes sure any bytes the writer still buffers reach the stream
                // before ToArray copies it.
                w.Flush();
                return stream.ToArray();
            }
        }

        public static bool TryDecode(byte[] raw, long worldUid, int side, float pixelSize,
            out CompanionExploration map, out string error)
        {
            // Both outputs are set before any check, so every false return leaves map null.
            map = null;
            error = "";
            if (raw == null) { error = "No NPC map data"; return false; }
            try
            {
                using (var r = new BinaryReader(new MemoryStream(raw, false)))
                {
                    // A header too short to read throws EndOfStreamException, which the catch
                    // below reports as truncated data.
                    if (r.ReadUInt32() != Magic || r.ReadByte() != Version) { error = "Unknown NPC map format"; return false; }
                    long world = r.ReadInt64(); int storedSide = r.ReadInt32(); float storedPixel = r.ReadSingle();
                    long updated = r.ReadInt64();
                    if (world != worldUid) { error = "NPC map belongs to another world"; return false; }
                    // Float equality is exact, so any difference in the stored pixel size, however
                    // small, refuses the map.
                    if (storedSide != side || storedPixel != pixelSize) { error = "NPC map geometry differs from the minimap"; return false; }
                    var result = new CompanionExploration(world, side, pixelSize) { UpdatedTicks = updated };
                    int i = 0;
                    while (i < result.PixelCount)
                    {
                        byte marks = r.ReadByte(); int run = r.Read7BitEncodedInt();
                        // A mark above the combined Visited and Received flags, a run of zero or
                        // less, or a run longer than the cells left all mean corruption: with 10
                        // cells and i at 8, a run of 3 is rejected.
                        if (marks > (CompanionExploration.Visited | CompanionExploration.Received) || run <= 0 || run > result.PixelCount - i)
                        { error = "Corrupt NPC map data"; return false; }
                        for (int end = i + run; i < end; i++) result.SetCell(i, marks);
                    }
                    // Bytes left over after the last cell is filled also count as corruption.
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "Corrupt NPC map data"; return false; }
                    map = result;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "Truncated NPC map data"; return false; }
            catch (FormatException) { error = "Corrupt NPC map data"; return false; }
        }
    }
}

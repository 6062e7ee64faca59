/*
 * Stores camps in the observed-place book by packing the standing and wanted part flags into a
 * place's detail string, then reads them back as CampRecord values. Remember builds that string
 * with Detail and either rewrites a known place or records a new sighting. From and TryParse turn
 * places back into records, which Near, All and FindReusable collect and rank. SetWanted, PackUp
 * and Forget change a stored camp afterwards and go by its place id, so a camp must already be
 * remembered for them to do anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // A camp as read from the observed-place book.
    public sealed class CampRecord
    {
        public int PlaceId;
        public float X, Y, Z;
        /// <summary>
        /// Parts are the flags standing when the camp was last recorded, and Wanted are the flags
        /// it is set for; a Wanted of None marks the camp as closed.
        /// </summary>
        public CampParts Parts, Wanted;
        public long LastTicks;
        public ObservedPlaceCondition Condition;

        // Whether every wanted part stands.
        public bool Complete(CampParts wanted) => (Parts & wanted) == wanted;
        /// <summary>
        /// Unlike Lacking, this takes any wanted set: with Parts Bench|Roof and wanted Bench|Fire,
        /// the result is Fire.
        /// </summary>
        public CampParts Missing(CampParts wanted) => wanted & ~Parts;

        // A packed-up camp: nothing is wanted any more.
        public bool Closed => Wanted == CampParts.None;

        // The wanted parts that do not stand.
        public CampParts Lacking => Wanted & ~Parts;
    }

    // Camps are kept in the observed-place book. The detail holds the parts standing as two hex
    //   digits, optionally followed by a dash and the parts wanted; an old detail without the
    //   wanted parts is still read.
    public static class CampMemory
    {
        /// <summary>
        /// TryParse compares the start of a detail against this prefix, by ordinal comparison, to
        /// tell camp details from other details.
        /// </summary>
        public const string Prefix = "Camp-";

        public const float DefaultReuseRadius = 60f;

        /// <summary>
        /// The byte cast keeps only the low eight flag bits, so each half of the detail is always
        /// two lowercase hex digits.
        /// </summary>
        public static string Detail(CampParts parts)
            => Prefix + ((byte)parts).ToString("x2", CultureInfo.InvariantCulture);

        public static string Detail(CampParts parts, CampParts wanted)
            => Prefix + ((byte)parts).ToString("x2", CultureInfo.InvariantCulture)
                + "-" + ((byte)wanted).ToString("x2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Discards the wanted half; for a detail in the old form, that half would equal the parts
        /// anyway.
        /// </summary>
        public static bool TryParse(string detail, out CampParts parts)
        {
            return TryParse(detail, out parts, out CampParts _);
        }

        /// <summary>
        /// Only two lengths are accepted: prefix plus two digits ("Camp-0b") or prefix, two digits,
        /// dash and two digits ("Camp-0b-03"). On any failure both outputs stay None.
        /// </summary>
        public static bool TryParse(string detail, out CampParts parts, out CampParts wanted)
        {
            parts = CampParts.None;
            wanted = CampParts.None;
            if (detail == null || !detail.StartsWith(Prefix, StringComparison.Ordinal))
                return false;
            bool tiered = detail.Length == Prefix.Length + 2 + 1 + 2;
            if (detail.Length != Prefix.Length + 2 && !tiered)
                return false;
            if (!Hex(detail.Substring(Prefix.Length, 2), out int built))
                return false;
            // The wanted value starts equal to the built one, so a detail in the old form reads as
            // wanting exactly what stands.
            int asked = built;
            if (tiered)
            {
                if (detail[Prefix.Length + 2] != '-'
                    || !Hex(detail.Substring(Prefix.Length + 3, 2), out asked))
                    return false;
            }
            parts = (CampParts)built;
            wanted = (CampParts)asked;
            return true;
        }

        /// <summary>
        /// Each character must be a hex digit before parsing. Two such digits always give a value
        /// from 0 to 0xFF, so the range check only matters for longer text.
        /// </summary>
        private static bool Hex(string text, out int value)
        {
            value = 0;
            foreach (char c in text)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            return int.TryParse(text, NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 0xFF;
        }

        /// <summary>
        /// The switch matches single flags only, so None or a combination of flags gives an empty
        /// name.
        /// </summary>
        public static string PartName(CampParts part, bool english = false)
        {
            switch (part)
            {
                case CampParts.Bench: return english ? "workbench" : "верстак";
                case CampParts.Roof: return english ? "roof" : "крыша";
                case CampParts.Fire: return english ? "fire pit" : "костёр";
                case CampParts.Chest: return english ? "chest" : "сундук";
                case CampParts.Bed: return english ? "bed" : "кровать";
                case CampParts.Torch: return english ? "torch" : "факел";
                case CampParts.Forge: return english ? "forge" : "кузница";
                case CampParts.Smelter: return english ? "smelter" : "плавильня";
                default: return "";
            }
        }

        /// <summary>
        /// Names come out in a fixed order whatever the bit order; Bench|Fire gives "workbench,
        /// fire pit". Bits outside the eight listed are ignored.
        /// </summary>
        public static string PartsText(CampParts parts, bool english = false)
        {
            var names = new List<string>();
            foreach (CampParts part in new[] { CampParts.Bench, CampParts.Roof, CampParts.Fire,
                CampParts.Chest, CampParts.Bed, CampParts.Torch, CampParts.Forge, CampParts.Smelter })
                if ((parts & part) != 0)
                    names.Add(PartName(part, english));
            return names.Count == 0 ? (english ? "nothing" : "ничего") : string.Join(", ", names);
        }

        /// <summary>
        /// A detail that does not parse is returned unchanged.
        /// </summary>
        public static string Label(string detail, bool english = false)
            => TryParse(detail, out CampParts parts) ? PartsText(parts, english) : detail;

        // One observed place as a camp, or null when it is not one.

        public static CampRecord From(ObservedPlace place)
        {
            // Returns null both for places of another kind and for camp places whose detail does
            // not parse.
            if (place == null || place.Kind != ObservedPlaceKind.Camp)
                return null;
            if (!TryParse(place.Detail, out CampParts parts, out CampParts wanted))
                return null;
            return new CampRecord
            {
                PlaceId = place.Id,
                X = place.X, Y = place.Y, Z = place.Z,
                Parts = parts,
                Wanted = wanted,
                LastTicks = place.LastObservedTicks,
                Condition = place.Condition,
            };
        }

        // Camps near a spot, nearest first, from the place book.

        public static List<CampRecord> Near(ObservedPlaceBook book,
            float x, float z, float radius)
        {
            var found = new List<CampRecord>();
            if (book == null)
                return found;
            var places = new List<ObservedPlace>();
            book.CollectNear(x, z, radius, places);
            foreach (ObservedPlace place in places)
            {
                CampRecord camp = From(place);
                if (camp != null)
                    found.Add(camp);
            }
            // Sorts by horizontal distance and breaks ties by place id, so equal distances always
            // come back in the same order.
            found.Sort((a, b) =>
            {
                float da = Dist(a, x, z), db = Dist(b, x, z);
                int cmp = da.CompareTo(db);
                return cmp != 0 ? cmp : a.PlaceId.CompareTo(b.PlaceId);
            });
            return found;
        }

        /// <summary>
        /// Keeps the book's own order with no sorting, and skips places that are not camps.
        /// </summary>
        public static List<CampRecord> All(ObservedPlaceBook book)
        {
            var all = new List<CampRecord>();
            if (book != null)
                foreach (ObservedPlace place in book.Places)
                {
                    CampRecord camp = From(place);
                    if (camp != null)
                        all.Add(camp);
                }
            return all;
        }

        // The nearest camp with a bench that is not gone; a camp lacking wanted parts
        //   counts as farther away.
        public static CampRecord FindReusable(IEnumerable<CampRecord> camps,
            float x, float z, float radius, CampParts wanted)
        {
            CampRecord best = null;
            float bestScore = float.MaxValue;
            foreach (CampRecord camp in camps)
            {
                // A camp that is gone, or that lacks a standing bench, can never be reused.
                if (camp.Condition == ObservedPlaceCondition.Gone || !camp.Parts.HasFlag(CampParts.Bench))
                    continue;
                float distance = Dist(camp, x, z);
                if (distance > radius)
                    continue;
                // An incomplete camp gets a 15 m penalty, and the place id adds a tiny tiebreak. A
                // complete camp 20 m away scores about 20, while an incomplete one 10 m away
                // scores 25, so the complete camp wins; an incomplete camp 4 m away scores 19 and
                // wins instead. Completeness is judged against the wanted argument, not the camp's
                // own Wanted.
                float score = distance + (camp.Complete(wanted) ? 0f : 15f)
                    + camp.PlaceId * 0.0001f;
                if (score < bestScore)
                {
                    best = camp;
                    bestScore = score;
                }
            }
            return best;
        }

        // Records the parts standing at a camp and returns its place id, or 0.
        //   Without a wanted value the camp keeps what it already wanted, or wants what stands.
        public static int Remember(ObservedPlaceBook book, int placeId,
            float x, float y, float z, CampParts parts, long ticks,
            long objectUser = 0, uint objectId = 0, int wanted = -1)
        {
            // Returns 0 when the book is null or nothing stands, so a bare site is never recorded.
            if (book == null || parts == CampParts.None)
                return 0;
            // A negative wanted means none was given. Any other value is masked to its low byte.
            CampParts want = wanted < 0 ? parts : (CampParts)(wanted & 0xFF);
            // Looks up the current record before the update, because once the detail is rewritten
            // its old wanted part would be lost.
            if (wanted < 0 && placeId > 0)
            {
                CampRecord existing = CampOf(book, placeId);
                if (existing != null)
                    want = existing.Wanted;
            }
            string detail = Detail(parts, want);
            // When the in-place update fails, for example for an unknown id, the camp falls
            // through and is recorded as a new sighting.
            if (placeId > 0 && book.UpdateCampDetail(placeId, detail, x, y, z,
                    ObservedPlaceCondition.Present, ticks))
                return placeId;
            var sighting = new PlaceSighting
            {
                Kind = ObservedPlaceKind.Camp,
                Detail = detail,
                X = x, Y = y, Z = z,
                Quantity = 1,
                Condition = ObservedPlaceCondition.Present,
                ObjectUser = objectUser,
                ObjectId = objectId,
                Loaded = true,
                Visible = true,
            };
            ObservedPlaceChange change = book.Record(sighting,
                    ObservedPlaceSource.ObservedByNpc, 95, ticks, out ObservedPlace place);
            // Returns 0 if the book produced no place or reported no change.
            if (place == null || change == ObservedPlaceChange.None)
                return 0;
            // The sighting may have merged into a camp already in the book: keep its wanted parts
            //   unless new ones were given, and write the detail once.
            if (place.Detail != detail)
            {
                // When a wanted value was given, the new detail is written as it is; otherwise the
                // wanted part of the merged camp is read and kept.
                if (wanted < 0)
                {
                    CampRecord kept = CampOf(book, place.Id);
                    if (kept != null)
                        detail = Detail(parts, kept.Wanted);
                }
                book.UpdateCampDetail(place.Id, detail, x, y, z,
                    ObservedPlaceCondition.Present, ticks);
            }
            return place.Id;
        }

        /// <summary>
        /// Returns null when the id is unknown or the place is not a parseable camp.
        /// </summary>
        private static CampRecord CampOf(ObservedPlaceBook book, int placeId)
        {
            ObservedPlace place = book.Find(placeId);
            return place == null ? null : From(place);
        }

        // Packing up a camp: nothing is wanted there any more.

        public static bool PackUp(ObservedPlaceBook book, int placeId, long ticks)
            => SetWanted(book, placeId, CampParts.None, ticks);

        /// <summary>
        /// Rewrites only the wanted part and keeps the stored parts and position. A gone camp stays
        /// gone, and any other condition becomes Present.
        /// </summary>
        public static bool SetWanted(ObservedPlaceBook book, int placeId,
            CampParts wanted, long ticks)
        {
            if (book == null)
                return false;
            CampRecord camp = CampOf(book, placeId);
            if (camp == null)
                return false;
            return book.UpdateCampDetail(placeId, Detail(camp.Parts, wanted),
                camp.X, camp.Y, camp.Z,
                camp.Condition == ObservedPlaceCondition.Gone
                    ? ObservedPlaceCondition.Gone : ObservedPlaceCondition.Present, ticks);
        }

        /// <summary>
        /// Returns false for a null book; otherwise returns whatever MarkGone reports.
        /// </summary>
        public static bool Forget(ObservedPlaceBook book, int placeId, long ticks)
            => book != null && book.MarkGone(placeId, ticks);

        /// <summary>
        /// The distance is horizontal only; Y is ignored.
        /// </summary>
        private static float Dist(CampRecord c, float x, float z)
        {
            float dx = c.X - x, dz = c.Z - z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The station pieces the companion has SEEN, remembered by site so that a
/// station out of range still counts.
///
/// Remembered, not trusted: a piece that should be in view, in a loaded
/// area, and is not, is forgotten.
/// </summary>
public sealed class StationMemory
{
    /// <summary>
    /// Keyed by site with ordinal comparison, so two sightings that share a site are one remembered
    /// piece.
    /// </summary>
    private readonly Dictionary<string, Entry> pieces = new(System.StringComparer.Ordinal);

    /// <summary>
    /// How far inside the looked-at radius a piece must be before not
    /// seeing it counts against it.
    /// </summary>
    public const float EdgeMetres = 4;

    /// <summary>A cap, because a build is finite but a year of building is unbounded.</summary>
    public const int MaximumPieces = 128;

    /// <summary>
    /// Looks in a row that must miss a piece before it is forgotten, when it
    /// was not in view the time before.
    /// </summary>
    public const int MissesToForget = 2;

    /// <summary>
    /// Only ever increases, so each sighting gets a later Order than every one before it; the cap
    /// uses it to evict the piece sighted longest ago.
    /// </summary>
    private long clock;

    public int Count => pieces.Count;

    /// <summary>
    /// Take in what is in view round <paramref name="centre"/>.
    ///
    /// A sighting with no site, no known point, no ids or no level is left
    /// alone.  A remembered piece that is within the radius less
    /// <see cref="EdgeMetres"/>, in an area <paramref name="areaLoaded"/>
    /// says is loaded, and was not seen, is forgotten: at once if it was in
    /// view the time before, otherwise after <see cref="MissesToForget"/>
    /// such looks.
    /// </summary>
    public void Observe(IReadOnlyList<StationSighting> seen, CampaignPoint centre, float radius, Func<CampaignPoint, bool> areaLoaded)
    {
        if (seen == null)
        {
            throw new ArgumentNullException(nameof(seen));
        }

        // With no known centre or a usable radius, nothing is taken in and nothing is forgotten.
        if (!centre.Known || float.IsNaN(radius) || radius <= 0)
        {
            return;
        }

        var pieces = this.pieces;
        // Sites seen on this look are never counted as misses below.
        var present = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var sighting in seen)
        {
            if (sighting.Site.Length == 0 || !sighting.Point.Known || sighting.Ids.Count == 0 || sighting.Level <= 0)
            {
                continue;
            }

            present.Add(sighting.Site);
            if (!pieces.TryGetValue(sighting.Site, out var entry))
            {
                pieces[sighting.Site] = entry = new Entry { Site = sighting.Site };
            }

            // Ids are replaced on every sighting, with blanks and repeats dropped; if every id is
            // blank the piece is still kept but answers to no id.
            entry.Ids = [.. sighting.Ids.Where(id => !string.IsNullOrEmpty(id)).Distinct(System.StringComparer.Ordinal)];
            entry.Level = sighting.Level;
            entry.Point = sighting.Point;
            entry.Order = ++this.clock;
            entry.Misses = 0;
            // Marks the piece as in view, so a single later miss forgets it at once.
            entry.Watched = true;
        }

        // For example, a radius of 10 watches 6 metres; a radius of 4 or less watches only the
        // centre point.
        var watched = Math.Max(0, radius - EdgeMetres);
        var gone = new List<string>();
        foreach (var pair in pieces)
        {
            if (present.Contains(pair.Key))
            {
                continue;
            }

            var point = pair.Value.Point;
            // Outside the watched ring, with no loader, or in an unloaded area, not seeing it is
            // no miss, and the count restarts, so only misses on consecutive looks add up.
            if (centre.DistanceTo(point) > watched || areaLoaded == null || !areaLoaded(point))
            {
                pair.Value.Misses = 0;
                pair.Value.Watched = false;
                continue;
            }

            // With MissesToForget at 2, a piece not in view before survives its first miss and
            // goes on the second.
            if (!pair.Value.Watched && ++pair.Value.Misses < MissesToForget)
            {
                continue;
            }

            gone.Add(pair.Key);
        }

        // Removed after the loop because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var site in gone)
        {
            pieces.Remove(site);
        }

        while (pieces.Count > MaximumPieces)
        {
            string oldest = "";
            var eldest = long.MaxValue;
            foreach (var pair in pieces)
            {
                if (pair.Value.Order < eldest)
                {
                    eldest = pair.Value.Order;
                    oldest = pair.Key;
                }
            }

            // Stops the loop if no entry was picked, rather than spinning forever.
            if (oldest.Length == 0)
            {
                break;
            }
            pieces.Remove(oldest);
        }
    }

    /// <summary>
    /// The nearest remembered piece of <paramref name="id"/> to
    /// <paramref name="from"/>, or <see cref="CampaignPoint.Unknown"/> if
    /// there is none.
    /// </summary>
    public CampaignPoint Nearest(string id, CampaignPoint from)
    {
        var best = CampaignPoint.Unknown;
        var bestDistance = float.MaxValue;
        foreach (var entry in this.pieces.Values)
        {
            // Array.IndexOf compares strings by value and case, so an id must match exactly.
            if (System.Array.IndexOf(entry.Ids, id) < 0)
            {
                continue;
            }

            // With an unknown start every distance is 0, so the first match enumerated wins.
            var distance = from.Known ? from.DistanceTo(entry.Point) : 0;
            // Strictly less, so a tie keeps the piece found first.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = entry.Point;
            }
        }

        return best;
    }

    /// <summary>The highest remembered level of each id.</summary>
    /// <param name="into">Cleared first, then filled.</param>
    public void Fill(IDictionary<string, int> into)
    {
        if (into == null)
        {
            throw new ArgumentNullException(nameof(into));
        }

        into.Clear();
        foreach (var entry in this.pieces.Values)
        {
            foreach (var id in entry.Ids)
            {
                if (!into.TryGetValue(id, out var known) || entry.Level > known)
                {
                    into[id] = entry.Level;
                }
            }
        }
    }

    public void Clear() => this.pieces.Clear();

    private sealed class Entry
    {
        public string Site = "";
        public string[] Ids = [];
        public int Level;
        public CampaignPoint Point;
        public long Order;
        public int Misses;
        public bool Watched;
    }
}

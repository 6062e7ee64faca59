using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The portal builder's decisions, on facts the Unity side read: whether an order builds,
    /// gathers first, is declined or is refused (and why); which pair and end it serves and under
    /// what tag; the registry's bookkeeping once a portal stands or the player answered; which
    /// portal a dismantle order means; when to ask about a missing twin at the base.
    /// </summary>
    public static class PortalBuildRules
    {
        /// <summary>Within this flat distance of home the companion is at the base.</summary>
        public const float BaseMeters = 40f;
        /// <summary>A recorded portal within this of the companion is the one a plain dismantle means.</summary>
        public const float NearMeters = 8f;
        /// <summary>A named portal farther than this cannot be reached for taking down.</summary>
        public const float ReachMeters = 150f;
        /// <summary>World seconds before the same twin question is asked again.</summary>
        public const double AskAgainSeconds = 1800.0;
        /// <summary>How many numbered variants of a tag are tried before giving up.</summary>
        public const int TagVariants = 9;

        public static bool AtBase(bool homeKnown, float homeMeters) => homeKnown && homeMeters <= BaseMeters;

        /// <summary>The twin at the base and the first portal ordered at the base go by the base's
        /// portals; every other portal goes where the companion stands.</summary>
        public static PortalSiteKind SiteKind(PortalBuildMode mode, bool atBase)
            => mode == PortalBuildMode.HomeYes || (mode == PortalBuildMode.BuildHere && atBase)
                ? PortalSiteKind.Hub : PortalSiteKind.Here;

        public static PortalBuildDecision Decide(in PortalBuildFacts facts, PortalPairRegistry registry)
        {
            var d = new PortalBuildDecision { Temporary = facts.Temporary, Place = PortalTags.Clean(facts.PlaceWord, PortalPairRegistry.MaximumPlaceCharacters) };
            if (registry == null || facts.Mode == PortalBuildMode.None || facts.Mode == PortalBuildMode.Dismantle) return d;
            if (!facts.Ready) return Refuse(d, PortalBuildRefusal.NotReady);
            if (facts.Busy) return Refuse(d, PortalBuildRefusal.Busy);
            bool atBase = AtBase(facts.HomeKnown, facts.HomeMeters);

            switch (facts.Mode)
            {
                case PortalBuildMode.HomeNo:
                {
                    int index = registry.AwaitingHome(includeDeclined: false);
                    if (index < 0) return Refuse(d, PortalBuildRefusal.NothingToConfirm);
                    Serve(d, registry, index, PortalEnd.Home);
                    d.Verdict = PortalBuildVerdict.Decline;
                    return d;
                }
                case PortalBuildMode.HomeYes:
                {
                    if (!facts.HomeKnown) return Refuse(d, PortalBuildRefusal.NoHome);
                    int index = registry.AwaitingHome(includeDeclined: true);
                    if (index < 0) return Refuse(d, PortalBuildRefusal.NothingToConfirm);
                    if (!atBase) return Refuse(d, PortalBuildRefusal.NotAtBase);
                    Serve(d, registry, index, PortalEnd.Home);
                    break;
                }
                case PortalBuildMode.BuildHome:
                    if (!facts.HomeKnown) return Refuse(d, PortalBuildRefusal.NoHome);
                    if (atBase) return Refuse(d, PortalBuildRefusal.AlreadyHome);
                    if (!FieldEnd(d, in facts, registry)) return d;
                    break;
                case PortalBuildMode.BuildHere:
                    if (atBase)
                    {
                        // At the base the home portal goes up first; its twin waits for the trip.
                        if (!NewPair(d, in facts, registry, PortalEnd.Home)) return d;
                    }
                    else if (!FieldEnd(d, in facts, registry)) return d;
                    break;
            }

            if (!facts.BuildRight) return Refuse(d, PortalBuildRefusal.NoRight);
            if (!facts.RecipeKnown) return Refuse(d, PortalBuildRefusal.RecipeUnknown);
            if (facts.Interior) return Refuse(d, PortalBuildRefusal.Interior);
            if (facts.OnShip) return Refuse(d, PortalBuildRefusal.OnShip);
            if (facts.InWater) return Refuse(d, PortalBuildRefusal.Water);
            if (facts.NoBuildZone) return Refuse(d, PortalBuildRefusal.NoBuildZone);
            if (facts.WardBlocked) return Refuse(d, PortalBuildRefusal.Ward);
            if (!facts.WorkbenchInRange) return Refuse(d, PortalBuildRefusal.NoWorkbench);
            if (!facts.SiteFound) return Refuse(d, PortalBuildRefusal.NoSite);

            d.Unroofed = d.End == PortalEnd.Home && !facts.SiteRoofed;
            d.Missing = PortalBuildData.Missing(facts.Held);
            d.NeedHammer = !facts.HammerReady;
            d.Verdict = d.Missing.Count > 0 || d.NeedHammer ? PortalBuildVerdict.Gather : PortalBuildVerdict.Build;
            return d;
        }

        /// <summary>The player said no to the twin: the pair is not asked about again.</summary>
        public static void Decline(PortalPairRegistry registry, int pairIndex, double now)
        {
            if (registry == null || pairIndex < 0 || pairIndex >= registry.Count) return;
            registry[pairIndex].Ask = PortalHomeAsk.Declined;
            registry[pairIndex].AskedAt = now;
        }

        public static void MarkAsked(PortalPairRegistry registry, int pairIndex, double now)
        {
            if (registry == null || pairIndex < 0 || pairIndex >= registry.Count) return;
            registry[pairIndex].AskedAt = now;
        }

        /// <summary>The pair whose twin to ask about now, or -1: only at the base, with the
        /// commander near, the companion idle, a pair waiting for its home end and not declined,
        /// and not asked within AskAgainSeconds.</summary>
        public static int PairToAsk(PortalPairRegistry registry, bool atBase, bool memberNearby, bool notBusy, double now)
        {
            if (registry == null || !atBase || !memberNearby || !notBusy) return -1;
            int index = registry.AwaitingHome(includeDeclined: false);
            if (index < 0) return -1;
            PortalPair pair = registry[index];
            return pair.AskedAt > 0 && now - pair.AskedAt < AskAgainSeconds ? -1 : index;
        }

        /// <summary>Writes a placed portal into the registry: a new pair with this end, or this
        /// end of the pair the decision served. False when the registry refused it.</summary>
        public static bool Record(PortalPairRegistry registry, PortalBuildDecision d, string id, PortalPoint at, double now)
        {
            if (registry == null || d == null || !d.Executable || d.End == PortalEnd.None) return false;
            if (!d.NewPair)
            {
                if (!registry.SetEnd(d.PairIndex, d.End, id, at)) return false;
                // A temporary twin makes the pair one a "temporary portal" dismantle finds.
                if (d.Temporary) registry[d.PairIndex].Temporary = true;
                return true;
            }
            if (!PortalPairRegistry.ValidId(id) || !at.Finite || registry.IndexOfId(id, out _) >= 0) return false;
            var pair = new PortalPair { Tag = d.Tag, Place = d.Place, CreatedAt = now, Temporary = d.Temporary };
            if (d.End == PortalEnd.Field) { pair.FieldId = id; pair.Field = at; }
            else { pair.HomeId = id; pair.Home = at; }
            return registry.Add(pair);
        }

        /// <summary>
        /// Which recorded portal a dismantle order means: the one named, else the latest temporary
        /// one, else the nearest within NearMeters. Of a pair the field end comes down first. A
        /// portal the registry does not hold is never chosen.
        /// </summary>
        public static PortalBuildRefusal ChooseDismantle(PortalPairRegistry registry, PortalPoint here, string name,
            bool temporary, bool hasBuild, IReadOnlyList<string> worldTags, bool unrecordedNear,
            out int pairIndex, out PortalEnd end)
        {
            pairIndex = -1; end = PortalEnd.None;
            if (!hasBuild) return PortalBuildRefusal.NoRight;
            if (registry == null) return PortalBuildRefusal.NoPortalNear;
            int index = -1;
            if (!string.IsNullOrWhiteSpace(name))
            {
                index = registry.IndexOfTag(name);
                if (index < 0)
                {
                    bool standing = false;
                    if (worldTags != null)
                        foreach (string tag in worldTags) standing |= PortalTags.SameTag(name, tag);
                    return standing ? PortalBuildRefusal.NotOurs : PortalBuildRefusal.TagUnknown;
                }
            }
            else if (temporary)
            {
                for (int i = 0; i < registry.Count; i++)
                    if (registry[i].Temporary && !registry[i].Empty && (index < 0 || registry[i].CreatedAt >= registry[index].CreatedAt))
                        index = i;
                if (index < 0) return PortalBuildRefusal.NoPortalNear;
            }
            else
            {
                float best = float.PositiveInfinity;
                for (int i = 0; i < registry.Count; i++)
                    foreach (PortalEnd e in new[] { PortalEnd.Field, PortalEnd.Home })
                    {
                        if (registry[i].IdOf(e).Length == 0) continue;
                        float distance = PortalPoint.Distance(registry[i].PointOf(e), here);
                        if (distance <= NearMeters && distance < best) { best = distance; index = i; end = e; }
                    }
                if (index < 0) return unrecordedNear ? PortalBuildRefusal.NotOurs : PortalBuildRefusal.NoPortalNear;
                pairIndex = index;
                return PortalBuildRefusal.None;
            }

            PortalPair pair = registry[index];
            end = pair.HasField ? PortalEnd.Field : pair.HasHome ? PortalEnd.Home : PortalEnd.None;
            if (end == PortalEnd.None) return PortalBuildRefusal.TagUnknown;
            if (!(PortalPoint.Distance(pair.PointOf(end), here) <= ReachMeters)) { end = PortalEnd.None; return PortalBuildRefusal.TooFar; }
            pairIndex = index;
            return PortalBuildRefusal.None;
        }

        /// <summary>What the game itself forbids of taking a portal down here.</summary>
        public static PortalBuildRefusal DismantleGate(bool noBuildZone, bool wardBlocked, bool workbenchInRange, bool removable)
        {
            if (noBuildZone) return PortalBuildRefusal.NoBuildZone;
            if (wardBlocked) return PortalBuildRefusal.Ward;
            if (!workbenchInRange) return PortalBuildRefusal.NoWorkbench;
            return removable ? PortalBuildRefusal.None : PortalBuildRefusal.NotOurs;
        }

        private static PortalBuildDecision Refuse(PortalBuildDecision d, PortalBuildRefusal refusal)
        {
            d.Verdict = PortalBuildVerdict.Refuse;
            d.Refusal = refusal;
            return d;
        }

        private static void Serve(PortalBuildDecision d, PortalPairRegistry registry, int index, PortalEnd end)
        {
            d.PairIndex = index; d.End = end; d.Tag = registry[index].Tag;
            if (registry[index].Place.Length > 0) d.Place = registry[index].Place;
        }

        /// <summary>The field end: the twin of a home portal put up first (the one named, or the
        /// latest waiting), else a new pair whose twin comes later.</summary>
        private static bool FieldEnd(PortalBuildDecision d, in PortalBuildFacts facts, PortalPairRegistry registry)
        {
            int index = string.IsNullOrWhiteSpace(facts.SpokenName) ? registry.AwaitingField() : registry.IndexOfTag(facts.SpokenName);
            if (index >= 0 && registry[index].AwaitsField)
            {
                Serve(d, registry, index, PortalEnd.Field);
                return true;
            }
            if (!NewPair(d, in facts, registry, PortalEnd.Field)) return false;
            d.TwinLater = true;
            return true;
        }

        /// <summary>A new pair under the spoken name or the place word, numbered when the tag is
        /// taken by a recorded pair or a standing portal.</summary>
        private static bool NewPair(PortalBuildDecision d, in PortalBuildFacts facts, PortalPairRegistry registry, PortalEnd end)
        {
            if (registry.Full) { Refuse(d, PortalBuildRefusal.RegistryFull); return false; }
            string stem = PortalTags.Clean(facts.SpokenName, PortalTags.MaxTagCharacters - 2);
            if (PortalTags.Normalize(stem).Length == 0) stem = PortalTags.Clean(facts.PlaceWord, PortalTags.MaxTagCharacters - 2);
            if (PortalTags.Normalize(stem).Length == 0) stem = "portal";
            var taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (string tag in registry.Tags()) taken.Add(PortalTags.Normalize(tag));
            if (facts.WorldTags != null) foreach (string tag in facts.WorldTags) taken.Add(PortalTags.Normalize(tag));
            for (int n = 1; n <= TagVariants; n++)
            {
                string tag = n == 1 ? stem : stem + " " + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (taken.Contains(PortalTags.Normalize(tag))) continue;
                d.Tag = tag; d.End = end; d.NewPair = true;
                return true;
            }
            Refuse(d, PortalBuildRefusal.TagTaken);
            return false;
        }
    }
}

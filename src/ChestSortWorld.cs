/*
 * Finds player-built chests around a companion and turns each one into a ChestSortChest model. A
 * model holds the chest's items, a skip reason, grants, and a category hint taken from a nearby
 * sign or a stored label. Scan gathers chests and signs with a sphere query, falling back to the
 * piece registry when the query fills its buffer, then builds facts, evaluates rules and loads
 * inventories. Recheck repeats the rule evaluation for one chest just before it is operated on.
 * Item classification, variant hashing and the optional nearby-station preference are also built
 * here. The static collider and piece buffers are shared and reused by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class ChestSortWorld
    {
        // A sign further than this from a chest does not label it.
        private const float SignDistance = 3f;
        /// <summary>
        /// Reached compares the body-to-chest distance against this; Facts applies it only when
        /// operate is true.
        /// </summary>
        internal const float ReachDistance = 2.5f;

        /// <summary>
        /// Rebuilt on every access and used by both the sign query and Scan, so signs and chests
        /// must be on one of these piece layers to be seen.
        /// </summary>
        private static int PieceMask => LayerMask.GetMask("piece", "piece_nonsolid", "Default_small");

        internal static ZNetView ViewOf(Container container)
        {
            // When a root override is set, the network view comes from that root, so every part of
            // a multi-object chest resolves to one ZDO and one key.
            return container.m_rootObjectOverride ? container.m_rootObjectOverride.GetComponent<ZNetView>() : container.GetComponent<ZNetView>();
        }

        internal static string KeyOf(ZNetView view)
        {
            var uid = view.GetZDO().m_uid;
            // Resolve parses this key back as "user:id"; for example, a UserID of 123 and an ID of
            // 45 give "123:45" if ChestSortRules.Key joins them that way.
            return ChestSortRules.Key(uid.UserID, uid.ID);
        }

        internal static Container Resolve(string key)
        {
            // The key must also pass ChestSortBudget.Key before it is parsed at all.
            if (ZNetScene.instance == null || !ChestSortBudget.Key(key)) return null;
            var dot = key.IndexOf(':');
            // A dot of 0 or less means the colon is missing or there is no user part; either
            // number failing to parse also gives null.
            if (dot <= 0 || !long.TryParse(key.Substring(0, dot), out var user) || !uint.TryParse(key.Substring(dot + 1), out var id)) return null;
            var obj = ZNetScene.instance.FindInstance(new ZDOID(user, id));
            // FindInstance finds only loaded instances, so a chest that is not loaded resolves to
            // null, just as a malformed key does.
            return obj ? obj.GetComponent<Container>() : null;
        }

        private static Piece PieceOf(Container container)
        {
            // The root override's Piece is preferred; when there is no override, or it has no
            // Piece, the search falls back to the container's parents.
            return (Piece)(container.m_rootObjectOverride ? (UnityEngine.Object)container.m_rootObjectOverride.GetComponent<Piece>() : null) ?? container.GetComponentInParent<Piece>();
        }

        private static bool IsVehicle(Container container)
        {
            // A chest counts as a vehicle if it has a wagon field or sits under a Ship or Vagon;
            // IsCandidate and Facts both exclude these.
            return container.m_wagon || container.GetComponentInParent<Ship>() || container.GetComponentInParent<Vagon>();
        }

        internal static bool InUse(Container container, ZNetView view)
        {
            // Three signals are combined: local use, the ZDO's shared in-use flag that other peers
            // can set, and the attached wagon being in use.
            return container.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0 || (bool)container.m_wagon && container.m_wagon.InUse();
        }

        internal static bool Visible(CompanionHumanoid body, Container container)
        {
            // The line runs from the eye to a point 0.3 above the chest pivot; if nothing blocks
            // it, the chest is visible.
            if (!Physics.Linecast(body.m_eye.position, container.transform.position + Vector3.up * 0.3f, out var hit, LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))) return true;
            // A hit still counts as visible when the collider struck belongs to this same
            // container.
            return hit.collider && hit.collider.GetComponentInParent<Container>() == container;
        }

        internal static bool Reached(CompanionHumanoid body, Container container)
        {
            return Vector3.Distance(body.transform.position, container.transform.position) <= ReachDistance;
        }

        // A sign applies only to the container nearest to it; among the signs
        // that apply, a nearer one wins when it writes something of its own.
        private static string SignText(Container container, List<Container> all, List<Sign> signs)
        {
            var text = "";
            // Starts at SignDistance, so a sign further away is never considered; it shrinks as
            // signs are accepted.
            var best = SignDistance;
            foreach (var sign in signs)
            {
                if (!sign) continue;
                var distance = Vector3.Distance(sign.transform.position, container.transform.position);
                if (distance > best) continue;
                // The OrderBy is stable, so on a distance tie the container listed first wins;
                // SignTextNear puts the queried chest first.
                if (all.OrderBy(c => Vector3.Distance(c.transform.position, sign.transform.position)).FirstOrDefault() != container) continue;
                string word;
                try { word = sign.GetText() ?? ""; }
                catch (Exception) { word = ""; }
                // A blank sign is taken only while nothing has been read, but it still lowers
                // best. Example: signs at 2.0 reading "wood" and at 1.0 blank. Order "wood" then
                // blank gives "wood". Order blank then "wood" gives "", because 2.0 is now beyond
                // best.
                if (word.Length > 0 || text.Length == 0) { text = word; best = distance; }
            }
            return text;
        }

        // Only the piece layers are queried.
        private static string SignTextNear(Container container)
        {
            // The result is capped at the buffer's 2048 slots; anything beyond that is silently
            // missed here.
            var found = Physics.OverlapSphereNonAlloc(container.transform.position, SignDistance, Buffer, PieceMask, QueryTriggerInteraction.Ignore);
            // The queried chest goes first, so it wins distance ties in SignText.
            var all = new List<Container> { container };
            var signs = new List<Sign>();
            for (var index = 0; index < found; index++)
            {
                var sign = Buffer[index] ? Buffer[index].GetComponentInParent<Sign>() : null;
                if (sign && !signs.Contains(sign)) signs.Add(sign);
                var other = Buffer[index] ? Buffer[index].GetComponentInParent<Container>() : null;
                if (other && !all.Contains(other)) all.Add(other);
            }
            return SignText(container, all, signs);
        }

        internal static bool SignKeep(Container container)
        {
            return ChestSortWords.Keep(SignTextNear(container));
        }

        internal static ChestSortCategory SignCategory(Container container)
        {
            // No sign (or a blank one) names no category.
            string text = SignTextNear(container);
            // FirstCategory is asked only when the sign text is non-empty.
            return text.Length == 0 ? ChestSortCategory.None : ChestSortWords.FirstCategory(text);
        }

        internal static bool IsCandidate(Container container)
        {
            var piece = PieceOf(container);
            // Requires a Piece, placement by a player, and no vehicle; a container missing any of
            // these is not a candidate.
            return piece != null && piece.IsPlacedByPlayer() && !IsVehicle(container);
        }

        internal static ChestSortContainerFacts Facts(CompanionHumanoid body, Container container, bool keepSign, bool operate)
        {
            var view = ViewOf(container);
            var piece = PieceOf(container);
            var facts = new ChestSortContainerFacts
            {
                HasContainer = true, HasPiece = piece != null, PlacedByPlayer = piece != null && piece.IsPlacedByPlayer(),
                IsVehicle = IsVehicle(container), Loaded = view != null && view.IsValid(), Owner = view != null && view.IsValid() && view.IsOwner(),
                KeepSign = keepSign, Readable = true, InRange = true, Visible = true
            };
            // An unloaded or unowned chest returns with InUse, WardOk and AccessOk left false; the
            // rule evaluation has to judge it from those.
            if (!facts.Loaded || !facts.Owner) return facts;
            facts.InUse = InUse(container, view);
            try { facts.WardOk = PrivateArea.CheckAccess(container.transform.position, 0f, false, false); }
            catch (Exception) { facts.WardOk = false; }
            // Access holds only when the local player is the body's commander and the reflected
            // CheckAccess(long) returns true. A missing method or a failed invoke ends up false
            // through the catch.
            try { facts.AccessOk = Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == body.Commander && (bool)ContainerAccess.Invoke(container, new object[] { body.Commander }); }
            catch (Exception) { facts.AccessOk = false; }
            if (operate)
            {
                // Distance and line of sight are checked only when operating; the sight line is
                // traced only when the chest is within reach.
                facts.InRange = Reached(body, container);
                facts.Visible = facts.InRange && Visible(body, container);
            }
            return facts;
        }

        internal static ChestSortSkip Recheck(CompanionHumanoid body, Container container, bool operate)
        {
            // The sign is read fresh here, not taken from an earlier scan.
            var skip = ChestSortRules.Evaluate(Facts(body, container, SignKeep(container), operate));
            if (skip != ChestSortSkip.None) return skip;
            // Load is invoked through reflection so the inventory reflects the current ZDO. Any
            // exception, including a null MethodInfo, reports the chest as unreadable.
            try { ContainerLoad.Invoke(container, Array.Empty<object>()); }
            catch (Exception) { return ChestSortSkip.Unreadable; }
            return container.GetInventory() == null ? ChestSortSkip.Unreadable : ChestSortSkip.None;
        }

        internal static ChestSortCategory CategoryOf(ItemDrop.ItemData item)
        {
            var prefab = EconomyInventory.Prefab(item);
            // A category from the file overrides the built-in classification for that prefab.
            var configured = ChestCategoryFile.Table.Lookup(prefab);
            // None means the file has no entry; then the built-in category decides.
            if (configured != ChestSortCategory.None) return configured;
            return BuiltInCategory(prefab, item.m_shared);
        }

        // Falls back to the item's own data when the category file has no
        // entry: anything that feeds you or restores stamina/eitr counts as
        // consumable.
        internal static ChestSortCategory BuiltInCategory(string prefab, ItemDrop.ItemData.SharedData shared)
        {
            // Any positive food, stamina or eitr value makes the item consumable.
            var consumable = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
            // The item type and skill type are passed as their enum names.
            return ChestSortClassifier.Classify(prefab, shared.m_itemType.ToString(), shared.m_skillType.ToString(), consumable);
        }

        internal static string Variant(ItemDrop.ItemData item)
        {
            // Stack, grid position and equipped state are cleared so that
            // otherwise identical items share one variant.
            try
            {
                // The clone keeps the original item untouched while its fields are reset.
                var copy = item.Clone();
                copy.m_stack = 1;
                copy.m_gridPos = new Vector2i(0, 0);
                copy.m_equipped = false;
                var package = new ZPackage();
                copy.Save(package);
                using (var hash = SHA1.Create())
                    return BitConverter.ToString(hash.ComputeHash(package.GetArray()), 0, 6).Replace("-", "");
            }
            catch (Exception) { return "unreadable"; }
        }

        internal static string IdOf(ItemDrop.ItemData item)
        {
            // Gives "prefab|quality|variant", with quality formatted in the invariant culture so
            // the id does not depend on locale.
            return EconomyInventory.Prefab(item) + "|" + item.m_quality.ToString(CultureInfo.InvariantCulture) + "|" + Variant(item);
        }

        internal static ChestSortItem ModelOf(ItemDrop.ItemData item)
        {
            var prefab = EconomyInventory.Prefab(item);
            // An empty prefab name marks an anonymous item. It gets a "?" name built from its
            // shared name, no variant, category Other, and is always immovable.
            var anonymous = prefab.Length == 0;
            var name = item.m_shared.m_name ?? "";
            try { if (Localization.instance != null) name = Localization.instance.Localize(name); } catch (Exception) { }
            return new ChestSortItem
            {
                Prefab = anonymous ? "?" + (item.m_shared.m_name ?? "").Trim().Replace('|', '_').Replace(';', '_') : prefab,
                Name = name.Length > 90 ? name.Substring(0, 90) : name,
                Quality = Math.Max(0, Math.Min(16, item.m_quality)), Variant = anonymous ? "" : Variant(item),
                Stack = Math.Max(1, item.m_stack), MaxStack = Math.Max(1, item.m_shared.m_maxStackSize),
                X = item.m_gridPos.x, Y = item.m_gridPos.y, Category = anonymous ? ChestSortCategory.Other : CategoryOf(item),
                Immovable = anonymous || item.m_shared.m_questItem || item.m_equipped || item.m_stack > item.m_shared.m_maxStackSize || item.m_shared.m_maxStackSize < 1
            };
        }

        // Used when the physics query filled its whole buffer, so containers
        // and signs beyond it are still found through the piece registry.
        private static void AddFromPieceRegistry(Vector3 center, float radius, List<Container> containers, List<Sign> signs, HashSet<int> seen)
        {
            PieceBuffer.Clear();
            try
            {
                Piece.GetAllPiecesInRadius(center, radius, PieceBuffer);
                foreach (var piece in PieceBuffer)
                {
                    if (!piece) continue;
                    var found = piece.GetComponentInChildren<Container>();
                    // The seen set is shared with Scan, so a chest already taken from the collider
                    // query is not added a second time.
                    if (found && seen.Add(found.GetInstanceID())) containers.Add(found);
                    var sign = piece.GetComponentInChildren<Sign>();
                    if (sign && !signs.Contains(sign)) signs.Add(sign);
                }
            }
            catch (Exception) { }
            finally { PieceBuffer.Clear(); }
        }

        internal static List<ChestSortSite> Scan(CompanionHumanoid body, Vector3 center, float radius, bool explicitOrder, Dictionary<string, HashSet<string>> depositGrants, IReadOnlyDictionary<string, ChestSortCategory> labels, Dictionary<string, HashSet<string>> takeGrants = null)
        {
            var sites = new List<ChestSortSite>();
            var found = Physics.OverlapSphereNonAlloc(center, radius, Buffer, PieceMask, QueryTriggerInteraction.Ignore);
            var containers = new List<Container>();
            var signs = new List<Sign>();
            var seen = new HashSet<int>();
            for (var index = 0; index < found; index++)
            {
                var collider = Buffer[index];
                if (!collider) continue;
                var container = collider.GetComponentInParent<Container>();
                if (container && seen.Add(container.GetInstanceID())) containers.Add(container);
                var sign = collider.GetComponentInParent<Sign>();
                if (sign && !signs.Contains(sign)) signs.Add(sign);
            }
            // A full buffer may have dropped colliders, so the registry fills the gap.
            if (found >= Buffer.Length) AddFromPieceRegistry(center, radius, containers, signs, seen);
            int inspected = 0;
            // Ordering by x then z gives the same visit order every scan, whatever order the
            // physics query returned.
            foreach (var container in containers.OrderBy(c => c.transform.position.x).ThenBy(c => c.transform.position.z))
            {
                if (sites.Count >= 48) break;
                // Items are counted, not chests, and the check runs before each chest. Example: at
                // 1490 items, a chest of 40 still loads (1530), and the next chest stops the scan.
                if (inspected > 1500) break;
                var view = ViewOf(container);
                if (view == null || !view.IsValid()) continue;
                var key = KeyOf(view);
                var text = SignText(container, containers, signs);
                var keep = ChestSortWords.Keep(text);
                // Scan does not filter with IsCandidate; the facts carry PlacedByPlayer and
                // IsVehicle for ChestSortRules.Evaluate to judge.
                var facts = Facts(body, container, keep, false);
                var site = new ChestSortSite { Container = container, View = view, Key = key };
                HashSet<string> granted = null;
                HashSet<string> grantedOut = null;
                var standing = false;
                var taking = false;
                if (depositGrants != null && depositGrants.TryGetValue(key, out granted)) standing = true;
                if (takeGrants != null && takeGrants.TryGetValue(key, out grantedOut)) taking = true;
                site.DepositGrant = standing;
                var hint = ChestSortWords.FirstCategory(text);
                // The hint source stays Sign whenever the sign names a category; only then are
                // stored labels consulted.
                var hintSource = ChestSortSource.Sign;
                if (hint == ChestSortCategory.None)
                {
                    ChestSortCategory stored;
                    if (labels.TryGetValue(key, out stored)) { hint = stored; hintSource = ChestSortSource.Label; }
                    else hintSource = ChestSortSource.None;
                }
                var sortMe = hint == ChestSortCategory.SortMe;
                if (!ChestSortRules.MayAutoSort(explicitOrder, sortMe, standing, taking))
                {
                    // Still recorded, so a labelled chest stays known.
                    if (hint != ChestSortCategory.None)
                    {
                        // The chest is recorded as a 1x1 chest skipped with NoRight, carrying only
                        // its hint and distance.
                        site.Model = new ChestSortChest { Key = key, Skip = ChestSortSkip.NoRight, Width = 1, Height = 1, Hint = hint, HintSource = hintSource, Distance = Vector3.Distance(body.transform.position, container.transform.position) };
                        sites.Add(site);
                    }
                    continue;
                }
                var skip = ChestSortRules.Evaluate(facts);
                var inventory = container.GetInventory();
                var model = new ChestSortChest
                {
                    Key = key, Skip = skip, Distance = Vector3.Distance(body.transform.position, container.transform.position),
                    Allowed = explicitOrder ? null : granted, Hint = hint, HintSource = hintSource,
                    NoTidy = sortMe && !explicitOrder,
                    X = container.transform.position.x, Y = container.transform.position.y, Z = container.transform.position.z, HasPosition = true
                };
                if (skip == ChestSortSkip.None)
                {
                    // Loads the chest's inventory without the body having to
                    // be near it.
                    try { ContainerLoad.Invoke(container, Array.Empty<object>()); inventory = container.GetInventory(); }
                    catch (Exception) { model.Skip = ChestSortSkip.Unreadable; }
                    if (inventory == null) model.Skip = ChestSortSkip.Unreadable;
                }
                if (model.Skip == ChestSortSkip.None && inventory != null)
                {
                    model.Width = inventory.GetWidth();
                    model.Height = inventory.GetHeight();
                    foreach (var item in inventory.GetAllItems())
                    {
                        var snapshot = ModelOf(item);
                        // Items in a SortMe chest that may not be taken out stay in the model but
                        // are marked immovable.
                        if (sortMe && !ChestSortRules.MayTakeOut(explicitOrder, grantedOut, snapshot.Prefab)) snapshot.Immovable = true;
                        model.Items.Add(snapshot);
                        // Counted only for chests whose items are read, so skipped chests never
                        // use up the 1500-item limit.
                        inspected++;
                    }
                }
                else
                {
                    // Skipped chests still get a size of at least 1x1, taken from the inventory
                    // when there is one.
                    model.Width = Math.Max(1, inventory?.GetWidth() ?? 1);
                    model.Height = Math.Max(1, inventory?.GetHeight() ?? 1);
                }
                site.Model = model;
                sites.Add(site);
            }
            if (ChestSortSettings.PreferNearStations) AttachNearStations(body, center, radius, sites);
            return sites;
        }

        // The preference is attached to the chest, never to the item.
        private static void AttachNearStations(CompanionHumanoid body, Vector3 center, float radius, List<ChestSortSite> sites)
        {
            // Only usable chests with a position take part; fewer than two leave no choice to
            // decide, so nothing is attached.
            var models = sites.Select(s => s.Model).Where(m => m != null && m.Skip == ChestSortSkip.None && m.HasPosition).ToList();
            if (models.Count < 2) return;
            var stations = ReadStations(center, radius);
            ChestSortStations.Attach(models, stations);
            if (!CompanionDiagnostics.Enabled) return;
            var counts = new List<string>();
            foreach (ChestSortStationKind kind in Enum.GetValues(typeof(ChestSortStationKind)))
            {
                if (kind == ChestSortStationKind.None) continue;
                var count = stations.Count(station => station.Kind == kind);
                if (count > 0) counts.Add(kind + "=" + count);
            }
            var attached = models.Count(m => m.NearStations.Count > 0);
            // The 16 m in this text matches the margin ReadStations adds to the radius; a failure
            // while recording is ignored.
            try { CompanionDiagnostics.Record(body, "chest-near", "stations " + stations.Count + " (" + string.Join(" ", counts) + ") within " + 16f.ToString("0", CultureInfo.InvariantCulture) + " m of " + attached + "/" + models.Count + " chests; only decides between equal destinations, a label always wins"); } catch (Exception) { }
        }

        // Reads player-placed stations and gardens around the scan for the
        // near-chest preference: at most 6000 pieces are visited, the result
        // is sorted in a fixed order and at most 512 are kept.
        private static List<ChestSortStation> ReadStations(Vector3 center, float radius)
        {
            const int MaxStations = 512;
            var found = new List<ChestSortStation>();
            StationPieces.Clear();
            try
            {
                // The extra 16 m finds stations just outside the scan radius that are still near
                // chests at its edge.
                Piece.GetAllPiecesInRadius(center, radius + 16f, StationPieces);
                int visited = 0;
                foreach (var piece in StationPieces)
                {
                    if (!piece) continue;
                    // Only non-null pieces are counted toward the 6000 limit.
                    if (++visited > 6000) break;
                    var kind = ChestSortStations.KindOfPrefab(Utils.GetPrefabName(piece.gameObject));
                    // A piece with no station kind that has a Plant component counts as a Garden.
                    if (kind == ChestSortStationKind.None && piece.GetComponent<Plant>()) kind = ChestSortStationKind.Garden;
                    if (kind == ChestSortStationKind.None || !piece.IsPlacedByPlayer()) continue;
                    var view = piece.GetComponent<ZNetView>();
                    if (!view || !view.IsValid()) continue;
                    var at = piece.transform.position;
                    found.Add(new ChestSortStation(kind, at.x, at.y, at.z));
                }
            }
            catch (Exception) { found.Clear(); }
            finally { StationPieces.Clear(); }
            found.Sort((a, b) =>
            {
                // Gardens sort after the other stations, then by position.
                var garden = (a.Kind == ChestSortStationKind.Garden).CompareTo(b.Kind == ChestSortStationKind.Garden);
                if (garden != 0) return garden;
                var byX = a.X.CompareTo(b.X);
                if (byX != 0) return byX;
                var byZ = a.Z.CompareTo(b.Z);
                if (byZ != 0) return byZ;
                var byY = a.Y.CompareTo(b.Y);
                return byY != 0 ? byY : a.Kind.CompareTo(b.Kind);
            });
            // Because gardens sort last, the cut to 512 drops gardens before any other station
            // kind.
            if (found.Count > MaxStations) found.RemoveRange(MaxStations, found.Count - MaxStations);
            return found;
        }

        /// <summary>
        /// Looked up once through reflection; if a lookup fails the field is null, and each Invoke
        /// ends in a catch that marks the chest no-access or unreadable.
        /// </summary>
        private static readonly MethodInfo ContainerAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
        private static readonly MethodInfo ContainerLoad = AccessTools.Method(typeof(Container), "Load");
        /// <summary>
        /// Shared by SignTextNear and Scan; each call overwrites the collider entries from the
        /// previous call.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[2048];
        private static readonly List<Piece> PieceBuffer = new List<Piece>();
        private static readonly List<Piece> StationPieces = new List<Piece>();
    }
}

/*
 * Supplies the default Russian and English texts for the gathering and item screens, and keeps
 * throttled, read-only snapshots for those screens: the containers close to both a companion NPC
 * and its local commander, and the local player's inventory items. ObservedContainers first checks
 * the NPC/commander pair, discards the snapshot whenever the pair changes, and rescans at most
 * once per second of real time. Scan fills shared static scratch buffers, keeps the eight nearest
 * containers and empties the buffers again in a finally block. PlayerItems re-reads the inventory
 * at most four times a second. ContainerScanStatus and the two Incomplete flags describe how
 * complete the last snapshot is, and Clear resets all of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Registers the default texts of the gathering and item screens.</summary>
    internal static class BasicUiTranslationDefaults
    {
        /// <summary>
        /// Each call passes a key, the Russian text and the English text; the two bounds texts
        /// state the same 1–20 unit and 12–64 m limits that gather.invalid reports.
        /// </summary>
        internal static void Register()
        {
            CompanionLocalization.RegisterDefaults("gather.title", "Поручить сбор или добычу", "Assign gathering or harvesting");
            CompanionLocalization.RegisterDefaults("gather.mode_ready", "Собрать готовое", "Gather ready resources");
            CompanionLocalization.RegisterDefaults("harvest.mode_tool", "Добыть инструментом", "Harvest with a tool");
            CompanionLocalization.RegisterDefaults("harvest.wood", "Рубить дерево", "Chop wood");
            CompanionLocalization.RegisterDefaults("harvest.copper", "Добыть медную руду", "Mine copper ore");
            CompanionLocalization.RegisterDefaults("harvest.iron", "Добыть железо", "Mine iron scrap");
            CompanionLocalization.RegisterDefaults("harvest.start", "Начать добычу", "Start harvesting");
            CompanionLocalization.RegisterDefaults("harvest.bounds", "Нужен свой топор для дерева или кирка для руды. Железо — из доступных кусков металлолома. " +
                "До 20 единиц, радиус 12–64 м; работа с найденными источниками рядом.",
                "I need my own axe for wood or pickaxe for ore. Iron comes from reachable scrap piles. Up to 20 units within 12–64 m, from sources found nearby.");
            CompanionLocalization.RegisterDefaults("gather.raspberry", "Малина", "Raspberries");
            CompanionLocalization.RegisterDefaults("gather.stone", "Камень", "Stone");
            CompanionLocalization.RegisterDefaults("gather.flint", "Кремень", "Flint");
            CompanionLocalization.RegisterDefaults("gather.wood", "Подобрать древесину", "Pick up wood");
            CompanionLocalization.RegisterDefaults("gather.ooze", "Слизь", "Ooze");
            CompanionLocalization.RegisterDefaults("gather.dandelion", "Одуванчик", "Dandelion");
            CompanionLocalization.RegisterDefaults("gather.quantity", "Количество", "Quantity");
            CompanionLocalization.RegisterDefaults("gather.radius", "Радиус, м", "Radius, m");
            CompanionLocalization.RegisterDefaults("gather.start", "Начать сбор", "Start gathering");
            CompanionLocalization.RegisterDefaults("gather.bounds", "Подбирает готовые предметы и собирает растения. Древесину здесь подбирает с земли. " +
                "До 20 единиц, радиус 12–64 м. При сборе в пути остаётся в пределах 6 м от тебя.",
                "Picks up ready items and gathers plants. Wood here is picked up from the ground. Up to 20 units within 12–64 m. While gathering on the road, stays within 6 m of you.");
            CompanionLocalization.RegisterDefaults("gather.invalid", "Количество: 1–20. Радиус: 12–64 м. Исправь значения перед запуском.",
                "Quantity: 1–20. Radius: 12–64 m. Correct the values before starting.");
            CompanionLocalization.RegisterDefaults("items.take_quantity", "Забрать количество", "Take quantity");
            CompanionLocalization.RegisterDefaults("items.take_selected", "Забрать выбранное", "Take selected");
            CompanionLocalization.RegisterDefaults("items.take_invalid", "Укажи целое число от 1 до количества в этой ячейке.",
                "Enter a whole number from 1 to the quantity in this slot.");
            // The {0} placeholder is filled with the number of units taken.
            CompanionLocalization.RegisterDefaults("items.took_selected", "Забрал {0} единиц выбранного предмета.", "Took {0} units of the selected item.");
            CompanionLocalization.RegisterDefaults("talk.focus", "Показать только этот ответ", "Focus this reply");
        }
    }

    /// <summary>Immutable observation handed to the inventory view.</summary>
    internal sealed class ObservedContainer
    {
        /// <summary>
        /// The caption is built once, at scan time, so the distance it shows is the one measured
        /// then, not the current one.
        /// </summary>
        internal Container Target { get; }
        internal string Caption { get; }
        internal ObservedContainer(Container target, string caption)
        { Target = target; Caption = caption; }
    }

    internal static class CompanionInteractionSnapshot
    {
        /// <summary>
        /// MaximumContainers caps the list shown, MaximumColliders is the size of the single
        /// reusable physics buffer, and MaximumPlayerItems caps the inventory snapshot.
        /// </summary>
        const int MaximumContainers = 8, MaximumColliders = 64, MaximumPlayerItems = 32;
        /// <summary>
        /// Shared by every scan; OverlapSphereNonAlloc writes into it without allocating, and a
        /// result count equal to its length means hits may have been dropped.
        /// </summary>
        static readonly Collider[] colliderBuffer = new Collider[MaximumColliders];
        /// <summary>
        /// seen, candidates and distances are scratch state for one Scan call and are emptied
        /// before and after it; candidates and distances are parallel lists kept in ascending order
        /// of squared distance.
        /// </summary>
        static readonly HashSet<Container> seen = new HashSet<Container>();
        static readonly List<ObservedContainer> candidates = new List<ObservedContainer>(MaximumContainers + 1);
        static readonly List<float> distances = new List<float>(MaximumContainers + 1);
        /// <summary>
        /// The published snapshots are replaced by new read-only arrays rather than changed in
        /// place, so a list handed out earlier keeps its contents.
        /// </summary>
        static IReadOnlyList<ObservedContainer> containers = Array.Empty<ObservedContainer>();
        static IReadOnlyList<ItemDrop.ItemData> items = Array.Empty<ItemDrop.ItemData>();
        /// <summary>
        /// Identity of the pair and player the current snapshots belong to; both the object
        /// reference and the id are compared, so a replaced object with the same id, or the same
        /// object with a new id, counts as a change.
        /// </summary>
        static CompanionHumanoid observedBody;
        static Player observedCommander;
        static Player itemPlayer;
        static ZDOID observedBodyId = ZDOID.None;
        static long observedCommanderId, itemPlayerId;
        /// <summary>
        /// Real-time marks before which the next container scan or inventory read is skipped; they
        /// are not reset when the pair or player changes, nor by Clear.
        /// </summary>
        static float nextContainerScan;
        static float nextItemRead;
        /// <summary>
        /// Set when the shown containers may not be all the qualifying ones: an invalid pair, a
        /// pending scan, a full collider buffer, or more than eight qualifying containers.
        /// </summary>
        internal static bool ContainerScanIncomplete { get; private set; }
        /// <summary>
        /// States of the last container survey; only ContainerScanStatus turns them into text.
        /// </summary>
        const int ScanNone = 0, ScanNoPair = 1, ScanPending = 2, ScanBufferFull = 3, ScanCapped = 4, ScanDone = 5;
        static int scanState = ScanNone;
        internal static string ContainerScanStatus
        {
            get
            {
                // ScanDone reports the size of the current snapshot, so three kept containers give
                // the text with 3.
                switch (scanState)
                {
                    case ScanNoPair: return CompanionLocalization.Text("ui.scan.no_pair",
                        "Нужны живой локальный командир и принадлежащий ему NPC в пределах 3 м.",
                        "A living local commander and their own NPC within 3 m are needed.");
                    case ScanPending: return CompanionLocalization.Text("ui.scan.pending",
                        "Новый ограниченный обзор контейнеров ожидает обновления.",
                        "A new limited container survey is waiting for its update.");
                    case ScanBufferFull: return CompanionLocalization.Text("ui.scan.buffer_full",
                        "Буфер ограниченного обзора заполнен; показаны ближайшие найденные контейнеры, полный список не подтверждён.",
                        "The limited survey's buffer is full; the nearest containers found are shown, the full list is not confirmed.");
                    case ScanCapped: return CompanionLocalization.Format("ui.scan.capped",
                        "Показаны {0} ближайших наблюдаемых контейнеров; остальные в текущем снимке не перечислены.",
                        "The {0} nearest observed containers are shown; the rest are not listed in this snapshot.", MaximumContainers.ToString(CultureInfo.InvariantCulture));
                    case ScanDone: return CompanionLocalization.Format("ui.scan.done",
                        "Текущий ограниченный обзор: {0} контейнеров в пределах 3 м от NPC и командира.",
                        "Current limited survey: {0} containers within 3 m of the NPC and the commander.", containers.Count.ToString(CultureInfo.InvariantCulture));
                    default: return CompanionLocalization.Text("ui.scan.none",
                        "Обзор контейнеров ещё не выполнен.", "The container survey has not run yet.");
                }
            }
        }
        internal static bool PlayerItemsIncomplete { get; private set; }

        /// <summary>
        /// Returns the snapshot for this NPC and commander. An invalid pair empties the snapshot at
        /// once, without waiting for the timer.
        /// </summary>
        internal static IReadOnlyList<ObservedContainer> ObservedContainers(CompanionHumanoid body, Player player)
        {
            if (!ValidPair(body, player, out ZDOID bodyId, out long commanderId))
            {
                containers = Array.Empty<ObservedContainer>();
                observedBody = null; observedCommander = null; ContainerScanIncomplete = true; scanState = ScanNoPair;
                return containers;
            }
            // After a change, the empty list with ScanPending is what callers get until the shared
            // one-second timer allows the next scan, which can be up to a second later.
            if (!ReferenceEquals(observedBody, body) || !ReferenceEquals(observedCommander, player) || observedBodyId != bodyId || observedCommanderId != commanderId)
            {
                observedBody = body; observedCommander = player;
                observedBodyId = bodyId; observedCommanderId = commanderId;
                // A new NPC or commander starts with no snapshot at all — the old
                // relationship's containers must not be held back until the next scan.
                containers = Array.Empty<ObservedContainer>(); ContainerScanIncomplete = true; scanState = ScanPending;
            }
            // Real time is used, so the rate holds even when Time.timeScale is paused or slowed.
            float t = Time.realtimeSinceStartup;
            if (t < nextContainerScan) return containers;   // fixed one Hz snapshot rate
            nextContainerScan = t + 1f;                    // never the UI frame rate
            Scan(body, player);
            return containers;
        }

        /// <summary>
        /// Accepts only the local player, both alive and active, a ready and enabled NPC whose
        /// ZNetView this client owns, no peer connections on ZNet, an eye transform, and a nonzero
        /// commander id equal to the NPC's Commander. On every failure the id is ZDOID.None.
        /// </summary>
        static bool ValidPair(CompanionHumanoid body, Player player,
            out ZDOID id, out long commanderId)
        {
            id = ZDOID.None; commanderId = 0L;
            if (!body || !player || !ReferenceEquals(player, Player.m_localPlayer) ||
                !body.StateReady || body.IsDead() || player.IsDead() ||
                !body.enabled || !body.gameObject.activeInHierarchy ||
                !player.gameObject.activeInHierarchy || ZNet.instance == null ||
                ZNet.instance.GetPeerConnections() != 0) return false;
            ZNetView bodyView = body.GetComponent<ZNetView>();
            // Squared distance against 9 means 3 m: 2.9 m passes and 3.1 m does not; NaN and
            // infinite values are rejected explicitly because a comparison with NaN is false.
            float pairDistance = (body.transform.position - player.transform.position).sqrMagnitude;
            if (!bodyView || !bodyView.enabled || !bodyView.IsValid() || !bodyView.IsOwner()
                || bodyView.GetZDO() == null || float.IsNaN(pairDistance) || float.IsInfinity(pairDistance)
                || pairDistance > 9f || body.m_eye == null) return false;
            commanderId = player.GetPlayerID();
            if (commanderId == 0L || body.Commander != commanderId) return false;
            id = bodyView.GetZDO().m_uid;
            return id != ZDOID.None;
        }

        /// <summary>
        /// Collects containers within 3 m of the NPC that are also within 3 m of the commander and
        /// visible from the NPC's eye, sorted by squared distance to the NPC.
        /// </summary>
        static void Scan(CompanionHumanoid body, Player player)
        {
            seen.Clear(); candidates.Clear(); distances.Clear();
            int examined = 0;
            // The sphere is centred on the NPC and searches only the piece and Default layers;
            // count is the number of hits written, at most 64.
            int count = Physics.OverlapSphereNonAlloc(body.transform.position, 3f, colliderBuffer,
                LayerMask.GetMask("piece", "Default"));
            // A full buffer means the physics query may have found more colliders than it could
            // store.
            ContainerScanIncomplete = count == colliderBuffer.Length;
            try
            {
                for (int i = 0; i < count; i++)
            {
                // The slot is nulled as soon as it is read, and the finally block clears the whole
                // buffer again.
                Collider collider = colliderBuffer[i]; colliderBuffer[i] = null;
                // A container with several colliders yields the same Container for each; seen.Add
                // returns false for the repeats, so each container is checked once.
                Container container = collider ? collider.GetComponentInParent<Container>() : null;
                if (!container || !seen.Add(container) || !container.enabled ||
                    !container.gameObject.activeInHierarchy) continue;
                // The network view may sit on the root override object rather than on the
                // container; only containers whose ZDO this client owns are listed.
                ZNetView view = ContainerView(container);
                if (!view || !view.enabled || !view.gameObject.activeInHierarchy ||
                    !view.IsValid() || !view.IsOwner() || view.GetZDO() == null ||
                    view.GetZDO().m_uid == ZDOID.None) continue;
                Vector3 position = container.transform.position;
                float distance = (position - body.transform.position).sqrMagnitude;
                float commanderDistance = (position - player.transform.position).sqrMagnitude;
                // Both sides of the pair must reject NaN/Infinity: Unity range comparisons
                // against a NaN position are false and would otherwise slip through.
                if (float.IsNaN(distance) || float.IsInfinity(distance) || distance > 9f ||
                    float.IsNaN(commanderDistance) || float.IsInfinity(commanderDistance) || commanderDistance > 9f) continue;
                // An unrelated nearby wall must not borrow the container's Linecast
                // exemption. Only the container's own collider/root may satisfy the query.
                if (Physics.Linecast(body.m_eye.position, position + Vector3.up * 0.3f,
                        out RaycastHit hit, LayerMask.GetMask("Default", "terrain", "piece", "static_solid")) &&
                    (!hit.collider || hit.collider.GetComponentInParent<Container>() != container)) continue;
                // examined counts every container that passes all checks, including those too far
                // down the order to be kept; more than eight means the list was capped.
                examined++;
                // The insertion point lies after all entries at the same or a smaller distance, so
                // ties keep discovery order: for distances [1, 4, 4] and a new 4 the index is 3.
                int index = 0;
                while (index < distances.Count && distances[index] <= distance) index++;
                // An index of 8 or more would be trimmed right away, so no caption is built for
                // it.
                if (index >= MaximumContainers) continue;
                string name = container.GetHoverName();
                if (Localization.instance != null) name = Localization.instance.Localize(name);
                // Shows the localized hover name and the distance in metres with one decimal in
                // invariant culture; a squared distance of 2.25 becomes 1.5.
                string caption = CompanionLocalization.Format("ui.scan.caption", "{0} · {1} м", "{0} · {1} m", name,
                    Math.Sqrt(distance).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                candidates.Insert(index, new ObservedContainer(container, caption));
                distances.Insert(index, distance);
                // Insertion can make the lists nine long; dropping the last entry keeps the eight
                // nearest, which is why both lists were created with room for MaximumContainers +
                // 1.
                if (candidates.Count > MaximumContainers) { candidates.RemoveAt(MaximumContainers); distances.RemoveAt(MaximumContainers); }
                }
                if (examined > MaximumContainers) ContainerScanIncomplete = true;
                // Copied into a new array here, before the finally block empties the scratch list.
                containers = Array.AsReadOnly(candidates.ToArray());
                // A full collider buffer takes precedence over the cap when both apply.
                scanState = count == colliderBuffer.Length ? ScanBufferFull : examined > MaximumContainers ? ScanCapped : ScanDone;
            }
            finally
            {
                // Runs even if the loop throws, so no collider or container reference stays in the
                // static buffers; in that case containers and scanState keep their previous
                // values.
                Array.Clear(colliderBuffer, 0, colliderBuffer.Length);
                seen.Clear(); candidates.Clear(); distances.Clear();
            }
        }

        /// <summary>
        /// Prefers the ZNetView of the root override object, so a container that is part of a
        /// larger networked object uses that object's view.
        /// </summary>
        static ZNetView ContainerView(Container container) =>
            container.m_rootObjectOverride ? container.m_rootObjectOverride.GetComponent<ZNetView>() : container.GetComponent<ZNetView>();

        /// <summary>Snapshot of up to 32 inventory references; it never mutates the
        /// inventory.</summary>
        internal static IReadOnlyList<ItemDrop.ItemData> PlayerItems(Player player)
        {
            // Anything but a living, active local player gets an empty list marked incomplete, and
            // the cached player is forgotten, so the next valid call starts fresh.
            if (!player || !ReferenceEquals(player, Player.m_localPlayer) || player.IsDead() || !player.gameObject.activeInHierarchy)
            { items = Array.Empty<ItemDrop.ItemData>(); itemPlayer = null; PlayerItemsIncomplete = true; return items; }
            long playerId = player.GetPlayerID();
            if (playerId == 0L)
            { items = Array.Empty<ItemDrop.ItemData>(); itemPlayer = null; PlayerItemsIncomplete = true; return items; }
            // A different player object or id drops the old items; the empty list is returned
            // until the quarter-second timer allows a read.
            if (!ReferenceEquals(itemPlayer, player) || itemPlayerId != playerId)
            { itemPlayer = player; itemPlayerId = playerId; items = Array.Empty<ItemDrop.ItemData>(); PlayerItemsIncomplete = true; }
            float t = Time.realtimeSinceStartup;
            // One quarter-second snapshot is enough and keeps the UI off the
            // simulation hot path.
            if (t < nextItemRead) return items;
            nextItemRead = t + 0.25f;
            // Only the item references are copied into a new array, so the snapshot's order and
            // length stay fixed while the items themselves are the live objects.
            List<ItemDrop.ItemData> source = player.GetInventory().GetAllItems();
            var copy = new List<ItemDrop.ItemData>(Math.Min(MaximumPlayerItems, source.Count));
            // Items past the 32nd are not read at all: with 40 items the first 32 are considered
            // and the flag is set.
            PlayerItemsIncomplete = source.Count > MaximumPlayerItems;
            for (int i = 0; i < source.Count && i < MaximumPlayerItems; i++)
            {
                ItemDrop.ItemData item = source[i];
                // Null items and items without shared data are skipped and mark the snapshot
                // incomplete, so fewer than 32 entries can come back even from a larger inventory.
                if (item == null || item.m_shared == null) { PlayerItemsIncomplete = true; continue; }
                copy.Add(item);
            }
            items = Array.AsReadOnly(copy.ToArray());
            return items;
        }
        /// <summary>
        /// Resets both snapshots, the stored identities, the flags, the survey state and the
        /// scratch buffers; the timers are kept, so the next read may still wait for them.
        /// </summary>
        internal static void Clear()
        {
            containers = Array.Empty<ObservedContainer>(); items = Array.Empty<ItemDrop.ItemData>();
            observedBody = null; observedCommander = null; itemPlayer = null;
            observedBodyId = ZDOID.None;
            observedCommanderId = itemPlayerId = 0L; PlayerItemsIncomplete = ContainerScanIncomplete = false;
            scanState = ScanNone;
            Array.Clear(colliderBuffer, 0, colliderBuffer.Length);
            seen.Clear(); candidates.Clear(); distances.Clear();
        }
    }
}

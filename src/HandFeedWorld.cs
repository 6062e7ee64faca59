/*
 * Decides where a companion must stand to hand a tame animal its food, then performs the handover.
 * ReachesFrom pairs the rule reach with a clear lob from the companion's eye to the animal's
 * centre. StandFor returns the current spot when that passes. Otherwise it filters the rule
 * candidates by ground, water, headroom and lob, then asks the pathfinder about the survivors.
 * Hand checks the animal and the pack, takes one unit out, invokes the animal's consume callback
 * and puts the unit back unless HandFeedRules.UnitSpent judges it spent from the hunger read
 * afterwards. Both layer masks are built on first use and cached in static fields.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

// The companion hands a tame animal its food instead of dropping it at its feet. The walk
// targets come from the pure rules (HandFeedRules); this file does the physics checks and
// the stock consume call.
internal static class HandFeedWorld
{
    internal const float EyeHeight = 1.5f;         // stock player eye height
    internal const float LobRise = 1.0f;           // vertical headroom over a lob's apex
    internal const float CapsuleRadius = 0.35f;
    /// <summary>
    /// PathProbes caps the HavePath checks of the first pass in StandFor, MeshProbes those of the
    /// second.
    /// </summary>
    internal const int PathProbes = 16;
    internal const int MeshProbes = 6;
    /// <summary>
    /// Largest height difference, in metres, allowed between a candidate's ground and the animal's
    /// feet.
    /// </summary>
    internal const int SolidRayMargin = 2;

    private static int solidMask;
    private static int lobMask;
    /// <summary>
    /// A cached value of 0 means the mask has not been built yet.
    /// </summary>
    private static int SolidMask { get { return solidMask != 0 ? solidMask : solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); } }
    private static int LobMask { get { return lobMask != 0 ? lobMask : lobMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece"); } }

    // a thrown lump may pass over an obstacle through a point above the midpoint
    internal static bool LobClear(Vector3 from, Vector3 to)
    {
        // An unobstructed straight line is enough; otherwise both legs through the raised apex
        // must be clear. Example: from (0, 1.5, 0) to (4, 0.5, 0) the apex is (2, 2, 0).
        if (!Physics.Linecast(from, to, LobMask, QueryTriggerInteraction.Ignore)) return true;
        Vector3 apex = (from + to) * 0.5f + Vector3.up * LobRise;
        return !Physics.Linecast(from, apex, LobMask, QueryTriggerInteraction.Ignore)
            && !Physics.Linecast(apex, to, LobMask, QueryTriggerInteraction.Ignore);
    }

    private static Vector3 Eye(CompanionHumanoid body)
    {
        // Without an eye transform, the eye is taken as EyeHeight above the body's root.
        return body.m_eye != null ? body.m_eye.position : body.transform.position + Vector3.up * EyeHeight;
    }

    internal static bool ReachesFrom(CompanionHumanoid body, Character animal)
    {
        Vector3 b = body.transform.position, a = animal.transform.position;
        // InReach gets the feet-to-feet offset (animal minus companion), but the lob runs from eye
        // to centre point, and both checks must pass.
        return HandFeedRules.InReach(a.x - b.x, a.y - b.y, a.z - b.z)
            && LobClear(Eye(body), animal.GetCenterPoint());
    }

    internal static FeedStand StandFor(CompanionHumanoid body, Character animal)
    {
        Vector3 b = body.transform.position, a = animal.transform.position;
        // Already in reach: the companion stands where it is and no pathfinding is asked.
        if (ReachesFrom(body, animal)) return FeedStand.Here(b.x, b.z);
        Pathfinding pathMan = Pathfinding.instance;
        // Without the pathfinder or the zone system no candidate can be checked.
        if (pathMan == null || ZoneSystem.instance == null) return FeedStand.None;
        Vector3 ac = animal.GetCenterPoint();

        var stands = new List<Vector3>(12 * HandFeedRules.Rings.Length);
        // Stands keep the order the rules produce, so both probe passes try the earliest
        // candidates first.
        foreach (StandCandidate c in HandFeedRules.Candidates(a.x, a.z, b.x, b.z))
        {
            Vector3 pos = new Vector3(c.X, a.y, c.Z);
            // The probe starts at the animal's height; candidates with no solid ground found are
            // dropped.
            if (!ZoneSystem.instance.GetSolidHeight(pos, out float y, 2)) continue;
            pos.y = y;
            // Example: animal feet at y 30 and ground at 32.5 differ by 2.5, more than 2, so the
            // spot is rejected.
            if (Mathf.Abs(pos.y - a.y) > SolidRayMargin) continue;
            // Rejects spots where the liquid surface is above the ground minus 5 cm; the path
            // checks use the no-swim humanoid agent.
            if (Floating.GetLiquidLevel(pos, 0f, LiquidType.All) > pos.y - 0.05f) continue;
            // A body-sized capsule from 0.45 m to 1.55 m above the ground; starting above the
            // ground keeps the floor itself from counting as a blocker.
            if (Physics.CheckCapsule(pos + Vector3.up * (CapsuleRadius + 0.1f),
                pos + Vector3.up * 1.55f, CapsuleRadius, SolidMask, QueryTriggerInteraction.Ignore)) continue;
            // The lob is tested from where the companion's eye would be at this stand.
            if (!LobClear(pos + Vector3.up * EyeHeight, ac)) continue;
            stands.Add(pos);
        }
        // First pass: the first 16 stands, each needing a path from the companion's current
        // position.
        int tried = 0;
        foreach (Vector3 s in stands)
        {
            if (tried++ >= PathProbes) break;
            if (pathMan.HavePath(b, s, Pathfinding.AgentType.HumanoidNoSwim)) return FeedStand.At(s.x, s.z);
        }
        // Second pass: the first 6 stands, each needing only a path from itself to itself on the
        // humanoid agent's navigation data.
        tried = 0;
        foreach (Vector3 s in stands)
        {
            if (tried++ >= MeshProbes) break;
            if (pathMan.HavePath(s, s, Pathfinding.AgentType.HumanoidNoSwim)) return FeedStand.At(s.x, s.z);
        }
        return FeedStand.None;
    }

    // read-only: is `food` one of this animal's stock diet items (MonsterAI.m_consumeItems)?
    internal static bool Accepts(Character animal, string food)
    {
        // A null animal, a missing ObjectDB or an unknown item name all give false.
        MonsterAI ai = animal != null ? animal.GetComponent<MonsterAI>() : null;
        ItemDrop want = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(food)?.GetComponent<ItemDrop>() : null;
        if (ai == null || want == null || want.m_itemData?.m_shared == null) return false;
        List<ItemDrop> diet = ai.m_consumeItems;
        if (diet == null) return false;
        for (int i = 0; i < diet.Count; i++)
            if (diet[i] != null && diet[i].m_itemData?.m_shared != null && diet[i].m_itemData.m_shared.m_name == want.m_itemData.m_shared.m_name)
                return true;
        return false;
    }

    // Feed the animal one unit from the pack: prerequisites first, then take the unit out of the
    // pack, then the stock consume callback; the unit is refunded if the feeding timer did not move.
    internal static bool Hand(CompanionHumanoid body, Character animal, string food, out string why)
    {
        // why stays empty only on success.
        why = "";
        if (body == null || animal == null || animal.IsDead() || !animal.IsTamed()) { why = "not a living tame animal"; return false; }
        if (body.InventoryMutationLocked) { why = "inventory locked"; return false; }

        Tameable tame = animal.GetComponent<Tameable>();
        MonsterAI ai = animal.GetComponent<MonsterAI>();
        ZNetView znv = animal.GetComponent<ZNetView>();
        if (tame == null || ai == null || znv == null || !znv.IsValid() || ai.m_onConsumedItem == null)
        { why = "no stock consume path on this animal"; return false; }
        if (!tame.IsHungry()) { why = "not hungry"; return false; }
        if (ai.IsAlerted()) { why = "alarmed"; return false; }
        if (!Accepts(animal, food)) { why = "does not eat " + food; return false; }

        Vector3 eye = Eye(body), ac = animal.GetCenterPoint();
        // A separate 5 m limit, measured from eye to animal centre, on top of the rule reach used
        // for standing.
        if (Vector3.Distance(eye, ac) > 5f) { why = "beyond the stock interaction reach"; return false; }

        // The animal must be owned locally before its consume callback is invoked; if the claim
        // does not take effect at once, the call fails and can be tried again later.
        if (!znv.IsOwner())
        {
            znv.ClaimOwnership();
            if (!znv.IsOwner()) { why = "ownership not granted yet"; return false; }
        }

        Inventory pack = body.GetInventory();
        ItemDrop.ItemData stack = null;
        // Takes the first eligible stack whose prefab name equals food.
        foreach (ItemDrop.ItemData it in pack.GetAllItems())
            if (it?.m_shared != null && EconomyInventory.Eligible(it) && EconomyInventory.Prefab(it) == food) { stack = it; break; }
        if (stack == null) { why = "none in the pack"; return false; }

        ItemDrop prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(food)?.GetComponent<ItemDrop>() : null;
        if (prefab == null) { why = "no item prefab for " + food; return false; }

        // The clone of one unit is made before removal so a refund has the item's data.
        ItemDrop.ItemData unit = stack.Clone();
        unit.m_stack = 1;
        int before = EconomyInventory.Count(pack, food);
        // The count must drop by exactly one, e.g. from 5 to 4, or nothing is fed.
        if (!pack.RemoveItem(stack, 1) || EconomyInventory.Count(pack, food) != before - 1)
        { why = "the unit could not be taken from the pack"; return false; }

        string err = "";
        // Exceptions from the callback or the effects are kept in err and not rethrown.
        try
        {
            ai.m_onConsumedItem.Invoke(prefab);
            (animal as Humanoid)?.m_consumeItemEffects.Create(animal.transform.position, Quaternion.identity);
        }
        catch (Exception ex) { err = "consume callback failed: " + ex.GetType().Name; }

        bool hungryAfter = true;
        // If the hunger read throws, hungryAfter stays true.
        try { hungryAfter = tame.IsHungry(); } catch (Exception) { }
        // Once the rules count the unit as spent, it is not refunded even when the callback threw;
        // that case is only logged.
        if (HandFeedRules.UnitSpent(hungryAfter))
        {
            if (err.Length > 0) CompanionDiagnostics.Record(body, "husbandry", "hand-feed " + food + ": " + err + " after the feeding timer moved; the unit stays spent");
        }
        else
        {
            // Refund path: the reason becomes the caught error if there was one, and a failed
            // AddItem is logged rather than retried.
            why = err.Length > 0 ? err : "the animal's feeding timer did not move";
            if (!pack.AddItem(unit)) CompanionDiagnostics.Record(body, "husbandry", "hand-feed refund failed for " + food + ": " + why);
            body.SaveState();
            return false;
        }

        // On success the interact animation is triggered on the companion.
        body.GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
        body.SaveState();
        return true;
    }
}

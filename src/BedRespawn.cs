using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Deciding where the player stands after dying when their companion keeps a bed back
    // home. Which record wins is BedRespawnPolicy's; what is left here needs the game:
    // reading the player's own record, finding the Bed piece, asking whether an enemy is
    // near it and offering its spawn point.
    internal static class BedRespawn
    {
        private const float SafeRadius = 10f;
        private const float RestLift = 0.3f;

        // Where the player should stand. Kind says whether to spawn at the bed or next to
        // the player.
        internal static Altarex.Valheim.LivingCompanion.Core.BedSleep.BedRespawnSite Choose(
            Player player, out Vector3 position)
        {
            position = default;
            // When disabled, no candidates are gathered. The policy is still asked, so it can
            // supply the reason.
            bool enabled = BedSleepSettings.RespawnAtBed;

            List<Bed> beds = new List<Bed>();
            List<BedRespawnCandidate> candidates = new List<BedRespawnCandidate>();
            // The record key includes the world UID, so beds remembered in another world are never
            // considered.
            if (enabled && player != null && ZNet.instance != null && player.m_customData != null &&
                player.m_customData.TryGetValue(BedRecordCodec.Key(ZNet.instance.GetWorldUID()),
                    out string record) && BedMemory.TryDecode(record, out List<BedRecord> memory))
            {
                List<Piece> pieces = new List<Piece>(16);
                Vector3 playerPosition = player.transform.position;
                foreach (BedRecord candidate in memory)
                {
                    Vector3 notedSpot = new Vector3(candidate.X, candidate.Y, candidate.Z);
                    BedRespawnCandidate evidence = new BedRespawnCandidate
                    {
                        Record = candidate,
                        ToPlayer = float.NaN
                    };
                    Bed bed = null;
                    float bestDistance = float.MaxValue;
                    pieces.Clear();
                    // Of the beds within 4 m of the noted spot, the one whose spawn point is
                    // nearest wins.
                    Piece.GetAllPiecesInRadius(notedSpot, 4f, pieces);
                    foreach (Piece piece in pieces)
                    {
                        Bed candidateBed = piece != null ? piece.GetComponent<Bed>() : null;
                        if (candidateBed == null) continue;
                        float distance = Vector3.Distance(candidateBed.GetSpawnPoint(), notedSpot);
                        if (distance < bestDistance) { bestDistance = distance; bed = candidateBed; }
                    }
                    if (bed != null)
                    {
                        Vector3 spot = bed.GetSpawnPoint();
                        evidence.Loaded = true;
                        evidence.Intact = CompanionBedSleep.Intact(bed);
                        long owner = CompanionBedSleep.ReadOwner(bed);
                        // A bed is allowed when it is unclaimed or claimed for this player's
                        // companion.
                        evidence.OwnerAllows = owner == 0L ||
                            BedClaimRules.IsNpcOwner(owner, player.GetPlayerID());
                        float dx = spot.x - playerPosition.x;
                        float dz = spot.z - playerPosition.z;
                        evidence.ToPlayer = Mathf.Sqrt(dx * dx + dz * dz);
                        // Safe requires the bed within 48 m horizontally of where the player died,
                        // and no enemy near it.
                        evidence.Safe = evidence.ToPlayer <= 48f &&
                            !EnemyNear(player, spot);
                    }
                    candidates.Add(evidence);
                    // beds stays index-aligned with candidates, with null where no bed was found.
                    // The policy's chosen index then maps back to a piece.
                    beds.Add(bed);
                }
            }
            int chosen = BedRespawnPolicy.Choose(
                candidates, enabled, out string reason);
            if (chosen >= 0 && chosen < beds.Count && beds[chosen] != null)
            {
                // The player is placed 0.3 m above the spawn point.
                position = beds[chosen].GetSpawnPoint() + Vector3.up * RestLift;
                return new BedRespawnSite { Kind = BedRespawnKind.AtBed, Reason = reason };
            }
            return new BedRespawnSite { Kind = BedRespawnKind.NextToPlayer, Reason = reason };
        }

        // Whether a living enemy of the player stands within SafeRadius of the point, asked
        // through BaseAI rather than by creature names.
        private static bool EnemyNear(Player player, Vector3 point)
        {
            List<Character> all = Character.GetAllCharacters();
            if (all == null) return false;
            float limitSqr = SafeRadius * SafeRadius;
            foreach (Character character in all)
            {
                if (character == null || character == player || character.IsDead()) continue;
                // A squared distance is compared against 10² = 100, avoiding a square root per
                // character.
                if ((character.transform.position - point).sqrMagnitude > limitSqr) continue;
                if (BaseAI.IsEnemy(player, character)) return true;
            }
            return false;
        }
    }
}

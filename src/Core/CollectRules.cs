/*
 * Decides which dropped items near the companion may be picked up, checks whether a pickup fully
 * succeeded, and derives a stable identifier for each pickup. CollectScanBudget caps the work of
 * one scan. Reset starts a scan, and each candidate or visibility check must first be granted by
 * Candidate or Visibility.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

public static class CollectRules
{
    public const float Radius = 10.0f;
    public const float ScanInterval = 0.4f;
    public const int ColliderLimit = 96;
    public const int CandidateLimit = 24;
    public const int VisibilityLimit = 12;

    /// <summary>
    /// Accepts only non-quest items with a valid network identity within Radius, compared squared:
    /// a distance of 9 (81) passes and 11 (121) fails. The stack must be at least 1 and no larger
    /// than a maximum of at most 65535.
    /// </summary>
    public static bool Candidate(float squaredDistance, bool quest, int stack, int maximumStack,
        bool validNetworkIdentity)
    {
        return !quest && validNetworkIdentity && !float.IsNaN(squaredDistance) &&
            !float.IsInfinity(squaredDistance) && squaredDistance >= 0f &&
            squaredDistance <= Radius * Radius && maximumStack > 0 && maximumStack <= 65535 &&
            stack > 0 && stack <= maximumStack;
    }

    public static bool CompletePickup(bool nativeAccepted, int sourceStack, int before, int after, out int received)
    {
        // The subtraction is done in long so extreme counts cannot overflow. received reports any
        // positive gain even when the pickup is not accepted: before 5, after 15 and stack 20 give
        // received 10 but return false, because only a gain equal to the whole source stack
        // counts.
        var delta = (long)after - before;
        received = delta > 0 && delta <= int.MaxValue ? (int)delta : 0;
        return nativeAccepted && sourceStack > 0 && sourceStack <= 65535 && before >= 0 &&
            after >= 0 && delta == sourceStack;
    }

    public static string OperationId(long world, string npc, long command, string itemId, int sourceStack,
        int received)
    {
        if (world == 0L || string.IsNullOrEmpty(npc) || npc.Length > 64 || command <= 0L ||
            string.IsNullOrEmpty(itemId) || itemId.Length > 64 || sourceStack < 1 ||
            sourceStack > 65535 || received < 1 || received > sourceStack)
            throw new ArgumentException("Invalid observed pickup operation identity");
        // The invariant, pipe-joined text is hashed and hex-encoded into 64 lowercase characters,
        // so the same inputs always yield the same identifier.
        var text = "collect|" + world.ToString(CultureInfo.InvariantCulture) + "|" + npc + "|" +
            command.ToString(CultureInfo.InvariantCulture) + "|" + itemId + "|" +
            sourceStack.ToString(CultureInfo.InvariantCulture) + "|" + received.ToString(CultureInfo.InvariantCulture);
        using var hash = SHA256.Create();
        return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }
}

public sealed class CollectScanBudget
{
    public int Candidates { get; private set; }
    public int VisibilityChecks { get; private set; }
    public bool Incomplete { get; private set; }

    public void Reset(bool colliderBufferFull)
    {
        Candidates = VisibilityChecks = 0;
        // A scan starts already incomplete when the collider buffer was full.
        Incomplete = colliderBufferFull;
    }

    public bool Candidate()
    {
        // Once the limit is reached, every later request is refused, and Incomplete stays true
        // until the next Reset.
        if (Candidates >= CollectRules.CandidateLimit)
        {
            Incomplete = true;
            return false;
        }
        Candidates++;
        return true;
    }

    public bool Visibility()
    {
        if (VisibilityChecks >= CollectRules.VisibilityLimit)
        {
            Incomplete = true;
            return false;
        }
        VisibilityChecks++;
        return true;
    }
}

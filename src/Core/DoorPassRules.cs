using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Thresholds and pure decisions for getting the companion through a closed door. Distances are in
/// meters and times in seconds. Plane is the signed distance to the door plane: positive is the
/// near side and negative the far side the companion passes to. Lateral is the offset from the door
/// axis.
/// </summary>
public static class DoorPassRules {

    public const float SearchRadius = 3f;
    public const float MaxPlaneMeters = 2.2f;
    public const float MaxLateralMeters = 1.8f;
    public const float StuckSecondsBeforeProbe = 1.5f;
    public const float StuckSpeedMetersPerSecond = 0.15f;
    public const float ProbeIntervalSeconds = 0.5f;
    public const int MaxOpenRequests = 2;
    public const int MaxDoorsPerEpisode = 3;
    public const float OpenConfirmSeconds = 1.5f;
    public const float SwingSettleSeconds = 1f;
    public const float PassBudgetSeconds = 6f;
    public const float PassClearMeters = 1.6f;
    public const float ExitAimMeters = 2.2f;
    public const float AlignAimMeters = 0.7f;
    public const float AlignLateralMeters = 0.4f;
    public const float CloseWaitSeconds = 4f;
    public const float DoorwayClearMeters = 1.6f;
    public const float CommanderComingMeters = 12f;
    public const float CloseReachMeters = 3.2f;
    public const float EpisodeSeconds = 40f;
    public const float ApproachRadius = 12f;
    /// <summary>A door that far from the target tells nothing about the passage between.</summary>
    public const float ApproachTargetMaxMeters = 15f;
    public const float ApproachArriveMeters = 1.3f;
    public const float ApproachBudgetSeconds = 12f;
    public const float ApproachProgressSeconds = 3f;
    public const float ApproachProgressMeters = 0.5f;
    /// <summary>Within this distance in front of the door, short of plane 0.</summary>
    public const float FrontMeters = 1f;
    public const float WideProbeIntervalSeconds = 2f;
    public const float StaleSeconds = 1f;
    public const float RefusalMemorySeconds = 30f;
    public const int RefusalMemoryCapacity = 8;
    public const int OpensPerWindow = 4;
    public const float OpenWindowSeconds = 120f;

    public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Order decides the verdict. An open door passes before any ward or key check, and a ward
    /// refusal wins over a missing key. With CheckWard false the ward is never consulted. A door
    /// whose key would be consumed is never opened by the companion. A door that is not yet
    /// interactable gives Wait.
    /// </summary>
    public static DoorVerdict Evaluate(DoorFacts f) {
        if (!f.Present) {
            return DoorVerdict.NoDoor;
        }
        if (f.Open) {
            return DoorVerdict.AlreadyOpen;
        }
        if (f.CheckWard) {
            if (!f.WardKnown) {
                return DoorVerdict.WardUnknown;
            }
            if (!f.WardAllows) {
                return DoorVerdict.WardDenies;
            }
        }
        if (f.HasKeyItem) {
            if (!f.NpcHasKey) {
                return DoorVerdict.NeedsKey;
            }
            if (f.ConsumeKey) {
                return DoorVerdict.KeyWouldBeConsumed;
            }
        }
        return f.Interactable ? DoorVerdict.Open : DoorVerdict.Wait;
    }

    /// <summary>
    /// True only when the door is the missing link. The target is not reachable directly, the
    /// companion is within 12 m of the door, and the door is within 15 m of the target. The front
    /// side must be reachable, the back side not, and the target must be reachable from the back.
    /// </summary>
    public static bool IsApproachCandidate(float npcToDoor, float targetToDoor,
        bool targetReachable, bool frontReachable, bool backReachable,
        bool targetReachableFromBack) {
        if (!Finite(npcToDoor) || !Finite(targetToDoor) || npcToDoor < 0f || targetToDoor < 0f) {
            return false;
        }
        if (targetReachable) {
            return false;
        }

        if (!(npcToDoor <= ApproachRadius) || !(targetToDoor <= ApproachTargetMaxMeters)) {
            return false;
        }

        return frontReachable && !backReachable && targetReachableFromBack;
    }

    /// <summary>
    /// Wait and Open are not refusals, so they are never remembered.
    /// </summary>
    public static bool IsRefusal(DoorVerdict v) =>
        v == DoorVerdict.NeedsKey || v == DoorVerdict.KeyWouldBeConsumed
        || v == DoorVerdict.WardDenies || v == DoorVerdict.WardUnknown
        || v == DoorVerdict.Refused || v == DoorVerdict.TooOften;

    /// <summary>Behind the door and past it toward the target.</summary>
    public static bool BlocksRoute(float npcPlane, float npcLateral, float targetPlane) {
        if (!Finite(npcPlane) || !Finite(npcLateral) || !Finite(targetPlane)) {
            return false;
        }

        if (Math.Abs(npcPlane) > MaxPlaneMeters || Math.Abs(npcLateral) > MaxLateralMeters) {
            return false;
        }

        return npcPlane > 0.02f && targetPlane < -0.02f;
    }

    /// <summary>
    /// Lateral aim is always the door axis. Within 0.4 m of the axis, or closer than 0.3 m to the
    /// plane, the aim is 2.2 m past the door. Otherwise the aim is 0.7 m in front, to line up
    /// first. Non-finite positions also aim through.
    /// </summary>
    public static void Aim(float npcPlane, float npcLateral, out float aimPlane, out float aimLateral) {
        aimLateral = 0f;
        bool realign = !Finite(npcLateral) || Math.Abs(npcLateral) <= AlignLateralMeters
            || !Finite(npcPlane) || npcPlane <= 0.3f;
        aimPlane = realign ? -ExitAimMeters : AlignAimMeters;
    }

    /// <summary>
    /// Only a door we opened, that can still close and that was not yet asked to, is closed. The
    /// commander blocks closing within 1.6 m, or anywhere within 12 m on the near side, where they
    /// may still be coming through. An unknown commander position also blocks. A blocked close
    /// waits up to 4 s, then is skipped and the door stays open.
    /// </summary>
    public static CloseDecision DecideClose(bool openedByUs, bool closable, bool alreadyRequested,
        bool commanderPresent, float commanderPlane, float commanderDistance,
        bool occupantNearDoor, float waited) {
        if (!openedByUs || !closable || alreadyRequested) {
            return CloseDecision.Skip;
        }

        bool blocked = occupantNearDoor;
        if (commanderPresent) {
            if (!Finite(commanderPlane) || !Finite(commanderDistance)) {
                blocked = true;
            } else {
                if (commanderDistance < DoorwayClearMeters) {
                    blocked = true;
                }
                if (commanderPlane > 0f && commanderDistance <= CommanderComingMeters) {
                    blocked = true;
                }
            }
        }

        if (!blocked) {
            return CloseDecision.Close;
        }

        return Finite(waited) && waited < CloseWaitSeconds ? CloseDecision.Wait : CloseDecision.Skip;
    }

    /// <summary>
    /// For example, 1.5 s stuck with the last probe 0.5 s ago makes a probe due.
    /// </summary>
    public static bool QuickProbeDue(float stuckSeconds, float sinceLastProbe) =>
        Finite(stuckSeconds) && Finite(sinceLastProbe)
        && stuckSeconds >= StuckSecondsBeforeProbe && sinceLastProbe >= ProbeIntervalSeconds;

    /// <summary>
    /// Stuck means slower than 0.15 m/s: 0.01 m in 0.1 s is 0.1 m/s and counts. A zero or negative
    /// dt is never stuck.
    /// </summary>
    public static bool IsStuck(float displacement, float dt) =>
        Finite(displacement) && Finite(dt) && dt > 0f
        && displacement / dt < StuckSpeedMetersPerSecond;

    /// <summary>
    /// Every verdict not listed falls to door.refused, including Open, AlreadyOpen and NoDoor. The
    /// three maps must keep the same cases. The NeedsKey and KeyWouldBeConsumed texts take the key
    /// as {0}.
    /// </summary>
    public static string StatusKey(DoorVerdict v) => v switch {
        DoorVerdict.NeedsKey => "door.needkey",
        DoorVerdict.KeyWouldBeConsumed => "door.consumekey",
        DoorVerdict.WardDenies => "door.warddenied",
        DoorVerdict.WardUnknown => "door.wardunknown",
        DoorVerdict.TooOften => "door.toooften",
        DoorVerdict.Wait => "door.wait",
        _ => "door.refused",
    };

    public static string StatusRu(DoorVerdict v) => v switch {
        DoorVerdict.NeedsKey => "дверь заперта: нужен ключ {0}",
        DoorVerdict.KeyWouldBeConsumed => "дверь открывается ключом {0}, который расходуется: сам не открываю",
        DoorVerdict.WardDenies => "ward не разрешает открыть эту дверь",
        DoorVerdict.WardUnknown => "не могу проверить разрешение ward для двери: не открываю",
        DoorVerdict.TooOften => "эту дверь я уже слишком часто открывал: жду новой команды",
        DoorVerdict.Wait => "дверь ещё движется: жду",
        _ => "дверь не открылась штатным способом",
    };

    public static string StatusEn(DoorVerdict v) => v switch {
        DoorVerdict.NeedsKey => "the door is locked: it needs key {0}",
        DoorVerdict.KeyWouldBeConsumed => "the door opens with key {0}, which is used up: not opening it myself",
        DoorVerdict.WardDenies => "the ward does not allow opening this door",
        DoorVerdict.WardUnknown => "cannot check the ward permission for the door: not opening it",
        DoorVerdict.TooOften => "I have opened this door too often already: waiting for a new order",
        DoorVerdict.Wait => "the door is still moving: waiting",
        _ => "the door did not open the stock way",
    };
}

/// <summary>
/// Short memory of refusals per door id, plus a log of real openings. Refusals last 30 s in eight
/// slots, and expired ones are dropped only when looked up. Openings are capped at four per door
/// per 120 s.
/// </summary>
public sealed class DoorRefusalBook {
    private readonly int[] ids = new int[8];
    private readonly DoorVerdict[] verdicts = new DoorVerdict[8];
    private readonly float[] until = new float[8];
    private int count;

    public int Count => count;

    /// <summary>Real openings, not remembered verdicts.</summary>
    private readonly int[] openIds = new int[16];
    private readonly float[] openTimes = new float[16];
    private int openCount;

    public int OpenCount => openCount;

    /// <summary>
    /// Only the counts reset. Array contents past them are never read.
    /// </summary>
    public void Clear() {
        count = 0;
        openCount = 0;
    }

    /// <summary>
    /// Non-refusal verdicts and non-finite times are ignored. A door already listed gets its
    /// verdict replaced and its 30 s restarted.
    /// </summary>
    public void Remember(int doorId, DoorVerdict verdict, float now) {
        if (!DoorPassRules.Finite(now) || !DoorPassRules.IsRefusal(verdict)) {
            return;
        }

        for (int i = 0; i < count; i++) {
            if (ids[i] == doorId) {
                verdicts[i] = verdict;
                until[i] = now + DoorPassRules.RefusalMemorySeconds;
                return;
            }
        }

        int slot = count;
        if (count == ids.Length) {
            // Full: displace the entry nearest to forgetting.
            slot = 0;
            for (int i = 1; i < count; i++) {
                if (until[i] < until[slot]) {
                    slot = i;
                }
            }
        } else {
            count++;
        }

        ids[slot] = doorId;
        verdicts[slot] = verdict;
        until[slot] = now + DoorPassRules.RefusalMemorySeconds;
    }

    /// <summary>
    /// On a miss the verdict is NoDoor. An expired entry is removed here and reported as a miss.
    /// </summary>
    public bool TryGet(int doorId, float now, out DoorVerdict verdict) {
        verdict = DoorVerdict.NoDoor;

        if (!DoorPassRules.Finite(now)) {
            return false;
        }

        for (int i = 0; i < count; i++) {
            if (ids[i] == doorId) {
                if (now >= until[i]) {
                    RemoveAt(i);
                    return false;
                }

                verdict = verdicts[i];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pruning first lets stale entries free room before a full log of 16 drops its oldest entry at
    /// index 0.
    /// </summary>
    public void RecordOpen(int doorId, float now) {
        if (!DoorPassRules.Finite(now)) {
            return;
        }

        Prune(now);
        if (openCount == openIds.Length) {
            RemoveOpen(0);
        }

        openIds[openCount] = doorId;
        openTimes[openCount] = now;
        openCount++;
    }

    /// <summary>
    /// A non-finite time counts as spent, so no opening is allowed. Four openings of one door
    /// within the last 120 s spend its budget until the oldest one ages out.
    /// </summary>
    public bool OpenBudgetSpent(int doorId, float now) {
        if (!DoorPassRules.Finite(now)) {
            return true;
        }

        Prune(now);
        int n = 0;
        for (int i = 0; i < openCount; i++) {
            if (openIds[i] == doorId) {
                n++;
            }
        }

        return n >= DoorPassRules.OpensPerWindow;
    }

    /// <summary>
    /// This also drops times later than now, so a clock that went back does not leave them counted.
    /// Walking backwards keeps indexes valid while removing.
    /// </summary>
    private void Prune(float now) {
        for (int i = openCount - 1; i >= 0; i--) {
            if (now - openTimes[i] > DoorPassRules.OpenWindowSeconds || openTimes[i] > now) {
                RemoveOpen(i);
            }
        }
    }

    private void RemoveOpen(int i) {
        for (int k = i; k < openCount - 1; k++) {
            openIds[k] = openIds[k + 1];
            openTimes[k] = openTimes[k + 1];
        }
        openCount--;
    }

    private void RemoveAt(int i) {
        for (int k = i; k < count - 1; k++) {
            ids[k] = ids[k + 1];
            verdicts[k] = verdicts[k + 1];
            until[k] = until[k + 1];
        }
        count--;
    }
}

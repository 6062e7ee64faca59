using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Player-side entry point for remote talk: addressing a companion, live delivery to
/// loaded companions, queued orders for unloaded ones, and local output.
/// Text lives in RemoteTalkTexts and routes through CompanionLocalization.
/// </summary>
internal static class RemoteTalkRuntime
{
    private const string QueueKey = "lc_rt_queue_v1";

    private static float nextPump;
    private static PendingRest? pendingRest;

    // Relayed line of the last refused submit.
    internal static string LastNotice = "";

    // The address that worked last, used when the player does not repeat a name.
    private static string lastAddressedId = "";

    /// <summary>
    /// Case-insensitive match on "ru" only; any other language code, including a regional variant,
    /// selects English.
    /// </summary>
    internal static bool Russian => string.Equals(
        CompanionLocalization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A key missing from RemoteTalkTexts comes back as the key itself. With no args the text is
    /// used as is, so braces in it stay literal.
    /// </summary>
    internal static string T(string key, params object[] args) =>
        RemoteTalkTexts.TryGet(key, out string ru, out string en)
            ? args.Length == 0 ? CompanionLocalization.Text(key, ru, en) : CompanionLocalization.Format(key, ru, en, args)
            : key;

    internal static void Show(string line)
    {
        // Null or empty lines are dropped before any output, so they produce no toast, log or chat
        // row.
        if (string.IsNullOrEmpty(line)) return;
        Player local = Player.m_localPlayer;
        if (local != null) local.Message(MessageHud.MessageType.TopLeft, line);
        RemoteTalkToasts.Add(line);
        // Only the log copy is clipped to 200 characters; the HUD, toast and chat get the full
        // line.
        RemoteTalkLog.Info("say: " + RemoteTalkRules.Clip(line, 200));
        if (RemoteTalkSettings.RadioToChat && Chat.instance != null)
        {
            // Chat::AddString writes a local-only row.
            try { Chat.instance.AddString(line); }
            catch (Exception) { }
        }
    }

    /// <summary>Radio line: name, distance from the local player, activity and text.</summary>
    internal static string Radio(string name, Vector3 position, string activity, string text)
    {
        Player local = Player.m_localPlayer;
        // With no local player the distance is NaN, and RadioLine receives it unchanged.
        float distance = local == null ? float.NaN : Vector3.Distance(local.transform.position, position);
        return RemoteTalkRules.RadioLine(name, distance, activity, text, Russian);
    }

    /// <summary>Replies appear in the same toast/radio stream as unsolicited traffic.</summary>
    internal static void ShowRadio(RemoteCompanion companion, string text)
    {
        // A loaded body supplies live activity and position. An unloaded companion falls back to
        // its stored Position and the "far" activity text.
        string activity = companion.Body != null ? CompanionStatusReporter.BriefFor(companion.Body) : T("rtalk.activity.far");
        Show(Radio(companion.Name, companion.Body != null ? companion.Body.transform.position : companion.Position, activity, text));
        // A live companion within 30 m also gets a normal speech balloon.
        Player local = Player.m_localPlayer;
        // The balloon needs a live body, a local player and a chat instance, all within 30 m; a
        // failure there is swallowed so the radio line still stands.
        if (companion.Body != null && local != null && Chat.instance != null
            && Vector3.Distance(local.transform.position, companion.Body.transform.position) <= 30f)
            try { Chat.instance.SetNpcText(companion.Body.gameObject, Vector3.up * 2.1f, 20f, 4f, "", RemoteTalkRules.Clip(text, 120), false); }
            catch (Exception) { }
    }

    private static bool Gate(Player player, out string errorKey)
    {
        errorKey = "";
        // Checks run in this order, so the key reports the first failing condition: disabled, then
        // no or dead player, then multiplayer.
        if (!RemoteTalkSettings.Enabled) { errorKey = "rtalk.disabled"; return false; }
        if (player == null || player.IsDead()) { errorKey = "rtalk.err.player"; return false; }
        // Any peer connection counts as multiplayer; a missing ZNet is refused the same way.
        if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) { errorKey = "rtalk.err.multiplayer"; return false; }
        return true;
    }

    /// <summary>The player's companions as the directory lists them.</summary>
    internal static List<RemoteCompanion> Companions(Player player, bool refresh) =>
        RemoteTalkDirectory.Find(player, refresh, true);

    /// <summary>Dialog title: the last addressee when still listed, else the first one.</summary>
    internal static string DefaultTargetName(List<RemoteCompanion> companions)
    {
        // An empty list gives an empty title.
        if (companions.Count == 0) return "";
        foreach (RemoteCompanion companion in companions)
            if (companion.Id == lastAddressedId) return companion.Name;
        return companions[0].Name;
    }

    private static RemoteTalkSubmit Refuse(string text)
    {
        LastNotice = text;
        Show(text);
        return RemoteTalkSubmit.Refused;
    }

    /// <summary>Resolves the addressee of a typed phrase, then sends it live to a loaded companion or queues it for an unloaded one.</summary>
    internal static RemoteTalkSubmit Submit(string raw)
    {
        Player player = Player.m_localPlayer;
        // Cleared up front so a refusal from an earlier submit is never reported for this one.
        LastNotice = "";
        try
        {
            if (!Gate(player, out string blocked)) return Refuse(T(blocked));
            if (!RemoteTalkRules.PreparePhrase(raw, out string phrase, out string refusal))
                return Refuse(T(refusal, 120));

            // names is built in the same order as stray, so the index Resolve returns maps
            // straight back into stray.
            List<RemoteCompanion> stray = RemoteTalkDirectory.Find(player, false, true);
            var names = new List<string>(stray.Count);
            int preferred = -1;
            for (int i = 0; i < stray.Count; i++)
            {
                names.Add(stray[i].Name);
                // preferred stays -1 when the last addressee is no longer listed.
                if (stray[i].Id == lastAddressedId) preferred = i;
            }

            RemoteAddress address = RemoteAddressing.Resolve(phrase, names, preferred);
            if (!address.Ok) return Refuse(T(address.ErrorKey, address.ErrorName));

            RemoteCompanion target = stray[address.Index];
            // Recorded before sending, so the name sticks even if the send is then refused.
            lastAddressedId = target.Id;
            RemoteTalkLog.Info("submit phrase='" + RemoteTalkRules.Clip(address.Phrase, 120) + "' target=" + target.Name + " loaded=" + target.Loaded + " named=" + address.Named + " distance=" + Math.Round(Vector3.Distance(player.transform.position, target.Position)).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            return target.Loaded ? SendLive(target, address.Phrase) : SendQueued(target, address.Phrase);
        }
        catch (Exception exception)
        {
            CompanionDiagnostics.Record(null, "remotetalk-error", exception.GetType().Name + ": " + exception.Message);
            RemoteTalkLog.Info("submit FAILED: " + exception.GetType().Name + " " + exception.Message);
            // Any exception becomes a state refusal with "?" as the name.
            return Refuse(T("rtalk.err.state", "?"));
        }
    }

    /// <summary>Sends the phrase to a loaded companion through its LC_RemoteSay RPC and shows the reply by radio.</summary>
    internal static RemoteTalkSubmit SendLive(RemoteCompanion target, string phrase)
    {
        CompanionHumanoid body = target.Body;
        ZNetView view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return Refuse(T("rtalk.err.state", target.Name));
        if (body.IsDead()) return Refuse(T("rtalk.err.dead", target.Name));

        // The nonce pairs the reply with this exact message.
        long nonce = body.NextRemoteSayNonce();
        // Expect is registered before the RPC and Take runs right after it. This path therefore
        // succeeds only when the reply is in the inbox by the time InvokeRPC returns.
        RemoteTalkInbox.Expect(nonce);
        view.InvokeRPC("LC_RemoteSay", phrase, nonce);

        // A missing reply and an empty reply are both treated as refusals.
        if (!RemoteTalkInbox.Take(nonce, out string reply, out bool accepted, out RemoteReplyKind kind) || reply.Length == 0)
        {
            RemoteTalkLog.Info("live order got no answer (the RPC check refused it): nonce=" + nonce);
            return Refuse(T("rtalk.err.state", target.Name));
        }
        RemoteTalkLog.Info("live answer kind=" + kind + " accepted=" + accepted + " nonce=" + nonce);
        ShowRadio(target, reply);
        // These two kinds are shown but count as refused. Every other kind counts as sent, even
        // when accepted is false.
        if (kind == RemoteReplyKind.NotUnderstood || kind == RemoteReplyKind.NotReady)
        {
            LastNotice = reply;
            return RemoteTalkSubmit.Refused;
        }
        return RemoteTalkSubmit.Sent;
    }

    /// <summary>Stores an order in the unloaded companion's ZDO queue and verifies the write.</summary>
    internal static RemoteTalkSubmit SendQueued(RemoteCompanion target, string phrase)
    {
        // Small talk to an unloaded companion is acknowledged at once, never queued.
        if (RemoteTalkConversation.Classify(phrase) != RemoteSmallTalk.None)
        {
            ShowRadio(target, T("rtalk.greet.far", target.Name));
            return RemoteTalkSubmit.Sent;
        }
        // A request to go to sleep is queued in its canonical form.
        if (Core.BedSleep.SleepPhrases.TryParse(phrase, out Core.BedSleep.SleepIntent unloadedBed)
            && unloadedBed == Core.BedSleep.SleepIntent.GoToSleep)
            phrase = "иди спать";
        // Small talk and sleep requests are handled above, so only other phrases reach the parser.
        DialogueParseResult parsed = RussianDialogueParser.Parse(phrase);
        if (!parsed.Success)
        {
            // A generic parse refusal is replaced by this feature's own text; any specific parser
            // message is shown as is.
            string refusal = RemoteTalkConversation.IsGenericParseRefusal(parsed.Message)
                ? T("rtalk.err.unknown") : parsed.Message;
            ShowRadio(target, refusal);
            LastNotice = refusal;
            return RemoteTalkSubmit.Refused;
        }
        RemoteVerdict verdict = RemoteTalkRules.Classify(parsed.Intent);
        // A refused intent is answered over the radio but returns Sent, so LastNotice stays empty.
        if (!verdict.Allowed)
        {
            ShowRadio(target, T(verdict.RefusalKey));
            return RemoteTalkSubmit.Sent;
        }

        Player player = Player.m_localPlayer;
        long worldUid = ZNet.instance.GetWorldUID();
        long playerId = player.GetPlayerID();
        // The commander is read from the stored ZDO, defaulting to 0, because no live body exists.
        long commander = target.Zdo.GetLong("lc_commander", 0L);
        if (!RemoteTalkRules.CanQueue(ZNet.instance.GetPeerConnections() == 0, !player.IsDead(), commander, playerId, worldUid != 0L))
            return Refuse(T("rtalk.err.player"));

        RemoteQueueLoad load = RemoteOrderQueue.TryDecode(
            target.Zdo.GetByteArray(QueueKey, null), worldUid, playerId, out RemoteOrderQueue queue);
        double now = ZNet.instance.GetTimeSeconds();
        // The nonce is seeded from the current UTC ticks.
        long nonce = queue.NextNonce(DateTime.UtcNow.Ticks);
        RemoteEnqueueStatus status = queue.Enqueue(phrase, now, RemoteTalkSettings.QueueTtlSeconds, nonce);
        // Duplicate and QueuedDroppedOldest still fall through to the write below.
        if (status == RemoteEnqueueStatus.RejectedNonce
            || status == RemoteEnqueueStatus.RejectedPhrase
            || status == RemoteEnqueueStatus.RejectedExpiry)
        {
            string reply = T("rtalk.queued_failed", target.Name); ShowRadio(target, reply); LastNotice = reply; return RemoteTalkSubmit.Refused;
        }

        byte[] encoded = queue.Encode();
        target.Zdo.Set(QueueKey, encoded);
        // The write is read back and compared byte for byte; a missing or different copy is
        // reported as a failed queue.
        byte[]? stored = target.Zdo.GetByteArray(QueueKey, null);
        if (stored == null || stored.Length != encoded.Length || !SameBytes(stored, encoded))
        {
            string reply = T("rtalk.queued_failed", target.Name);
            ShowRadio(target, reply);
            LastNotice = reply;
            return RemoteTalkSubmit.Refused;
        }
        CompanionDiagnostics.Record(null, "remotetalk-queued",
            "status=" + status + "; load=" + load + "; entries=" + queue.Count);
        RemoteTalkLog.Info("queued for an unloaded companion: status=" + status + " entries=" + queue.Count);
        string hours = Math.Round(RemoteTalkSettings.QueueTtlSeconds / 60d).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        if (status == RemoteEnqueueStatus.Duplicate)
            ShowRadio(target, T("rtalk.queued_same"));
        else
        {
            ShowRadio(target, T("rtalk.queued", target.Name, RemoteTalkRules.Clip(phrase, 60), hours));
            if (status == RemoteEnqueueStatus.QueuedDroppedOldest)
                ShowRadio(target, T("rtalk.queued_dropped", 4));
        }
        return RemoteTalkSubmit.Queued;
    }

    /// <summary>
    /// Compares up to first.Length only; callers must check that the lengths are equal first.
    /// </summary>
    private static bool SameBytes(byte[] first, byte[] second)
    {
        for (int index = 0; index < first.Length; index++)
            if (first[index] != second[index]) return false;
        return true;
    }

    /// <summary>Local tick: directory scan, the deferred rest check, and once a second delivery of queued orders to loaded companions.</summary>
    internal static void Pump()
    {
        RemoteTalkDirectory.PumpScan(2);
        // Finish a deferred rest check once it is due.
        if (pendingRest != null && Time.unscaledTime >= pendingRest.Due) FinishRest();
        if (Time.unscaledTime < nextPump) return;
        // Unscaled time keeps delivery going whatever the game's time scale is.
        nextPump = Time.unscaledTime + 1f;
        Player player = Player.m_localPlayer;
        // Same single-player and enabled conditions as Gate, checked each second.
        if (player == null || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 || !RemoteTalkSettings.Enabled) return;

        // Only companions this player can control remotely, with a valid view.
        foreach (Character character in Character.GetAllCharacters())
        {
            // The body == null test also catches destroyed Unity objects still held by the list.
            if (character is not CompanionHumanoid body || body == null || !body.CanControlRemotely()) continue;
            ZNetView view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            byte[] queued = view.GetZDO().GetByteArray(QueueKey, null);
            if (queued == null || queued.Length == 0) continue;
            // A failure is recorded per companion and the loop continues with the rest.
            try { Deliver(body, view.GetZDO(), queued); }
            catch (Exception exception) { CompanionDiagnostics.Record(body, "remotetalk-deliver-error", exception.GetType().Name + ": " + exception.Message); }
        }
    }

    private static void Deliver(CompanionHumanoid body, ZDO zdo, byte[] bytes)
    {
        long worldUid = ZNet.instance.GetWorldUID();
        long commander = body.Commander;
        // The queue is bound to the world and the body's commander; a mismatch or corrupt bytes
        // give a non-Ok load.
        RemoteQueueLoad load = RemoteOrderQueue.TryDecode(bytes, worldUid, commander, out RemoteOrderQueue queue);
        if (load != RemoteQueueLoad.Ok)
        {
            // Corrupt or foreign storage is discarded.
            zdo.RemoveByteArray(QueueKey.GetStableHashCode());
            CompanionDiagnostics.Record(body, "remotetalk-queue-dropped", "load=" + load);
            return;
        }
        List<RemoteOrder> due = queue.TakeDue(ZNet.instance.GetTimeSeconds(), out List<RemoteOrder> expired);
        // Storage is rewritten before anything is sent, so an order that throws during SendLive is
        // not delivered again on the next pump.
        if (queue.Count == 0) zdo.RemoveByteArray(QueueKey.GetStableHashCode());
        else zdo.Set(QueueKey, queue.Encode());

        RemoteCompanion companion = new()
        { Body = body, Zdo = zdo, Id = RemoteTalkDirectory.IdOf(zdo), Name = RemoteTalkDirectory.NameOf(zdo), Position = body.transform.position };
        // Expired orders are reported before the due ones are sent.
        foreach (RemoteOrder stale in expired) ShowRadio(companion, T("rtalk.expired", RemoteTalkRules.Clip(stale.Phrase, 60)));
        foreach (RemoteOrder order in due)
        {
            // Each due order is sent live like a fresh phrase.
            ShowRadio(companion, T("rtalk.delivered", RemoteTalkRules.Clip(order.Phrase, 60)));
            // The result is ignored; a refusal still reaches the player through Refuse or
            // ShowRadio.
            SendLive(companion, order.Phrase);
        }
        CompanionDiagnostics.Record(body, "remotetalk-delivered",
            "orders=" + due.Count + "; expired=" + expired.Count);
    }

    /// <summary>Answers where the companion is: horizontal distance and compass direction from the player.</summary>
    internal static DialogueExecutionResult Where(CompanionHumanoid body)
    {
        Player? player = Player.m_localPlayer;
        if (player == null) return DialogueExecutionResult.Rejected(T("rtalk.err.player"));

        Vector3 offset = body.transform.position - player.transform.position;
        // Horizontal distance only, so height is ignored. Example: an offset of (3, 10, 4) gives 5
        // m.
        float distance = Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
        // Up to 3 m counts as near, with no direction given.
        if (distance <= 3f)
            return DialogueExecutionResult.Accepted(T("rtalk.where_near"));
        return DialogueExecutionResult.Accepted(T("rtalk.where",
                Math.Round(distance).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                RemoteTalkRules.Compass(offset.x, offset.z, Russian)));
    }

    /// <summary>Remote rest. Sleep delegates to BedSleepDialogue.OrderRemotely; otherwise the companion is ordered to stay and a rest check follows shortly.</summary>
    internal static DialogueExecutionResult Rest(CompanionHumanoid body, bool sleep)
    {
        if (sleep)
        {
            string reply = BedSleepDialogue.OrderRemotely(body, out bool accepted);
            return accepted
                ? DialogueExecutionResult.Accepted(reply)
                : DialogueExecutionResult.Rejected(reply);
        }

        // The command is issued only when the companion is not already in Stay mode.
        if (body.Mode != CompanionMode.Stay && !body.Command(CompanionMode.Stay))
            return DialogueExecutionResult.Rejected(T("rtalk.rest_stay_failed"));
        // Checked half a second later on the unscaled clock.
        pendingRest = new PendingRest { Body = body, Due = Time.unscaledTime + 0.5f };
        return DialogueExecutionResult.Accepted(T("rtalk.rest_started"));
    }

    /// <summary>Reports by radio why a companion sent to rest has no recovery destination.</summary>
    private static void FinishRest()
    {
        PendingRest? rest = pendingRest;
        // Cleared before the checks, so an early return or a throw never repeats this check.
        pendingRest = null;
        // Nothing is reported if the companion died, left Stay mode, or has no survival component
        // in the meantime.
        if (rest == null || rest.Body == null || rest.Body.IsDead() || rest.Body.Mode != CompanionMode.Stay || rest.Body.Survival == null) return;
        // A found destination needs no report; only the blocker reason is relayed.
        if (rest.Body.Survival.TryGetRecoveryDestination(out _, out string blocker)) return;
        ZNetView view = rest.Body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        ShowRadio(new RemoteCompanion
        {
            Body = rest.Body, Zdo = view.GetZDO(),
            Id = RemoteTalkDirectory.IdOf(view.GetZDO()),
            Name = RemoteTalkDirectory.NameOf(view.GetZDO()),
            Position = rest.Body.transform.position,
        }, T("rtalk.rest_failed", blocker));
    }

    private sealed class PendingRest
    {
        internal CompanionHumanoid? Body;
        internal float Due;
    }

    /// <summary>Sets the remote alert level.</summary>
    internal static DialogueExecutionResult AlertsSet(int amount)
    {
        RemoteAlertLevel level = RemoteAlertRules.FromAmount(amount);
        RemoteTalkSettings.AlertLevel = level;
        return DialogueExecutionResult.Accepted(T("alert.level.set", T(RemoteTalkTexts.LevelKey(level))));
    }

    /// <summary>Reports the current remote alert level.</summary>
    internal static DialogueExecutionResult AlertsStatus() =>
        DialogueExecutionResult.Accepted(
            T("alert.level.status", T(RemoteTalkTexts.LevelKey(RemoteTalkSettings.AlertLevel))));
}

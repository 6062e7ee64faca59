/*
 * Routes dialogue commands aimed at a companion according to the local player's role in that
 * companion's commander registry, and registers the matching texts and console commands. Route is
 * the entry: a transfer acceptance may be tried by anyone, owners handle permission orders through
 * OwnerPermission, trusted players may issue movement orders, and everyone else gets a
 * role-specific refusal. Permission changes yield a new registry that Commit saves through the
 * companion, and every permission and ownership step first needs NetworkGateOpen, which holds only
 * while no peers are connected. Reply texts come from CommanderTexts keys, localized through T.
 */
using System;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CommanderTranslationDefaults
    {
        /// <summary>
        /// Passes each entry triple from CommanderTexts.Entries to RegisterDefaults unchanged.
        /// </summary>
        internal static void Register()
        {
            foreach (var entry in CommanderTexts.Entries())
            {
                CompanionLocalization.RegisterDefaults(entry.Item1, entry.Item2, entry.Item3);
            }
        }
    }

    internal static class CompanionCommanders
    {
        /// <summary>
        /// The TryGet result is ignored and its out values are used as they come back; Format runs
        /// only when arguments are given, so an argument-free text is returned without
        /// substitution.
        /// </summary>
        internal static string T(string key, params object[] args)
        {
            CommanderTexts.TryGet(key, out string english, out string german);
            return args.Length == 0
                ? CompanionLocalization.Text(key, english, german)
                : CompanionLocalization.Format(key, english, german, args);
        }

        internal static bool NetworkGateOpen()
        {
            // True only with a live ZNet and zero peer connections, so commander changes are
            // refused whenever any other peer is connected.
            return ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0;
        }

        private static DialogueExecutionResult Rejected(string key, params object[] args)
        {
            return DialogueExecutionResult.Rejected(T(key, args));
        }

        /// <summary>
        /// Dispatch via Player.m_localPlayer. Returns null when no local player or body
        /// is present, or for owner orders that are not permission commands, letting the
        /// native intent path decide.
        /// </summary>
        internal static DialogueExecutionResult? Route(CompanionHumanoid body, DialogueIntent intent)
        {
            Player local = Player.m_localPlayer;
            if (local == null || body == null)
            {
                return null;
            }
            // The registry is loaded from the body on every call, and the role is looked up by the
            // local player's ID.
            CommanderLoad load = body.LoadCommanders();
            CommanderRole role = load.Registry.RoleOf(local.GetPlayerID());
            CommandClass command = CommanderPolicy.Classify(intent.Kind);
            // Tested before the role check, so anyone, guests included, may try to accept,
            // and Accept decides whether they are the recipient.
            if (intent.Kind == DialogueIntentKind.TransferAccept)
            {
                return AcceptTransfer(body, local, load);
            }
            // Owner movement and other non-permission orders return null so the existing intent
            // path handles them.
            if (role == CommanderRole.Owner)
            {
                if (command != CommandClass.Permission)
                {
                    return null; // owner orders run as ever
                }
                return OwnerPermission(body, local, load, intent);
            }
            // Relies on the ordering of CommanderRole values: any role at or above Trusted reaches
            // this test, Owner having returned above.
            if (role >= CommanderRole.Trusted && command == CommandClass.Movement)
            {
                return TrustedMovement(body, intent.Kind);
            }
            // Reached by guests, by trusted players giving non-movement orders, and by other
            // roles; the refusal key is picked from the role.
            return Rejected(CommanderTexts.KeyFor(CommandVerdict.Private, role));
        }

        private static DialogueExecutionResult TrustedMovement(CompanionHumanoid body, DialogueIntentKind kind)
        {
            // Only Guard, Stay and Follow map to a mode; any other kind becomes -1 cast to
            // CompanionMode, and CommandAsTrusted decides on it.
            CompanionMode mode = kind == DialogueIntentKind.Guard
                ? CompanionMode.Guard
                : kind == DialogueIntentKind.Stay ? CompanionMode.Stay
                : kind == DialogueIntentKind.Follow ? CompanionMode.Follow : (CompanionMode)(-1);
            if (!body.CommandAsTrusted(mode, out string refusal))
            {
                // The body's refusal string is returned as given, not looked up through T.
                return DialogueExecutionResult.Rejected(refusal);
            }
            return Accepted("cmd.accepted");
        }

        private static DialogueExecutionResult Accepted(string key, params object[] args)
        {
            return DialogueExecutionResult.Accepted(T(key, args));
        }

        private static DialogueExecutionResult OwnerPermission(
            CompanionHumanoid body, Player owner, CommanderLoad load, DialogueIntent intent)
        {
            // Both the no-peer gate and local control of the body are required before any case
            // below runs, status queries included.
            if (!NetworkGateOpen() || !body.CanControlLocally())
            {
                return Rejected("trust.not_owner");
            }
            CommanderRegistry registry = load.Registry;
            long ownerId = owner.GetPlayerID();
            long nowTicks = DateTime.UtcNow.Ticks;
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            // When the registry loaded as Corrupt or OwnerMismatch, this warning is put in front
            // of messages built by Commit; direct Accepted and Rejected replies do not carry it.
            string damaged = load.Status == CommanderLoadStatus.Corrupt
                || load.Status == CommanderLoadStatus.OwnerMismatch
                ? T("trust.damaged") + " " : "";
            switch (intent.Kind)
            {
                case DialogueIntentKind.TrustAdd:
                    // Adding needs the guest found by name among players, while removal below
                    // searches the registry's trusted list, so a listed player can be removed
                    // without being found as a player.
                    Player guest = CompanionHumanoid.FindPlayerByName(intent.Resource);
                    if (guest == null)
                    {
                        return Rejected("trust.no_player");
                    }
                    RegistryChange add = registry.Trust(ownerId, guest.GetPlayerID(), guest.GetPlayerName());
                    return Commit(body, add, damaged, "trust.added", CommanderRegistry.CleanName(guest.GetPlayerName()));
                case DialogueIntentKind.TrustRemove:
                    if (!registry.TryFindTrustedByName(intent.Resource, out TrustedCommander former))
                    {
                        return Rejected("trust.not_listed", CommanderRegistry.CleanName(intent.Resource));
                    }
                    return Commit(body, registry.Untrust(ownerId, former.PlayerId), damaged, "trust.removed", former.Name);
                case DialogueIntentKind.GuestsAllow:
                case DialogueIntentKind.GuestsForbid:
                    bool allow = intent.Kind == DialogueIntentKind.GuestsAllow;
                    RegistryChange guests = registry.WithGuestAccess(ownerId, allow);
                    // An unchanged guest setting reports success without saving anything.
                    if (guests.Status == RegistryStatus.Unchanged)
                    {
                        return Accepted(allow ? "guests.on" : "guests.off");
                    }
                    return Commit(body, guests, damaged, allow ? "guests.on" : "guests.off");
                case DialogueIntentKind.TrustStatus:
                    if (registry.Trusted.Count != 0)
                    {
                        return Accepted("trust.status", string.Join(", ", registry.Trusted.Select(t => t.Name)));
                    }
                    return Accepted("trust.status.none");
                case DialogueIntentKind.TransferOffer:
                    Player nearby = CompanionHumanoid.FindPlayerByName(intent.Resource);
                    if (nearby == null)
                    {
                        return Rejected("trust.no_player");
                    }
                    // Yields a positive odd nonce: ticks 1000 become 1001, and zero or negative
                    // ticks become 1.
                    long offerNonce = Math.Max(nowTicks, 1L) | 1L;
                    OwnershipTransferStatus offered = body.OwnershipTransfer.Propose(registry, ownerId,
                        nearby.GetPlayerID(), nearby.GetPlayerName(), offerNonce, now, body.TransferSafeNow());
                    if (offered != OwnershipTransferStatus.Ok)
                    {
                        return Rejected(CommanderTexts.KeyFor(offered));
                    }
                    return Accepted("transfer.proposed", body.OwnershipTransfer.ToName);
                case DialogueIntentKind.TransferConfirm:
                    OwnershipTransferStatus confirmed = body.OwnershipTransfer.OwnerConfirm(
                        registry, ownerId, body.OwnershipTransfer.Nonce, now);
                    if (confirmed != OwnershipTransferStatus.Ok)
                    {
                        return Rejected(CommanderTexts.KeyFor(confirmed));
                    }
                    // Remaining seconds are rounded up, so 4.2 seconds left is shown as 5.
                    return Accepted("transfer.confirmed", body.OwnershipTransfer.ToName,
                        (int)Math.Ceiling(body.OwnershipTransfer.Remaining(now)));
                case DialogueIntentKind.TransferCancel:
                    OwnershipTransferStatus stopped = body.OwnershipTransfer.Cancel(
                        registry, ownerId, body.OwnershipTransfer.Nonce, now);
                    // Every non-Ok status from Cancel is reported as no offer.
                    if (stopped != OwnershipTransferStatus.Ok)
                    {
                        return Rejected("transfer.no_offer");
                    }
                    return Accepted("transfer.cancelled");
                case DialogueIntentKind.OrderConfirm:
                    if (!body.TryTakeHeldOrder(out int mode))
                    {
                        return Rejected("order.none");
                    }
                    // The held value is cast to CompanionMode and applied through Command, not the
                    // trusted path used for non-owners.
                    if (!body.Command((CompanionMode)mode))
                    {
                        return Rejected("cmd.invalid");
                    }
                    return Accepted("order.applied");
                case DialogueIntentKind.CampaignPermission:
                    {
                        DialogueExecutionResult? campaign = CampaignDialogueAdapter.Handle(body, intent);
                        // A null from the campaign adapter becomes the generic not-owner refusal.
                        return campaign ?? Rejected("trust.not_owner");
                    }
                default:
                    return Rejected("trust.not_owner");
            }
        }

        private static DialogueExecutionResult Commit(
            CompanionHumanoid body, RegistryChange change, string prefix, string successKey, params object[] args)
        {
            // A failed change is rejected with the text for its status, formatted with the same
            // args as the success text, and SaveCommanders is not called.
            if (!change.Ok)
            {
                return DialogueExecutionResult.Rejected(prefix + T(CommanderTexts.KeyFor(change.Status), args));
            }
            // A save failure is reported without the damaged prefix.
            if (!body.SaveCommanders(change.Registry))
            {
                return Rejected("trust.save_failed");
            }
            return DialogueExecutionResult.Accepted(prefix + T(successKey, args));
        }

        private static DialogueExecutionResult AcceptTransfer(
            CompanionHumanoid body, Player local, CommanderLoad load)
        {
            // Acceptance needs no connected peers, this instance as executor, a living local
            // player and at most 3 m between player and companion.
            if (!NetworkGateOpen()
                || !body.IsExecutor
                || local.IsDead()
                || UnityEngine.Vector3.Distance(body.transform.position, local.transform.position) > 3f)
            {
                return Rejected("transfer.invalid");
            }
            CommanderRegistry registry = load.Registry;
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            string ownerName = "";
            // The owner's name comes from the first online player with the owner's ID; if none is
            // found or the name cleans to empty, it becomes "Player " plus the ID, for example
            // "Player 42".
            foreach (Player online in Player.GetAllPlayers())
            {
                if (online != null && online.GetPlayerID() == registry.Owner)
                {
                    ownerName = online.GetPlayerName();
                    break;
                }
            }
            if (CommanderRegistry.CleanName(ownerName).Length == 0)
            {
                ownerName = "Player " + registry.Owner;
            }
            OwnershipTransferResult accepted = body.OwnershipTransfer.Accept(
                registry, local.GetPlayerID(), body.OwnershipTransfer.Nonce, now, ownerName, body.TransferSafeNow());
            if (!accepted.Ok || accepted.Registry == null)
            {
                return Rejected(CommanderTexts.KeyFor(accepted.Status));
            }
            // Accept only returns the new registry; ExecuteOwnershipTransfer applies it, and its
            // failure is reported as a save failure.
            if (!body.ExecuteOwnershipTransfer(accepted.Registry, local))
            {
                return Rejected("transfer.save_failed");
            }
            return Accepted("transfer.accepted", CommanderRegistry.CleanName(local.GetPlayerName()));
        }

        internal static void RegisterConsole()
        {
            new Terminal.ConsoleCommand(
                "lc_commanders",
                "lc_commanders [status] - owner, trusted list, guest access, executor epoch and held order of the nearest companion",
                (Terminal.ConsoleEventArgs args) =>
                {
                    CompanionHumanoid body = Nearest();
                    if (body == null)
                    {
                        args.Context.AddString("No companion within 12 m.");
                        return;
                    }
                    CommanderLoad load = body.LoadCommanders();
                    CommanderRegistry registry = load.Registry;
                    // Load status and registry version and generation are printed together so a
                    // corrupt or mismatched load is visible next to the data actually in use.
                    args.Context.AddString("Owner " + registry.Owner + "; registry " + load.Status
                        + " v" + registry.Version + " generation " + registry.Generation
                        + "; guests " + (registry.GuestAccess ? "allowed" : "closed"));
                    args.Context.AddString("Trusted: " + (registry.Trusted.Count == 0
                        ? "none" : string.Join(", ", registry.Trusted.Select(
                            t => t.Name + "#" + t.PlayerId))));
                    // Shows this instance only when its execution lease is held; any other case is
                    // reported as another peer.
                    args.Context.AddString("Executor: " + (body.ExecLease.Held
                        ? "this instance" : "another peer")
                        + ", epoch " + body.ExecLease.Epoch
                        + "; transfer " + body.OwnershipTransfer.Stage);
                });
            new Terminal.ConsoleCommand(
                "lc_accept_npc",
                "lc_accept_npc - accept the confirmed hand-over of the nearest companion (named recipient only)",
                (Terminal.ConsoleEventArgs args) =>
                {
                    CompanionHumanoid body = Nearest();
                    Player local = Player.m_localPlayer;
                    if (body == null || local == null)
                    {
                        args.Context.AddString("No companion within 12 m.");
                        return;
                    }
                    // Builds a TransferAccept intent and sends it through Route, so all of
                    // AcceptTransfer's checks apply; a null result prints "Not available.".
                    DialogueExecutionResult? result = Route(body,
                        new DialogueIntent(DialogueIntentKind.TransferAccept, 0, ""));
                    args.Context.AddString(result?.Message ?? "Not available.");
                });
        }

        /// <summary>
        /// Scans every character for companions near the local player and returns the closest, or
        /// null when there is no local player or none is in range.
        /// </summary>
        private static CompanionHumanoid Nearest()
        {
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return null;
            }
            CompanionHumanoid found = null;
            // The search radius starts at 12 m and shrinks to each closer match; because the test
            // is <=, exactly 12 m still counts and on equal distances the later character wins.
            float best = 12f;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!(character is CompanionHumanoid body))
                {
                    continue;
                }
                float distance = UnityEngine.Vector3.Distance(body.transform.position, local.transform.position);
                if (distance <= best)
                {
                    found = body;
                    best = distance;
                }
            }
            return found;
        }
    }
}

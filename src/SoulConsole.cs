/*
 * Registers the lc_respawn console command and dispatches its subcommands against the local
 * player's afterlife store, keyed by world UID and player ID. Run first needs a local player, the
 * network and an available store. Without a subcommand it shows status; otherwise it either prints
 * a report, edits the afterlife book through AfterlifeKeeper.Update with a callback that says
 * whether an entry was changed, or walks the kept bodies in Release. Status reads both the
 * afterlife book and the separate soul store, then lists graves and kept bodies. Messages are
 * mostly localized keys through SoulSay, and an unknown subcommand prints the usage line.
 */
using System;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;

namespace Altarex.Valheim.LivingCompanion
{
    // Console command for the companion's automatic respawn: the pending
    // respawn, the recorded soul, every standing grave and kept body, and a
    // release for a kept body. Every branch answers with at least one line.
    internal static class SoulConsole
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand("lc_respawn",
                "lc_respawn [status|now|cancel|on|off|auto|release] - the companion's automatic respawn after a death: what waits, the soul, the tombstones and a kept dead body; now skips the wait, cancel cancels, on/off/auto set your choice, release [confirm] is the last resort for a kept body",
                (Terminal.ConsoleEventArgs args) => { SoulConsole.Run(args); });
        }

        /// <summary>
        /// Localizes the key with its values and appends the text to the console output.
        /// </summary>
        private static void Line(Terminal.ConsoleEventArgs args, string key, params object[] values)
        {
            args.Context.AddString(CompanionHumanoid.SoulSay(key, values));
        }

        /// <summary>
        /// Rounds to a whole number with invariant formatting; Math.Round defaults to banker's
        /// rounding, so 12.5 prints 12 and 13.5 prints 14.
        /// </summary>
        private static string N(double value)
        {
            return Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            // No argument means status; lowercasing lets "NOW" match "now".
            string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            var local = Player.m_localPlayer;
            var net = ZNet.instance;
            if (local == null || net == null)
            {
                Line(args, "soul.console.unavailable");
                return;
            }
            long world = net.GetWorldUID();
            long commander = local.GetPlayerID();
            // The store is scoped to this world and this player, so each commander in each world
            // has their own afterlife book.
            var store = ProfileBlobStore.Afterlife(world, commander);
            if (!store.Available)
            {
                Line(args, "soul.console.unavailable");
                return;
            }
            double now = net.GetTimeSeconds();
            if (sub == "status")
            {
                Status(args, world, commander, store, now);
                return;
            }
            if (sub == "now")
            {
                // The callback returns false when no respawn is open, and a false result from
                // Update is reported as "none".
                bool done = AfterlifeKeeper.Update(store, world, commander, book =>
                {
                    var e = book.OpenRespawn();
                    if (e == null) return false;
                    SoulRespawnRules.ForceNow(e);
                    return true;
                }, out _);
                Line(args, done ? "soul.console.now" : "soul.console.none");
                return;
            }
            if (sub == "cancel")
            {
                bool done = AfterlifeKeeper.Update(store, world, commander, book =>
                {
                    var e = book.OpenRespawn();
                    if (e == null) return false;
                    // Cancels only the open entry, marks the commander as the reason and stamps
                    // the state change with the current world time.
                    e.State = RespawnState.Cancelled;
                    e.Reason = RespawnReason.ByCommander;
                    e.StateWorldSeconds = now;
                    return true;
                }, out _);
                Line(args, done ? "soul.console.cancelled" : "soul.console.none");
                return;
            }
            if (sub == "release")
            {
                // Only the literal third argument "confirm" passes true; anything else makes the
                // release a request without confirmation.
                Release(args, commander, args.Args.Length > 2 && args.Args[2].ToLowerInvariant() == "confirm");
                return;
            }
            if (sub == "off" || sub == "on" || sub == "auto")
            {
                // "on" maps to ForceOn, "off" to ForceOff and "auto" to FollowConfig.
                var choice = sub == "on" ? RespawnPreference.ForceOn
                    : sub == "off" ? RespawnPreference.ForceOff : RespawnPreference.FollowConfig;
                bool done = AfterlifeKeeper.Update(store, world, commander, book =>
                {
                    book.Preference = choice;
                    return true;
                }, out _);
                // The reply key is built from the subcommand, for example "soul.console.off"; a
                // failed update is reported as unavailable.
                Line(args, done ? "soul.console." + sub : "soul.console.unavailable");
                return;
            }
            Line(args, "soul.console.usage");
        }

        private static void Status(Terminal.ConsoleEventArgs args, long world, long commander,
                                   ProfileBlobStore store, double now)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string why;
            // A failed or empty load prints the reason text as returned, not through SoulSay.
            if (!AfterlifeKeeper.TryLoad(store, world, commander, out var book, out why) || book == null)
            {
                args.Context.AddString(why);
                return;
            }
            // Shows the stored choice next to the configured AutoRespawn setting, so a
            // FollowConfig choice can be read against the config.
            string mode = CompanionHumanoid.SoulSay(book.Preference == RespawnPreference.ForceOn ? "soul.choice.on"
                        : book.Preference == RespawnPreference.ForceOff ? "soul.choice.off" : "soul.choice.config");
            Line(args, "soul.console.mode", mode,
                 CompanionHumanoid.SoulSay(SoulSettings.AutoRespawn ? "soul.choice.on" : "soul.choice.off"));
            var open = book.OpenRespawn();
            // A respawn held for too many deaths shows its chain length instead of a countdown.
            // Otherwise the wait is death time plus delay minus now, floored at 0, so death at 100
            // with delay 60 shows 30 at time 130 and 0 at time 200. Incident IDs are shortened to
            // their first eight characters.
            if (open == null) Line(args, "soul.console.none");
            else if (open.Reason == RespawnReason.TooManyDeaths)
                Line(args, "soul.console.suspended", open.IncidentId.Substring(0, 8), open.ChainLength.ToString(inv));
            else
                Line(args, "soul.console.pending", open.IncidentId.Substring(0, 8),
                     N(Math.Max(0, open.DiedWorldSeconds + open.DelaySeconds - now)),
                     open.ChainLength.ToString(inv), open.State.ToString());
            var soul = SoulKeeper.Load(ProfileBlobStore.Soul(world, commander, false), world, commander);
            if (soul.Ok)
            {
                var record = soul.Record;
                // An empty name falls back to the first eight characters of the NPC id.
                string name = record.Name.Length > 0 ? record.Name : record.NpcId.Substring(0, 8);
                Line(args, "soul.console.soul", name, record.Revision.ToString(inv),
                     record.Entries.Count.ToString(inv), N(record.WorldSeconds), "");
                // Skipped blobs are listed by key when SkippedBlobKeys names any; otherwise the
                // raw value is printed.
                if (record.SkippedBlobs != 0)
                {
                    var keys = SoulSchema.SkippedBlobKeys(record.SkippedBlobs);
                    Line(args, "soul.respawn.partial",
                         keys.Count > 0 ? string.Join(", ", keys) : record.SkippedBlobs.ToString(inv));
                }
            }
            else Line(args, "soul.console.nosoul", soul.Reason);
            // One line per grave, with its position rounded to whole units.
            foreach (var grave in book.Graves)
                Line(args, "soul.console.grave", grave.IncidentId.Substring(0, 8),
                     N(grave.X), N(grave.Z), grave.Units.ToString(inv),
                     grave.Stacks.ToString(inv), grave.State.ToString());
            foreach (var zdo in CompanionHumanoid.KeptBodies(commander))
                args.Context.AddString(CompanionHumanoid.KeptBodyLine(zdo));
        }

        private static void Release(Terminal.ConsoleEventArgs args, long commander, bool confirm)
        {
            // Each kept body gets one line. An archived body is only reported, a body loaded in
            // the scene is asked for its release with the confirm flag, and a body that is not
            // loaded is reported with its rounded position.
            var held = CompanionHumanoid.KeptBodies(commander);
            if (held.Count == 0)
            {
                Line(args, "soul.console.release.none");
                return;
            }
            foreach (var zdo in held)
            {
                if (zdo.GetBool("lc_dead_archived_v1", false))
                {
                    // Already archived; the line still belongs in the report.
                    args.Context.AddString(CompanionHumanoid.KeptBodyLine(zdo));
                    continue;
                }
                // FindInstance only resolves a body whose object is currently loaded in the scene.
                var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                var body = instance != null ? instance.GetComponent<CompanionHumanoid>() : null;
                if (body == null)
                {
                    var p = zdo.GetPosition();
                    Line(args, "soul.console.release.unloaded", N(p.x), N(p.z));
                    continue;
                }
                args.Context.AddString(body.DeathReleaseRequest(confirm));
            }
        }
    }
}

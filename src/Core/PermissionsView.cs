/*
 * Turns one PermissionsFacts value into a PermissionsSnapshot for the permissions page. Presence
 * first reduces the commander's situation to a single PermissionBlock, and Build hands that block
 * to each row builder, so a row with no refusal of its own inherits it. Each builder reads only
 * its slice of the facts and picks a value, a block, a state key, optional arguments, a note key
 * and an action. Rows whose module is absent or whose stored data cannot be read come back Unknown
 * with their own block and no action, whatever presence says. Nothing is kept between calls apart
 * from the shared empty argument array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The chat permissions page's per-permission state, as one pure transform of facts into
    // rows. Ordering is exactly the list order in Build, so a new permission lands where it is
    // appended and nowhere else moves.
    public static class PermissionsView
    {
        // Beyond this distance the commander counts as too far away to interact.
        public const float InteractionMeters = 3f;

        // The trusted list shows no more than this many names.
        public const int MaximumNames = 8;

        // Each trusted name is clipped to this many characters.
        public const int MaximumNameCharacters = 32;

        /// <summary>
        /// True for exactly the six non-None results Presence can return, which separates them from
        /// row-specific blocks such as ModuleMissing, StorageFaulted or AlreadySet.
        /// </summary>
        public static bool IsPresenceBlock(PermissionBlock block) =>
            block == PermissionBlock.NoCommander
            || block == PermissionBlock.NetworkGame
            || block == PermissionBlock.Far
            || block == PermissionBlock.NotReady
            || block == PermissionBlock.JournalLocked
            || block == PermissionBlock.Dead;

        /// <summary>
        /// The checks run in priority order, and the first match wins: death, then commander
        /// absence, then readiness, then distance.
        /// </summary>
        public static PermissionBlock Presence(in PermissionsFacts f)
        {
            if (f.Dead)
            {
                return PermissionBlock.Dead;
            }

            if (!f.CommanderPresent)
            {
                // With no commander, NetworkSolo picks which of the two absence blocks applies.
                return f.NetworkSolo ? PermissionBlock.NoCommander : PermissionBlock.NetworkGame;
            }

            // A ready commander passes before distance is examined, so an odd distance value
            // cannot block interaction once InteractReady is set.
            if (f.InteractReady)
            {
                return PermissionBlock.None;
            }

            // Control is ready but interaction is not, which this code reports as JournalLocked.
            if (f.ControlReady)
            {
                return PermissionBlock.JournalLocked;
            }

            float d = f.DistanceMeters;
            // A NaN, infinite or negative distance is not trusted as a measurement and falls back
            // to NotReady, never to Far.
            if (float.IsNaN(d) || float.IsInfinity(d) || d < 0f)
            {
                return PermissionBlock.NotReady;
            }
            // The comparison is strict, so 3.5 gives Far while exactly 3 or 2.1 gives NotReady,
            // because the commander is close but still not ready.
            return d > InteractionMeters ? PermissionBlock.Far : PermissionBlock.NotReady;
        }

        public static PermissionsSnapshot Build(in PermissionsFacts f)
        {
            PermissionBlock presence = Presence(in f);
            // Presence is computed once and shared by every row. Trusted and Language do not take
            // it, so their blocks never depend on the commander.
            PermissionRow[] rows = new[]
            {
                AutoEat(in f, presence),
                Repair(in f, presence),
                Haul(in f, presence),
                Routine(in f, presence, PermissionId.RestAtHome, "rest", RoutinePermissions.RestAtHome),
                Routine(in f, presence, PermissionId.WorkNearHome, "work", RoutinePermissions.WorkNearHome),
                NoLeave(in f, presence),
                Trips(in f, presence),
                Campaign(in f, presence, PermissionId.CampaignAutonomy, CampaignRights.Autonomy),
                Campaign(in f, presence, PermissionId.CampaignBoss, CampaignRights.Boss),
                Campaign(in f, presence, PermissionId.CampaignDungeon, CampaignRights.Dungeon),
                Campaign(in f, presence, PermissionId.CampaignBuild, CampaignRights.Build),
                Campaign(in f, presence, PermissionId.CampaignFarTravel, CampaignRights.FarTravel),
                Campaign(in f, presence, PermissionId.CampaignContainers, CampaignRights.Containers),
                Reports(in f, presence),
                Farm(in f, presence),
                Trusted(in f),
                Language(in f),
            };

            return new PermissionsSnapshot(presence, rows);
        }

        // The row's own refusal wins; only without one does presence decide.
        private static PermissionBlock First(PermissionBlock own, PermissionBlock presence)
            => own == PermissionBlock.None ? presence : own;

        /// <summary>
        /// Prints at most one decimal in invariant culture, so 12.34 becomes "12.3" and 8.0 becomes
        /// "8", whatever the machine's locale.
        /// </summary>
        private static string Number(float value) =>
            value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// As in the other toggle rows, the action's number follows the current state: 0 while
        /// allowed and 1 while not.
        /// </summary>
        private static PermissionRow AutoEat(in PermissionsFacts f, PermissionBlock presence) => new PermissionRow(
            PermissionId.AutoEat, PermissionSection.Self, PermissionControl.Toggle,
            f.AutoEat ? PermissionValue.On : PermissionValue.Off,
            presence, "autoeat", f.AutoEat ? "perm.state.allowed" : "perm.state.notallowed",
            NoArgs, "",
            new PermissionAction(DialogueIntentKind.RoutinePermission, f.AutoEat ? 0 : 1, "eat"));

        private static PermissionRow Repair(in PermissionsFacts f, PermissionBlock presence)
        {
            // Without the repair module the row is Unknown, its block ModuleMissing replaces
            // presence, and it carries no action.
            if (!f.RepairPresent)
            {
                return new PermissionRow(PermissionId.RepairGear, PermissionSection.Self,
                    PermissionControl.Toggle, PermissionValue.Unknown, PermissionBlock.ModuleMissing,
                    "repair", "perm.state.unknown", NoArgs, "", PermissionAction.None);
            }
            // The three repair states map to three values; anything other than Standing or
            // Forbidden shows as Default.
            bool on = f.Repair == RepairPermission.Standing;
            PermissionValue value = f.Repair == RepairPermission.Standing ? PermissionValue.On
                : f.Repair == RepairPermission.Forbidden ? PermissionValue.Forbidden : PermissionValue.Default;
            string state = value == PermissionValue.On ? "perm.state.allowed"
                : value == PermissionValue.Forbidden ? "perm.state.forbidden" : "perm.state.repair_default";
            // Only Standing gets RepairPreserve. Both Forbidden and Default get RepairStanding.
            return new PermissionRow(PermissionId.RepairGear, PermissionSection.Self,
                PermissionControl.Toggle, value, presence, "repair", state, NoArgs, "",
                new PermissionAction(on ? DialogueIntentKind.RepairPreserve : DialogueIntentKind.RepairStanding, 0));
        }

        private static PermissionRow Haul(in PermissionsFacts f, PermissionBlock presence)
        {
            // An absent module is checked before a fault, so a missing module reports
            // ModuleMissing even if HaulFaulted is also set.
            if (!f.HaulPresent)
            {
                return new PermissionRow(PermissionId.HaulToChest, PermissionSection.Self,
                    PermissionControl.Toggle, PermissionValue.Unknown, PermissionBlock.ModuleMissing,
                    "haul", "perm.state.unknown", NoArgs, "", PermissionAction.None);
            }
            if (f.HaulFaulted)
            {
                return new PermissionRow(PermissionId.HaulToChest, PermissionSection.Self,
                    PermissionControl.Toggle, PermissionValue.Unknown, PermissionBlock.StorageFaulted,
                    "haul", "perm.state.unknown", NoArgs, "", PermissionAction.None);
            }
            // The row is live only when the module is present and its storage is sound; presence
            // then decides the block.
            return new PermissionRow(PermissionId.HaulToChest, PermissionSection.Self,
                PermissionControl.Toggle, f.HaulAllowed ? PermissionValue.On : PermissionValue.Off,
                presence, "haul", f.HaulAllowed ? "perm.state.allowed" : "perm.state.notallowed",
                NoArgs, "",
                new PermissionAction(DialogueIntentKind.HaulPermission, f.HaulAllowed ? 0 : 1));
        }

        private static PermissionRow Routine(
            in PermissionsFacts f, PermissionBlock presence, PermissionId id, string code, RoutinePermissions bit)
        {
            // Only the given flag is tested; other routine bits do not affect this row.
            bool on = (f.Routine & bit) != 0;
            // The same code string serves as the row code and the action text. A missing home adds
            // a note but changes neither the value nor the block.
            return new PermissionRow(id, PermissionSection.Routine, PermissionControl.Toggle,
                on ? PermissionValue.On : PermissionValue.Off,
                presence, code, on ? "perm.state.allowed" : "perm.state.notallowed",
                NoArgs, f.HasHome ? "" : "perm.note.nohome",
                new PermissionAction(DialogueIntentKind.RoutinePermission, on ? 0 : 1, code));
        }

        private static PermissionRow NoLeave(in PermissionsFacts f, PermissionBlock presence)
        {
            // NoLeave counts as on only when both RestAtHome and WorkNearHome are clear; either
            // bit set turns it off.
            bool on = (f.Routine & (RoutinePermissions.RestAtHome | RoutinePermissions.WorkNearHome)) == 0;
            // When already on, AlreadySet overrides presence through First. The button's action is
            // always 0 with "leave", whatever the state.
            return new PermissionRow(PermissionId.NoLeave, PermissionSection.Routine, PermissionControl.Button,
                on ? PermissionValue.On : PermissionValue.Off,
                First(on ? PermissionBlock.AlreadySet : PermissionBlock.None, presence),
                "noleave", on ? "perm.state.noleave_on" : "perm.state.noleave_off",
                NoArgs, "",
                new PermissionAction(DialogueIntentKind.RoutinePermission, 0, "leave"), "perm.noleave.button");
        }

        private static PermissionRow Trips(in PermissionsFacts f, PermissionBlock presence)
        {
            if (!f.TripsPresent)
            {
                return new PermissionRow(PermissionId.AutonomousTrips, PermissionSection.Routine,
                    PermissionControl.Toggle, PermissionValue.Unknown, PermissionBlock.ModuleMissing,
                    "trips", "perm.state.unknown", NoArgs, "", PermissionAction.None);
            }
            // A grant counts as default when it was never chosen or came from a previous
            // commander, for example granted with source PreviousCommander.
            bool defaults = f.TripsGranted
                && (f.TripsSource == ActiveWorldRightSource.NeverChosen
                    || f.TripsSource == ActiveWorldRightSource.PreviousCommander);
            // Granted rows pick between the default and allowed keys. Ungranted rows are split by
            // source, and any other source falls to notallowed.
            string state = f.TripsGranted ? (defaults ? "perm.state.trips_default" : "perm.state.allowed")
                : f.TripsSource == ActiveWorldRightSource.Withdrawn ? "perm.state.trips_withdrawn"
                : f.TripsSource == ActiveWorldRightSource.PreviousCommander ? "perm.state.trips_previous"
                : f.TripsSource == ActiveWorldRightSource.Unreadable ? "perm.state.trips_unreadable"
                : "perm.state.notallowed";
            // A disabled trips config outranks the default note, so at most one note shows.
            string note = !f.TripsConfigEnabled ? "perm.note.trips_config"
                : defaults ? "perm.note.trips_default" : "";
            return new PermissionRow(PermissionId.AutonomousTrips, PermissionSection.Routine,
                PermissionControl.Toggle, f.TripsGranted ? PermissionValue.On : PermissionValue.Off,
                presence, "trips", state, NoArgs, note,
                new PermissionAction(DialogueIntentKind.RoutinePermission, f.TripsGranted ? 0 : 1, "trips"));
        }

        private static PermissionRow Campaign(in PermissionsFacts f, PermissionBlock presence, PermissionId id, CampaignRights right)
        {
            // The stem names the row, while the action uses CampaignRightCodes.Code of the same
            // right.
            string code = CampaignRightCodes.Stem(right);
            if (!f.CampaignPresent)
            {
                return new PermissionRow(id, PermissionSection.Campaign, PermissionControl.Toggle,
                    PermissionValue.Unknown, PermissionBlock.ModuleMissing, code, "perm.state.unknown",
                    NoArgs, "", PermissionAction.None);
            }
            // Only the six known right bits are kept, so unknown bits in CampaignGranted cannot
            // turn a row on.
            CampaignRights clean = f.CampaignGranted & (CampaignRights.Autonomy | CampaignRights.Boss
                | CampaignRights.Dungeon | CampaignRights.Build | CampaignRights.FarTravel | CampaignRights.Containers);
            bool on = (clean & right) != 0;
            // A granted campaign right other than autonomy is inert while autonomy itself is
            // not granted.
            bool inert = on && right != CampaignRights.Autonomy && (clean & CampaignRights.Autonomy) == 0;
            // Example: granted is Boss alone. The Boss row is On with campaign_inert, and the
            // Autonomy row is Off with notallowed.
            return new PermissionRow(id, PermissionSection.Campaign, PermissionControl.Toggle,
                on ? PermissionValue.On : PermissionValue.Off, presence, code,
                !on ? "perm.state.notallowed" : (inert ? "perm.state.campaign_inert" : "perm.state.allowed"),
                NoArgs, "", new PermissionAction(DialogueIntentKind.RoutinePermission, on ? 0 : 1,
                    CampaignRightCodes.Code(right)));
        }

        private static PermissionRow Reports(in PermissionsFacts f, PermissionBlock presence)
        {
            if (!f.ReportsPresent)
            {
                return new PermissionRow(PermissionId.Reports, PermissionSection.Other, PermissionControl.Toggle,
                    PermissionValue.Unknown, PermissionBlock.ModuleMissing, "reports", "perm.state.unknown",
                    NoArgs, "", PermissionAction.None);
            }
            // A disabled reports config gives Off with ConfigDisabled instead of presence, yet it
            // still carries a ReportsOn action.
            if (!f.ReportsConfigEnabled)
            {
                return new PermissionRow(PermissionId.Reports, PermissionSection.Other, PermissionControl.Toggle,
                    PermissionValue.Off, PermissionBlock.ConfigDisabled, "reports", "perm.state.reports_off",
                    NoArgs, "", new PermissionAction(DialogueIntentKind.ReportsOn, 0));
            }
            // With the config on, the player's own setting decides the value, and the action
            // requests the opposite state.
            return new PermissionRow(PermissionId.Reports, PermissionSection.Other, PermissionControl.Toggle,
                f.ReportsPlayerAllows ? PermissionValue.On : PermissionValue.Off,
                presence, "reports", f.ReportsPlayerAllows ? "perm.state.reports_on" : "perm.state.reports_off",
                NoArgs, "", new PermissionAction(
                    f.ReportsPlayerAllows ? DialogueIntentKind.ReportsOff : DialogueIntentKind.ReportsOn, 0));
        }

        private static PermissionRow Farm(in PermissionsFacts f, PermissionBlock presence)
        {
            if (!f.FarmPresent)
            {
                return new PermissionRow(PermissionId.Farm, PermissionSection.Other, PermissionControl.Button,
                    PermissionValue.Unknown, PermissionBlock.ModuleMissing, "farm", "perm.state.unknown",
                    NoArgs, "", PermissionAction.None, "perm.farm.button");
            }
            // Unreadable farm storage reports StorageFaulted with no action, unlike FarmFaulted
            // below, which only adds a note.
            if (!f.FarmReadable)
            {
                return new PermissionRow(PermissionId.Farm, PermissionSection.Other, PermissionControl.Button,
                    PermissionValue.Unknown, PermissionBlock.StorageFaulted, "farm", "perm.state.unknown",
                    NoArgs, "", PermissionAction.None, "perm.farm.button");
            }
            bool granted = f.FarmGranted;
            // Nothing granted and the storage sound: the button is refused with its reason.
            PermissionBlock own = !granted && !f.FarmFaulted ? PermissionBlock.NothingToClose : PermissionBlock.None;
            // A negative plant count is shown as 0.
            int plants = f.FarmPlants < 0 ? 0 : f.FarmPlants;
            // Arguments exist only when a plot is granted, in this order: the radius formatted by
            // Number, the plant count, then the fixed "24".
            return new PermissionRow(PermissionId.Farm, PermissionSection.Other, PermissionControl.Button,
                granted ? PermissionValue.On : PermissionValue.Off, First(own, presence), "farm",
                granted ? "perm.state.farm_plot" : "perm.state.farm_none",
                granted
                    ? new[] { Number(f.FarmRadius), plants.ToString(CultureInfo.InvariantCulture), "24" }
                    : NoArgs,
                f.FarmFaulted ? "perm.note.farm_faulted" : "", new PermissionAction(DialogueIntentKind.FarmClose, 0),
                "perm.farm.button");
        }

        private static PermissionRow Trusted(in PermissionsFacts f)
        {
            // Unreadable trusted data blocks the row with PhraseOnly, shows Unknown and offers no
            // action.
            if (!f.TrustedReadable)
            {
                return new PermissionRow(PermissionId.Trusted, PermissionSection.Other, PermissionControl.Info,
                    PermissionValue.Unknown, PermissionBlock.PhraseOnly, "trusted", "perm.state.trusted_bad",
                    NoArgs, "", PermissionAction.None);
            }

            // Never more than eight, each at most 32 characters.
            List<string> names = new List<string>(MaximumNames);
            // A null list yields no names and the trusted_none state.
            if (f.TrustedNames != null)
            {
                foreach (string n in f.TrustedNames)
                {
                    // The limit is tested before each entry, so reading stops as soon as eight
                    // names are kept.
                    if (names.Count == MaximumNames)
                    {
                        break;
                    }
                    // A null entry is treated as empty. Entries that are blank after trimming are
                    // skipped and do not count toward the eight.
                    string t = (n ?? "").Trim();
                    if (t.Length == 0)
                    {
                        continue;
                    }
                    // Longer names are cut to their first 32 characters after trimming.
                    names.Add(t.Length <= MaximumNameCharacters ? t : t.Substring(0, MaximumNameCharacters));
                }
            }
            bool some = names.Count > 0;
            // The block is always TrustedEntry, whatever presence is. The names travel as one
            // argument joined with ", ", and Guests only adds a note.
            return new PermissionRow(PermissionId.Trusted, PermissionSection.Other, PermissionControl.Info,
                some ? PermissionValue.On : PermissionValue.Off, PermissionBlock.TrustedEntry, "trusted",
                some ? "perm.state.trusted_list" : "perm.state.trusted_none",
                some ? new[] { string.Join(", ", names) } : NoArgs,
                f.Guests ? "perm.note.guests" : "", PermissionAction.None);
        }

        /// <summary>
        /// An information row whose block is always ConfigDisabled and which never carries an
        /// action; only the module flag decides On or Off.
        /// </summary>
        private static PermissionRow Language(in PermissionsFacts f) => new PermissionRow(
            PermissionId.Language, PermissionSection.Other, PermissionControl.Info,
            f.LanguageModuleEnabled ? PermissionValue.On : PermissionValue.Off,
            PermissionBlock.ConfigDisabled, "language",
            f.LanguageModuleEnabled ? "perm.state.lang_on" : "perm.state.lang_off",
            NoArgs, "", PermissionAction.None);

        /// <summary>
        /// One empty array is shared by every row that has no arguments.
        /// </summary>
        private static readonly string[] NoArgs = new string[0];
    }
}

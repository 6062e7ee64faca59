/*
 * Maps mode numbers and dialogue intents to command classes, and classes to the lowest role
 * allowed to issue them. Allows joins the two halves by comparing role enum values, and AllowsMode
 * and AllowsIntent chain classification into that check. CommandArbiter.Decide calls Allows before
 * any version or timing rule, so a refusal here leaves the arbiter's state untouched. Any value
 * not listed in a switch becomes Unknown, and Unknown, like every class except Talk and Movement,
 * needs the Owner role.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CommanderPolicy
    {
        /// <summary>
        /// Only the numbers 0 through 10 are listed; a negative or larger number is Unknown.
        /// </summary>
        public static CommandClass ClassifyMode(int mode)
        {
            switch (mode)
            {
                // Example: AllowsMode(Trusted, 2) yields Movement, whose minimum is Trusted, so it
                // is allowed.
                case 0:
                case 1:
                case 2:
                case 10:
                    return CommandClass.Movement;
                // Task modes need Owner, so AllowsMode(Trusted, 3) is refused.
                case 3:
                case 4:
                case 6:
                    return CommandClass.Task;
                // Property and Dangerous modes also resolve to Owner through the default branch of
                // MinimumRole.
                case 7:
                case 8:
                    return CommandClass.Property;
                case 5:
                case 9:
                    return CommandClass.Dangerous;
                // Any unlisted number is owner-only through this branch.
                default:
                    return CommandClass.Unknown;
            }
        }

        /// <summary>
        /// Delegates entirely to RuntimePolicyRules.IsWorkMode; no mode list is kept here.
        /// </summary>
        public static bool IsProtectedTaskMode(int mode) { return RuntimePolicyRules.IsWorkMode(mode); }

        /// <summary>
        /// Used by AllowsIntent. Each intent can appear in only one case, so the order of the
        /// groups has no effect.
        /// </summary>
        public static CommandClass Classify(DialogueIntentKind kind)
        {
            switch (kind)
            {
                // These are the only intents a Guest passes, and Decide accepts Talk without
                // recording a version.
                case DialogueIntentKind.Status:
                case DialogueIntentKind.WhyStopped:
                case DialogueIntentKind.Needs:
                case DialogueIntentKind.Capabilities:
                case DialogueIntentKind.Personality:
                    return CommandClass.Talk;
                // Movement intents are open to Trusted and Owner roles.
                case DialogueIntentKind.Follow:
                case DialogueIntentKind.Stay:
                case DialogueIntentKind.Guard:
                case DialogueIntentKind.Retreat:
                    return CommandClass.Movement;
                // Task, Property, Dangerous, PrivateInfo and Permission all resolve to Owner, so
                // the split among them matters only to code that reads the class itself.
                case DialogueIntentKind.Collect:
                case DialogueIntentKind.Forage:
                case DialogueIntentKind.Equip:
                case DialogueIntentKind.ReturnHome:
                case DialogueIntentKind.SetHome:
                case DialogueIntentKind.NoAttackFirst:
                case DialogueIntentKind.NoChase:
                case DialogueIntentKind.Resume:
                case DialogueIntentKind.Cancel:
                case DialogueIntentKind.Gather:
                case DialogueIntentKind.FollowAndGather:
                case DialogueIntentKind.TargetGather:
                case DialogueIntentKind.Survey:
                case DialogueIntentKind.SurveyStop:
                case DialogueIntentKind.RoutinePermission:
                case DialogueIntentKind.HaulPermission:
                case DialogueIntentKind.ReportsOff:
                case DialogueIntentKind.ReportsOn:
                case DialogueIntentKind.MapMarkersOn:
                case DialogueIntentKind.MapMarkersOff:
                case DialogueIntentKind.StanceBalanced:
                case DialogueIntentKind.StancePassive:
                case DialogueIntentKind.StanceRanged:
                case DialogueIntentKind.StanceMelee:
                case DialogueIntentKind.StanceGuardCommander:
                case DialogueIntentKind.StanceHoldFire:
                case DialogueIntentKind.GatherLimitSet:
                case DialogueIntentKind.CharcoalResume:
                case DialogueIntentKind.CharcoalCancel:
                case DialogueIntentKind.SneakOn:
                case DialogueIntentKind.SneakOff:
                case DialogueIntentKind.CookingCancel:
                case DialogueIntentKind.CampaignCancel:
                    return CommandClass.Task;
                case DialogueIntentKind.Eat:
                case DialogueIntentKind.Craft:
                case DialogueIntentKind.BuildHouse:
                case DialogueIntentKind.BuildShelter:
                case DialogueIntentKind.BuildStorage:
                case DialogueIntentKind.BuildPlatform:
                case DialogueIntentKind.BuildFence:
                case DialogueIntentKind.BuildConfirm:
                case DialogueIntentKind.CraftChain:
                case DialogueIntentKind.CraftChainConfirm:
                case DialogueIntentKind.CraftChainResume:
                case DialogueIntentKind.CraftChainCancel:
                case DialogueIntentKind.RepairOrder:
                case DialogueIntentKind.RepairAllow:
                case DialogueIntentKind.RepairForbid:
                case DialogueIntentKind.HaulOrder:
                case DialogueIntentKind.GoalLoopOrder:
                case DialogueIntentKind.StorageSortOrder:
                case DialogueIntentKind.StorageRestockOrder:
                case DialogueIntentKind.StorageReturnTool:
                case DialogueIntentKind.CampBuild:
                case DialogueIntentKind.ChestSortOrder:
                case DialogueIntentKind.ChestSortLabel:
                case DialogueIntentKind.CharcoalMake:
                case DialogueIntentKind.TerraformLevel:
                case DialogueIntentKind.TerraformTill:
                case DialogueIntentKind.TerraformPath:
                case DialogueIntentKind.FishingOrder:
                case DialogueIntentKind.CookingMake:
                case DialogueIntentKind.ChestRightOrder:
                case DialogueIntentKind.ItemHandover:
                    return CommandClass.Property;
                // Has its own case but yields the same class as the group after it.
                case DialogueIntentKind.CampaignOrder:
                    return CommandClass.Dangerous;
                case DialogueIntentKind.AttackFirst:
                case DialogueIntentKind.Scout:
                case DialogueIntentKind.Harvest:
                case DialogueIntentKind.RecoverBelongings:
                case DialogueIntentKind.RecoverConfirm:
                    return CommandClass.Dangerous;
                // Memory, map, death, status and plan questions are PrivateInfo, not Talk, so
                // MinimumRole gives them only to Owner.
                case DialogueIntentKind.Memory:
                case DialogueIntentKind.MapGive:
                case DialogueIntentKind.MapReceive:
                case DialogueIntentKind.MapExchange:
                case DialogueIntentKind.MapNew:
                case DialogueIntentKind.MapVisited:
                case DialogueIntentKind.MapDanger:
                case DialogueIntentKind.MapResources:
                case DialogueIntentKind.SurveyReport:
                case DialogueIntentKind.DeathWhere:
                case DialogueIntentKind.DeathWhat:
                case DialogueIntentKind.DeathWhy:
                case DialogueIntentKind.RoutineStatus:
                case DialogueIntentKind.RepairStatus:
                case DialogueIntentKind.HaulStatus:
                case DialogueIntentKind.GoalLoopStatus:
                case DialogueIntentKind.MapMarkerStatus:
                case DialogueIntentKind.StanceStatus:
                case DialogueIntentKind.GatherLimitAsk:
                case DialogueIntentKind.StorageWhere:
                case DialogueIntentKind.StorageStatus:
                case DialogueIntentKind.StorageTripAdvice:
                case DialogueIntentKind.CampStatus:
                case DialogueIntentKind.CharcoalStatus:
                case DialogueIntentKind.TerraformStatus:
                case DialogueIntentKind.SneakStatus:
                case DialogueIntentKind.FishingStatus:
                case DialogueIntentKind.CookingStatus:
                case DialogueIntentKind.CampaignStatus:
                case DialogueIntentKind.CampaignPlan:
                    return CommandClass.PrivateInfo;
                // Trust, guest, transfer and confirmation intents form the Permission class.
                case DialogueIntentKind.TrustAdd:
                case DialogueIntentKind.TrustRemove:
                case DialogueIntentKind.TrustStatus:
                case DialogueIntentKind.GuestsAllow:
                case DialogueIntentKind.GuestsForbid:
                case DialogueIntentKind.TransferOffer:
                case DialogueIntentKind.TransferConfirm:
                case DialogueIntentKind.TransferAccept:
                case DialogueIntentKind.TransferCancel:
                case DialogueIntentKind.OrderConfirm:
                case DialogueIntentKind.CampaignPermission:
                    return CommandClass.Permission;
                // An intent missing from every group is Unknown and owner-only.
                default:
                    return CommandClass.Unknown;
            }
        }

        /// <summary>
        /// Only Talk and Movement have a minimum below Owner.
        /// </summary>
        public static CommanderRole MinimumRole(CommandClass commandClass)
        {
            switch (commandClass)
            {
                case CommandClass.Talk:
                    // Private companion state is available to anyone who can
                    // already speak to the companion. It is not authority.
                    return CommanderRole.Guest;
                case CommandClass.Movement:
                    // Once registered, a member may at least walk the
                    // companion to them; ownership remains exclusive.
                    return CommanderRole.Trusted;
                // Reached by Task, Property, Dangerous, PrivateInfo, Permission and Unknown.
                default:
                    // Work modes, permissions, transfer and unknown future
                    // modes are closed to non-owners rather than guessed.
                    return CommanderRole.Owner;
            }
        }

        /// <summary>
        /// Example: Allows(Guest, Movement) fails because Movement needs Trusted; Allows(None,
        /// Talk) fails on the first test whatever None's enum value is.
        /// </summary>
        public static bool Allows(CommanderRole role, CommandClass commandClass)
        {
            return role != CommanderRole.None && role >= MinimumRole(commandClass);
        }

        /// <summary>
        /// AllowsIntent(Guest, Status) is true because Status classifies as Talk.
        /// </summary>
        public static bool AllowsIntent(CommanderRole role, DialogueIntentKind kind)
        {
            return Allows(role, Classify(kind));
        }

        /// <summary>
        /// Same check for raw mode numbers via ClassifyMode.
        /// </summary>
        public static bool AllowsMode(CommanderRole role, int mode)
        {
            return Allows(role, ClassifyMode(mode));
        }
    }
}

using System;

using UnityEngine;

using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
        /// <summary>
        /// Each right is added independently, except base upkeep, which needs the economy right
        /// granted above.
        /// </summary>
        private AutoWorkRights AutoWorkGranted()
        {
            var rights = AutoWorkRights.None;

            // No owner: no chest to pay into and no right to spend anything.
            if (body.Commander == 0)
            {
                return rights;
            }
            var economyHost = GetComponent<CompanionEconomy>();
            if (economyHost != null && economyHost.Autonomous)
            {
                rights |= AutoWorkRights.Economy;
            }
            // The routine's own two rights.
            RoutinePermissions grants = body.RoutineRights;
            if ((grants & RoutinePermissions.RestAtHome) != 0)
            {
                rights |= AutoWorkRights.RestAtHome;
            }
            if ((grants & RoutinePermissions.EatWhenHungry) != 0)
            {
                rights |= AutoWorkRights.EatWhenHungry;
            }
            // Mending your things is allowed only on a standing permission, never on "ask".
            var repairHost = GetComponent<CompanionRepair>();
            // A permission of "ask" grants nothing here.
            if (repairHost != null && repairHost.StandingPermission == RepairPermission.Standing)
            {
                rights |= AutoWorkRights.Repair;
            }
            // Cooking at the cooking station, when this companion is permitted to.
            if (CompanionCooking.PermittedFor(body))
            {
                rights |= AutoWorkRights.Cooking;
            }
            // Base upkeep needs the base rounds setting, the economy itself, a supply grant,
            // and a known base.
            Vector3 limitHome;
            if (AutoWorkSettings.BaseRounds
                && (rights & AutoWorkRights.Economy) != 0
                && economyHost != null
                && economyHost.BaseUpkeepHasSupplyGrant
                && GatherLimitRuntime.TryBase(body, out limitHome))
            {
                rights |= AutoWorkRights.BaseUpkeep;
            }
            return rights;
        }

        // Enemies, a recent attack, unsafe ground, pressing needs, water, combat moves,
        // or suspended tasks all count as danger.
        private bool AutoWorkDanger()
        {
            // A hit within the last 10 seconds counts as danger, longer than the 6 seconds the
            // station errand uses.
            return observedEnemies > 0 || enemy != null || defenseThreat != null || realThreats > 0
                || Time.time - recentAttackTime < 10f
                || needs.UnsafeEnvironment || needs.RequiresRecovery || needs.RequiresShelter || needs.RequiresUnloading
                || body.Survival.RecoveryInProgress
                || body.IsSwimming() || body.InWater() || body.InAttack() || body.InDodge()
                || tasksSuspended;
        }

        // Any long order already under way, or a death-recovery trip, keeps the order open.
        private bool AutoWorkOrderOpen()
        {
            // A missing component reads as not open, because null compared with true is false.
            if (GetComponent<CompanionGoalLoop>()?.Open == true
                || GetComponent<CompanionCampaign>()?.Open == true
                || GetComponent<CompanionHaul>()?.Active == true
                || GetComponent<CompanionLogistics>()?.Active == true
                || GetComponent<CompanionRepair>()?.Active == true
                || GetComponent<CompanionCharcoal>()?.Open == true
                || GetComponent<CompanionSmelter>()?.Active == true
                || GetComponent<CompanionBrewing>()?.Active == true
                || GetComponent<CompanionCooking>()?.Active == true
                || GetComponent<CompanionFarm>()?.Active == true
                || GetComponent<CompanionFishing>()?.Active == true
                || GetComponent<CompanionTerraform>()?.Active == true
                || GetComponent<CompanionChestSort>()?.Active == true
                || GetComponent<CompanionBaseKeeper>()?.Active == true
                || GetComponent<ProgressionDriver>()?.Active == true
                || GetComponent<CompanionSilverDowsing>()?.Active == true
                || HuntBossStatus.AnyActive(body)
                || GetComponent<CompanionHusbandry>()?.Active == true)
            {
                return true;
            }
            return AutoWorkDeathTrip();
        }

        private bool AutoWorkDeathTrip()
        {
            try
            {
                CompanionDeathWatch watch = GetComponent<CompanionDeathWatch>();
                // The recovery carries its own gates and its own abandoning path. Sending the same
                // companion to begin a fresh job while it waits could leave the corpse pair in limbo.
                return watch != null && watch.Recovery != null && watch.Recovery.Active;
            }
            catch (Exception)
            {
                // A throw reads as no recovery under way, so a faulting watch does not hold the
                // order open.
                return false;
            }
        }

        private bool AutoWorkOnShip(Player commander)
        {
            // On a vessel - riding, boarding, or still in the passenger session - auto-work pauses.
            // The chooser's paths are over land: an errand would pick nearest by straight-line
            // distance and walk into the sea. A following companion also pauses while the
            // commander stands on, or steers, their own ship.
            return shipSession.Active
                || body.GetStandingOnShip() != null
                || body.Mode == CompanionMode.Follow
                    && commander != null
                    && (commander.GetStandingOnShip() != null || commander.GetControlledShip() != null);
        }

        // Asleep or seated counts as busy; waiting on a seat does not.
        private bool AutoWorkSleeping()
        {
            // A missing seat or bed counts as not holding the body.
            return (body.Seat?.HoldsBody ?? false) || (body.BedSleep?.HoldsBody ?? false)
                || (body.Sit != null && body.Sit.HoldsBody && !body.Sit.WaitSeated && !body.Sit.WaitEngaged);
        }

        private float AutoWorkStamina()
        {
            float max = body.GetMaxStamina();
            // With no maximum the fraction is 0 rather than a division by zero. 30 of 120 gives
            // 0.25.
            return max > 0f ? body.Stamina / max : 0f;
        }

        private bool CookingEngaged()
        {
            // Narrower than AutoWorkDanger: needs, water and suspended tasks do not stop cooking.
            return enemy != null || defenseThreat != null || body.InAttack() || body.InDodge() || Time.time - recentAttackTime < 10f;
        }

        // The facts that cost nothing but a few reads: the coarse chooser gates, the
        // day and its skip flag. The stock and the tool probes are the expensive part,
        // so the cadence above calls them only when a decision could actually be asked for.
        private AutoWorkFacts AutoWorkCheapFacts(Player commander, double now, bool role, AutoWorkRights rights)
        {
            EnvMan environment = EnvMan.instance;
            // Ready requires the commander to be the local player and ZNet to report no peer
            // connections. SecondsSinceCommand is capped at 1e6 before the float cast. IdleSeconds
            // is filled in by the caller, and NaN marks an unknown day or distance.
            var facts = new AutoWorkFacts
            {
                Now = now,
                Enabled = true,
                Rights = rights,
                RoleIdle = role,
                Ready = commander != null && !commander.IsDead() && commander == Player.m_localPlayer
                    && body.Commander != 0 && commander.GetPlayerID() == body.Commander
                    && body.StateReady && !body.PersistenceError && !body.Survival.Failed
                    && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0,
                OrderOpen = AutoWorkOrderOpen(),
                Danger = AutoWorkDanger(),
                Sleeping = AutoWorkSleeping(),
                Conversation = Plugin.IsConversationOpenFor(body),
                InventoryLocked = body.InventoryMutationLocked,
                SecondsSinceCommand = (float)Math.Min(now - autoCommandAt, 1e6),
                IdleSeconds = 0f,
                RequiredIdleSeconds = AutoWorkSettings.IdleSeconds,
                DayFraction = environment != null ? environment.GetDayFraction() : float.NaN,
                TimeSkipping = environment != null && environment.IsTimeSkipping(),
                HealthFraction = body.GetHealthPercentage(),
                StaminaFraction = AutoWorkStamina(),
                Hungry = needs.ActiveFoods == 0,
                HasFood = body.Survival.AutoEatWouldEat(),
                DistanceToHome = float.NaN,
                CommanderDistanceToHome = float.NaN,
                MaxJobsPerDay = AutoWorkSettings.MaxJobsPerDay,
                PortionUnits = 20,
                DepositLine = 20,
                JobsToday = autoLedger.JobsOn(RoutineDayIndex())
            };
            // Without a base both distances stay NaN. The commander's distance also stays NaN when
            // the commander is absent or dead.
            if (GatherLimitRuntime.TryBase(body, out Vector3 home))
            {
                facts.HasHome = true;
                facts.DistanceToHome = Vector3.Distance(transform.position, home);
                if (commander != null && !commander.IsDead())
                {
                    facts.CommanderDistanceToHome = Vector3.Distance(commander.transform.position, home);
                }
            }
            return facts;
        }

        /// <summary>
        /// A configured 500 with limit 200 gives 200, and with limit 0 gives 500. A configured
        /// value of zero or below always gives 0.
        /// </summary>
        private static int AutoWorkTarget(int configured, int limit)
        {
            return configured > 0
                ? (limit > 0 ? Math.Min(configured, limit) : configured)
                : 0;
        }
    }
}

using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;

namespace Altarex.Valheim.LivingCompanion
{
    /// A route for a grave that is INSIDE a dungeon. The body first walks to
    /// the outside face of the dungeon's entrance door and *activates* it: the
    /// companion crosses a door by using it, never by having his position
    /// written. The crossing itself is done by the stock dungeon doorway
    /// through CompanionPortalFollow.
    internal sealed class DungeonGraveRoute : IGraveInteriorRoute
    {
        /// <summary>
        /// How long a door lookup is reused before OutsideDoorNear runs again: a lookup at t=10
        /// serves every Cross call until t=12.
        /// </summary>
        private const float DoorLookSeconds = 2f;

        private readonly CompanionHumanoid body;
        private Teleport door;
        private Teleport crossed;
        private float doorLookAt;
        private float settleUntil;
        /// <summary>
        /// NaN marks "no entrance known". Cross refuses until TryEntrance sets a real point, and
        /// Cancel puts the NaN back.
        /// </summary>
        private Vector3 entrance = new Vector3(float.NaN, float.NaN, float.NaN);

        private DungeonGraveRoute(CompanionHumanoid body)
        {
            this.body = body;
        }

        internal static IGraveInteriorRoute For(CompanionHumanoid body)
        {
            // A null body gives no route at all, rather than a route that would refuse every call.
            return body == null ? null : new DungeonGraveRoute(body);
        }

        internal Teleport Crossed
        {
            get { return crossed; }
        }

        /// Reasons that mean "wait and ask again" rather than a refusal.
        /// NotAtDoor belongs here: the body is still walking to the door.
        internal static bool IsWait(DungeonCrossReason reason)
        {
            return reason == DungeonCrossReason.Interval ||
                reason == DungeonCrossReason.InProgress ||
                reason == DungeonCrossReason.AreaNotReady ||
                reason == DungeonCrossReason.NotAtDoor;
        }

        /// The grave's entrance, and the door of it: the outside Teleport
        /// nearest to the entrance point. When a door is found, its position
        /// becomes the entrance the body is walked to.
        public bool TryEntrance(float x, float y, float z, out float entranceX,
            out float entranceY, out float entranceZ)
        {
            // The outputs stay NaN whenever false is returned.
            entranceX = entranceY = entranceZ = float.NaN;
            Vector3 exit;
            if (body == null || !DeathRecoveryRunner.TryEntrancePoint(body, x, y, z, out exit))
            {
                return false;
            }
            // With no outside door near, the entrance point itself is kept and door stays null.
            // Cross looks the door up again once the zone is loaded.
            Teleport near = DeathRecoveryRunner.OutsideDoorNear(exit);
            if (near != null)
            {
                exit = near.transform.position;
            }
            entrance = exit;
            door = near;
            entranceX = exit.x;
            entranceY = exit.y;
            entranceZ = exit.z;
            return true;
        }

        /// Walk to the door and activate it. Every outcome is a decision the
        /// runner acts on:
        ///
        ///  * Approach: the body is walking to the door.
        ///  * Busy: the door has been asked, or the entrance is not loaded
        ///    yet; the request is made again later.
        ///  * Inside: the body is already in an interior.
        ///  * Refused: no entrance is known or no door will take the body.
        public GraveDoorState Cross(float dt)
        {
            if (body == null)
            {
                return GraveDoorState.Refused;
            }
            // If the body is already inside, the crossing has completed.
            if (Character.InInterior(body.transform.position))
            {
                door = null;
                return GraveDoorState.Inside;
            }
            float now = Time.time;
            // settleUntil is zero until a crossing commits, so this only holds Busy after a
            // commit.
            if (now < settleUntil)
            {
                // A committed crossing that has not landed yet: the plan is
                // busy, never a second crossing.
                return GraveDoorState.Busy;
            }
            if (float.IsNaN(entrance.x))
            {
                return GraveDoorState.Refused;
            }
            // The entrance must be loaded before its door can be used.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(entrance))
            {
                // Not loaded YET is not the same as impossible: ask again later.
                return GraveDoorState.Busy;
            }
            // Look the door up again when it is missing, or once the last look
            // has gone stale.
            if (door == null || (!(bool)door) || now >= doorLookAt)
            {
                doorLookAt = now + DoorLookSeconds;
                door = DeathRecoveryRunner.OutsideDoorNear(entrance);
            }
            if (door == null || !(bool)door)
            {
                return GraveDoorState.Refused;
            }
            CompanionPortalFollow follow = body.GetComponent<CompanionPortalFollow>();
            // Without a CompanionPortalFollow the attempt reports NotExecutor. IsWait does not
            // count that as a wait, so it ends as Refused.
            DungeonCrossAttempt result = follow != null
                ? follow.CrossDungeonDoor(door)
                : new DungeonCrossAttempt { Reason = DungeonCrossReason.NotExecutor };
            if (result.Committed)
            {
                // The crossing is in flight. Remember the door and undertake
                // nothing for a while so the next decision reads where the body
                // actually landed.
                settleUntil = now + 3f;
                crossed = door;
                CompanionDiagnostics.Record(body, "death-recovery",
                    "interior grave: crossed the outside door (stock crossing " +
                    result.Token.ToString() + ")");
                return GraveDoorState.Busy;
            }
            if (result.Reason == DungeonCrossReason.NotAtDoor)
            {
                // The anchor is the door's current position, which can differ from the entrance
                // point if the door was looked up again.
                body.SetDeathTripAnchor(door.transform.position);
                return GraveDoorState.Approach;
            }
            if (IsWait(result.Reason))
            {
                return GraveDoorState.Busy;
            }
            return GraveDoorState.Refused;
        }

        public void Cancel()
        {
            // doorLookAt is left as is; a null door forces a fresh lookup on the next Cross
            // anyway.
            door = null;
            crossed = null;
            // Without this reset, a new plan started within the settle window would read Busy.
            settleUntil = 0f;
            entrance = new Vector3(float.NaN, float.NaN, float.NaN);
        }
    }
}

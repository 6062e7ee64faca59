/*
 * Pairs the wheel region a point falls in with the slot action there. The Outside and Centre hits
 * carry no action.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct WheelHit
    {
        public WheelHitKind Kind { get; }
        public WheelAction Action { get; }

        public WheelHit(WheelHitKind kind, WheelAction action) { Kind = kind; Action = action; }

        public static WheelHit Outside => new WheelHit(WheelHitKind.Outside, WheelAction.None);
        public static WheelHit Centre => new WheelHit(WheelHitKind.Centre, WheelAction.None);

        /// <summary>
        /// Yields just the kind, for example "Outside", or "kind:action" when there is an action.
        /// </summary>
        public override string ToString() => Kind + (Action == WheelAction.None ? "" : ":" + Action);
    }
}

/*
 * Holds the result of one sitting-phase update and formats it as Phase/Action, adding (Reason)
 * only when the reason is not None.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{

    /// <summary>
    /// Решение одного обновления фазы посадки.
    /// </summary>
    public struct SitDecision
    {
        public SitAction Action;
        public SitStandReason Reason;
        public SitPhase Phase;
        public override string ToString()
        {
            return Phase.ToString() + "/" + Action.ToString() + (Reason == SitStandReason.None ? "" : "(" + Reason.ToString() + ")");
        }
    }
}

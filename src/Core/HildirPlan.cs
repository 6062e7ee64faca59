using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Текущий шаг цепочки заказов Хильдир и что он отпирает у торговца.</summary>
    public sealed class HildirPlan
    {
        public HildirStage Stage;
        /// <summary>
        /// Quest is read only for stages other than Done and MeetHildir.
        /// </summary>
        public HildirQuest Quest;
        public bool HildirKnown;
        public bool DungeonKnown;
        public ResolverBlock Block;
        public bool TooHeavy;
        public int Done;
        /// <summary>
        /// Empty when this step opens no trades.
        /// </summary>
        public List<KbTrade> Unlocks = new List<KbTrade>();
    }
}

/*
 * Native resource data: the items it knows and the rows for each item.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface INativeResourceKnowledge
    {
        IEnumerable<string> KnownItems();
        IEnumerable<NativeKnowledgeRow> RowsFor(string item);
    }
}

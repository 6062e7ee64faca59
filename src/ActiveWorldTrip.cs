using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// One far task a lease keeps its area loaded for: its kind and id, the commander who gave it,
/// where it goes and how near it must get. Running goes false when the task ends, is cancelled or
/// loses its right; every holder of the same object then sees it as ended.
/// </summary>
internal sealed class ActiveWorldTrip
{
    internal ActiveWorldTaskKind Kind;
    internal string TaskId = "";
    internal long Owner;
    internal Vector3 Destination;
    internal float Stop;
    internal bool Running;
}

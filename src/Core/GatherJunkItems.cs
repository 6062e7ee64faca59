/*
 * Holds two immutable value types: one describing a held stack with its kind, equipped flag and
 * per-unit carry weight, and one naming a prefab and a unit count to drop.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct JunkItem
    {
        public readonly string Prefab;
        public readonly int Units;
        public readonly JunkKind Kind;
        /// <summary>True for an item that is currently equipped.</summary>
        public readonly bool Equipped;
        /// <summary>Carry weight of one unit.</summary>
        public readonly float UnitWeight;

        public JunkItem(string prefab, int units, JunkKind kind, bool equipped, float unitWeight)
        {
            // A null prefab is stored as an empty string, unlike JunkDrop, which keeps whatever it
            // is given.
            Prefab = prefab ?? "";
            Units = units;
            Kind = kind;
            Equipped = equipped;
            UnitWeight = unitWeight;
        }
    }

    public readonly struct JunkDrop
    {
        public readonly string Prefab;
        public readonly int Units;

        public JunkDrop(string prefab, int units)
        {
            Prefab = prefab;
            Units = units;
        }
    }
}

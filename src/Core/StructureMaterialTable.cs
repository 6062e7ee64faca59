namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Support and loss per building material. The code does not state these values; they were
    /// chosen here after the game's own materials (wood 100 max, 10 min), with the less common
    /// materials placed beside the nearest common one. An unknown material reads as Wood.
    /// </summary>
    public static partial class StructureMaterialTable
    {
        public static StructureMaterialProperties Get(StructureMaterial material)
        {
            switch (material)
            {
                case StructureMaterial.Stone: return new StructureMaterialProperties(1000f, 100f, 1f, 0.125f);
                case StructureMaterial.Iron: return new StructureMaterialProperties(1500f, 20f, 0.07f, 0.077f);
                case StructureMaterial.HardWood: return new StructureMaterialProperties(140f, 10f, 0.1f, 0.0833f);
                case StructureMaterial.Marble: return new StructureMaterialProperties(1500f, 100f, 0.3f, 0.1f);
                case StructureMaterial.Ashstone: return new StructureMaterialProperties(1500f, 100f, 0.3f, 0.1f);
                case StructureMaterial.Ancient: return new StructureMaterialProperties(1000f, 100f, 1f, 0.125f);
                case StructureMaterial.Ice: return new StructureMaterialProperties(100f, 10f, 0.15f, 0.1f);
                case StructureMaterial.Timberwood: return new StructureMaterialProperties(140f, 10f, 0.1f, 0.0833f);
                default: return new StructureMaterialProperties(100f, 10f, 0.15f, 0.1f);
            }
        }
    }
}

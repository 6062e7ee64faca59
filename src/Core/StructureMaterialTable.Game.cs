namespace Altarex.Valheim.LivingCompanion.Core
{
    public static partial class StructureMaterialTable
    {
        /// <summary>The game's own material, read through the same table (matched by name; an unknown one reads as Wood).</summary>
        public static StructureMaterialProperties Get(WearNTear.MaterialType material)
        {
            StructureMaterial own;
            return Get(System.Enum.TryParse(material.ToString(), out own) ? own : StructureMaterial.Wood);
        }
    }
}

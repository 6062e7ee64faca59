namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum KbBiomeArea
    {
        Edge,
        Median,
        Everything
    }
}

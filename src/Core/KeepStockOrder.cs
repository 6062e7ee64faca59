namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One keep-stock order: keep Target of Item in stock, restored by Method.</summary>
    public sealed class KeepStockOrder
    {
        public string Item = "";
        public int Target;
        public KeepStockMethod Method;
    }
}

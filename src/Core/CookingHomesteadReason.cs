namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why homestead cooking or brewing may run, or what stops it.</summary>
    public enum CookingHomesteadReason
    {
        Ready,
        Disabled,
        PermissionOff,
        NotReady,
        Unsafe,
        InventoryHeld,
        ExistingExecutorCustody,
        MissingInput,
        InvalidRequest,
        UnknownFacts,
        Unsupported,
    }
}

using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Which sanction a destination container offers the economy.</summary>
[Flags]
public enum EconomyContainerRights
{
    /// <summary>
    /// Members are powers of two so rights combine: Take | Deposit is 3, and None (0) grants
    /// nothing.
    /// </summary>
    None = 0,
    Take = 1,
    Deposit = 2,
    /// <summary>Fuel or ore for a production place.</summary>
    Production = 4,
    All = Take | Deposit | Production,
}

/// <summary>What handling a document asks of a container.</summary>
public enum EconomyTaskKind
{
    Take,
    Deposit,
    Craft,
    ChestTake = Take,
    Fetch = Take,
    Load = Take,
    TakeFromContainer = Take,
    TakeItems = Take,
}

/// <summary>
/// Where a task stands.
/// </summary>
public enum EconomyTaskStatus
{
    Accepted,
    Running,
    Interrupted,
    Blocked,
    Completed,
    Cancelled,
    Failed,
    Pending = Accepted,
}

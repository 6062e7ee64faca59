using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// One player's rights on one container. Key joins User and Id, so the same container id under
/// different users gives different keys.
/// </summary>
public sealed class EconomyGrant {
    public long User;

    public uint Id;

    public float X;
    public float Y;
    public float Z;

    public string Key => $"{User}:{Id}";

    public EconomyContainerRights Rights;

    public int Reserve;

    public readonly List<string> Items = new();

    public bool TakesAny => EconomyGrantItems.CoversAny(Items, Rights, EconomyContainerRights.Take);

    public bool DepositsAny =>
        EconomyGrantItems.CoversAny(Items, Rights, EconomyContainerRights.Deposit);

    public bool Allows(EconomyContainerRights right, string item) =>
        EconomyGrantItems.Allows(Items, Rights, right, item);

    public List<string> ListedItems => EconomyGrantItems.Listed(Items);

    public bool AllowsAnyRight(string item) =>
        EconomyGrantItems.AllowsAnyRight(Items, Rights, item);
}

/*
 * Value types for the commander registry: TrustedCommander identifies a player by id and name with
 * value equality, and RegistryChange pairs an operation status with a resulting registry, Ok
 * meaning Status is Ok.
 */
using System;
using System.Security.Cryptography;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct TrustedCommander : IEquatable<TrustedCommander>
    {
        public long PlayerId { get; }
        public string Name { get; }

        public TrustedCommander(long playerId, string name)
        {
            PlayerId = playerId;
            // A null name is stored as an empty string, so it equals one built with an empty name.
            Name = name ?? "";
        }

        public bool Equals(TrustedCommander other) { return PlayerId == other.PlayerId && Name == other.Name; }
        public override bool Equals(object obj) { return obj is TrustedCommander && Equals((TrustedCommander)obj); }
        public override int GetHashCode() { return PlayerId.GetHashCode() ^ Name.GetHashCode(); }
    }

    public readonly struct RegistryChange
    {
        public RegistryStatus Status { get; }
        public CommanderRegistry Registry { get; }
        public bool Ok { get { return Status == RegistryStatus.Ok; } }

        public RegistryChange(RegistryStatus status, CommanderRegistry registry)
        {
            Status = status;
            Registry = registry;
        }
    }
}

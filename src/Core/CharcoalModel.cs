using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the loop asks the companion to do next.</summary>
    public readonly struct CharcoalAction
    {
        public CharcoalActionKind Kind { get; }
        public string Item { get; }
        public int Units { get; }
        public string Chest { get; }
        public CharcoalBlock Block { get; }
        public string Reason { get; }
        public double ReadyAt { get; }

        public CharcoalAction(CharcoalActionKind kind, string item = "", int units = 0, string chest = "",
            CharcoalBlock block = CharcoalBlock.None, string reason = "", double readyAt = 0d)
        {
            Kind = kind;
            Item = item ?? "";
            Units = units;
            Chest = chest ?? "";
            Block = block;
            Reason = reason ?? "";
            ReadyAt = readyAt;
        }

        /// <summary>
        /// The Wait helper leaves ReadyAt at 0, so only waits with a time release.
        /// </summary>
        public bool Releases => Kind == CharcoalActionKind.Wait && ReadyAt > 0d;

        public override string ToString()
        {
            var item = Item.Length > 0 ? " " + Item : "";
            var units = Units > 0 ? " x" + Units.ToString() : "";
            var chest = Chest.Length > 0 ? " ->" + Chest : "";
            var reason = Reason.Length > 0 ? " (" + Reason + ")" : "";
            return Kind.ToString() + item + units + chest + reason;
        }
    }

    /// <summary>One batch loaded into a kiln and not yet given back.</summary>
    public sealed class KilnTicket
    {
        /// <summary>
        /// Credited and CreditedLost are the kiln's running totals for Job that have already been
        /// applied.
        /// </summary>
        public string Key = "";
        public string Prefab = "";
        public string Input = "";
        public string Job = "";
        public int Credited;
        public int CreditedLost;
        public int Outstanding;
        public double FedAt;
        public double ReadyAt;
        public float SecPerProduct;

        public bool Open => Outstanding > 0;

        /// <summary>
        /// The copy is shallow, and only strings and values are shared.
        /// </summary>
        public KilnTicket Copy() => (KilnTicket)MemberwiseClone();

        /// <summary>Whole products the kiln should have made by now.</summary>
        public int Produced(double now)
        {
            if (Outstanding <= 0 || SecPerProduct <= 0f || now <= FedAt) return 0;
            var made = Math.Floor((now - FedAt) / SecPerProduct + 0.0001);
            return (int)Math.Min((double)Outstanding, made);
        }
    }

    /// <summary>One charcoal order and its ledger.</summary>
    public sealed class CharcoalOrder
    {
        /// <summary>
        /// TryLoad refuses any other value, so raise this whenever the encoded layout changes.
        /// </summary>
        public const int Schema = 1;

        public string Id = "";
        public string Npc = "";
        public string Output = "Coal";
        public long World;
        public long Owner;
        public int Wanted;
        public int Fed;
        public int Made;
        public int Stored;
        public int Lost;
        public int Batches;
        public int NoProgress;
        public CharcoalPhase Phase;
        public CharcoalBlock Block;
        public bool ChestAsked;
        public bool KilnAsked;
        public double ActiveSeconds;
        public long CreatedTicks;
        public KilnTicket Ticket;

        public int Outstanding => Ticket != null ? Ticket.Outstanding : 0;

        public bool Terminal => Phase == CharcoalPhase.Done || Phase == CharcoalPhase.Cancelled;

        public bool Active => !Terminal && Phase != CharcoalPhase.Blocked && Phase != CharcoalPhase.None;

        /// <summary>
        /// For example, Wanted 50 with Made 20 and Outstanding 10 gives 20 still to feed.
        /// </summary>
        public int ToProduce => Math.Max(0, Wanted - Made - Outstanding);

        public int Unstored => Math.Max(0, Made - Stored);

        /// <summary>Everything fed is made, still in the kiln, or lost.</summary>
        public bool Conserved =>
            Fed >= 0 && Made >= 0 && Stored >= 0 && Lost >= 0 &&
            Made + Outstanding + Lost == Fed && Stored <= Made;

        public CharcoalOrder Copy()
        {
            // The ticket is cloned too, so changing the copy's ledger leaves the original
            // untouched.
            var copy = (CharcoalOrder)MemberwiseClone();
            copy.Ticket = Ticket?.Copy();
            return copy;
        }
    }

    /// <summary>
    /// One kiln, as the world states it.
    /// </summary>
    public readonly struct CharcoalKilnFacts
    {
        public bool Found { get; }
        public SmelterSpec Spec { get; }
        public SmelterObservation Obs { get; }
        public float Distance { get; }
        public bool Allowed { get; }

        /// <summary>
        /// Loaded batches lying in or around the kiln.
        /// </summary>
        public int Lying { get; }

        public CharcoalKilnFacts(bool found, SmelterSpec spec, SmelterObservation obs, float distance, bool allowed, int lying = 0)
        {
            Found = found;
            // A null spec is replaced so that Spec.Supported can always be read.
            Spec = spec ?? new SmelterSpec();
            Obs = obs;
            Distance = distance;
            Allowed = allowed;
            Lying = lying;
        }

        public bool Usable => Found && Allowed && Spec.Supported;
    }

    /// <summary>One chest, as the commander states it: not the player's.</summary>
    public sealed class CharcoalChest
    {
        public string Key = "";
        public bool Usable;
        public bool PutRight;
        public bool TakeRight;
        public float Distance;
        public int Free;

        /// <summary>
        /// How many of the requested item it holds already.
        /// </summary>
        public int Units;

        public int Reserve;
    }

    /// <summary>
    /// Feed result: what one load may take and how long it runs.
    /// </summary>
    public sealed class CharcoalFeedPlan
    {
        public CharcoalFeedRefusal Refusal;
        public int Units;
        public float Seconds;

        /// <summary>
        /// A plan with no refusal still needs at least one unit to count as usable.
        /// </summary>
        public bool Ok => Refusal == CharcoalFeedRefusal.None && Units > 0;
        public string Input = "";
    }

    /// <summary>Fuel for a batch and the chests it is taken from.</summary>
    public sealed class CharcoalFuelPlan
    {
        public int Take;   // fuel units the batch will consume
        public int FromPack;
        public int Missing;      // units the batch needs but the chests do not have

        public bool Ok => Take > 0;

        public readonly List<KeyValuePair<string, int>> Chests = new List<KeyValuePair<string, int>>();

        /// <summary>Why fewer stacks than asked, for a diagnosis.</summary>
        public string Why = "";
    }
}

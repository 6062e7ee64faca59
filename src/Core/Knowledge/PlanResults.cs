using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
  /// <summary>One numbered instruction, dependencies before dependents.</summary>
  public sealed class ExpeditionStep
  {    public ExpeditionStep( int index, StepKind kind, string subject, int amount, int runs,
             string source, string via, IEnumerable<int> after,
      IEnumerable<PlaceHint> hints, IEnumerable<string> locations,
      DangerLevel danger, bool estimated )
    {
      // After of later steps refers to this Index, so indices must stay stable once steps are
      // numbered.
      Index = index;
      Kind = kind;
      Subject = subject;
      Amount = amount;
      // Runs is supplied and is not derived from Amount here. For example, 30 units at 10 per run
      // would be passed in as 3.
      Runs = runs;
      Source = source;
      Via = via;
      // Holds the Index values of the steps that must be done before this one.
      After = Ro.List( after );
      Hints = Ro.List( hints );
      Locations = Ro.List( locations );
      Danger = danger;
      // When true, treat both Runs and Amount as approximate.
      Estimated = estimated;
    }

    public int Index { get; }
    public StepKind Kind { get; }

    /// <summary>Item or piece id.</summary>
    public string Subject { get; }
    public int Amount { get; }

    /// <summary>Number of repetitions the step needs.</summary>
    public int Runs { get; }

    /// <summary>How the subject grows/crafts/drops/unlocks.</summary>
    public string Source { get; }

    /// <summary>The producing piece or creature, when there is one.</summary>
    public string Via { get; }
    public IReadOnlyList<int> After { get; }
    public IReadOnlyList<PlaceHint> Hints { get; }
    public IReadOnlyList<string> Locations { get; }
    public DangerLevel Danger { get; }

    /// <summary>True when the runs/amount are estimates.</summary>
    public bool Estimated { get; }
  }

  /// <summary>One target or raw total.</summary>
  public sealed class ItemAmount
  {
    public ItemAmount( string item, int amount )
    {
      Item = item;
      Amount = amount;
    }

    public string Item { get; }
    public int Amount { get; }
  }

  /// <summary>A tool each step of a plan would swing.</summary>
  public sealed class ToolNeed
  {    public ToolNeed( string damage, int minTier, IEnumerable<string> candidates,
      string chosen, string skill = "" )
    {
      Damage = damage;
      MinTier = minTier;
      Candidates = Ro.List( candidates );
      // Stored as given and not checked against Candidates.
      Chosen = chosen;
      // Never null; an empty string means the chosen tool is needed alone.
      Skill = skill ?? "";
    }

    /// <summary>Damage type name: Chop, Pickaxe, Blunt, Slash.</summary>
    public string Damage { get; }
    public int MinTier { get; }

    /// <summary>Candidate tools named in data.</summary>
    public IReadOnlyList<string> Candidates { get; }

    /// <summary>The candidate committed to.</summary>
    public string Chosen { get; }

    /// <summary>Governing skill display name when a skill is required to
    /// break the resource, e.g. "Pickaxe", "Axe"; empty when
    /// the chosen tool is required alone.</summary>
    public string Skill { get; }
  }

  /// <summary>A station any craft or build needed.</summary>
  public sealed class StationNeed
  {
    public StationNeed( string station, int level, IEnumerable<string> extensions )
    {
      Station = station;
      Level = level;
      Extensions = Ro.List( extensions );
    }

    public string Station { get; }
    public int Level { get; }
    public IReadOnlyList<string> Extensions { get; }
  }

  /// <summary>A boss altar visit.</summary>
  public sealed class BossNeed
  {    public BossNeed( string boss, string altar, string offeringItem,
             int offeringAmount, IEnumerable<string> locations )
    {
      Boss = boss;
      Altar = altar;
      OfferingItem = offeringItem;
      OfferingAmount = offeringAmount;
      Locations = Ro.List( locations );
    }

    public string Boss { get; }
    public string Altar { get; }
    public string OfferingItem { get; }
    public int OfferingAmount { get; }
    public IReadOnlyList<string> Locations { get; }
  }

  /// <summary>A complete content-only acquisition order for distinct targets.</summary>
  public sealed class ExpeditionPlan : KnowledgeResult
  {    internal ExpeditionPlan( KnowledgeStatus status, KnowledgeUnknown why, string detail,
      IEnumerable<ItemAmount> targets, IEnumerable<ExpeditionStep> steps = null,
      IEnumerable<ItemAmount> raw = null, IEnumerable<ToolNeed> tools = null,
      IEnumerable<StationNeed> stations = null, IEnumerable<BossNeed> bosses = null,
      IEnumerable<string> locations = null, IEnumerable<string> dungeons = null,
      KbBiome biomes = KbBiome.None, DangerLevel maxDanger = DangerLevel.Unknown,
      IEnumerable<string> unknowns = null, bool truncated = false )
    {
      // Every collection is optional. Biomes is a single KbBiome value defaulting to None, and
      // MaxDanger defaults to Unknown.
      Set( status, why, detail );
      Targets = Ro.List( targets );
      Steps = Ro.List( steps );
      RawMaterials = Ro.List( raw );
      Tools = Ro.List( tools );
      Stations = Ro.List( stations );
      Bosses = Ro.List( bosses );
      Locations = Ro.List( locations );
      Dungeons = Ro.List( dungeons );
      Biomes = biomes;
      MaxDanger = maxDanger;
      Unknowns = Ro.List( unknowns );
      // Stored as given; it is not derived from the steps or from Unknowns.
      Truncated = truncated;
    }

    public IReadOnlyList<ItemAmount> Targets { get; }
    public IReadOnlyList<ExpeditionStep> Steps { get; }
    public IReadOnlyList<ItemAmount> RawMaterials { get; }
    public IReadOnlyList<ToolNeed> Tools { get; }
    public IReadOnlyList<StationNeed> Stations { get; }
    public IReadOnlyList<BossNeed> Bosses { get; }
    public IReadOnlyList<string> Locations { get; }
    public IReadOnlyList<string> Dungeons { get; }
    public KbBiome Biomes { get; }
    public DangerLevel MaxDanger { get; }

    /// <summary>Subjects that could not be resolved.</summary>
    public IReadOnlyList<string> Unknowns { get; }
    public bool Truncated { get; }
  }
}

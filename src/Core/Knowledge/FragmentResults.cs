/*
 * Holds the results of three knowledge queries: the members of a set, the danger of a creature,
 * and the fuel a device uses. Each constructor first records status, reason and detail through the
 * inherited Set call, then stores its fields, passing collection arguments through Ro.List.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
  public sealed class SetResult : KnowledgeResult
  {    internal SetResult( KnowledgeStatus status, KnowledgeUnknown why, string detail,
      string setName, IEnumerable<KbItem> members = null, int declaredSize = 0 )
    {
      Set( status, why, detail );
      SetName = setName;
      Members = Ro.List( members );
      DeclaredSize = declaredSize;
      // Counts Members after Ro.List, so the check uses the stored list. For example, declaredSize
      // 4 with 4 members gives true and with 3 gives false; a declaredSize of 0 or less always
      // gives false, whatever the members.
      Complete = declaredSize > 0 && Members.Count == declaredSize;
    }

    public string SetName { get; }
    public IReadOnlyList<KbItem> Members { get; }
    public int DeclaredSize { get; }

    /// <summary>True when the member count matches the declared set size.</summary>
    public bool Complete { get; }
  }

  public sealed class DangerAssessment : KnowledgeResult
  {    internal DangerAssessment( KnowledgeStatus status, KnowledgeUnknown why, string detail,
      string creature, DangerLevel level = DangerLevel.Unknown, bool boss = false,
      float health = 0f, float damage = 0f )
    {
      Set( status, why, detail );
      Creature = creature;
      // Unless a level is passed, Level stays DangerLevel.Unknown and Health and damage stay 0.
      Level = level;
      IsBoss = boss;
      Health = health;
      MaxAttackDamage = damage;
    }

    public string Creature { get; }
    public DangerLevel Level { get; }
    public bool IsBoss { get; }
    public float Health { get; }
    public float MaxAttackDamage { get; }
  }

  public sealed class FuelResult : KnowledgeResult
  {    internal FuelResult( KnowledgeStatus status, KnowledgeUnknown why, string detail,
      string device, string fuel = "", float perProduct = 0f, int maxFuel = 0,
      IEnumerable<KbConversion> conversions = null, AcquisitionGraph routes = null )
    {
      Set( status, why, detail );
      Device = device;
      FuelItem = fuel;
      FuelPerProduct = perProduct;
      MaxFuel = maxFuel;
      Conversions = Ro.List( conversions );
      // Stays null when the caller passes no graph, so readers must check before use.
      FuelRoutes = routes;
    }

    public string Device { get; }
    public string FuelItem { get; }
    public float FuelPerProduct { get; }
    public int MaxFuel { get; }
    public IReadOnlyList<KbConversion> Conversions { get; }

    /// <summary>Acquisition of <see cref="FuelItem"/>, or null when none was
    /// derived.</summary>
    public AcquisitionGraph FuelRoutes { get; }
  }
}

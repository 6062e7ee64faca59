using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
  // The native reads feeding the named camp request: where the NPC has seen
  // danger, the engine pieces that stand where the camp is being made, the
  // stations there, the bench of the camp and the strict refusal.
  internal static class CampNative
  {
    /// <summary>
    /// Also the reach of the remembered camps gathered for a request, so dangers and old camps are
    /// looked for over the same 150 m around the anchor.
    /// </summary>
    internal const float DangerSearchRadius = 150f;
    internal const float StandingRadius = 16f;
    /// <summary>
    /// A remembered camp counts as still standing only if a workbench of the commander is within 3
    /// m of its recorded point; a bench moved farther reads as gone.
    /// </summary>
    internal const float BenchSearchRadius = 3f;

    // Set by Request when the remembered camp it was handed no longer holds
    // its bench: the caller removes the exact place from the book.
    internal static int StaleCamp;

    // The dangers the NPC has seen, as circles around one place: source
    // ObservedByNpc only — never a warning, a rumour or a name plate.
    internal static List<CampDanger> Dangers(ObservedPlaceBook book, Vector3 near)
    {
      var dangers = new List<CampDanger>();
      if (book == null)
        return dangers;
      var around = new List<ObservedPlace>();
      book.CollectNear(near.x, near.z, DangerSearchRadius, around);
      foreach (var place in around)
      {
        if (place.Kind != ObservedPlaceKind.Danger || place.Condition != ObservedPlaceCondition.Active
            || place.Source != ObservedPlaceSource.ObservedByNpc)
          continue;
        // The avoided circle is the danger cluster radius widened by 15 m, so the camp keeps that
        // margin beyond the cluster itself.
        dangers.Add(new CampDanger(place.X, place.Z,
          ObservedPlaceRules.ClusterRadius(ObservedPlaceKind.Danger) + 15f));
      }
      return dangers;
    }

    // The engine structures placed where THIS commander's camp is being made.
    // Another piece (an old war of a shared base, a tower of a hall) reads as
    // nothing here: it is the ground the camp is on, not part of it.
    internal static List<CampStandingPiece> Standing(Vector3 centre, long commander, float radius = StandingRadius)
    {
      var found = new List<Piece>(64);
      Piece.GetAllPiecesInRadius(centre, radius, found);
      var pieces = new List<CampStandingPiece>();
      foreach (var piece in found)
      {
        // Unity's bool test skips destroyed pieces; pieces of any other creator, and pieces the
        // companion does not build, are left out.
        if (!piece || piece.GetCreator() != commander || !CompanionBuilding.IsEnginePiece(piece))
          continue;
        var at = piece.transform.position;
        pieces.Add(new CampStandingPiece(Utils.GetPrefabName(piece.gameObject), at.x, at.y, at.z));
      }
      return pieces;
    }

    // Every station a craft of the camp may use that already stands there:
    // the forge and a real smelter prefab.
    internal static List<string> Stations(Vector3 bench, float radius = 14f)
    {
      var found = new List<Piece>(64);
      Piece.GetAllPiecesInRadius(bench, radius, found);
      var result = new List<string>();
      foreach (var piece in found)
      {
        if (!piece)
          continue;
        string prefab = Utils.GetPrefabName(piece.gameObject);
        // Each prefab is listed once, however many of it stand in reach.
        if ((prefab == "forge" || CampStations.IsSmelter(prefab)) && !result.Contains(prefab))
          result.Add(prefab);
      }
      return result;
    }

    /// <summary>
    /// The nearest workbench this commander placed within 3 m, or null when there is none; a tie
    /// keeps the first one found.
    /// </summary>
    internal static CraftingStation FindBench(Vector3 near, long commander)
    {
      var pieces = new List<Piece>(32);
      Piece.GetAllPiecesInRadius(near, BenchSearchRadius, pieces);
      CraftingStation best = null;
      float bestDistance = float.MaxValue;
      foreach (var piece in pieces)
      {
        if (!piece || piece.GetCreator() != commander)
          continue;
        if (Utils.GetPrefabName(piece.gameObject) != "piece_workbench")
          continue;
        var station = piece.GetComponent<CraftingStation>();
        if (!station)
          continue;
        float distance = Vector3.Distance(near, piece.transform.position);
        if (distance < bestDistance)
        {
          best = station;
          bestDistance = distance;
        }
      }
      return best;
    }

    // The strict refusal of one point, read with the commander's own ground.
    internal static string StrictRefusal(Vector3 point, long commander)
    {
      // An empty string means the point is clear; any other text is the refusal to say.
      if (CampLand.Clear(point, new NativeCampGround(commander)))
        return "";
      return "Участок запрещён: dungeon/no-build/ward";
    }

    // Whether the commander is here and close, and the body's leash there.
    internal static void CommanderFacts(CompanionHumanoid body, out bool present,
      out float distance, out float leash)
    {
      var player = Player.m_localPlayer;
      // Present only when the local player is alive and is this body's commander; otherwise the
      // distance is infinite, so any nearness test fails.
      present = player != null && !player.IsDead() && player.GetPlayerID() == body.Commander;
      distance = present
        ? Vector3.Distance(player.transform.position, body.transform.position)
        : float.PositiveInfinity;
      leash = ActiveWorldGate.LeashMeters(body);
    }

    // The full named request of one camp order: the NPC's own catalogue and
    // validator and ground, the current wind, the dangers and remembered
    // camps around, a bench already standing near the anchor, and what the
    // NPC carries. The one accepted write, forgetting a stale remembered
    // camp, goes through StaleCamp and the caller's book.
    internal static CampRequest Request(CompanionHumanoid body, NativeArchCatalog catalog, CampOptions options,
      Vector3 anchor, ObservedPlaceBook book, bool buildRight, bool allowReuse,
      List<CampDanger> avoid, out string failure)
    {
      failure = "";
      var world = new NativeArchWorld(body, catalog, true);
      var ground = new NativeCampGround(body.Commander);

      // The options are cloned so the planner's changes never reach the caller's copy.
      var request = new CampRequest
      {
        AnchorX = anchor.x,
        AnchorZ = anchor.z,
        Options = options.Clone(),
        Catalog = catalog,
        Validator = world.Validator,
        Ground = ground,
        BuildRight = buildRight,
        KnownPieces = world.Budget.KnownPieces,
        AllowReuse = allowReuse,
        Dangers = Dangers(book, anchor),
        Camps = CampMemory.Near(book, anchor.x, anchor.z, DangerSearchRadius)
      };
      // A null avoid list just adds no extra sites.
      if (avoid != null)
        request.AvoidSites.AddRange(avoid);
      foreach (var entry in world.Budget.Have)
        request.Materials[entry.Key] = entry.Value;

      // The carry limit and the pack weight, so gathered wood (and every
      // other material the plan still has to bring) counts against what the
      // NPC can actually carry; unknown stays unknown.
      try
      {
        request.CarryLimitKg = body.MaxCarryWeight();
        request.PackWeightKg = body.GetInventory().GetTotalWeight();
        request.UnitWeightKg = UnitWeightOf;
      }
      catch (System.Exception)
      {
        // On any failure all three are reset together: a zero limit and a null weight lookup mean
        // the weight is unknown, not that the pack is empty.
        request.CarryLimitKg = 0f;
        request.PackWeightKg = 0f;
        request.UnitWeightKg = null;
      }

      // The pole prefab comes from the catalogue's tier-0 wood pole, falling back to "wood_pole"
      // when the catalogue has none.
      request.HammerReady = FieldShelterNative.HammerReady(body,
        catalog.TryFind(ArchRole.Pole, ArchFamily.Wood, 0, out var pole) ? pole.Prefab : "wood_pole");

      // The gust direction of the current weather, when the engine reports one.
      try
      {
        if (EnvMan.instance != null)
        {
          var wind = EnvMan.instance.GetWindDir();
          // Only the horizontal direction counts.
          wind.y = 0f;
          // Below a length of 0.1 the direction is too small to normalise reliably. Example: wind
          // blowing toward +x gives -wind toward -x, a yaw of 270, the side the weather comes
          // from.
          if (wind.sqrMagnitude > 0.01f)
            request.WeatherFromDegrees = (Quaternion.LookRotation(-wind.normalized).eulerAngles.y + 360f) % 360f;
        }
      }
      catch (System.Exception)
      {
        // No wind reading: the request keeps its own direction.
      }

      // The remembered camp to reuse, revalidated against what stands there
      // NOW; a gone camp is forgotten, never guessed at.
      CampRecord reuse = allowReuse
        ? CampMemory.FindReusable(request.Camps, anchor.x, anchor.z, request.ReuseRadius, options.Wanted)
        : null;
      CraftingStation forgeBench = null;
      if (reuse != null)
      {
        // The bench is looked for at the remembered point, not at the anchor.
        forgeBench = FindBench(new Vector3(reuse.X, reuse.Y, reuse.Z), body.Commander);
        if (forgeBench == null)
        {
          // Dropped from this request so the planner cannot pick it again; the caller removes the
          // same PlaceId from the book.
          request.Camps.RemoveAll(candidate => candidate.PlaceId == reuse.PlaceId);
          StaleCamp = reuse.PlaceId;
        }
      }
      else if (allowReuse)
      {
        // No remembered record: a workbench of this commander's own standing
        // right there is still a camp the NPC made — tools open from it.
        var near = FindBench(anchor, body.Commander);
        // The bench is accepted only when it belongs to a piece the companion builds.
        var piece = near != null ? near.GetComponentInParent<Piece>() : null;
        if (near != null && piece != null && CompanionBuilding.IsEnginePiece(piece))
          forgeBench = near;
      }
      // Stations and standing pieces are read around the bench, not around the anchor, and the
      // bench's position and yaw give the camp its frame.
      if (forgeBench != null)
      {
        var transform = forgeBench.transform;
        request.HaveBench = true;
        request.BenchX = transform.position.x;
        request.BenchY = transform.position.y;
        request.BenchZ = transform.position.z;
        request.BenchYawDegrees = transform.eulerAngles.y;
        request.Standing = Standing(transform.position, body.Commander);
        request.StandingStations = Stations(transform.position);
        // Tools of a place already worked at: the bench, the pieces built on
        // it and the place's own mouth chains do not forbid themselves.
        ground.TolerateOwn = true;
      }
      return request;
    }

    // Weight of one item by prefab, 0 when unknown.
    private static float UnitWeightOf(string prefab)
    {
      try
      {
        // A missing ObjectDB or an unknown prefab yields 0.
        var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        // The weight of a single unit.
        return item != null ? item.m_itemData.GetWeight(1) : 0f;
      }
      catch (System.Exception)
      {
        return 0f;
      }
    }
  }
}

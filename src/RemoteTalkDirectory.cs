using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>One companion as the remote channel sees it: right now, or asleep in the world.</summary>
internal sealed class RemoteCompanion
{
   internal CompanionHumanoid? Body;
   internal ZDO? Zdo;
   internal string Id = "";
   internal string Name = "";
   internal UnityEngine.Vector3 Position;
   internal bool Loaded => Body != null;
}

/// <summary>Finds your companions, loaded AND unloaded, and knows their stable ids and names.
/// Loaded ones are found through the live character list; unloaded ones through a cached,
/// budgeted scan of the companion prefab's ZDOs.</summary>
internal static class RemoteTalkDirectory
{
   internal const string QueueKey = "lc_rt_queue_v1";
   internal const string NameKey = "lc_npc_name";

   /// <summary>The stable id: the stored id when there is one, otherwise the ZDO's user id and id.</summary>
   internal static string IdOf(ZDO zdo)
   {
      // A stored lc_id wins. Otherwise the id is "UserID:ID" in invariant digits, e.g. user 123
      // and id 45 give "123:45".
      string id = zdo.GetString("lc_id", "");
      if (id.Length > 0) return id;
      var uid = zdo.m_uid;
      return uid.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture)
         + ":" + uid.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
   }

   internal static string NameOf(ZDO zdo)
   {
      string name = zdo.GetString(NameKey, "");
      // Both the stored name and the localized default go through CleanName.
      return RemoteTalkRules.CleanName(name.Length > 0 ? name : CompanionLocalization.Text("npc.name", "Напарник", "Companion"));
   }

   /// <summary>Every companion of this player. Loaded entries always; sleeping ones from the world
   /// cache ('refreshUnloaded' starts a rebuild now, otherwise at most every 15 s). A loaded
   /// companion wins over its own stale sleeping entry.</summary>
   internal static List<RemoteCompanion> Find(Player player, bool refreshUnloaded, bool includeUnloaded = true)
   {
      var found = new List<RemoteCompanion>();
      long playerId = player.GetPlayerID();
      var loadedUids = new HashSet<ZDOID>();
      foreach (var character in Character.GetAllCharacters())
      {
         var body = character as CompanionHumanoid;
         if (body == null) continue;
         var view = body.GetComponent<ZNetView>();
         if (view == null || !view.IsValid()) continue;
         // This is recorded for every valid companion, even one not viewable remotely, so its
         // sleeping entry is suppressed below too.
         loadedUids.Add(view.GetZDO().m_uid);
         if (body.CanViewRemotely())
         {
            var zdo = view.GetZDO();
            found.Add(new RemoteCompanion { Body = body, Zdo = zdo, Id = IdOf(zdo), Name = NameOf(zdo), Position = body.transform.position });
         }
      }

      if (includeUnloaded && ZDOMan.instance is not null && ZNetScene.instance != null)
      {
         // A rescan starts when asked, or 15 s after the last start. StartScan ignores the call
         // while a pass is running.
         if (refreshUnloaded || UnityEngine.Time.unscaledTime - scanAt > 15f) StartScan(playerId);
         // Until one pass has finished, a 150 ms slice is used so the first calls likely get
         // results; after that, 2 ms per frame.
         PumpScan(completedOnce ? BudgetPerFrameMilliseconds : FirstPassBudgetMilliseconds);
         foreach (var zdo in cachedUnloaded)
         {
            // The cache can be up to a pass old. Entries may have become invalid, been loaded, or
            // changed commander since.
            if (zdo is null || !zdo.IsValid() || loadedUids.Contains(zdo.m_uid)) continue;
            if (ZNetScene.instance.FindInstance(zdo) != null) continue; // instantiated: loaded-entry beats it
            if (zdo.GetLong("lc_commander", 0L) != playerId) continue;
            found.Add(new RemoteCompanion { Body = null, Zdo = zdo, Id = IdOf(zdo), Name = NameOf(zdo), Position = zdo.GetPosition() });
         }
      }

      // An ordinal sort by id keeps the list order stable between calls.
      found.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
      return found;
   }

   // The unloaded scan runs as bounded per-frame slices of the cursored prefab pass and is
   // rebuilt at most every 15 s; the previous result is used until the next pass completes.
   private static readonly List<ZDO> scan = new(8);

   private static void StartScan(long playerId)
   {
      // A running pass is not restarted. cachedUnloaded keeps the old result until this pass
      // completes.
      if (scanActive) return;
      scanAt = UnityEngine.Time.unscaledTime;
      scanActive = true;
      scanCursor = 0;
      scanPlayer = playerId;
      scan.Clear();
   }

   /// <summary>Slice of the unloaded pass: scans until the budget is spent, and once the pass is
   /// complete keeps the ZDOs commanded by the scanning player.</summary>
   internal static void PumpScan(long budgetMilliseconds = BudgetPerFrameMilliseconds)
   {
      if (!scanActive || ZDOMan.instance is null) return;
      try
      {
         var stopwatch = System.Diagnostics.Stopwatch.StartNew();
         bool done = false;
         while (!done && stopwatch.ElapsedMilliseconds < budgetMilliseconds)
         {
            // This returns true when the prefab pass is complete. scanCursor carries the position
            // across frames.
            done = ZDOMan.instance.GetAllZDOsWithPrefabIterative("Altarex_LivingCompanion_v1", scan, ref scanCursor);
         }
         if (!done) return; // bounded: the rest continues next frame
      }
      catch (Exception exception)
      {
         // An exception ends the pass. Whatever was gathered so far replaces the cache.
         CompanionDiagnostics.Record(null, "remotetalk-scan", exception.GetType().Name);
      }

      cachedUnloaded.Clear();
      foreach (var zdo in scan)
      {
         // The filter uses the player who started the pass, not whoever calls PumpScan.
         if (zdo is not null && zdo.GetLong("lc_commander", 0L) == scanPlayer) cachedUnloaded.Add(zdo);
      }

      scan.Clear();
      scanActive = false;
      completedOnce = true;
   }

   /// <summary>Per-frame budget of the scan once a pass has completed.</summary>
   private const long BudgetPerFrameMilliseconds = 2L;
   /// <summary>Budget of a slice before the first pass has completed.</summary>
   private const long FirstPassBudgetMilliseconds = 150L;
   /// <summary>
   /// Starting at -100 means the first Find always starts a scan.
   /// </summary>
   private static float scanAt = -100f;
   private static readonly List<ZDO> cachedUnloaded = new(4);
   private static bool scanActive;
   private static int scanCursor;
   private static long scanPlayer;
   private static bool completedOnce;
}

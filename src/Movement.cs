/*
 * Binds the optional movement switches and derives the gates the companion's movement code reads.
 * It also supplies the far-route planner with terrain samples from the live game. The gates
 * combine each switch with the fault counter kept in MovementSettings, so repeated faults turn
 * these features off together. GameFarRouteTerrain answers one point at a time: it reads the
 * loaded heightmap and its road paint, lava and built decks over water. Outside loaded zones it
 * falls back to the world generator's height, marked as a guess, and then adds avoided biomes and
 * remembered trodden ground.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Holds the ten optional switches of the "Movement" config section; each gate stays usable
    /// before Initialize because a null entry falls back to the same default it is bound with.
    /// </summary>
    internal static class MovementExtraSettings
    {
        private static ConfigEntry<bool> water;
        private static ConfigEntry<bool> stream;
        private static ConfigEntry<bool> ledge;
        private static ConfigEntry<bool> doors;
        private static ConfigEntry<bool> catchUp;
        private static ConfigEntry<bool> terrain;
        private static ConfigEntry<bool> sneak;
        private static ConfigEntry<bool> supervisor;
        private static ConfigEntry<bool> ladder;
        private static ConfigEntry<bool> farRoute;

        /// <summary>
        /// Binds every switch under section "Movement"; it is called from
        /// MovementSettings.Initialize, so binding the base setting binds these too.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            water = config.Bind("Movement", "WaterCrossing", true,
                "Deep-water logic of a following companion: wading is always fine; water deep enough to swim in is crossed only when the stamina lasts for the swim (with a reserve), otherwise the companion waits on the bank until it has recovered; in deep water it heads for the nearest bank toward you that it can climb out of. Needs PolishedGait. false: the previous behaviour (dry route only).");
            stream = config.Bind("Movement", "StreamJump", true,
                "Jump a narrow stream (stock Character.Jump from a run, paid with the companion's own stamina) to stay dry, and take a running jump into wider water that is swum anyway. Needs WaterCrossing. false: swim or wade instead.");
            ledge = config.Bind("Movement", "LedgeJump", false,
                "Conservative jump rung of the stuck ladder: after the side-step, up to three jumps toward the next turn of the route, each only behind the ledge gate (level top, supported landing, never a drop or a cliff). OFF by default: the gate is proven offline but the probes and the NPC jump have never run in the game.");
            doors = config.Bind("Movement", "DoorsOnRoute", true,
                "Ask the door assist as soon as the goal is unreachable on the navmesh or the body sweeps along a wall without getting closer (instead of waiting for the six-second stall), including doors at the top of a short staircase. false: the door assist only reacts to a stall as before.");
            catchUp = config.Bind("Movement", "FollowStuckTeleport", false,
                "OFF by default. When ON, a Follow companion that has been stuck for 15 s out of your sight is moved next to you with the same body move the portal-follow code uses, with a status line and a 60 s cooldown; never in combat, on ships, in dungeon interiors, in water or onto unsafe ground.");
            terrain = config.Bind("Movement", "TerrainGait", true,
                "Terrain-aware gait cap: no run on stairs, narrow bridges or planks, in knee-deep water, on slippery or steep slopes, at a drop, or uphill when tired; bridges are walked on the centre line; several companions get separate formation slots; the way back home is remembered. Only ever slower than the normal gait. Needs PolishedGait.");
            sneak = config.Bind("Movement", "SneakWithCommander", true,
                "A following companion sneaks (crouches) while you crouch, and when a sleeping hostile is within 9 m. Needs TerrainGait.");
            supervisor = config.Bind("Movement", "Supervisor", true,
                "Anti-oscillation supervisor: a walk that keeps moving but gets no closer (sweeping along a wall, pacing, circling) is escalated through door probe, side-step, re-path, alternate approach and an honest block. Needs PolishedGait.");
            ladder = config.Bind("Movement", "LadderClimb", false,
                "OFF by default. When ON, a Follow companion whose movement stays blocked and whose commander is up or down a stock ladder walks to that ladder and uses it through the stock Ladder.Interact (a one-step transfer to the far end), only when nothing threatens it, the body is free and the landing is solid, dry and free; two tries per ladder, 30 s cooldown. Never run in the game.");
            farRoute = config.Bind("Movement", "FarRoute", true,
                "A walk to a target farther than 45 m follows a route planned over the terrain (round lakes, bays and ridges; on roads, paths, bridges and ground already walked; the world generator's land beyond the loaded area), leg by leg with the ordinary navigation; a failed leg is re-planned round the place. No route: the walk goes on as before, with an honest status. Never a teleport. false: the previous direct walk.");
        }

        /// <summary>
        /// Fault gate alone, without PolishedGait: Doors, CatchUp and FarRoute stay available while
        /// the polished gait is switched off, and end only after five faults.
        /// </summary>
        private static bool Alive => MovementSettings.Faults < 5;
        internal static bool Water => (water?.Value ?? true) && MovementSettings.Enabled;
        /// <summary>
        /// Stream requires Water, which itself requires MovementSettings.Enabled, so switching off
        /// WaterCrossing or PolishedGait also turns off stream jumps.
        /// </summary>
        internal static bool Stream => Water && (stream?.Value ?? true);
        internal static bool Ledge => (ledge?.Value ?? false) && MovementSettings.Enabled;
        internal static bool Doors => (doors?.Value ?? true) && Alive;
        internal static bool CatchUp => (catchUp?.Value ?? false) && Alive;
        internal static bool Terrain => (terrain?.Value ?? true) && MovementSettings.Enabled;
        /// <summary>
        /// Sneak inherits Terrain's requirements, so it is off whenever TerrainGait or PolishedGait
        /// is off.
        /// </summary>
        internal static bool Sneak => Terrain && (sneak?.Value ?? true);
        internal static bool Supervisor => (supervisor?.Value ?? true) && MovementSettings.Enabled;
        internal static bool LadderClimb => (ladder?.Value ?? false) && MovementSettings.Enabled;
        internal static bool FarRoute => (farRoute?.Value ?? true) && Alive;
    }

    /// <summary>
    /// The game's terrain under the far-route planner: a height, road paint,
    /// lava, avoided biomes, trodden ground and whether the point rests on a
    /// built deck over water. Beyond the loaded area the world generator's
    /// height answers, marked as a guess.
    /// </summary>
    internal sealed class GameFarRouteTerrain : Core.IFarRouteTerrain
    {
        /// <summary>
        /// Shared across instances so ground marked while walking is seen by every planner;
        /// MarkTrail clears it when the world changes.
        /// </summary>
        internal static readonly Core.TrailMemory Trail = new Core.TrailMemory();
        /// <summary>
        /// World UID that the trail marks belong to; 0 also covers the case where no network
        /// instance exists.
        /// </summary>
        private static long trailWorld = 0L;
        /// <summary>
        /// Last heightmap that answered, reused while later samples fall inside it to avoid a new
        /// lookup per point.
        /// </summary>
        private Heightmap last;
        private int avoidBiomes;
        /// <summary>
        /// Water surface height used for the deck test; Prepare overwrites it before sampling.
        /// </summary>
        private float waterLevel = 30f;

        /// <summary>
        /// Resets per-plan state: sets the water level and the biome bitmask to avoid, and drops
        /// the cached heightmap so a stale tile is never reused across plans.
        /// </summary>
        internal void Prepare(float water, int avoid = 0)
        {
            waterLevel = water;
            avoidBiomes = avoid;
            last = null;
        }

        public Core.FarRouteSample Sample(float x, float z)
        {
            Core.FarRouteSample sample = default(Core.FarRouteSample);
            // Without a zone system the sample stays unknown and the world-generator fallback is
            // skipped as well.
            if (ZoneSystem.instance == null)
                return sample;
            Vector3 point = new Vector3(x, 0f, z);
            try
            {
                if (ZoneSystem.instance.IsZoneLoaded(point))
                {
                    // Reuses the cached tile when the point lies inside it; otherwise it searches
                    // for the covering heightmap.
                    Heightmap map = last != null && last.IsPointInside(point, 0f)
                        ? last : Heightmap.FindHeightmap(point);
                    float ground;
                    if (map != null && map.GetWorldHeight(point, out ground))
                    {
                        last = map;
                        sample.Known = true;
                        sample.Ground = ground;
                        Color mask = map.GetPaintMask(point);
                        // Road paint counts only when green is below 0.5 and exactly one of red or
                        // blue is above 0.5; for example (0.8, 0.1, 0.2) is road, but (0.8, 0.1,
                        // 0.8) is not because both exceed 0.5.
                        sample.Road = mask.g < 0.5f && (mask.r > 0.5f || mask.b > 0.5f)
                            && (mask.r > 0.5f) != (mask.b > 0.5f);
                        // The lava test runs only on tiles that contain Ash Lands, with 0.6 as the
                        // threshold passed to IsLava.
                        if (map.HaveBiome(Heightmap.Biome.AshLands) && map.IsLava(point, 0.6f))
                            sample.Hazard = true;
                        // Looks for a built deck only when the ground lies more than 0.3 m under
                        // the water level, e.g. water 30, ground 29.5.
                        if (waterLevel - ground > 0.3f)
                            Deck(ref sample, x, z);
                    }
                }
            }
            catch (Exception)
            {
                // Any game exception discards partial data and the cached tile, so the point is
                // retried through the world generator below.
                sample = default(Core.FarRouteSample);
                last = null;
            }
            // Unloaded or failed points use the generator height, flagged Guess; a non-finite
            // height leaves the sample unknown.
            if (!sample.Known && WorldGenerator.instance != null)
            {
                float height = WorldGenerator.instance.GetHeight(x, z);
                if (Core.FarRouteRules.Finite(height))
                {
                    sample.Known = true;
                    sample.Guess = true;
                    sample.Ground = height;
                }
            }
            // Guessed points have no heightmap to test, so lava is checked through the
            // pre-heightmap query; a failure there just leaves Hazard unset.
            if (sample.Known && sample.Guess && !sample.Hazard)
            {
                try
                {
                    if (ZoneSystem.IsLavaPreHeightmap(point, 0.6f))
                        sample.Hazard = true;
                }
                catch (Exception)
                {
                }
            }
            // The biome is read from the generator for every known point, and any bit shared with
            // the avoid mask marks it a hazard.
            if (avoidBiomes != 0 && sample.Known && WorldGenerator.instance != null
                && ((int)WorldGenerator.instance.GetBiome(x, z, 0.02f, false) & avoidBiomes) != 0)
            {
                sample.Hazard = true;
            }
            sample.Trodden = Trail.Has(x, z);
            return sample;
        }

        /// <summary>
        /// Layer mask for pieces and static solids, computed on first use; -1 means not yet looked
        /// up.
        /// </summary>
        private static int deckMask = -1;

        /// <summary>
        /// Casts down from 8 m above the water for 8.5 m, reaching 0.5 m below the surface. A hit
        /// counts as a deck only if it lies over 0.1 m above the water on a surface whose normal
        /// has y above 0.7. When it counts, the sample's ground becomes the deck top.
        /// </summary>
        private void Deck(ref Core.FarRouteSample sample, float x, float z)
        {
            if (deckMask == -1)
                deckMask = LayerMask.GetMask("piece", "static_solid");
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(x, waterLevel + 8f, z), Vector3.down, out hit, 8.5f, deckMask,
                QueryTriggerInteraction.Ignore)
                && hit.point.y > waterLevel + 0.1f && hit.normal.y > 0.7f)
            {
                sample.Deck = true;
                sample.Ground = hit.point.y;
            }
        }

        /// <summary>
        /// Records a walked point in the shared trail, first wiping marks left from a different
        /// world so that trodden ground never carries over between worlds.
        /// </summary>
        internal static void MarkTrail(Vector3 point)
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (world != trailWorld)
            {
                Trail.Clear();
                trailWorld = world;
            }
            Trail.Mark(point.x, point.z);
        }
    }
}

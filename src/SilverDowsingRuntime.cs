/*
 * Connects the silver-dowsing skill to the game. The dialogue adapter forwards an order or a
 * status request to the companion's dowsing component, and answers with a stock refusal or idle
 * text when that component is absent. The sensor finds the stock finder status effect on a
 * character and derives a finder spec from the game's values. It also reads ground heights and,
 * polled once per frame, turns the finder's private ping timer into measured beep periods. Poll
 * needs the same sensor instance from frame to frame, because it compares each reading with the
 * previous one.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class SilverDowsingDialogueAdapter
    {
        /// <summary>
        /// Without the dowsing component the order is rejected with the not-ready refusal;
        /// otherwise the local player is passed as the one giving the order.
        /// </summary>
        internal static Core.DialogueExecutionResult Order(CompanionHumanoid body)
        {
            var skill = body.GetComponent<CompanionSilverDowsing>();
            if (skill == null)
                return Core.DialogueExecutionResult.Rejected(Core.SilverDowsingTexts.Say("dowse.refuse.notready", CompanionLocalization.Text));
            return skill.Order(Player.m_localPlayer);
        }

        internal static string Status(CompanionHumanoid body)
        {
            var skill = body.GetComponent<CompanionSilverDowsing>();
            return skill == null ? Core.SilverDowsingTexts.Say("dowse.status.idle", CompanionLocalization.Text) : skill.StatusText();
        }
    }

    /// <summary>
    /// Watches the stock SE_Finder from outside: its ping timer and beacon are
    /// read by reflection, nothing is changed.
    /// </summary>
    internal sealed class SilverDowsingSensor
    {
        /// <summary>
        /// Private fields looked up once; if either is missing, Readable is false and Poll never
        /// reports a beep.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PingTimer =
            typeof(SE_Finder).GetField("m_pingTimer", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly System.Reflection.FieldInfo BeaconField =
            typeof(SE_Finder).GetField("m_beacon", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// -1 means no reading yet, so the first frame can never count as a beep.
        /// </summary>
        private float lastTimer = -1f;
        private Object lastBeacon;
        /// <summary>
        /// True once one beep has been heard for the current beacon; the period is measured only
        /// from the second beep on.
        /// </summary>
        private bool heardSinceBeacon;

        internal static bool Readable => PingTimer != null && BeaconField != null;

        /// <summary>The finder status effect, wherever it came from.</summary>
        internal static SE_Finder Finder(Character body)
        {
            SEMan seman = body != null ? body.GetSEMan() : null;
            if (seman == null)
                return null;
            // Returns the first finder effect in the list; null when the character or its status
            // manager is missing.
            foreach (StatusEffect se in seman.GetStatusEffects())
            {
                SE_Finder f = se as SE_Finder;
                if (f != null)
                    return f;
            }
            return null;
        }

        /// <summary>The stock silver vein ping range, read from the game.</summary>
        internal static float VeinBeaconRange()
        {
            // Returns -1 when the scene, the prefab or its beacon is unavailable, which Spec
            // treats as "keep the stock range".
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("silvervein") : null;
            Beacon beacon = prefab != null ? prefab.GetComponentInChildren<Beacon>(true) : null;
            return beacon != null ? beacon.m_range : -1f;
        }

        /// <summary>
        /// Starts from the stock spec, copies the finder's close and distant frequencies and the
        /// vein range when they are available, and returns the stock spec whole if the result is
        /// not valid.
        /// </summary>
        internal static Core.FinderSpec Spec(SE_Finder finder)
        {
            Core.FinderSpec spec = Core.FinderSpec.Stock;
            if (finder != null)
            {
                spec.CloseSeconds = finder.m_closeFrequency;
                spec.DistantSeconds = finder.m_distantFrequency;
            }
            float range = VeinBeaconRange();
            if (range > 0f)
                spec.Range = range;
            return spec.Valid ? spec : Core.FinderSpec.Stock;
        }

        /// <summary>
        /// NaN signals that no ground height is known there, for example outside loaded zones or
        /// without a zone system.
        /// </summary>
        internal static double GroundAt(double x, double z)
        {
            ZoneSystem zones = ZoneSystem.instance;
            float ground;
            return zones != null && zones.GetGroundHeight(new Vector3((float)x, 0f, (float)z), out ground)
                ? (double)ground : double.NaN;
        }

        internal void Reset()
        {
            lastTimer = -1f;
            lastBeacon = null;
            heardSinceBeacon = false;
        }

        /// <summary>
        /// One detection watched from outside: the gap between two beeps is the
        /// finder's ping period, with the frame the sensor noticed counted in.
        /// A missing finder or a new beacon starts over.
        /// </summary>
        internal bool Poll(SE_Finder finder, float dt, out double period)
        {
            period = double.NaN;
            if (finder == null || !Readable)
            {
                Reset();
                return false;
            }
            float timer = (float)PingTimer.GetValue(finder);
            Object beacon = BeaconField.GetValue(finder) as Object;
            bool fresh = beacon != lastBeacon;
            // A beep is the ping timer dropping below its previous reading while the same non-null
            // beacon is tracked; a beacon change is never a beep.
            bool beeped = !fresh && beacon != null && lastTimer >= 0f && timer < lastTimer;
            float armed = lastTimer;
            lastTimer = timer;
            if (fresh)
            {
                lastBeacon = beacon;
                heardSinceBeacon = false;
                return false;
            }
            if (!beeped)
                return false;
            bool measured = heardSinceBeacon;
            heardSinceBeacon = true;
            // Example: last timer 1.95, now 0.02, dt 0.05, so the period is 1.95 + 0.05 = 2.0 s.
            // The first beep after a new beacon returns true with a NaN period.
            if (measured)
                period = armed + dt;
            return true;
        }
    }
}

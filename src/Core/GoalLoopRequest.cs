/*
 * Checks and holds one player goal order. The constructor rejects unsupported resources,
 * quantities outside 1..200, undefined modes, and radii other than 0 or 12..64. TryFromIntent
 * reads a dialogue intent's packed "prefab:mode:consent" string into a request, returning false
 * instead of throwing, and PackResource writes that same shape.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A player's requested prefab, quantity, delivery mode, optional search
    /// radius and staging consent.
    /// </summary>
    public sealed class GoalLoopRequest
    {
        public string Resource { get; }
        public int Quantity { get; }
        public GoalQuantityMode Mode { get; }
        public float Radius { get; }
        public bool StagingConsent { get; }

        // The requested search radius is 0 or 12 m .. 64 m; 0 asks for the
        // default of 32 m.
        public float EffectiveRadius => Radius > 0f ? Radius : 32f;

        public GoalLoopRequest(string resource, int quantity,
                               GoalQuantityMode mode,
                               float radius, bool stagingConsent)
        {
            // A NaN or infinite radius fails here before the range check, because NaN would pass
            // both comparisons.
            if (!GoalLoopRules.SupportedResource(resource)
                || quantity < 1 || quantity > 200
                || !Enum.IsDefined(typeof(GoalQuantityMode), mode)
                || float.IsNaN(radius) || float.IsInfinity(radius)
                || (radius != 0f && (radius < 12f || radius > 64f)))
                throw new ArgumentException("Invalid goal resource/quantity/mode/radius");
            Resource = resource; Quantity = quantity; Mode = mode; Radius = radius;
            StagingConsent = stagingConsent;
        }

        public static bool TryFromIntent(DialogueIntent intent, out GoalLoopRequest request)
        {
            // Left null on every false return; callers read request only after true.
            request = null!;
            if (intent.Kind != DialogueIntentKind.GoalLoopOrder || intent.Resource == null) return false;
            // Wire shape "prefab:mode:consent", mode and consent each exactly
            // one digit.  The radius travels separately on the intent.
            string[] parts = intent.Resource.Split(':');
            // The mode digit must be 1..3 and consent must be 0 or 1. For example, "prefab:2:1"
            // gives mode 2 with consent true.
            if (parts.Length != 3 || parts[1].Length != 1 || parts[2].Length != 1
                || parts[1][0] < '1' || parts[1][0] > '3'
                || (parts[2][0] != '0' && parts[2][0] != '1')) return false;
            try
            {
                // Constructor errors, such as an Amount of 0 or a radius of 70, become a false
                // return.
                request = new GoalLoopRequest(parts[0], intent.Amount,
                    (GoalQuantityMode)(byte)(parts[1][0] - '0'),
                    intent.Radius, parts[2][0] == '1');
                return true;
            }
            catch (ArgumentException) { return false; }
        }

        public static string PackResource(string prefab, GoalQuantityMode mode, bool consent)
        {
            // The invariant culture keeps the mode as a plain digit that TryFromIntent can read
            // back.
            return prefab + ":" + ((byte)mode).ToString(CultureInfo.InvariantCulture)
                   + ":" + (consent ? "1" : "0");
        }
    }
}

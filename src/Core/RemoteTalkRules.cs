/*
 * Decides which spoken intents may travel by remote talk, and formats the text that comes back.
 * Classify sorts an intent kind into fixed sets checked in order, and the intent overload adds
 * bounds on amount and radius; refusals carry a message key. PreparePhrase and CanQueue gate a
 * phrase before it is queued, and CanDeliver gates a received frame before it is acted on.
 * RadioLine, CleanName, Clip and Compass build the reply text. The 120-character and four-entry
 * limits equal those in RemoteOrderQueue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Result of classifying a request for remote talk: either allowed, or refused
    /// with the key of the reason that is spoken back.
    /// </summary>
    public readonly struct RemoteVerdict
    {
        public RemoteVerdict(RemoteIntentClass cls, string refusalKey)
        {
            Class = cls;
            RefusalKey = refusalKey;
        }
        public RemoteIntentClass Class { get; }
        /// <summary>
        /// Allowed is derived from Class alone, so any other class is a refusal whatever its key.
        /// </summary>
        public bool Allowed => Class == RemoteIntentClass.Allowed;
        public string RefusalKey { get; }
    }

    public static class RemoteTalkRules
    {
        public const int MaxPhraseCharacters = 120;
        public const int MaxQueueEntries = 4;
        public const float FollowMaxMeters = 70f;
        public const float DefaultQueueExpiryMinutes = 20f;
        public const float MinQueueExpiryMinutes = 1f;
        public const float MaxQueueExpiryMinutes = 120f;
        public const float DefaultMaxRadioMeters = 5000f;

        public static IReadOnlyCollection<DialogueIntentKind> AllowedKinds
        {
            // A new list is built on each read, commands first and then questions, so callers may
            // change it without affecting the rules.
            get { List<DialogueIntentKind> all = new List<DialogueIntentKind>(Commands); all.AddRange(Questions); return all; }
        }

        public static bool IsQuestion(DialogueIntentKind kind) => Questions.Contains(kind);

        public static RemoteVerdict Classify(DialogueIntentKind kind)
        {
            // The sets are checked in this order and the first hit wins. A kind in none of them is
            // refused as needing the player in person.
            if (Commands.Contains(kind) || Questions.Contains(kind)) return new RemoteVerdict(RemoteIntentClass.Allowed, "");
            if (Consent.Contains(kind)) return new RemoteVerdict(RemoteIntentClass.NeedsConsent, "rtalk.refuse.consent");
            if (Items.Contains(kind)) return new RemoteVerdict(RemoteIntentClass.NeedsItems, "rtalk.refuse.items");
            if (Materials.Contains(kind)) return new RemoteVerdict(RemoteIntentClass.NeedsMaterials, "rtalk.refuse.materials");
            if (Maps.Contains(kind)) return new RemoteVerdict(RemoteIntentClass.NeedsMapExchange, "rtalk.refuse.map");
            return new RemoteVerdict(RemoteIntentClass.NeedsInPerson, "rtalk.refuse.person");
        }

        /// <summary>
        /// A kind on the allow-list is not automatically deliverable: amounts and an explicit
        /// harvest radius must stay within small bounds.
        /// </summary>
        public static RemoteVerdict Classify(DialogueIntent intent)
        {
            // The extra bounds apply only once the kind itself is allowed; refused kinds are
            // returned unchanged.
            RemoteVerdict verdict = Classify(intent.Kind);
            if (!verdict.Allowed) return verdict;
            // For Harvest or TargetGather, an amount of 0 or 25 is refused; 1 to 20 passes.
            if ((intent.Kind == DialogueIntentKind.Harvest || intent.Kind == DialogueIntentKind.TargetGather)
                && (intent.Amount < 1 || intent.Amount > 20))
                return new RemoteVerdict(RemoteIntentClass.NeedsInPerson, "rtalk.refuse.person");
            // A radius of 0 means none was given and is accepted. An explicit radius must be 12 to
            // 64, so 8 or NaN is refused.
            if (intent.Kind == DialogueIntentKind.Harvest && intent.Radius != 0f
                && (float.IsNaN(intent.Radius) || intent.Radius < 12f || intent.Radius > 64f))
                return new RemoteVerdict(RemoteIntentClass.NeedsInPerson, "rtalk.refuse.person");
            // AlertsSet accepts only the amounts 0, 1 and 2.
            if (intent.Kind == DialogueIntentKind.AlertsSet
                && (intent.Amount < 0 || intent.Amount > 2))
                return new RemoteVerdict(RemoteIntentClass.NeedsInPerson, "rtalk.refuse.person");
            return verdict;
        }

        /// <summary>
        /// Only these six mode values are accepted; every other value returns false.
        /// </summary>
        public static bool AllowedCommandMode(int mode)
            => mode == 0 || mode == 1 || mode == 2 || mode == 6 || mode == 9 || mode == 10;

        /// <summary>
        /// The range is inclusive: 70 is reachable, but 70.1, negative and non-finite distances are
        /// not.
        /// </summary>
        public static bool FollowReachable(float distance)
            => !float.IsNaN(distance) && !float.IsInfinity(distance) && distance >= 0f && distance <= FollowMaxMeters;

        /// <summary>
        /// Everything a received frame must prove before it may be spoken: ownership,
        /// sending peer and a nonce newer than the previous one.
        /// </summary>
        public static bool CanDeliver(long commander, long player, long playerPeer, long sender,
            long nonce, long previousNonce, bool singleplayer, bool loadedOwnedLivingActor)
            => singleplayer && loadedOwnedLivingActor && commander != 0L && commander == player
                && playerPeer != 0L && sender == playerPeer && nonce > 0L && nonce > previousNonce;

        /// <summary>
        /// Queuing needs single-player, a living player in the same world, and a stored commander
        /// that is set and equal to that player.
        /// </summary>
        public static bool CanQueue(bool singleplayer, bool playerAlive, long storedCommander,
            long player, bool sameWorld)
            => singleplayer && playerAlive && sameWorld && storedCommander != 0L && storedCommander == player;

        /// <summary>
        /// NaN falls back to 20 minutes. Other values, infinities included, are clamped to 1..120,
        /// so 0.2 gives 1 and 500 gives 120.
        /// </summary>
        public static float ClampExpiryMinutes(float minutes)
            => float.IsNaN(minutes) ? DefaultQueueExpiryMinutes
                : Math.Min(MaxQueueExpiryMinutes, Math.Max(MinQueueExpiryMinutes, minutes));

        /// <summary>
        /// Checks run on the trimmed text in a fixed order: empty, then any control character such
        /// as an inner line break, then length over 120. The phrase is filled only on success.
        /// </summary>
        public static bool PreparePhrase(string raw, out string phrase, out string errorKey)
        {
            phrase = ""; errorKey = "";
            string cleaned = (raw ?? "").Trim();
            if (cleaned.Length == 0) { errorKey = "rtalk.err.empty"; return false; }
            foreach (char c in cleaned) if (char.IsControl(c)) { errorKey = "rtalk.err.multiline"; return false; }
            if (cleaned.Length > MaxPhraseCharacters) { errorKey = "rtalk.err.long"; return false; }
            phrase = cleaned;
            return true;
        }

        /// <summary>Radio line: the commander always sees who was heard and from how far.</summary>
        public static string RadioLine(string name, float meters, string activity, string text, bool russian = true)
        {
            // Example: name "Ari", 1234.6 meters, activity "chopping", text "On my way" and
            // russian false give "[Ari, 1235 m · chopping] On my way". With no activity, the dot
            // and activity are left out.
            string who = CleanName(name);
            // Distance is clamped to 0..99999 and rounded with Math.Round's default to-even
            // midpoint rule. NaN or infinity shows "?".
            string range = float.IsNaN(meters) || float.IsInfinity(meters)
                ? "?" : Math.Round((double)Math.Min(Math.Max(0f, meters), 99999f)).ToString("0", CultureInfo.InvariantCulture);
            string unit = russian ? " м" : " m";
            string doing = Clip((activity ?? "").Trim(), 48);
            string head = doing.Length == 0 ? "[" + who + ", " + range + unit + "]" : "[" + who + ", " + range + unit + " · " + doing + "]";
            return head + " " + Clip((text ?? "").Trim(), 220);
        }

        /// <summary>Card name only: no control characters, brackets that would corrupt the radio line.</summary>
        public static string CleanName(string name)
        {
            // Control characters and brackets are skipped, at most 24 characters are kept, and the
            // result is trimmed. An empty result falls back to a fixed default name.
            string raw = (name ?? "").Trim();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in raw)
            {
                if (char.IsControl(c) || c == '[' || c == ']' || c == '<' || c == '>') continue;
                sb.Append(c);
                if (sb.Length >= 24) break;
            }
            string s = sb.ToString().Trim();
            return s.Length == 0 ? "Напарник" : s;
        }

        public static string Clip(string text, int max)
        {
            // Longer text keeps max-1 characters, with trailing spaces trimmed, plus an ellipsis:
            // "abcdef" with max 4 becomes "abc…".
            if (text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max - 1)).TrimEnd() + "…";
        }

        /// <summary>
        /// Commands and Questions together form the allow-list; the remaining sets only choose
        /// which refusal key is spoken.
        /// </summary>
        private static readonly HashSet<DialogueIntentKind> Commands = new HashSet<DialogueIntentKind>
        {
            DialogueIntentKind.Follow, DialogueIntentKind.Stay, DialogueIntentKind.Guard,
            DialogueIntentKind.Retreat, DialogueIntentKind.ReturnHome, DialogueIntentKind.Resume,
            DialogueIntentKind.Cancel, DialogueIntentKind.CampaignCancel, DialogueIntentKind.SurveyStop,
            DialogueIntentKind.Harvest, DialogueIntentKind.TargetGather, DialogueIntentKind.Forage,
            DialogueIntentKind.StorageSortOrder, DialogueIntentKind.ChestSortOrder,
            DialogueIntentKind.RemoteRest, DialogueIntentKind.AlertsSet,
            DialogueIntentKind.StanceGuardCommander,
        };
        private static readonly HashSet<DialogueIntentKind> Questions = new HashSet<DialogueIntentKind>
        {
            DialogueIntentKind.Status, DialogueIntentKind.WhyStopped, DialogueIntentKind.Needs,
            DialogueIntentKind.Capabilities, DialogueIntentKind.Memory, DialogueIntentKind.Personality,
            DialogueIntentKind.RemoteWhere, DialogueIntentKind.AlertsStatus, DialogueIntentKind.RoutineStatus,
            DialogueIntentKind.RepairStatus, DialogueIntentKind.HaulStatus,
            DialogueIntentKind.SmeltStatus, DialogueIntentKind.FarmStatus,
            DialogueIntentKind.GearStatus, DialogueIntentKind.StanceStatus,
            DialogueIntentKind.GoalLoopStatus,
            DialogueIntentKind.CampaignStatus, DialogueIntentKind.CampaignPlan,
            DialogueIntentKind.MapMarkerStatus, DialogueIntentKind.GatherLimitAsk,
            DialogueIntentKind.StorageWhere, DialogueIntentKind.StorageStatus,
            DialogueIntentKind.StorageTripAdvice,
            DialogueIntentKind.CampStatus, DialogueIntentKind.SurveyReport, DialogueIntentKind.KnowledgeAsk,
            DialogueIntentKind.DeathWhere, DialogueIntentKind.DeathWhat, DialogueIntentKind.DeathWhy,
        };
        private static readonly HashSet<DialogueIntentKind> Consent = new HashSet<DialogueIntentKind>
        {
            DialogueIntentKind.RoutinePermission, DialogueIntentKind.RepairAllow, DialogueIntentKind.RepairForbid,
            DialogueIntentKind.HaulPermission, DialogueIntentKind.FarmGrant, DialogueIntentKind.FarmClose, DialogueIntentKind.FarmForeign,
            DialogueIntentKind.TrustAdd, DialogueIntentKind.TrustRemove, DialogueIntentKind.TrustStatus,
            DialogueIntentKind.GuestsAllow, DialogueIntentKind.GuestsForbid,
            DialogueIntentKind.TransferOffer, DialogueIntentKind.TransferConfirm,
            DialogueIntentKind.TransferAccept, DialogueIntentKind.TransferCancel,
            DialogueIntentKind.OrderConfirm, DialogueIntentKind.CampaignPermission,
            DialogueIntentKind.GatherLimitSet,
        };
        private static readonly HashSet<DialogueIntentKind> Items = new HashSet<DialogueIntentKind>
        {
            DialogueIntentKind.Eat, DialogueIntentKind.Equip, DialogueIntentKind.Collect,
            DialogueIntentKind.FollowAndGather, DialogueIntentKind.RecoverBelongings, DialogueIntentKind.RecoverConfirm,
            DialogueIntentKind.GearOrder, DialogueIntentKind.RepairOrder, DialogueIntentKind.HaulOrder,
        };
        private static readonly HashSet<DialogueIntentKind> Materials = new HashSet<DialogueIntentKind>
        {
            DialogueIntentKind.Craft, DialogueIntentKind.CraftChain,
            DialogueIntentKind.CraftChainConfirm, DialogueIntentKind.CraftChainResume,
            DialogueIntentKind.CraftChainCancel,
            DialogueIntentKind.BuildHouse, DialogueIntentKind.BuildShelter, DialogueIntentKind.BuildStorage,
            DialogueIntentKind.BuildPlatform, DialogueIntentKind.BuildFence, DialogueIntentKind.BuildConfirm,
            DialogueIntentKind.CampBuild,
            DialogueIntentKind.SmeltOrder, DialogueIntentKind.SmeltResume, DialogueIntentKind.SmeltCancel,
            DialogueIntentKind.FarmPlant, DialogueIntentKind.FarmHarvest,
            DialogueIntentKind.CampaignOrder,
        };
        private static readonly HashSet<DialogueIntentKind> Maps = new HashSet<DialogueIntentKind>
        {
            DialogueIntentKind.MapGive, DialogueIntentKind.MapReceive, DialogueIntentKind.MapExchange, DialogueIntentKind.MapNew,
        };
        /// <summary>
        /// Both arrays run clockwise from north in 45-degree steps, so the sector number indexes
        /// them directly.
        /// </summary>
        private static readonly string[] CompassRu =
            { "к северу", "к северо-востоку", "к востоку", "к юго-востоку", "к югу", "к юго-западу", "к западу", "к северо-западу" };
        private static readonly string[] CompassEn =
            { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        public static string Compass(float dx, float dz, bool russian)
        {
            // Offsets under half a unit on both axes, or any non-finite offset, get the "next to
            // you" wording.
            if (float.IsNaN(dx) || float.IsNaN(dz) || float.IsInfinity(dx) || float.IsInfinity(dz)
                || (Math.Abs(dx) < 0.5f && Math.Abs(dz) < 0.5f))
                return russian ? "рядом" : "next to you";
            // Atan2(dx, dz) measures clockwise from +z toward +x, giving -180..180 degrees. The %
            // and +360 shift this to 180..540, and the next % brings it to 0..360. Example: dx -1,
            // dz 1 gives -45, which becomes 315.
            double degrees = Math.Atan2(dx, dz) * 180.0 / Math.PI % 360 + 360;
            // Dividing by 45 and rounding gives 0..8, and % 8 folds 8 back to north. 315 gives
            // sector 7, north-west.
            int sector = (int)Math.Round(degrees % 360 / 45.0) % 8;
            return russian ? CompassRu[sector] : CompassEn[sector];
        }
    }
}

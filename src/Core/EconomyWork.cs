/*
 * Defines rules and small state holders for companion work. Economy receipts turn a confirmed task
 * step into a checked record with localized text. Evasion rules and a window price a dodge and
 * track its invincible phase frame by frame. A parser turns one gathering sentence into a request
 * or a spoken refusal. A lease, fence and ledger tie committed operations to an ownership epoch.
 * Exploration policy and a route judge bound candidate moves by distance, footprint and ground
 * shape.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Receipt for one confirmed economy step; Units, Batches and Completed mean different things
    /// for crafting than for fetching or placing, as FromConfirmed shows.
    /// </summary>
    public sealed class EconomyWorkReceipt
    {
        public string Operation = "";
        public string Item = "";
        public long Author;
        public EconomyTaskKind Kind;
        public int Units, Batches, Completed, Requested;
        /// <summary>
        /// Key for storing this receipt in memory, built only from the operation id, so two
        /// receipts with the same operation share one key.
        /// </summary>
        public string MemoryId => "econ:" + Operation;
        /// <summary>
        /// Operation must be a 32-hex-digit GUID with no hyphens, and Author must be nonzero.
        /// Crafting allows only supported items, 1 to 10 batches, and at most 10 requested. Other
        /// kinds need zero batches and at most 1000 units. Completed may not exceed Requested.
        /// Example: a fetch with Units 5, Completed 3, Requested 10 and Batches 0 passes.
        /// </summary>
        public bool Valid => Guid.TryParseExact(Operation, "N", out _) && Author != 0 && Enum.IsDefined(typeof(EconomyTaskKind), Kind) && ValidItem(Item) && Units >= 1 && Units <= 65535 && Requested >= 1 && Requested <= 1000 && Completed >= 1 && Completed <= Requested && (Kind == EconomyTaskKind.Craft ? EconomyRules.SupportedCraft(Item) && Batches >= 1 && Batches <= 10 && Requested <= 10 : Batches == 0 && Units <= 1000);
        /// <summary>
        /// Accepts 1 to 128 UTF-16 units with no control characters and no unpaired surrogate
        /// halves.
        /// </summary>
        private static bool ValidItem(string value)
        {
            if (value == null || value.Length == 0 || value.Length > 128) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                if (char.IsControl(character)) return false;
                if (char.IsHighSurrogate(character))
                {
                    // A high surrogate consumes the next unit, which must be its low half; a lone
                    // high surrogate at the end fails.
                    if (++i >= value.Length || !char.IsLowSurrogate(value[i])) return false;
                }
                else if (char.IsLowSurrogate(character)) return false;
            }
            return true;
        }
        public string Description
        {
            get
            {
                string units = Units.ToString(CultureInfo.InvariantCulture), done = Completed.ToString(CultureInfo.InvariantCulture) + " / " + Requested.ToString(CultureInfo.InvariantCulture);
                // Crafting text takes four arguments (units, item, batches, progress); fetch and
                // place texts take three, and any kind other than Fetch uses the Placed wording.
                return Kind == EconomyTaskKind.Craft ? CoreText.Format(EconomyWorkTexts.Crafted, units, Item, Batches.ToString(CultureInfo.InvariantCulture), done) : CoreText.Format(Kind == EconomyTaskKind.Fetch ? EconomyWorkTexts.Received : EconomyWorkTexts.Placed, units, Item, done);
            }
        }
        /// <summary>
        /// Builds a receipt without validating it, so callers can check Valid. For crafting, Units
        /// is the item count and Batches the confirmed batches. For other kinds, the confirmed
        /// amount is the unit count. Example: a craft task at 2 of 5 with journal ItemAmount 3 and
        /// ConfirmedAmount 1 yields Units 3, Batches 1, Completed 3.
        /// </summary>
        public static EconomyWorkReceipt? FromConfirmed(EconomyTask task, EconomyJournal journal)
        {
            // A craft step that produced no items gives no receipt.
            if (task.Kind == EconomyTaskKind.Craft && journal.ItemAmount == 0) return null;
            return new EconomyWorkReceipt
            {
                Operation = journal.Operation,
                Author = task.Author,
                Kind = task.Kind,
                Item = task.Item,
                Units = task.Kind == EconomyTaskKind.Craft ? journal.ItemAmount : journal.ConfirmedAmount,
                Batches = task.Kind == EconomyTaskKind.Craft ? journal.ConfirmedAmount : 0,
                Completed = task.Completed + journal.ConfirmedAmount,
                Requested = task.Requested
            };
        }
    }
    public static class EconomyWorkTexts
    {
        public static readonly CoreLine Crafted = new CoreLine("core.econwork.crafted", "Создано {0} {1} из реальных материалов; подтверждено {2} партий этого этапа, {3} партий поручения.", "Crafted {0} {1} from real materials; {2} batches of this step confirmed, {3} batches of the order.");
        public static readonly CoreLine Received = new CoreLine("core.econwork.received", "Получено {0} {1} из разрешённого контейнера; подтверждено {2} единиц поручения.", "Received {0} {1} from a permitted container; {2} units of the order confirmed.");
        public static readonly CoreLine Placed = new CoreLine("core.econwork.placed", "Помещено {0} {1} в разрешённый контейнер; подтверждено {2} единиц поручения.", "Placed {0} {1} into a permitted container; {2} units of the order confirmed.");
        public static readonly CoreLine[] All = CoreText.Collect(typeof(EconomyWorkTexts));
    }

    /// <summary>
    /// Stamina math and entry checks for a dodge roll, all bounded to finite, non-negative values
    /// up to 100000.
    /// </summary>
    public static class EvasionRules
    {
        /// <summary>
        /// Scales the native cost by (1 - movement + dodge). Example: 10 with movement 0.1 and
        /// dodge 0.05 gives 10 - 1 + 0.5 = 9.5. A zero or negative native cost fails, and so does
        /// any result below zero.
        /// </summary>
        public static bool TryEquipmentCost(float nativeCost, float movementModifier, float dodgeModifier, out float cost)
        {
            cost = 0f;
            if (!SurvivalRules.Finite(nativeCost) || nativeCost <= 0f || nativeCost > 100000f || !SurvivalRules.Finite(movementModifier) || !SurvivalRules.Finite(dodgeModifier)) return false;
            float modified = nativeCost - nativeCost * movementModifier + nativeCost * dodgeModifier;
            if (!SurvivalRules.Finite(modified) || modified < 0f || modified > 100000f) return false;
            cost = modified;
            return true;
        }
        /// <summary>
        /// Full skill (factor 1) halves the cost: 9.5 becomes 4.75. Factors outside 0..1 fail.
        /// </summary>
        public static bool TrySkillCost(float modifiedCost, float actualSkillFactor, out float cost)
        {
            cost = 0f;
            if (!SurvivalRules.Finite(modifiedCost) || modifiedCost < 0f || modifiedCost > 100000f || !SurvivalRules.Finite(actualSkillFactor) || actualSkillFactor < 0f || actualSkillFactor > 1f) return false;
            float result = modifiedCost * (1f - 0.5f * actualSkillFactor);
            if (!SurvivalRules.Finite(result) || result < 0f || result > 100000f) return false;
            cost = result;
            return true;
        }
        /// <summary>
        /// Every flag must be in its ready state. Stamina must reach at least 0.1 even when the
        /// cost is zero.
        /// </summary>
        public static bool CanBegin(bool owner, bool ready, bool alive, bool grounded, bool attacking, bool encumbered, bool staggering, bool swimming, bool inventoryHeld, bool rolling, float stamina, float cost)
        {
            return owner && ready && alive && grounded && !attacking && !encumbered && !staggering && !swimming && !inventoryHeld && !rolling && SurvivalRules.Finite(stamina) && SurvivalRules.Finite(cost) && cost >= 0f && stamina >= Math.Max(0.1f, cost);
        }
    }

    /// <summary>
    /// Tracks one dodge from request to the end of its animation. Begin arms it, Update is called
    /// each frame, and OnMortal or Cancel end the invincible part.
    /// </summary>
    public sealed class EvasionWindow
    {
        private double requestedAt;
        private float maximumDuration;
        private bool entered, mortal;
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        public bool Pending { get; private set; }
        public bool InAnimation { get; private set; }
        public bool Invincible { get; private set; }
        /// <summary>
        /// Refuses while a dodge is already pending or playing. The native duration must lie in (0,
        /// 10] seconds and sets the overall timeout.
        /// </summary>
        public bool Begin(double now, float nativeDuration)
        {
            if (Pending || InAnimation || !Finite(now) || now < 0d || !SurvivalRules.Finite(nativeDuration) || nativeDuration <= 0f || nativeDuration > 10f) return false;
            requestedAt = now; maximumDuration = nativeDuration; entered = false; mortal = false; Pending = true; return true;
        }
        /// <summary>
        /// Cancels on loss of ownership or life, on a clock that runs backwards, or past duration
        /// plus 0.5 s. It also cancels on bad animation timing once the animation is reported.
        /// Before the animation appears, the request waits up to 0.5 s without invincibility. After
        /// the animation has appeared, its disappearance cancels. Example: with a mortal fraction
        /// of 0.6, time 0.3 is invincible, 0.7 is not, and a later 0.2 stays mortal.
        /// </summary>
        public void Update(double now, bool ownedAlive, bool actualAnimation, float normalizedTime, float nativeMortalFraction)
        {
            if (!Pending && !InAnimation) { Invincible = false; return; }
            double elapsed = now - requestedAt;
            if (!ownedAlive || !Finite(now) || elapsed < 0d || elapsed > maximumDuration + 0.5 || (actualAnimation && (!SurvivalRules.Finite(normalizedTime) || !SurvivalRules.Finite(nativeMortalFraction) || normalizedTime < 0f || nativeMortalFraction <= 0f || nativeMortalFraction >= 1f))) { Cancel(); return; }
            if (!actualAnimation) { if (entered || elapsed > 0.5) { Cancel(); return; } InAnimation = Invincible = false; return; }
            entered = true; Pending = false; InAnimation = true;
            if (normalizedTime >= nativeMortalFraction) mortal = true; // Actual mortality is permanent within this animation.
            Invincible = !mortal && normalizedTime < nativeMortalFraction;
        }
        public void OnMortal() { mortal = true; Invincible = false; }
        /// <summary>
        /// Marks the window mortal, so any stale state cannot restore invincibility before the next
        /// Begin.
        /// </summary>
        public void Cancel() { Pending = InAnimation = Invincible = entered = false; mortal = true; }
    }
    /// <summary>
    /// Turns a single gathering sentence in Russian or English into a request. Unmatched means the
    /// text is not a gathering order and nothing is said. Rejected carries a reply explaining why
    /// nothing was accepted.
    /// </summary>
    public static class ExactGatherParser
    {
        /// <summary>
        /// Ordinal lookup on lowercase word forms; each inflection maps to one item name.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Items = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal) { ["одуванчик"] = "Dandelion", ["одуванчики"] = "Dandelion", ["одуванчиков"] = "Dandelion", ["одуванчика"] = "Dandelion", ["dandelion"] = "Dandelion", ["dandelions"] = "Dandelion", ["малина"] = "Raspberry", ["малину"] = "Raspberry", ["малины"] = "Raspberry", ["raspberry"] = "Raspberry", ["raspberries"] = "Raspberry", ["черника"] = "Blueberries", ["черники"] = "Blueberries", ["чернику"] = "Blueberries", ["blueberry"] = "Blueberries", ["blueberries"] = "Blueberries", ["камень"] = "Stone", ["камня"] = "Stone", ["камни"] = "Stone", ["камней"] = "Stone", ["stone"] = "Stone", ["stones"] = "Stone", ["кремень"] = "Flint", ["кремня"] = "Flint", ["кремни"] = "Flint", ["кремней"] = "Flint", ["кремешки"] = "Flint", ["кремешков"] = "Flint", ["кременьев"] = "Flint", ["flint"] = "Flint", ["дерево"] = "Wood", ["дерева"] = "Wood", ["древесина"] = "Wood", ["древесину"] = "Wood", ["древесины"] = "Wood", ["wood"] = "Wood", ["слизь"] = "Ooze", ["слизи"] = "Ooze", ["жижу"] = "Ooze", ["жижа"] = "Ooze", ["ooze"] = "Ooze" };
        /// <summary>
        /// Groups: 1 verb, 2 leading "only", 3 amount of up to four digits, 4 a single word of
        /// letters, 5 trailing "only", 6 "nearby", and a named radius with one optional decimal
        /// after a dot or comma. Matching is anchored to the whole text and times out after 250 ms.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Shape = new System.Text.RegularExpressions.Regex("\\A(собери|собирай|насобирай|нарви|набери|подбери|добудь|collect|gather|pick up|get|grab|harvest) (?:(только|only) )?(?:([0-9]{1,4}) )?([\\p{L}]+)(?: (только|only))?(?: (рядом|nearby))?(?: (?:в радиусе|радиусом|within|radius of|radius) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:м|метров|метра|m|meters|metres))?\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Verbs common in ordinary speech; with an unknown noun they stay silent instead of
        /// listing supported items.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> SoftVerbs = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal) { "get", "grab", "harvest" };
        private static readonly string[] FollowPrefixes = { "следуй за мной и ", "иди за мной и ", "за мной и ", "follow me and " };
        public static TargetGatherParseResult Parse(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return TargetGatherParseResult.Unmatched();
            // The length and control-character checks run on the raw input, so any newline is
            // refused as multi-line.
            if (input!.Length > 240) return TargetGatherParseResult.Rejected(CoreText.Text(ExactGatherTexts.TooLong));
            foreach (char character in input)
                if (char.IsControl(character)) return TargetGatherParseResult.Rejected(CoreText.Text(ExactGatherTexts.MultiLine));
            // Normalizes before matching: trim, invariant lowercase, ё to е, runs of spaces
            // collapsed, trailing . ! ? removed, then Courtesy.Strip.
            string text = Courtesy.Strip(System.Text.RegularExpressions.Regex.Replace(input!.Trim().ToLowerInvariant().Replace('ё', 'е'), " +", " ").TrimEnd('.', '!', '?').TrimEnd());
            var scope = TargetGatherScope.Nearby;
            // Only the first matching prefix is removed, and it switches the scope to following
            // the commander.
            foreach (string prefix in FollowPrefixes)
                if (text.StartsWith(prefix, StringComparison.Ordinal)) { text = text.Substring(prefix.Length); scope = TargetGatherScope.FollowingCommander; break; }
            var match = Shape.Match(text);
            // Text that fails the pattern but starts with a clear gathering verb gets a
            // correction. The verbs get, grab and harvest are not in this list, so those fall
            // through silently.
            if (!match.Success)
                return text.StartsWith("собери ", StringComparison.Ordinal) || text.StartsWith("собирай ", StringComparison.Ordinal) || text.StartsWith("подбери ", StringComparison.Ordinal) || text.StartsWith("добудь ", StringComparison.Ordinal) || text.StartsWith("насобирай ", StringComparison.Ordinal) || text.StartsWith("нарви ", StringComparison.Ordinal) || text.StartsWith("набери ", StringComparison.Ordinal) || text.StartsWith("collect ", StringComparison.Ordinal) || text.StartsWith("gather ", StringComparison.Ordinal) || text.StartsWith("pick up ", StringComparison.Ordinal)
                    ? TargetGatherParseResult.Rejected(CoreText.Text(ExactGatherTexts.OneExactOrder))
                    : TargetGatherParseResult.Unmatched();
            // Bare "get" with no number is treated as ordinary speech.
            bool singleVerbNeedsGatherFraming = match.Groups[1].Value == "get" && !match.Groups[3].Success;
            if (singleVerbNeedsGatherFraming) return TargetGatherParseResult.Unmatched();
            // Both a leading and a trailing "only" are refused as ambiguous.
            if (match.Groups[2].Success && match.Groups[5].Success) return TargetGatherParseResult.Rejected(CoreText.Text(ExactGatherTexts.RepeatedFilter));
            if (!Items.TryGetValue(match.Groups[4].Value, out string? product))
                // An unsupported noun in the same slot does not belong to this
                // gathering sentence either; decline it without speaking if the
                // action itself is only prose (for example "get advice").
                return SoftVerbs.Contains(match.Groups[1].Value) ? TargetGatherParseResult.Unmatched() : TargetGatherParseResult.Rejected(CoreText.Text(ExactGatherTexts.SupportedItems));
            bool explicitAmount = match.Groups[3].Success;
            // Without a number the request defaults to 20 units, the maximum.
            int amount = explicitAmount ? int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : 20;
            // The regex allows up to 9999, so larger numbers reach here and are refused. Leading
            // zeros such as "05" are refused even when the value is in range.
            if (amount < 1 || amount > 20 || (explicitAmount && match.Groups[3].Value[0] == '0')) return TargetGatherParseResult.Rejected(CoreText.Text(ExactGatherTexts.UnitsRange));
            float radius = 0f;
            // Radius stays 0 when absent; a present radius that TargetGatherRequest.TryParseRadius
            // refuses rejects the whole order.
            if (match.Groups["radius"].Success && !TargetGatherRequest.TryParseRadius(match.Groups["radius"].Value, out radius)) return TargetGatherParseResult.Rejected(CoreText.Text(ExactGatherTexts.RadiusRange));
            // Example: "Follow me and gather 10 flint" gives Flint, 10 explicit units, following
            // scope and radius 0. The raw input is kept.
            return TargetGatherParseResult.Parsed(new TargetGatherRequest(input, product!, amount, explicitAmount, scope, radius));
        }
    }
    public static class ExactGatherTexts
    {
        public static readonly CoreLine TooLong = new CoreLine("core.exactgather.toolong", "Сообщение слишком длинное; ничего не принято.", "The message is too long; nothing was accepted.");
        public static readonly CoreLine MultiLine = new CoreLine("core.exactgather.multiline", "Многострочные поручения не выполняю; ничего не принято.", "I do not carry out multi-line orders; nothing was accepted.");
        public static readonly CoreLine OneExactOrder = new CoreLine("core.exactgather.oneorder", "Нужно одно точное поручение: «собери 10 кремня» или «собери только кремень». Остальные части не выполнены.", "I need one exact order: \"gather 10 flint\" or \"gather only flint\". The other parts were not carried out.");
        public static readonly CoreLine RepeatedFilter = new CoreLine("core.exactgather.repeatedfilter", "Повторяющийся фильтр неоднозначен; ничего не принято.", "A repeated filter is ambiguous; nothing was accepted.");
        public static readonly CoreLine SupportedItems = new CoreLine("core.exactgather.items", "Для этого сбора поддерживаются малина, камень, кремень, древесина, слизь и одуванчик. Другие ресурсы не разрешены этой командой.", "This gathering supports raspberries, stone, flint, wood, ooze and dandelions. Other resources are not allowed by this command.");
        public static readonly CoreLine UnitsRange = new CoreLine("core.exactgather.units", "Для одного поручения укажи от 1 до 20 новых единиц. Число не изменено и задача не принята.", "For one order give 1 to 20 new units. The number was not changed and the task was not accepted.");
        public static readonly CoreLine RadiusRange = new CoreLine("core.exactgather.radius", "Радиус работы — от 12 до 64 м. Число не изменено и задача не принята.", "The work radius is 12 to 64 m. The number was not changed and the task was not accepted.");
        public static readonly CoreLine[] All = CoreText.Collect(typeof(ExactGatherTexts));
    }
    public readonly struct ExecutorToken
    {
        public long Epoch { get; }
        public bool Valid { get; }
        public ExecutorToken(long epoch, bool valid) { Epoch = epoch; Valid = valid; }
    }
    /// <summary>
    /// Tracks whether this instance is the executor. Every change of ownership advances Epoch, so
    /// tokens taken before a loss stay stale even after a later regain.
    /// </summary>
    public sealed class ExecutorLease
    {
        public bool Held { get; private set; }
        public long Epoch { get; private set; }
        public int Acquisitions { get; private set; }
        public int Losses { get; private set; }
        public LeaseEvent Observe(bool isOwner)
        {
            if (isOwner == Held) return LeaseEvent.None;
            Held = isOwner;
            // Epoch saturates at long.MaxValue instead of wrapping.
            if (Epoch < long.MaxValue) Epoch++;
            if (isOwner) { Acquisitions++; return LeaseEvent.Acquired; }
            Losses++; return LeaseEvent.Lost;
        }
        public ExecutorToken Token() => new ExecutorToken(Epoch, Held);
        /// <summary>
        /// True only while still held and no ownership change has happened since the token was
        /// taken.
        /// </summary>
        public bool IsCurrent(ExecutorToken token) => token.Valid && Held && token.Epoch == Epoch;
    }
    public static class ExecutorFence
    {
        /// <summary>
        /// Returns -1 for a negative or maximal saved epoch. AcceptsPersisted never accepts a
        /// negative epoch, so such entries never match.
        /// </summary>
        public static long NextEpoch(long saved) => saved >= 0 && saved != long.MaxValue ? saved + 1 : -1;
        public static bool AcceptsPersisted(long entryEpoch, long currentEpoch) => entryEpoch >= 0 && entryEpoch == currentEpoch;
    }
    /// <summary>
    /// Remembers the last 64 committed operation ids in a ring to refuse duplicates under the
    /// current lease. After 64 newer commits an id is overwritten and would be accepted again.
    /// </summary>
    public sealed class OperationLedger
    {
        public const int Capacity = 64;
        private readonly long[] done = new long[Capacity];
        private int count, next;
        public int Committed { get; private set; }
        public int Rejected { get; private set; }
        public bool IsDone(long operationId)
        {
            for (int i = 0; i < count; i++) if (done[i] == operationId) return true;
            return false;
        }
        /// <summary>
        /// Checks run in a fixed order: zero id, then lease not held or token invalid, then epoch
        /// mismatch, then duplicate. The first failing check decides the status. Each failure
        /// increments Rejected.
        /// </summary>
        public LeaseCommitStatus TryCommit(ExecutorLease lease, ExecutorToken token, long operationId)
        {
            if (operationId == 0) { Rejected++; return LeaseCommitStatus.InvalidOperation; }
            if (!lease.Held || !token.Valid) { Rejected++; return LeaseCommitStatus.NotExecutor; }
            if (token.Epoch != lease.Epoch) { Rejected++; return LeaseCommitStatus.StaleEpoch; }
            if (IsDone(operationId)) { Rejected++; return LeaseCommitStatus.Duplicate; }
            done[next] = operationId; next = (next + 1) % Capacity; if (count < Capacity) count++; Committed++;
            return LeaseCommitStatus.Committed;
        }
        /// <summary>
        /// Forgets the remembered ids only; the Committed and Rejected counts are kept.
        /// </summary>
        public void Clear() { count = 0; next = 0; }
    }
    /// <summary>
    /// Limits for choosing and walking a short dodge or retreat move: candidate directions, sampled
    /// route points, capsule size and footprint ground shape.
    /// </summary>
    public static class ExplorationEvasionPolicy
    {
        public const int CandidateLimit = 5, SampleLimit = 22, BufferLength = 33;
        public const float MinimumDistance = 1f, DefaultDistance = 4.5f, MaximumDistance = 5.5f;
        public const int DodgeCorridorCount = 3, RetreatCorridorCount = 3;
        /// <summary>
        /// Dodge distances tried in order: 4.5, 3 and 2 m.
        /// </summary>
        public static float DodgeCorridor(int index)
        {
            if (index == 0) return DefaultDistance;
            if (index == 1) return 3f;
            if (index == 2) return 2f;
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        /// <summary>
        /// Retreat distances tried in order: 4, 2.5 and 1.5 m; the last reuses MaximumRadius as its
        /// value.
        /// </summary>
        public static float RetreatCorridor(int index)
        {
            if (index == 0) return 4f;
            if (index == 1) return 2.5f;
            if (index == 2) return MaximumRadius;
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        public const float SampleSpacing = .25f, TravelSkin = .15f, MaximumCrossTrack = .1f, MaximumPhysicsStep = .1f, MaximumStep = .2f, MaximumHeightChange = .65f, MaximumFootprintDifference = .15f, MinimumNormalY = .8f, LiquidClearance = .1f, CapsuleClearance = .04f;
        public const float FootprintReliefPerRadius = 0.45f, MaximumFootprintRelief = 0.22f, MaximumFootOffset = .15f, TerrainStepHeight = .45f;
        // The gradient of a five-point plane is (E-W)/2r and (N-S)/2r. Allow
        // a 0.6 m drop over a 0.8 m radius.
        public static readonly float MaximumSlopeGradient = (float)(Math.Sqrt(0.6f * 0.6f) / 0.8f);
        public const float MinimumRadius = .05f, MaximumRadius = 1.5f, MaximumHeight = 4f, MinimumUprightDot = .99999f, MaximumRouteSpacing = .26f;
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        public static bool AllowsDistance(float value) => Finite(value) && value >= MinimumDistance && value <= MaximumDistance;
        /// <summary>
        /// Accepts a step only within the corridor, with progress from -0.1 to bound - 0.15,
        /// cross-track drift of at most 0.1 and dt in (0, 0.1]. The speed is capped so one step
        /// cannot pass bound - 0.15. Example: bound 4.5, progress 4, dt 0.1 leaves 0.35, so the cap
        /// is 3.5 and a requested 5 becomes 3.5.
        /// </summary>
        public static bool TryTravelSpeed(float bound, float progress, float crossTrack, float requestedSpeed, float dt, out float speed)
        {
            speed = 0f;
            if (!AllowsDistance(bound) || !Finite(progress) || !Finite(crossTrack) || !Finite(requestedSpeed) || !Finite(dt) || dt <= 0f || dt > MaximumPhysicsStep || progress < -.1f || progress > bound - .15f || crossTrack < 0f || crossTrack > MaximumCrossTrack) return false;
            float remaining = Math.Max(0f, bound - .15f - Math.Max(0f, progress));
            speed = Math.Min(Math.Max(0f, requestedSpeed), remaining / dt);
            return Finite(speed) && speed >= 0f;
        }
        public static int StepSamples(float distance)
        {
            if (!Finite(distance) || distance < 0f || distance > MaximumDistance) throw new ArgumentOutOfRangeException(nameof(distance));
            // One sample every 0.25 m, at least 1 and at most 22: 5.5 m gives 22 and 0 gives 1.
            return Math.Min(SampleLimit, Math.Max(1, (int)Math.Ceiling(distance / SampleSpacing)));
        }
        public static bool AllowsCapsule(float radius, float height, float uprightDot) => Finite(radius) && Finite(height) && Finite(uprightDot) && radius >= MinimumRadius && radius <= MaximumRadius && height >= radius * 2f && height <= MaximumHeight && uprightDot >= MinimumUprightDot;
        /// <summary>
        /// Unlike StepSamples, this requires a full move distance of at least 1 m.
        /// </summary>
        public static int Samples(float distance) { if (!AllowsDistance(distance)) throw new ArgumentOutOfRangeException(nameof(distance)); return StepSamples(distance); }
        /// <summary>
        /// Tries straight ahead first, then the two sides, then the diagonals.
        /// </summary>
        public static float CandidateAngle(int index) { switch (index) { case 0: return 0f; case 1: return 90f; case 2: return -90f; case 3: return 45f; case 4: return -45f; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        public static bool CompleteBuffer(int count) => count >= 0 && count < BufferLength;
        public static bool AllowsFootprint(float height, float centerHeight) => Finite(height) && Finite(centerHeight) && Math.Abs(height - centerHeight) <= MaximumFootprintDifference;
        /// <summary>
        /// Fits a plane through five ground samples. Slope comes from the east-west and north-south
        /// differences over 2r. Residual is how far the centre sits from either axis midpoint.
        /// Example: radius 0.8, east 0.6, west 0, north = south = 0.3 and centre 0.3 gives slope
        /// 0.375 and residual 0, so it passes.
        /// </summary>
        public static bool AllowsFootprintPlane(float center, float east, float west, float north, float south, float radius, out float slope, out float residual)
        {
            slope = residual = float.NaN;
            if (!Finite(center) || !Finite(east) || !Finite(west) || !Finite(north) || !Finite(south) || !Finite(radius) || radius < MinimumRadius || radius > MaximumRadius) return false;
            float gradX = (east - west) / (2f * radius);
            float gradZ = (north - south) / (2f * radius);
            slope = (float)Math.Sqrt(gradX * gradX + gradZ * gradZ);
            residual = Math.Max(Math.Abs((east + west) * .5f - center), Math.Abs((north + south) * .5f - center));
            return Finite(slope) && Finite(residual) && slope <= MaximumSlopeGradient + .0001f && residual <= FootprintResidualLimit(radius);
        }
        /// <summary>
        /// Clamps 0.45 × radius to [0.15, 0.22]: radius 0.1 gives 0.15, 0.4 gives 0.18 and 1 gives
        /// 0.22. Radii outside range give NaN, so any comparison with the result fails.
        /// </summary>
        public static float FootprintResidualLimit(float radius)
        {
            if (!Finite(radius) || radius < MinimumRadius || radius > MaximumRadius) return float.NaN;
            return Math.Min(MaximumFootprintRelief, Math.Max(.15f, FootprintReliefPerRadius * radius));
        }
        public static float SlopeFootOffset(float radius, float normalY)
        {
            if (!Finite(radius) || radius < MinimumRadius || radius > MaximumRadius || !Finite(normalY) || normalY < MinimumNormalY || normalY > 1f) return float.NaN;
            // Extra drop at a capsule edge on slope: radius 0.5 with normalY 0.8 gives 0.5 × 0.25
            // = 0.125.
            return radius * (1f / normalY - 1f);
        }
        public static bool AllowsFootOffset(float offset, float normalY, float radius)
        {
            float slopeOffset = SlopeFootOffset(radius, normalY);
            // The foot may sit up to 0.15 below and up to 0.15 plus the slope allowance above; a
            // NaN allowance fails.
            return Finite(offset) && Finite(slopeOffset) && offset >= -MaximumFootOffset && offset <= MaximumFootOffset + slopeOffset;
        }
        public static bool AllowsFootprintPlane(float center, float east, float west, float north, float south, float radius) => AllowsFootprintPlane(center, east, west, north, south, radius, out _, out _);
        // Rise per horizontal distance for a ground normal; zero on flat ground.
        public static float GroundGradient(float normalY)
        {
            if (!Finite(normalY) || normalY < MinimumNormalY || normalY > 1f) return float.NaN;
            // Equals tan of the slope angle: normalY 0.8 gives 0.6 / 0.8 = 0.75.
            return (float)(Math.Sqrt(Math.Max(0.0, 1.0 - normalY * normalY)) / normalY);
        }
        /// <summary>
        /// A burning area always refuses. A fire area refuses unless it belongs to a burning
        /// fireplace or the companion already stands in it.
        /// </summary>
        public static bool FireAreaRefuses(bool fireType, bool burningType, bool belongsToBurningFireplace, bool companionStandsInIt) => burningType || (fireType && !belongsToBurningFireplace && !companionStandsInIt);
    }

    /// <summary>
    /// Walks a route sample by sample. Each step checks the rise from the previous sample and the
    /// total rise from the origin, allowing for the ground slope already crossed. As a struct, its
    /// progress lives only in the variable Admit is called on; a default value is never started and
    /// returns Invalid.
    /// </summary>
    public struct RouteHeightJudge
    {
        private bool started;
        private float origin, previousHeight, previousNormalY, explained;
        public float ExplainedRise => explained;
        /// <summary>
        /// A non-finite origin leaves the judge unstarted, so every Admit returns Invalid.
        /// </summary>
        public RouteHeightJudge(float originHeight) { started = ExplorationEvasionPolicy.Finite(originHeight); origin = previousHeight = originHeight; previousNormalY = 1f; explained = 0f; }
        public RouteFault Admit(float height, float normalY, float spacing, float liquid, out float measured, out float allowed)
        {
            measured = allowed = 0f;
            if (!started || !ExplorationEvasionPolicy.Finite(height) || !ExplorationEvasionPolicy.Finite(normalY) || !ExplorationEvasionPolicy.Finite(spacing) || !ExplorationEvasionPolicy.Finite(liquid) || spacing < 0f || spacing > ExplorationEvasionPolicy.MaximumRouteSpacing || normalY > 1f) return RouteFault.Invalid;
            if (normalY < ExplorationEvasionPolicy.MinimumNormalY) return RouteFault.SteepGround;
            // Water applies when the liquid surface comes within 0.1 of the ground height or rises
            // above it.
            if (liquid > height - ExplorationEvasionPolicy.LiquidClearance) return RouteFault.Water;
            // Uses the steeper of this sample's and the previous sample's slopes over the spacing.
            // Example: normalY 0.8 and spacing 0.25 give 0.1875.
            float segment = Math.Max(ExplorationEvasionPolicy.GroundGradient(normalY), ExplorationEvasionPolicy.GroundGradient(previousNormalY)) * spacing;
            measured = Math.Abs(height - previousHeight); allowed = segment + .2f;
            // Per-step allowance is the slope rise plus 0.2: with 0.1875 the step may change by up
            // to 0.3875.
            if (measured > allowed) return RouteFault.Ledge;
            float nextExplained = explained + segment;
            // Total drift from the origin may exceed the accumulated slope rise by 0.65.
            measured = Math.Abs(height - origin); allowed = nextExplained + .65f;
            if (measured > allowed) return RouteFault.Rise;
            // State advances only on success, so a rejected sample leaves the judge where it was.
            previousHeight = height; previousNormalY = normalY; explained = nextExplained;
            return RouteFault.None;
        }
    }
}

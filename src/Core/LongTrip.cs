using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The saved far-work loop.  It is checked whole before anything
    /// is believed.</summary>
    public static class LongTripCodec
    {
        public const string Key = "lc_trip_v1";
        public const int Magic = 0x5254504C;
        public const int Version = 1;
        public const int MaximumBytes = 384;
        public const int DigestBytes = 32;
        public const int MinimumBytes = 96;
        public const byte HomeBlock = 72;

        /// <summary>
        /// Writes the fixed fields, then the home block only for a home loop, then a SHA-256 of
        /// everything before it. The field order here is the read order in Decode; changing one
        /// means changing both.
        /// </summary>
        public static byte[] Encode(LongTripRecord r)
        {
            if (r == null) throw new ArgumentNullException("r");
            string why;
            // A record that Decode would refuse as "values" is refused here instead, so nothing
            // unreadable is ever saved.
            if (!r.IsStructurallyValid(out why))
                throw new InvalidDataException("Invalid far loop record: " + why);
            using (MemoryStream stream = new MemoryStream())
            {
                byte[] body;
                // The stream is left open because the body is taken after the writer is disposed.
                // Disposing flushes the writer, so ToArray sees every byte.
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    writer.Write(Version);
                    writer.Write(r.World);
                    writer.Write(r.Npc);
                    writer.Write(r.Owner);
                    writer.Write(r.GoalId);
                    writer.Write(r.GoalGeneration);
                    writer.Write(r.BaseX);
                    writer.Write(r.BaseY);
                    writer.Write(r.BaseZ);
                    writer.Write(r.SiteX);
                    writer.Write(r.SiteY);
                    writer.Write(r.SiteZ);
                    writer.Write(r.ChestKey);
                    writer.Write(r.MaxDistance);
                    // Each enum takes one byte, so its defined values must stay within 0 to 255
                    // for the round trip to hold.
                    writer.Write((byte)r.Leg);
                    writer.Write((byte)r.Delivery);
                    writer.Write((byte)r.Stop);
                    writer.Write(r.Cycles);
                    writer.Write(r.Recalls);
                    writer.Write(r.SiteAttempts);
                    writer.Write(r.AutoResumes);
                    writer.Write(r.ResumeAttempts);
                    writer.Write(r.LastRecallTicks);
                    writer.Write(r.SavedTicks);
                    writer.Write(r.Ended);
                    // With no home block the record ends at Ended, which Decode reads as a loop
                    // that is not a home loop.
                    if (r.IsHome)
                    {
                        writer.Write(HomeBlock);
                        writer.Write(r.HomeTotal);
                        writer.Write(r.HomeBefore);
                        writer.Write(r.HomeParts);
                    }
                }
                body = stream.ToArray();
                // The limit covers body plus digest, matching Decode's upper bound. Long strings
                // (an Npc of up to 64 characters, the goal id, the chest key) are what can push a
                // record past it.
                if (body.Length + DigestBytes > MaximumBytes)
                    throw new InvalidDataException("Far loop record too large");
                using (SHA256 digest = SHA256.Create())
                {
                    byte[] hash = digest.ComputeHash(body);
                    // The writer left the position at the end of the body, so the digest lands
                    // right after it.
                    stream.Write(hash, 0, hash.Length);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Null is Missing; a bad size, digest, layout or value is Corrupt; another version is
        /// Unsupported; a valid record for a different world, companion or owner is Foreign. Only
        /// Ok carries a record.
        /// </summary>
        public static LongTripLoad Decode(byte[] bytes, long world, string npc, long owner)
        {
            if (bytes == null) return new LongTripLoad(FarLoadStatus.Missing, null, "");
            // The size is checked before hashing, so oversized input is never hashed.
            if (bytes.Length < MinimumBytes || bytes.Length > MaximumBytes) return Bad("size");
            try
            {
                int bodyLength = bytes.Length - DigestBytes;
                using (SHA256 digest = SHA256.Create())
                {
                    byte[] actual = digest.ComputeHash(bytes, 0, bodyLength);
                    int diff = 0;
                    // Every digest byte is folded in, with no early exit on the first difference.
                    for (int i = 0; i < DigestBytes; i++) diff |= actual[i] ^ bytes[bodyLength + i];
                    if (diff != 0) return Bad("checksum");
                }
                // The reader sees only the body. Reading past it throws EndOfStreamException, an
                // IOException, rather than reading into the digest.
                using (MemoryStream stream = new MemoryStream(bytes, 0, bodyLength, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadInt32() != Magic) return Bad("magic");
                    int version = reader.ReadInt32();
                    if (version != Version)
                        return new LongTripLoad(FarLoadStatus.Unsupported, null, "schema " + version);
                    LongTripRecord r = new LongTripRecord();
                    r.World = reader.ReadInt64();
                    r.Npc = reader.ReadString();
                    r.Owner = reader.ReadInt64();
                    if (r.Npc.Length > 64) return Bad("npc");
                    r.GoalId = reader.ReadString();
                    r.GoalGeneration = reader.ReadInt32();
                    r.BaseX = reader.ReadSingle();
                    r.BaseY = reader.ReadSingle();
                    r.BaseZ = reader.ReadSingle();
                    r.SiteX = reader.ReadSingle();
                    r.SiteY = reader.ReadSingle();
                    r.SiteZ = reader.ReadSingle();
                    r.ChestKey = reader.ReadString();
                    r.MaxDistance = reader.ReadSingle();
                    // Any byte casts to these enums; out-of-range values are caught by
                    // IsStructurallyValid below.
                    r.Leg = (FarLeg)reader.ReadByte();
                    r.Delivery = (FarDelivery)reader.ReadByte();
                    r.Stop = (FarStop)reader.ReadByte();
                    r.Cycles = reader.ReadInt32();
                    r.Recalls = reader.ReadInt32();
                    r.SiteAttempts = reader.ReadInt32();
                    r.AutoResumes = reader.ReadInt32();
                    r.ResumeAttempts = reader.ReadInt32();
                    r.LastRecallTicks = reader.ReadInt64();
                    r.SavedTicks = reader.ReadInt64();
                    r.Ended = reader.ReadBoolean();
                    // Any byte left after Ended must be a home block, and the block must end the
                    // body exactly.
                    if (stream.Position < bodyLength)
                    {
                        // A home block, and nothing after it.
                        if (reader.ReadByte() != HomeBlock) return Bad("trailing data");
                        r.HomeTotal = reader.ReadInt32();
                        r.HomeBefore = reader.ReadInt32();
                        r.HomeParts = reader.ReadInt32();
                        // A home block holding HomeTotal 0 is refused, so the block is present
                        // exactly when IsHome.
                        if (!r.IsHome) return Bad("home block");
                    }
                    if (stream.Position != bodyLength) return Bad("trailing data");
                    string why;
                    if (!r.IsStructurallyValid(out why)) return Bad("values: " + why);
                    // Identity is compared only after the record is known valid, so Foreign always
                    // describes a well-formed record.
                    if (r.World != world || r.Npc != npc || r.Owner != owner)
                        return new LongTripLoad(FarLoadStatus.Foreign, null, "identity");
                    return new LongTripLoad(FarLoadStatus.Ok, r, "");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException
                || ex is OverflowException || ex is InvalidDataException
                || ex is FormatException)
            {
                return Bad(ex.GetType().Name);
            }
        }

        /// <summary>Decode whatever this is, and say whose it was.</summary>
        public static LongTripLoad DecodeAnyIdentity(byte[] bytes)
        {
            long world, owner;
            string npc;
            // Peek checks no digest, but Decode then checks everything. It is given the identity
            // read from the same bytes, so this path never returns Foreign.
            if (!Peek(bytes, out world, out npc, out owner))
                return new LongTripLoad(bytes == null ? FarLoadStatus.Missing : FarLoadStatus.Corrupt,
                    null, bytes == null ? "" : "header");
            return Decode(bytes, world, npc, owner);
        }

        private static bool Peek(byte[] bytes, out long world, out string npc, out long owner)
        {
            world = 0;
            npc = "";
            owner = 0;
            if (bytes == null || bytes.Length < MinimumBytes || bytes.Length > MaximumBytes)
                return false;
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, 0,
                    bytes.Length - DigestBytes, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    // Here a wrong version fails the peek too, so DecodeAnyIdentity reports it as
                    // Corrupt "header", not Unsupported.
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version) return false;
                    world = reader.ReadInt64();
                    npc = reader.ReadString();
                    owner = reader.ReadInt64();
                    // The header is read from the body only; the digest is not checked here.
                    return npc.Length <= 64;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException
                || ex is OverflowException || ex is FormatException) { return false; }
        }

        private static LongTripLoad Bad(string reason)
        {
            return new LongTripLoad(FarLoadStatus.Corrupt, null, reason);
        }

        public static bool Same(byte[] a, byte[] b)
        {
            // Two null arrays are not the same.
            return a != null && b != null && a.AsSpan().SequenceEqual(b);
        }
    }

    /// <summary>Explicit settings.  The defaults are the accepted settled
    /// product, but nothing reads a static.</summary>
    public sealed class LongTripSettings
    {
        public const bool DefaultFarLoop = true;
        public const bool DefaultNightStop = true;
        public const bool DefaultResumeAfterReload = true;
        public const bool DefaultRecallTeleport = false;
        public const float DefaultRecallMaxLoad = 200f;
        public const float MinRecallMaxLoad = 20f;
        public const float MaxRecallMaxLoad = 300f;
        public const double DefaultRecallCooldown = 180d;
        public const double MinRecallCooldown = 30d;
        public const double MaxRecallCooldown = 1800d;
        public const float DefaultRecallMinDistance = 150f;
        public const float MinRecallMinDistance = 100f;
        public const float MaxRecallMinDistance = 1000f;
        public const double DefaultRecallCharge = 6d;
        public const double MinRecallCharge = 3d;
        public const double MaxRecallCharge = 20d;

        /// <summary>
        /// Every default lies inside its range, so Default matches what Create would build from the
        /// same numbers.
        /// </summary>
        public static LongTripSettings Default { get; }
            = new LongTripSettings(DefaultFarLoop, DefaultNightStop, DefaultResumeAfterReload,
                DefaultRecallTeleport, DefaultRecallMaxLoad, DefaultRecallCooldown,
                DefaultRecallMinDistance, DefaultRecallCharge);

        public bool FarLoop { get; }
        public bool NightStop { get; }
        public bool ResumeAfterReload { get; }
        public bool RecallTeleport { get; }
        public float RecallMaxLoad { get; }
        public double RecallCooldownSeconds { get; }
        public float RecallMinDistance { get; }
        public double RecallChargeSeconds { get; }

        /// <summary>
        /// Private, so every instance comes from Create or Default and holds in-range limits.
        /// </summary>
        private LongTripSettings(bool farLoop, bool night, bool resume, bool recall,
            float load, double cooldown, float minDistance, double charge)
        {
            FarLoop = farLoop;
            NightStop = night;
            ResumeAfterReload = resume;
            RecallTeleport = recall;
            RecallMaxLoad = load;
            RecallCooldownSeconds = cooldown;
            RecallMinDistance = minDistance;
            RecallChargeSeconds = charge;
        }

        /// <summary>Settings with every limit pulled into range: an outside
        /// number is stepped silently rather than refused.</summary>
        public static LongTripSettings Create(bool farLoop, bool nightStop, bool resumeAfterReload,
            bool recallTeleport, float recallMaxLoad, double recallCooldownSeconds,
            float recallMinDistance, double recallChargeSeconds)
        {
            // For example, a cooldown of 10 becomes 30, one of 5000 becomes 1800, and NaN becomes
            // 180.
            return new LongTripSettings(farLoop, nightStop, resumeAfterReload, recallTeleport,
                Clamp(recallMaxLoad, DefaultRecallMaxLoad, MinRecallMaxLoad, MaxRecallMaxLoad),
                Clamp(recallCooldownSeconds, DefaultRecallCooldown, MinRecallCooldown, MaxRecallCooldown),
                Clamp(recallMinDistance, DefaultRecallMinDistance, MinRecallMinDistance, MaxRecallMinDistance),
                Clamp(recallChargeSeconds, DefaultRecallCharge, MinRecallCharge, MaxRecallCharge));
        }

        private static double Clamp(double value, double fallback, double min, double max)
        {
            // NaN would pass through Math.Min and Math.Max unchanged, so non-finite input takes
            // the default instead of a bound.
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        private static float Clamp(float value, float fallback, float min, float max)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }
    }

    /// <summary>The saved shape of one far-work loop.</summary>
    public sealed class LongTripRecord
    {
        /// <summary>Stamped when the loop starts, so a late answer to an old
        /// start can be told from a newer one.  It is part of the saved
        /// record.</summary>
        public int GoalGeneration;
        /// <summary>The loop's own durable identity.  It is part of the saved
        /// record.</summary>
        public string GoalId = "";

        public long World;
        public string Npc = "";
        public long Owner;
        /// <summary>The base the loop returns to.</summary>
        public float BaseX;
        public float BaseY;
        public float BaseZ;
        /// <summary>The chosen site.</summary>
        public float SiteX;
        public float SiteY;
        public float SiteZ;
        /// <summary>How far one leg's walk reaches.</summary>
        public float MaxDistance;
        /// <summary>Which chest the goal copies its key from, once it has one.
        /// Empty means it still resolves by the usual search.</summary>
        public string ChestKey = "";

        public FarLeg Leg;
        public FarDelivery Delivery;
        public FarStop Stop;
        /// <summary>Whole cycles finished.</summary>
        public int Cycles;
        public int Recalls;
        public int SiteAttempts;
        public int AutoResumes;
        public int ResumeAttempts;
        public long LastRecallTicks;
        /// <summary>When this was written.</summary>
        public long SavedTicks;
        public bool Ended;

        // The home leg.  A block behind the fixed fields, present exactly when
        // this loop is a home loop, so a record written without it still
        // decodes to what it always meant.
        /// <summary>How many carts the round walk will make, in all.  Zero
        /// means this is not a home loop.</summary>
        public int HomeTotal;
        /// <summary>Carts already stood down.</summary>
        public int HomeBefore;
        /// <summary>Whole pickups and deliveries finished.</summary>
        public int HomeParts;
        public bool IsHome { get { return HomeTotal > 0; } }
        /// <summary>
        /// Every field is a value or a string, so the shallow copy shares nothing mutable with the
        /// original.
        /// </summary>
        public LongTripRecord Copy() { return (LongTripRecord)MemberwiseClone(); }

        public bool SameAs(LongTripRecord o)
        {
            // Every saved field except SavedTicks is compared, so the same state written again
            // later still counts as the same. float.Equals treats NaN as equal to NaN, unlike ==.
            return o != null && GoalId == o.GoalId
                && World == o.World && Owner == o.Owner && Npc == o.Npc
                && BaseX.Equals(o.BaseX) && BaseY.Equals(o.BaseY) && BaseZ.Equals(o.BaseZ)
                && SiteX.Equals(o.SiteX) && SiteY.Equals(o.SiteY) && SiteZ.Equals(o.SiteZ)
                && GoalGeneration == o.GoalGeneration
                && ChestKey == o.ChestKey && MaxDistance.Equals(o.MaxDistance)
                && Leg == o.Leg && Delivery == o.Delivery && Stop == o.Stop
                && Cycles == o.Cycles && Recalls == o.Recalls
                && SiteAttempts == o.SiteAttempts && AutoResumes == o.AutoResumes
                && ResumeAttempts == o.ResumeAttempts
                && LastRecallTicks == o.LastRecallTicks && Ended == o.Ended
                && HomeTotal == o.HomeTotal && HomeBefore == o.HomeBefore
                && HomeParts == o.HomeParts;
        }

        /// <summary>Reject a value that did not once exist rather than act on
        /// it.</summary>
        public bool IsStructurallyValid(out string why)
        {
            // Ranges: generation 1 to 1,000,000; counters 0 to 1,000,000; MaxDistance 100 to 3000;
            // HomeTotal 0 to 1000, with HomeBefore at most HomeTotal. The first failure found
            // names the reason.
            why = "";
            // Every declined branch is distinguished, so the log names the
            // thing that was wrong.
            if (!GoalLoopRules.ValidId(GoalId)) why = "goal id";
            else if (GoalGeneration < 1 || GoalGeneration > 1000000) why = "generation";
            else if (World == 0 || Owner == 0 || Npc == null || Npc.Length == 0
                || Npc.Length > 64) why = "identity";
            else if (!GoalLoopRules.FinitePoint(BaseX, BaseY, BaseZ)
                || !GoalLoopRules.FinitePoint(SiteX, SiteY, SiteZ)) why = "points";
            else if (!GoalLoopRules.ValidKey(ChestKey, true)) why = "chest key";
            else if (float.IsNaN(MaxDistance) || float.IsInfinity(MaxDistance)
                || MaxDistance < 100f
                || MaxDistance > 3000f) why = "distance";
            else if (!Enum.IsDefined(typeof(FarLeg), Leg) || !Enum.IsDefined(typeof(FarDelivery), Delivery)
                || !Enum.IsDefined(typeof(FarStop), Stop)) why = "enum";
            else if (Bad(Cycles) || Bad(Recalls) || Bad(SiteAttempts)
                || Bad(AutoResumes) || Bad(ResumeAttempts)) why = "counter";
            else if (LastRecallTicks < 0 || SavedTicks < 0) why = "ticks";
            else if (HomeTotal < 0 || HomeTotal > 1000
                || HomeBefore < 0 || HomeBefore > HomeTotal || Bad(HomeParts)
                || (HomeTotal == 0 && (HomeBefore != 0 || HomeParts != 0))) why = "home";
            else if (!IsHome && LongTripRules.HorizontalDistance(BaseX, BaseZ, SiteX, SiteZ)
                < 69.5f) why = "site too near";
            return why.Length == 0;
        }

        private static bool Bad(int value) { return value < 0 || value > 1000000; }

        /// <summary>A one-line account for the log, nothing player-facing.</summary>
        public static string Describe(LongTripRecord r)
        {
            // The invariant culture keeps numbers in the log the same under any locale. "moves"
            // shows SiteAttempts, and only for a home loop.
            return "far loop goal=" + r.GoalId + "/" + r.GoalGeneration.ToString(CultureInfo.InvariantCulture)
                + " leg=" + r.Leg.ToString() + " delivery=" + r.Delivery.ToString()
                + " stop=" + r.Stop.ToString()
                + " cycles=" + r.Cycles.ToString(CultureInfo.InvariantCulture)
                + " recalls=" + r.Recalls.ToString(CultureInfo.InvariantCulture)
                + (r.IsHome
                    ? " home=" + r.HomeBefore.ToString(CultureInfo.InvariantCulture)
                        + "/" + r.HomeTotal.ToString(CultureInfo.InvariantCulture)
                        + " parts=" + r.HomeParts.ToString(CultureInfo.InvariantCulture)
                        + " moves=" + r.SiteAttempts.ToString(CultureInfo.InvariantCulture)
                    : "")
                + (r.Ended ? " (ended)" : "");
        }
    }

    /// <summary>Splitting the walk length or the home tag off a saved order's
    /// target.</summary>
    public static class LongTripPhrase
    {
        /// <summary>The shortest walk a spoken order may ask for.</summary>
        public const int MinimumSpokenMeters = 70;
        /// <summary>A number longer than four digits is refused outright rather
        /// than clamped.</summary>
        public const int MaximumSpokenMeters = 9999;
        /// <summary>The token of the round walk back to base.</summary>
        public const string HomeTag = "home";

        /// <summary>
        /// Accepts a Resource of four colon parts ending in 70 to 9999, with no sign, space or
        /// leading zero. "a:b:c:250" gives "a:b:c" and 250. On failure plain is the original intent
        /// and meters is 0.
        /// </summary>
        public static bool TrySplit(DialogueIntent intent, out DialogueIntent plain, out float meters)
        {
            plain = intent;
            meters = 0f;
            if (intent.Kind != DialogueIntentKind.GoalLoopOrder || intent.Resource == null) return false;
            string[] parts = intent.Resource.Split(':');
            // The four-digit cap is checked before parsing, so "07000" or a long run of digits is
            // refused by length alone.
            if (parts.Length != 4 || parts[3].Length == 0 || parts[3].Length > 4) return false;
            int value;
            if (!int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out value)
                || value < MinimumSpokenMeters || value > MaximumSpokenMeters || parts[3][0] == '0')
                return false;
            plain = new DialogueIntent(intent.Kind, intent.Amount,
                parts[0] + ":" + parts[1] + ":" + parts[2],
                intent.TargetGather, intent.Radius, intent.ExplicitAmount);
            meters = value;
            return true;
        }

        /// <summary>The round-walk order's way in, and the whole of its
        /// range check.  The plain order carries the amount of one cart; the
        /// total comes back separately.</summary>
        public static bool TrySplitHome(DialogueIntent intent, int segmentCap, out DialogueIntent plain, out int total)
        {
            // Takes "a:b:c:home", with the tag matched case-sensitively, and an Amount of 1 to
            // 1000, the same bound HomeTotal is saved under. Plain carries the per-cart amount and
            // total carries the full Amount.
            plain = intent;
            total = 0;
            if (intent.Kind != DialogueIntentKind.GoalLoopOrder || intent.Resource == null) return false;
            string[] parts = intent.Resource.Split(':');
            if (parts.Length != 4 || !string.Equals(parts[3], HomeTag, StringComparison.Ordinal))
                return false;
            if (intent.Amount < 1 || intent.Amount > 1000) return false;
            int per = HaulHomeRules.SegmentSize(intent.Amount, 0, HaulHomeRules.SegmentCap(segmentCap));
            // A segment size below one refuses the order rather than creating an empty cart.
            if (per < 1) return false;
            plain = new DialogueIntent(intent.Kind, per,
                parts[0] + ":" + parts[1] + ":" + parts[2],
                intent.TargetGather, intent.Radius, intent.ExplicitAmount);
            total = intent.Amount;
            return true;
        }
    }

    // =====================================================================
    // Pure feature rules.
    //
    // Everything here is deterministic arithmetic on numbers already read from
    // the game and on facts the caller gathered.  None of it touches the game
    // or IO.
    // =====================================================================

    /// <summary>The outcome of planning a new loop.  Refusals say why, so the
    /// caller can build the commander's line from one place.</summary>
    public readonly struct LongTripPlan
    {
        public bool Allowed { get; }
        public FarRefusal Refusal { get; }
        /// <summary>Where the first walk will end, in meters of walking from
        /// the base.</summary>
        public float TargetMeters { get; }
        /// <summary>The longest site walk the loop's reach allows.</summary>
        public float MaxSiteMeters { get; }
        /// <summary>The estimated time of one walking leg (out or back):
        /// 30 seconds plus 0.45 seconds per meter.</summary>
        public double LegSeconds { get; }
        /// <summary>Roughly how long the commander gets at the site.</summary>
        public double WorkSeconds { get; }

        internal LongTripPlan(bool allowed, FarRefusal refusal, float target, float maxSite, double leg, double work)
        {
            Allowed = allowed;
            Refusal = refusal;
            TargetMeters = target;
            MaxSiteMeters = maxSite;
            LegSeconds = leg;
            WorkSeconds = work;
        }
    }

    /// <summary>Stateless math.  See the file header for what "pure" means.</summary>
    public static class LongTripRules
    {
        public static float HorizontalDistance(float ax, float az, float bx, float bz)
        {
            // The differences are squared in double, so wide coordinates do not overflow float.
            double dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Estimated seconds of walking for a leg, one way.</summary>
        public static double LegSeconds(float meters)
        {
            // NaN, infinite or negative meters count as 0, so no estimate is below 30 s. For
            // example, 150 m gives 30 + 67.5 = 97.5 s.
            double m = float.IsNaN(meters) || float.IsInfinity(meters)
                || meters < 0 ? 0 : meters;
            return 30.0 + m * 0.45;
        }

        /// <summary>Seconds the commander gets at the site: the trip's
        /// ceiling minus one leg's walk.  It may be negative; planning refuses
        /// a trip with too little left.</summary>
        public static double WorkSeconds(float siteMeters, double tripSeconds)
        {
            // For example, a 600 s trip to a 150 m site leaves 600 - 97.5 = 502.5 s of work.
            return tripSeconds - LegSeconds(siteMeters);
        }

        /// <summary>The longest site: the loop's reach less 25 meters.</summary>
        public static float MaxSiteMeters(float maxDistance)
        {
            if (float.IsNaN(maxDistance) || float.IsInfinity(maxDistance)) return 0f;
            // A reach of 300 gives 275. A non-finite reach gives 0, which makes every site refused
            // as TooFar.
            return maxDistance - 25f;
        }

        /// <summary>How far over the walk estimate the timeout allowance
        /// reaches before the walk is given up.</summary>
        public static double Allowance(float meters)
        {
            // For example, 150 m allows 97.5 × 1.5 = 146.25 s. The 3600 s cap takes over once a
            // leg passes about 5267 m.
            return Math.Min(3600.0, LegSeconds(meters) * 1.5);
        }

        public static LongTripPlan PlanOrder(in LongTripOrderFacts f)
        {
            float maxSite = MaxSiteMeters(f.MaxDistance);
            // The site the chat asked for, or else 150 meters or the longest
            // site allowed, whichever is shorter.
            float target = f.RequestedMeters > 0f ? f.RequestedMeters
                : Math.Min(150f, maxSite);
            double leg = LegSeconds(target);
            double work = WorkSeconds(target, f.TripSeconds);
            // Refusals still carry target, reach, leg and work, so the caller's line can quote
            // them. Only the first failing check is reported.
            LongTripPlan Refuse(FarRefusal r) { return new LongTripPlan(false, r, target, maxSite, leg, work); }

            if (!f.FarLoopOn) return Refuse(FarRefusal.FarLoopOff);
            if (!f.TripsOn) return Refuse(FarRefusal.TripsOff);
            if (!f.HostSingle) return Refuse(FarRefusal.NotHost);
            if (!f.RightGranted) return Refuse(FarRefusal.NoRight);
            if (!f.BaseChestKnown) return Refuse(FarRefusal.NoBaseChest);
            if (f.NightNow) return Refuse(FarRefusal.Night);
            if (f.LowFps) return Refuse(FarRefusal.LowFps);
            // 70 m matches the shortest spoken walk.
            if (float.IsNaN(target) || float.IsInfinity(target) || target < 70f)
                return Refuse(FarRefusal.TooNear);
            // A site past the reach is refused, and so is one that leaves
            // less than two minutes of work.
            if (target > maxSite) return Refuse(FarRefusal.TooFar);
            // For example, a 300 s trip allows a 150 m site (202.5 s left) but refuses a 500 m one
            // (45 s left).
            if (work < 120.0) return Refuse(FarRefusal.TripTooShort);
            return new LongTripPlan(true, FarRefusal.None, target, maxSite, leg, work);
        }

        /// <summary>What happens to an arrived portion.</summary>
        public static FarDelivery ChooseDelivery(in LongTripDeliveryFacts f)
        {
            // The checks run in priority order. Staging is offered only while none is placed yet.
            // With only a base chest, the recall gate chooses between teleport and walk.
            if (f.NearSiteChest) return FarDelivery.NearSite;
            if (f.StagingConsent && !f.StagingAlreadyPlaced && f.CommanderNearSite && f.StagingBuildable)
                return FarDelivery.StageAtSite;
            if (f.BaseChestUsable)
                return f.RecallOk ? FarDelivery.RecallToBase : FarDelivery.WalkToBase;
            return FarDelivery.None;
        }

        /// <summary>The night verdict: a night already under way goes on while
        /// the rest window continues, otherwise it starts with the rest
        /// window.</summary>
        public static bool NightNow(float dayFraction, bool wasNight, bool enabled)
        {
            // Disabled or NaN means never night. The separate start and continue tests let a night
            // that has begun keep holding until the continue test fails.
            if (!enabled || float.IsNaN(dayFraction)) return false;
            return wasNight
                ? DailyRoutineRules.InRestContinue(dayFraction)
                : DailyRoutineRules.InRestStart(dayFraction);
        }

        /// <summary>The single reason a running loop holds still.</summary>
        public static FarStop Stop(in LongTripStopFacts f, out bool night)
        {
            // Night is worked out before any early return, so the caller gets it to carry as
            // wasNight even when another reason wins.
            night = NightNow(f.DayFraction, f.WasNight, f.NightStop);
            if (!f.TripsOn) return FarStop.Disabled;
            if (!f.RightGranted) return FarStop.Right;
            if (!f.CommanderPresent || !f.CommanderAlive) return FarStop.Commander;
            // A commander who has gone past the loop's reach from the site
            // holds it too.
            if (!float.IsNaN(f.PlayerToSite) && f.MaxDistance > 0f
                && f.PlayerToSite > f.MaxDistance - 5f) return FarStop.Commander;
            if (f.LowFps) return FarStop.LowFps;
            if (night) return FarStop.Night;
            return FarStop.None;
        }

        /// <summary>True when the loop is holding, for a reason that might go
        /// away on its own.</summary>
        public static bool HoldsNewWork(FarStop stop)
        {
            // Disabled and Right never clear on their own. Danger clears, but does not hold new
            // work here.
            return stop == FarStop.Night || stop == FarStop.LowFps || stop == FarStop.Commander;
        }

        /// <summary>True for a hold that clears by itself, so the loop can
        /// wait for it.</summary>
        public static bool ClearsByItself(FarStop stop)
        {
            return HoldsNewWork(stop) || stop == FarStop.Danger;
        }

        public static FarLeg LegOf(in LongTripLegFacts f)
        {
            // Recall and search override the phase. Base counts within 45 m and site within 8 m,
            // and NaN counts as not there.
            if (f.Recalling) return FarLeg.Recall;
            if (f.Searching) return FarLeg.Search;
            bool haveBase = !float.IsNaN(f.ToBase) && f.ToBase <= 45f;
            bool haveSite = !float.IsNaN(f.ToSite) && f.ToSite <= 8f;
            switch (f.Phase)
            {
                case GoalPhase.Deliver:
                    // Delivering away from base with nothing carried counts as heading out.
                    return !haveBase ? (f.Carried > 0 ? FarLeg.Back : FarLeg.Out)
                        : FarLeg.Unload;
                case GoalPhase.Harvest:
                    return haveSite ? FarLeg.Work : FarLeg.Out;
                case GoalPhase.Return:
                    return haveSite ? FarLeg.Work : FarLeg.Out;
                default:
                    return FarLeg.None;
            }
        }

        /// <summary>True only when nothing holds the loop and the lease is
        /// unknown or has at least a minute left.</summary>
        public static bool DeferDelivery(FarStop stop, double leaseSecondsLeft)
        {
            // Any hold means no deferral. An unknown lease is treated as having time left.
            if (stop != FarStop.None) return false;
            return double.IsNaN(leaseSecondsLeft) || double.IsInfinity(leaseSecondsLeft)
                || leaseSecondsLeft >= 60.0;
        }

        /// <summary>Whether a leg uses the communication lease at all.</summary>
        public static bool NeedsLease(FarLeg leg)
        {
            return leg == FarLeg.Out || leg == FarLeg.Work || leg == FarLeg.Back
                || leg == FarLeg.Recall;
        }

        /// <summary>Whether a leg ends at the base rather than out at the
        /// site.</summary>
        public static bool DestinationIsBase(FarLeg leg) { return leg == FarLeg.Back || leg == FarLeg.Unload; }

        /// <summary>What to do about a hold this iteration.</summary>
        public static FarHold HoldAction(FarStop stop, in LongTripLegFacts f)
        {
            // Only Night, LowFps and Commander produce a hold. A harvest already armed at the site
            // is let finish, and anything away from base walks back unless it is already within 45
            // m.
            if (!HoldsNewWork(stop)) return FarHold.None;
            bool haveBase = !float.IsNaN(f.ToBase) && f.ToBase <= 45f;
            bool haveSite = !float.IsNaN(f.ToSite) && f.ToSite <= 8f;
            // Delivery is never held here.
            if (f.Phase == GoalPhase.Deliver) return FarHold.None;
            if ((f.Phase == GoalPhase.Harvest && f.PortionArmed && haveSite)) return FarHold.None;
            if (f.Phase == GoalPhase.Harvest || f.Phase == GoalPhase.Return) return haveBase ? FarHold.StandAtBase : FarHold.WalkToBase;
            return FarHold.None;
        }

        /// <summary>Every gate for a teleport home.</summary>
        public static RecallRefusal Recall(in RecallFacts f, LongTripSettings s)
        {
            // Null settings count as off. NaN load, leg or cooldown fail their gates, so an
            // unknown value never passes. Values exactly at a limit pass.
            if (s == null || !s.RecallTeleport) return RecallRefusal.Off;
            if (f.Dead) return RecallRefusal.Dead;
            if (!f.CommanderOk) return RecallRefusal.Commander;
            if (f.Combat) return RecallRefusal.Combat;
            if (f.Danger) return RecallRefusal.Danger;
            if (f.Swimming) return RecallRefusal.Swimming;
            if (f.OnShip) return RecallRefusal.Ship;
            if (f.Interior) return RecallRefusal.Interior;
            if (float.IsNaN(f.Load) || f.Load > s.RecallMaxLoad) return RecallRefusal.Overweight;
            if (float.IsNaN(f.LegMeters) || f.LegMeters < s.RecallMinDistance) return RecallRefusal.TooShort;
            if (double.IsNaN(f.SecondsSinceLast) || f.SecondsSinceLast < s.RecallCooldownSeconds)
                return RecallRefusal.Cooldown;
            if (!f.LandingFound) return RecallRefusal.NoLanding;
            if (!f.LandingLoaded) return RecallRefusal.NotLoaded;
            return RecallRefusal.None;
        }

        /// <summary>
        /// Drop means the record can never resume. Hold means a condition that may clear later.
        /// </summary>
        public static FarResumeVerdict Resume(LongTripRecord record, in FarResumeFacts f, out FarResumeReason why)
        {
            why = FarResumeReason.None;
            if (record == null) { why = FarResumeReason.NoRecord; return FarResumeVerdict.Drop; }
            if (record.Ended) { why = FarResumeReason.Ended; return FarResumeVerdict.Drop; }
            // A foreign loop at the same path is someone else's trip.
            if (!f.IdentityOk) { why = FarResumeReason.Foreign; return FarResumeVerdict.Drop; }
            // A record from the future or older than thirty days is stale.
            if (f.NowTicks <= 0 || record.SavedTicks <= 0 || f.NowTicks < record.SavedTicks
                || f.NowTicks - record.SavedTicks > 25920000000000L)
            { why = FarResumeReason.Stale; return FarResumeVerdict.Drop; }
            if (!f.TripsOn) { why = FarResumeReason.Disabled; return FarResumeVerdict.Hold; }
            if (!f.RightGranted) { why = FarResumeReason.NoRight; return FarResumeVerdict.Hold; }
            if (!f.HostSingle) { why = FarResumeReason.NotHost; return FarResumeVerdict.Hold; }
            if (!f.PlayerPresent) { why = FarResumeReason.NoPlayer; return FarResumeVerdict.Hold; }
            if (!f.PlayerAlive) { why = FarResumeReason.PlayerDead; return FarResumeVerdict.Hold; }
            // After two resume attempts the loop only holds.
            if (record.ResumeAttempts >= 2)
            { why = FarResumeReason.Attempts; return FarResumeVerdict.Hold; }
            // With a reach of 300, the companion must be within 375 m of the player.
            if (float.IsNaN(f.NpcToPlayer) || f.MaxDistance <= 0f
                || f.NpcToPlayer > f.MaxDistance * 1.25f)
            { why = FarResumeReason.TooFarFromPlayer; return FarResumeVerdict.Hold; }
            return FarResumeVerdict.Resume;
        }

        /// <summary>Auto-resume after a player-call recall, only under all of
        /// these.</summary>
        public static bool CanAutoResume(double calmSeconds, int enemiesInSight,
            float healthFraction, int autoResumesUsed, bool night)
        {
            // All five must hold: health of exactly 0.6 passes, NaN health fails, and at most
            // three auto-resumes happen.
            return !night && enemiesInSight <= 0
                && autoResumesUsed < 3
                && calmSeconds >= 45.0 && !float.IsNaN(healthFraction) && healthFraction >= 0.6f;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>
	/// Plans a known station: compute, and commit only when the plan is ready. No act here touches
	/// the game world; the caller passes the facts the game knows.
	///
	/// A plan is the ordered prerequisite chain - external prerequisites first, the target station,
	/// then its extensions - refusing rather than trimming when a chain cannot fit its part budget.
	/// </summary>
	public static class StationPlanner
	{
		private const int MaxStationLevel = 8;
		private const int MaxParts = 8;
		private const int MaxChainDepth = 3;

		/// <summary>Builds the plan for the station and level named in <paramref name="input"/>.</summary>
		public static StationPlan Plan(StationPlanInput input)
		{
			if (input == null)
			{
				throw new ArgumentNullException(nameof(input));
			}
			if (input.Catalog == null)
			{
				throw new ArgumentException("A piece catalog is required", nameof(input));
			}

			var plan = new StationPlan
			{
				WantedLevel = input.Level,
			};
			var catalog = input.Catalog;

			// The concrete catalog resolves its own ids. Any other IStationCatalog goes through
			// ResolveGeneric, which tries the id as a piece, then as a station id, bare and with
			// the "cs:" and "sm:" prefixes.
			StationPieceInfo target = (catalog as StationCatalog)?.Resolve(input.Station) ?? ResolveGeneric(catalog, input.Station);
			if (target == null)
			{
				// A failed resolve splits two refusals: the name finds a piece that is not a
				// station, or it finds nothing.
				var exists = catalog.Find(input.Station) != null;
				plan.Status = exists ? StationPlanStatus.NotAStation : StationPlanStatus.UnknownStation;
				plan.Subject = input.Station ?? "";
				plan.Reason = exists ? "this piece is not a station" : "no buildable piece carries this station in the game's tables";
				return plan;
			}
			plan.Target = target;

			// The level wanted. A smelter has no level: whatever asks for more gets level 1.
			if (input.Level < 1 || input.Level > MaxStationLevel)
			{
				plan.Status = StationPlanStatus.InvalidLevel;
				plan.Subject = target.Prefab;
				plan.Reason = "station level out of bounds";
				return plan;
			}
			// Bounds apply to the level asked before the smelter clamp. A smelter asked at 9 is
			// refused, while one asked at 5 plans at level 1.
			int wanted = target.Kind == StationPieceKind.Smelter ? 1 : input.Level;
			plan.WantedLevel = wanted;

			// The extension the player points at must be one of this station's own.
			if (input.Preferred.Length > 0)
			{
				var named = catalog.Find(input.Preferred);
				if (named == null || named.Kind != StationPieceKind.Extension || named.ExtendsStationId != target.StationId)
				{
					plan.Status = StationPlanStatus.ExtensionMismatch;
					plan.Subject = input.Preferred;
					plan.Reason = "the piece " + input.Preferred + " is not an extension of " + target.Prefab;
					return plan;
				}
			}

			var standing = (input.Standing ?? Array.Empty<StationStanding>()).Where(s => s != null && s.Valid).ToList();
			StationStanding existing = PickStanding(standing, target.StationId, input.AnchorX, input.AnchorZ, input.BaseRadius);
			plan.Existing = existing;
			plan.CurrentLevel = existing != null ? existing.Level : 0;
			// Reuse is decided before buildability. A standing station at or above the wanted
			// level answers AlreadyStanding even when the piece could not be built now.
			if (existing != null && existing.Level >= wanted)
			{
				plan.Status = StationPlanStatus.AlreadyStanding;
				return plan;
			}
			if (!target.Buildable)
			{
				plan.Status = StationPlanStatus.Unavailable;
				plan.Subject = target.Prefab;
				plan.Reason = Unavailable(target);
				return plan;
			}

			// The prerequisite chain, walked up from the target, each station at most once - the
			// walk surfaces a cycle and a chain deeper than the limit.
			var visited = new HashSet<string>(StringComparer.Ordinal) { target.StationId };
			var prerequisites = new List<StationPieceInfo>();
			// The chain is walked only when no station of this id stands. On success the list runs
			// nearest-first, hence the reverse below.
			if (existing == null && !CollectPrerequisites(catalog, target, standing, visited, prerequisites, 0, plan))
			{
				return plan;
			}
			prerequisites.Reverse();    // The deepest prerequisite first.

			foreach (var piece in prerequisites)
			{
				if (!CheckPiece(piece, input, plan))
				{
					return plan;
				}
				plan.Parts.Add(new StationPlanPart { Index = plan.Parts.Count, Role = StationPartRole.Prerequisite, Piece = piece, ParentIndex = -1 });
			}
			int stationIndex = -1;
			if (existing == null)
			{
				if (!CheckPiece(target, input, plan))
				{
					return plan;
				}
				stationIndex = plan.Parts.Count;
				plan.Parts.Add(new StationPlanPart { Index = stationIndex, Role = StationPartRole.Station, Piece = target, ParentIndex = -1 });
			}

			// The extensions that lift a crafting station to the wanted level.
			if (target.Kind == StationPieceKind.CraftingStation && wanted > 1)
			{
				// With no station standing, the new one counts as level 1 and each extension adds
				// one. For example, wanted 3 needs 2 extensions on a fresh station, or 1 on a
				// standing level-2 one.
				int existingLevel = existing != null ? existing.Level : 1;
				int needed = wanted - existingLevel;
				var attached = new HashSet<string>(existing?.Extensions ?? new List<string>(), StringComparer.Ordinal);
				Func<StationPieceInfo, bool> known = p => input.Known == null || input.Known(p);
				// An extension's required station counts as reachable when it stands or when any
				// part already in the plan carries it.
				Func<StationPieceInfo, bool> stationReachable = p => p.RequiresStationId.Length == 0
					|| standing.Any(s => s.StationId == p.RequiresStationId)
					|| plan.Parts.Any(part => part.Piece.StationId == p.RequiresStationId);
				var stationExtensions = catalog.ExtensionsOf(target.StationId).Where(p => p.Buildable).ToList();
				// Extensions the commander knows and whose own required station stands or is planned.
				var pool = stationExtensions.Where(p => known(p) && stationReachable(p)).ToList();
				var chosen = new List<StationPieceInfo>();
				// The extension the player points at first.
				if (input.Preferred.Length > 0)
				{
                    // The pointed-at extension is looked up among all buildable extensions, not
                    // just the pool. One the commander does not know is still chosen here and then
                    // refused by CheckPiece. It is skipped when already attached, unless it
                    // stacks.
                    var named = stationExtensions.FirstOrDefault(p => p.Prefab == input.Preferred);
                    if (named != null)
					{
						if (named.Stack || !attached.Contains(named.Prefab))
						{
							chosen.Add(named);
						}
					}
				}
				// Then the extensions not yet attached, fewest missing materials first, then cheapest.
				foreach (var piece in pool.Where(p => !attached.Contains(p.Prefab) && !chosen.Contains(p)).OrderBy(p => Missing(p, input)).ThenBy(p => p.TotalCostUnits).ThenBy(p => p.Prefab, StringComparer.Ordinal).ToList())
				{
					if (chosen.Count >= needed)
					{
						break;
					}
					chosen.Add(piece);
				}
				// A stacking extension may be placed again until the level closes or the part budget runs out.
				if (chosen.Count < needed)
				{
					// Only the cheapest stacking extension in the pool is repeated. The whole part
					// count is checked against MaxParts again once every part is added.
					var stack = pool.Where(p => p.Stack).OrderBy(p => p.TotalCostUnits).ThenBy(p => p.Prefab, StringComparer.Ordinal).FirstOrDefault();
					while (stack != null && chosen.Count < needed && plan.Parts.Count + chosen.Count <= MaxParts)
					{
						chosen.Add(stack);
					}
				}
				if (chosen.Count < needed)
				{
					// The extensions left out of the pool, to say why the level cannot be reached.
					var junior = stationExtensions.Where(p => !pool.Contains(p) && !attached.Contains(p.Prefab) && !chosen.Contains(p)).OrderBy(p => p.TotalCostUnits).ThenBy(p => p.Prefab, StringComparer.Ordinal).ToList();
					var notKnown = junior.Where(p => !known(p)).ToList();
					var lockedLevel = junior.Where(p => known(p) && !stationReachable(p)).ToList();
					// Every refusal clears the parts, so a non-Ready plan never carries a partial
					// chain.
					plan.Parts.Clear();
					if (chosen.Count + junior.Count >= needed && notKnown.Count > 0)
					{
						plan.Status = StationPlanStatus.PieceNotKnown;
						plan.Subject = notKnown[0].Prefab;
						plan.Reason = "the commander does not know this piece yet";
						return plan;
					}
					if (chosen.Count + junior.Count >= needed && lockedLevel.Count > 0)
					{
                        plan.Status = StationPlanStatus.ExtensionNeedsStation;
                        plan.Subject = lockedLevel[0].RequiresStationId;
                        plan.Reason = "the extension " + lockedLevel[0].Prefab + " is built next to the station " + lockedLevel[0].RequiresStationId + ", which stands nowhere";
                        return plan;
                    }
					plan.Status = StationPlanStatus.LevelUnreachable;
					plan.Subject = target.Prefab;
						// The level reachable is existingLevel - 1 + chosen. For example, a fresh
						// station with one extension found and 3 wanted reads "1 extension
						// level(s) ... 3 wanted".
						plan.Reason = "the game's tables give " + (existingLevel - 1 + chosen.Count).ToString(CultureInfo.InvariantCulture) + " extension level(s) for this station, " + wanted.ToString(CultureInfo.InvariantCulture) + " wanted";
                    return plan;
				}
				foreach (var piece in chosen)
				{
					if (!CheckPiece(piece, input, plan))
					{
						return plan;
					}
					// Extensions of a new station point at its part index. Extensions of a
					// standing station carry -1 and the standing station itself.
					plan.Parts.Add(new StationPlanPart { Index = plan.Parts.Count, Role = StationPartRole.Extension, Piece = piece, ParentIndex = stationIndex, ParentStanding = stationIndex < 0 ? existing : null });
				}
			}

			// The budget is checked on the finished chain, so an over-long chain is refused whole
			// rather than trimmed.
			if (plan.Parts.Count > MaxParts)
			{
				plan.Status = StationPlanStatus.TooManyParts;
				plan.Subject = target.Prefab;
				plan.Reason = "more than " + MaxParts.ToString(CultureInfo.InvariantCulture) + " pieces are needed";
				plan.Parts.Clear();
				return plan;
			}

			// The aggregate material bill over every distinct resource.
			var bill = new SortedDictionary<string, int>(StringComparer.Ordinal);
			foreach (var part in plan.Parts)
			{
				foreach (var cost in part.Piece.Costs)
				{
					// Amounts are summed per item across all parts. For example, two parts each
					// needing 4 of one item give one need of 8. Ordinal key order gives a stable
					// material list.
					bill[cost.Item] = (bill.TryGetValue(cost.Item, out var sofar) ? sofar : 0) + cost.Amount;
				}
			}
			foreach (var pair in bill)
			{
				// A negative held count reads as none held.
				plan.Materials.Add(new StationMaterialNeed(pair.Key, pair.Value, Math.Max(0, input.Held(pair.Key))));
			}
			foreach (var tool in plan.Parts.Select(p => p.Piece.ToolPrefab).Where(t => t.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal))
			{
				// With no HasTool callback, every tool counts as held.
				if (input.HasTool != null && !input.HasTool(tool))
				{
					plan.MissingTools.Add(tool);
				}
			}

			plan.Status = StationPlanStatus.Ready;
			return plan;
		}

		/// <summary>The standing station of the given id to use: one within the base radius of the
		/// anchor first, then the highest level, then the nearest; null when none stands.</summary>
		public static StationStanding PickStanding(IEnumerable<StationStanding> standing, string stationId, float anchorX, float anchorZ, float baseRadius)
		{
			if (standing == null)
			{
				return null;
			}
			// Any NaN or infinite anchor coordinate turns off both the radius test and the
			// distance ordering, leaving level, then object id.
			bool anchored = !float.IsNaN(anchorX) && !float.IsInfinity(anchorX) && !float.IsNaN(anchorZ) && !float.IsInfinity(anchorZ);
			return standing.Where(s => s != null && s.Valid && s.StationId == stationId)
				.OrderBy(s => anchored && baseRadius > 0f && s.DistanceTo(anchorX, anchorZ) > baseRadius ? 1 : 0)
				.ThenByDescending(s => s.Level)
				.ThenBy(s => anchored ? s.DistanceTo(anchorX, anchorZ) : 0f)
				.ThenBy(s => s.ObjectId, StringComparer.Ordinal)
				.FirstOrDefault();
		}

		private static StationPieceInfo ResolveGeneric(IStationCatalog catalog, string id)
		{
			if (string.IsNullOrWhiteSpace(id))
			{
				return null;
			}
			var target = catalog.Find(id) ?? catalog.ForStation(id) ?? catalog.ForStation("cs:" + id) ?? catalog.ForStation("sm:" + id);
			return target != null && target.IsStation ? target : null;
		}

		private static string Unavailable(StationPieceInfo piece)
		{
			if (!piece.Enabled)
			{
				return "the piece is disabled in this game";
			}
			if (!piece.DlcAvailable)
			{
				return "the piece needs a DLC that is not installed";
			}
			if (piece.PlacementBlocker.Length > 0)
			{
				return "the piece needs a placement the NPC cannot do (" + piece.PlacementBlocker + ")";
			}
			return "the game's table lists no resources for the piece";
		}

		private static bool CheckPiece(StationPieceInfo piece, StationPlanInput input, StationPlan plan)
		{
			if (!piece.Buildable)
			{
				plan.Status = StationPlanStatus.Unavailable;
				plan.Subject = piece.Prefab;
				plan.Reason = Unavailable(piece);
				plan.Parts.Clear();
				return false;
			}
			if (input.Known != null && !input.Known(piece))
			{
				plan.Status = StationPlanStatus.PieceNotKnown;
				plan.Subject = piece.Prefab;
				plan.Reason = "the commander does not know this piece yet";
				plan.Parts.Clear();
				return false;
			}
			return true;
		}

		private static int Missing(StationPieceInfo piece, StationPlanInput input)
		{
			return piece.Costs.Sum(c => Math.Max(0, c.Amount - Math.Max(0, input.Held(c.Item))));
		}

		/// <summary>Walks the prerequisite chain up from <paramref name="piece"/> until a station the
		/// site already carries or a station with none of its own, collecting the missing pieces. A
		/// repeated station or a chain past the depth limit is a cycle refusal.</summary>
		private static bool CollectPrerequisites(IStationCatalog catalog, StationPieceInfo piece, List<StationStanding> standing, HashSet<string> visited, List<StationPieceInfo> into, int depth, StationPlan plan)
		{
			string required = piece.RequiresStationId;
			// The chain stops at the first required station already standing on the site, or at a
			// piece that requires none.
			if (required.Length == 0 || standing.Any(s => s.StationId == required))
			{
				return true;
			}
			// The target's own requirement is depth 0, so at most three prerequisite stations are
			// collected. A deeper chain is refused under the same cycle status.
			if (depth >= MaxChainDepth)
			{
				plan.Status = StationPlanStatus.PrerequisiteCycle;
				plan.Subject = required;
				plan.Reason = "the prerequisite chain is deeper than " + MaxChainDepth.ToString(CultureInfo.InvariantCulture);
				return false;
			}
			// visited is seeded with the target's id, so a chain that requires the target itself
			// is refused here.
			if (!visited.Add(required))
			{
				plan.Status = StationPlanStatus.PrerequisiteCycle;
				plan.Subject = required;
				plan.Reason = "the prerequisite chain loops back to " + required;
				return false;
			}
			var chainPiece = catalog.ForStation(required);
			if (chainPiece == null)
			{
				plan.Status = StationPlanStatus.PrerequisiteUnknown;
				plan.Subject = required;
				plan.Reason = "no buildable piece carries the required station " + required;
				return false;
			}
			into.Add(chainPiece);
			return CollectPrerequisites(catalog, chainPiece, standing, visited, into, depth + 1, plan);
		}
	}

	/// <summary>
	/// The placement checks gathered for one build at one place and facing.
	/// </summary>
	public struct StationSiteFacts
	{
		public bool Loaded;

		public bool GroundKnown;

		public float GroundDelta;

		public bool Water;

		public bool Interior;

		public bool NoBuildZone;

		public bool WardDenied;

		public bool BiomeAllowed;

		public bool Occupied;

		public bool Overlap;

		public float DistanceToAnchor;

		public float DistanceToRequiredStation;

		public float RequiredStationRange;

		public float DistanceToParent;

		public float NearestExtension;

		public float NearestFlammable;

		public bool Reachable;

		public bool UnderRoof;

		public float Cover;

		public bool InsideBurningArea;

		public bool SmokeBlocked;

		public bool BlocksDoor;

		/// <summary>Nothing was measured: the distances to a required station, a parent and an
		/// extension read as infinite.</summary>
		public static StationSiteFacts Unmeasured => new StationSiteFacts
		{
			DistanceToRequiredStation = float.PositiveInfinity,
			DistanceToParent = float.PositiveInfinity,
			NearestExtension = float.PositiveInfinity,
			NearestFlammable = 0f,
		};
	}

	/// <summary>What is asked of a site: the piece, the plan piece's role, and the anchor and reach in force.</summary>
	public sealed class StationSiteRequest
	{
		/// <summary>The piece to stand there.</summary>
		public StationPieceInfo Piece;

		/// <summary>The plan piece's role.</summary>
		public StationSiteRole Role;

		/// <summary>The anchor the site is measured from.</summary>
		public float AnchorX;
		public float AnchorZ;

		/// <summary>The site must lie within this many metres of the anchor.</summary>
		public float MaxDistanceFromAnchor = 24f;

		/// <summary>The horizontal approach to stand at. NaN means the caller has no approach to offer.</summary>
		public float ApproachX = float.NaN;
		public float ApproachZ = float.NaN;

		/// <summary>True when the site carries an approach to stand at.</summary>
		public bool HasApproach => !float.IsNaN(ApproachX) && !float.IsInfinity(ApproachX) && !float.IsNaN(ApproachZ) && !float.IsInfinity(ApproachZ);

		/// <summary>True when the piece names a station it requires.</summary>
		public bool NeedsRequiredStation => Piece.RequiresStationId.Length > 0;

		public float YawBias;

		public bool PreferCover;

		/// <summary>Candidate places to try.</summary>
		public IReadOnlyList<StationCandidate> Preferred;
	}

	public readonly struct StationCandidate
	{
		public int Attempt { get; }

		/// <summary>The world point to put the piece's origin at.</summary>
		public float X { get; }

		/// <summary>The world point to put the piece's origin at.</summary>
		public float Z { get; }

		/// <summary>The yaw to build with.</summary>
		public float Yaw { get; }

		/// <summary>Horizontal distance from the preferred place, metres.</summary>
		public float Distance { get; }

		public StationCandidate(int attempt, float x, float z, float yaw, float distance)
		{
			Attempt = attempt;
			X = x;
			Z = z;
			Yaw = yaw;
			Distance = distance;
		}
	}

	/// <summary>The verdict of the placement checks at one candidate place: whether it was accepted,
	/// what refused it, and its score (lower wins; infinity when refused).</summary>
	public readonly struct StationSiteVerdict
	{
		public bool Accepted { get; }

		/// <summary>What refused the site.</summary>
		public StationSiteRefusal Refusal { get; }

		/// <summary>Lower wins among candidates; <see cref="double.PositiveInfinity"/>
		/// when refused.</summary>
		public double Score { get; }

		public bool NeedsRoof { get; }

		public bool NeedsFire { get; }

		public StationSiteVerdict(bool accepted, StationSiteRefusal refusal, double score, bool needsRoof, bool needsFire)
		{
			Accepted = accepted;
			Refusal = refusal;
			Score = score;
			NeedsRoof = needsRoof;
			NeedsFire = needsFire;
		}

		internal static StationSiteVerdict Refuse(StationSiteRefusal why)
		{
			// An infinite score means a refused site never beats an accepted one, since lower
			// wins.
			return new StationSiteVerdict(false, why, double.PositiveInfinity, false, false);
		}
	}
}

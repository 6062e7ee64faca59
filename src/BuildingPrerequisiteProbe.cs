/*
 * Works out whether a companion can start building a planned set of parts, and if not, builds a
 * report of what is missing. Check takes the first planned part's prefab and tests three things in
 * turn: a usable tool whose build table lists that piece, a crafting station in build range of
 * every part, and enough of the piece's first material for the whole plan. If all three pass, or
 * any input is missing, or anything throws, it returns an empty report. Otherwise it attaches the
 * recipe catalog and an inventory snapshot and hands the assembled input to
 * BuildingPrerequisites.Evaluate.
 */
using BepInEx;

using HarmonyLib;

using System;

using System.Collections.Generic;

using System.Linq;


using UnityEngine;

using Altarex.Valheim.LivingCompanion.Core;



namespace Altarex.Valheim.LivingCompanion {
	internal static class BuildingPrerequisiteProbe {
		/// <summary>
		/// Scan caps for the ObjectDB item list and for any one tool's build table, so ToolItemFor
		/// and ReadStationCost stay bounded on very large item databases.
		/// </summary>
		internal const int MaximumItems = 4096;
		internal const int MaximumPieces = 1024;

		internal static BuildingPrerequisiteReport Check(CompanionHumanoid body, IReadOnlyList<BuildingPart> planned) {
			try {
				// Only the first part's prefab is inspected, so the tool, station and material
				// answers for the whole plan come from that one piece.
				var probe = planned != null && planned.Count > 0 ? planned[0] : null;
				if (body == null || probe == null || ZNetScene.instance == null || ObjectDB.instance == null) {
					return new BuildingPrerequisiteReport();
				}
				var prefab = ZNetScene.instance.GetPrefab(probe.Prefab)?.GetComponent<Piece>();
				if (prefab == null) {
					return new BuildingPrerequisiteReport();
				}
				var inventory = body.GetInventory();
				var input = new BuildingPrerequisiteInput {
					Name = ItemName
				};
				string pieceTable = "";
				var constructionToolSeen = false;
				var constructionToolUsable = false;
				foreach (var item in inventory.GetAllItems()) {
					// Skips null or quest items and any item whose build table does not list the
					// probe prefab by exact name.
					if (item?.m_shared == null || item.m_shared.m_questItem || item.m_shared.m_buildPieces == null || !item.m_shared.m_buildPieces.m_pieces.Any(p => p != null && p.name == probe.Prefab)) {
						continue;
					}
					constructionToolSeen = true;
					if (pieceTable.Length == 0 && item.m_dropPrefab) {
						pieceTable = item.m_dropPrefab.name;
					}
					// A tool counts as usable when its durability covers one use. For example, a
					// drain of 2 at a durability rate of 0.5 needs at least 1, and a drain of 0
					// still needs 0.01.
					if (!item.m_shared.m_useDurability || item.m_durability >= Math.Max(0.01f, item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate)) {
						constructionToolUsable = true;
					}
				}
				// Ready wins if any matching tool is usable. Damaged means matching tools were
				// seen but none had enough durability.
				input.Tool = constructionToolUsable ? BuildingToolState.Ready : constructionToolSeen ? BuildingToolState.Damaged : BuildingToolState.Missing;
				// Prefers the first matching tool actually carried and otherwise falls back to a
				// tool from ObjectDB, which may be an empty string.
				input.ToolItem = pieceTable.Length > 0 ? pieceTable : ToolItemFor(probe.Prefab);
				var nativeStation = prefab.m_craftingStation;
				if (nativeStation != null) {
					input.StationName = Localization.instance != null ? Localization.instance.Localize(nativeStation.m_name) : nativeStation.m_name;
					input.StationRange = nativeStation.m_rangeBuild;
					// Finds the first planned part with no station of this name in build range. If
					// there is none, every part is covered.
					var blockedPart = planned.FirstOrDefault(p => CraftingStation.HaveBuildStationInRange(nativeStation.m_name, new Vector3(p.X, p.Y, p.Z)) == null);
					if (blockedPart == null) {
						input.Station = BuildingStationState.Ready;
					} else {
						var blockedPoint = new Vector3(blockedPart.X, blockedPart.Y, blockedPart.Z);
						// Searches 60 units around the blocked part. A hit means a station exists
						// but is too far, so its real range and distance replace the prefab's
						// default range.
						var source = CraftingStation.FindClosestStationInRange(nativeStation.m_name, blockedPoint, 60f);
						input.Station = source != null ? BuildingStationState.RangeMissed : BuildingStationState.Missing;
						if (source != null) {
							input.StationRange = source.GetStationBuildRange();
							input.StationDistance = Vector3.Distance(source.transform.position, blockedPoint);
						}
						input.StationCost = ReadStationCost(nativeStation.m_name);
					}
				}
				// Only the first positive, non-upgrade requirement is checked, and any further
				// ingredients of the piece are ignored.
				var requirement = prefab.m_resources.FirstOrDefault(r => r != null && r.m_resItem != null && r.m_amount > 0 && !r.m_upgraderResource);
				if (requirement != null) {
					var itemName = requirement.m_resItem.m_itemData.m_shared.m_name;
					input.MaterialItem = requirement.m_resItem.name;
					// Parts with their own WoodAmount use it, and the others use the recipe
					// amount. For example, parts with WoodAmount 0, 2 and 0 against a recipe
					// amount of 4 need 4+2+4=10.
					input.MaterialNeed = planned.Sum(p => p.WoodAmount > 0 ? p.WoodAmount : requirement.m_amount);
					input.MaterialHave = inventory.CountItems(itemName);
					input.MaterialCheated = inventory.ItemCheated(itemName);
				}
				// All prerequisites are met, so an empty report is returned and the catalog lookup
				// and snapshot are skipped.
				if (input.Tool == BuildingToolState.Ready && (input.Station == BuildingStationState.NotRequired || input.Station == BuildingStationState.Ready) && !input.MaterialCheated && input.MaterialNeed <= input.MaterialHave) {
					return new BuildingPrerequisiteReport();
				}
				var catalog = ObjectDbRecipeCatalog.Current();
				input.Catalog = catalog;
				if (catalog != null) {
					input.Name = catalog.DisplayName;
				}
				input.Snapshot = Snapshot(body, inventory, catalog);
				return BuildingPrerequisites.Evaluate(input);
			}
			catch (Exception) {
				return new BuildingPrerequisiteReport();
			}
		}

		/// <summary>
		/// Used as the name resolver unless a catalog supplies its own. It returns the localized
		/// item name and falls back to the raw id when the item is unknown, unnamed or lookup
		/// throws.
		/// </summary>
		private static string ItemName(string id) {
			try {
				var item = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
				if (item != null && Localization.instance != null && item.m_itemData.m_shared.m_name.Length > 0) {
					return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
				}
			}
			catch (Exception) {
			}
			return id;
		}

		private static string ToolItemFor(string pieceName) {
			var items = ObjectDB.instance.m_items;
			var best = "";
			for (var i = 0; i < Math.Min(items.Count, MaximumItems); i++) {
				var tool = items[i] ? items[i].GetComponent<ItemDrop>() : null;
				var table = tool?.m_itemData?.m_shared?.m_buildPieces;
				if (table?.m_pieces == null || table.m_pieces.Count > MaximumPieces) {
					continue;
				}
				if (!table.m_pieces.Any(p => p != null && p.name == pieceName)) {
					continue;
				}
				// Keeps the ordinally smallest prefab name, so the result does not depend on
				// ObjectDB order. For example, between "b" and "a" it returns "a".
				if (best.Length == 0 || string.CompareOrdinal(items[i].name, best) < 0) {
					best = items[i].name;
				}
			}
			return best;
		}

		/// <summary>Find the actual recipe registered for the exact station name.</summary>
		private static List<ProgressionIngredient> ReadStationCost(string stationName) {
			// Returns the ingredients of the first build piece that carries a CraftingStation with
			// exactly this name and has at least one qualifying ingredient. It returns an empty
			// list when no such piece exists.
			var items = new List<ProgressionIngredient>();
			var all = ObjectDB.instance.m_items;
			for (var index = 0; index < Math.Min(all.Count, MaximumItems); index++) {
				var tool = all[index] ? all[index].GetComponent<ItemDrop>() : null;
				var table = tool?.m_itemData?.m_shared?.m_buildPieces;
				if (table?.m_pieces == null || table.m_pieces.Count > MaximumPieces) {
					continue;
				}
				foreach (var variant in table.m_pieces) {
					var station = variant ? variant.GetComponent<CraftingStation>() : null;
					var recipePiece = variant ? variant.GetComponent<Piece>() : null;
					if (station == null || recipePiece == null || station.m_name != stationName) {
						continue;
					}
					foreach (var ingredient in recipePiece.m_resources) {
						if (ingredient != null && ingredient.m_resItem != null && ingredient.m_amount > 0 && !ingredient.m_upgraderResource) {
							items.Add(new ProgressionIngredient(ingredient.m_resItem.name, ingredient.m_amount));
						}
					}
					if (items.Count > 0) {
						return items;
					}
				}
			}
			return items;
		}

		/// <summary>
		/// Builds the view Evaluate needs. Held tools include equipped ones, while the counted
		/// inventory excludes equipped, quest and broken items and sums stacks by drop prefab name.
		/// </summary>
		private static ProgressionSnapshot Snapshot(CompanionHumanoid body, Inventory inventory, ObjectDbRecipeCatalog catalog) {
			var result = new ProgressionSnapshot { ContainersObserved = false };
			foreach (var it in inventory.GetAllItems()) {
				if (it?.m_shared == null || !it.m_dropPrefab || it.m_stack <= 0) {
					continue;
				}
				var prefab = it.m_dropPrefab.name;
				var usable = !it.m_shared.m_useDurability || it.m_durability > 0f;
				var tool = catalog?.GetTool(prefab);
				if (tool != null) {
					result.HeldTools.Add(new ProgressionTool(prefab, tool.Skill, tool.Tier, usable));
				}
				if (!it.m_equipped && !it.m_shared.m_questItem) {
					if (usable) {
						result.Inventory[prefab] = result.Inventory.TryGetValue(prefab, out var v) ? v + it.m_stack : it.m_stack;
					}
				}
			}
			var origin = body.transform.position;
			// Resolves station ids of the form "cs:" plus a station name to the level of the
			// nearest crafting-tab station within 60 units of where the body stood when the
			// snapshot was taken. Any other id, an upgrader or a station without a craft tab gives
			// 0.
			result.StationProbe = id => {
				if (!id.StartsWith("cs:", System.StringComparison.Ordinal)) {
					return 0;
				}
				var station = CraftingStation.FindClosestStationInRange(id.Substring(3), origin, 60f);
				return station && !station.m_upgrader && station.m_hasCraftTab ? station.GetLevel(true) : 0;
			};
			return result;
		}
	}
}

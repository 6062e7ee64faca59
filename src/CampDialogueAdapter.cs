/*
 * Routes camp dialogue intents to the companion's CompanionBuilding. Order sends "packup" and
 * "resume" to their own calls and treats any other resource as wishes for a new camp at the body's
 * position. NoteAccepted cancels a running camp when a different task-changing command is
 * accepted.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion {
	internal static class CampDialogueAdapter {
		internal static CampOptions Options(string resource) { return CampOptions.FromWishes(resource); }

		internal static DialogueExecutionResult Order(CompanionHumanoid body, DialogueIntent intent) {
			var building = body.GetComponent<CompanionBuilding>();
			if (building == null || Player.m_localPlayer == null) {
				// Rejects when the companion has no building component or no local player exists,
				// filling the localized text's placeholder with "?".
				return DialogueExecutionResult.Rejected(CompanionLocalization.Text("camp.unsupported", CampTexts.Ru("camp.unsupported"), CampTexts.En("camp.unsupported")).Replace("{0}", "?"));
			}
			// A null resource is treated as empty and therefore parsed as a fresh camp order.
			var resource = intent.Resource ?? "";
			if (resource == "packup") {
				return building.CampPackUp();
			}
			if (resource == "resume") {
				return building.ResumeCamp();
			}
			return building.OrderCamp(Options(resource), body.transform.position);
		}

		internal static void NoteAccepted(CompanionHumanoid body, DialogueIntent intent) {
			try {
				// Camp orders themselves never cancel the camp. Errors are swallowed so accepting
				// the other command still goes ahead.
				if (intent.Kind != DialogueIntentKind.CampBuild && CampaignDialogueAdapter.ChangesTask(intent.Kind)) {
					var building = body.GetComponent<CompanionBuilding>();
					if (building != null && building.CampActive) {
						building.CancelCamp("another command");
					}
				}
			}
			catch (Exception) {
			}
		}

		internal static string Status(CompanionHumanoid body) {
			// Empty when the companion has no building component.
			return body.GetComponent<CompanionBuilding>()?.CampStatusText() ?? "";
		}
	}
}

/*
 * Routes dialogue commands to the body's CompanionFishing component, answering with a localized
 * "unavailable" text when the component is absent.
 */
namespace Altarex.Valheim.LivingCompanion;

using Altarex.Valheim.LivingCompanion.Core;

internal static class FishingDialogueAdapter
{
	private static string Missing => PluginText.T("misc.the_fishing_module_is_unavailable");

	internal static DialogueExecutionResult Order(CompanionHumanoid body, int amount)
	{
		var fishing = body.GetComponent<CompanionFishing>();
		if (fishing is null)
			return DialogueExecutionResult.Rejected(Missing);
		// The order is always issued on behalf of the local player.
		return fishing.Order(Player.m_localPlayer, amount);
	}

	internal static string Status(CompanionHumanoid body)
	{
		var fishing = body.GetComponent<CompanionFishing>();
		return fishing is null ? Missing : fishing.StatusText();
	}

	internal static DialogueExecutionResult? Cancel(CompanionHumanoid body)
	{
		var fishing = body.GetComponent<CompanionFishing>();
		// Null, rather than a rejection, means there was nothing to cancel, either because the
		// component is missing or because it is not active.
		return fishing is { Active: true } ? fishing.CancelByPlayer() : null;
	}
}

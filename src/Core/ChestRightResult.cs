/*
 * Accepted fills in the action and resource and aims at the viewed or nearest chest; Rejected
 * keeps only the message, leaving the action None, the resource Any and the target None.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>Whether a requested chest right parses, and the message if not.</summary>
    public readonly struct ChestRightResult {
        public bool Success { get; }
        public ChestRightAction Action { get; }
        public ChestRightResource Resource { get; }
        public ChestRightTarget Target { get; }
        public string Message { get; }

        private ChestRightResult(bool success, ChestRightAction action, ChestRightResource resource,
                                 ChestRightTarget target, string message) {
            Success = success;
            Action = action;
            Resource = resource;
            Target = target;
            // A null message becomes an empty string, so Message is never null.
            Message = message ?? "";
        }

        public static ChestRightResult Accepted(ChestRightAction action, ChestRightResource resource) {
            return new ChestRightResult(true, action, resource, ChestRightTarget.ViewedOrNearest, "");
        }

        public static ChestRightResult Rejected(string message) {
            // On failure only Message carries meaning; the other values are fixed defaults.
            return new ChestRightResult(false, ChestRightAction.None, ChestRightResource.Any, ChestRightTarget.None, message);
        }
    }
}

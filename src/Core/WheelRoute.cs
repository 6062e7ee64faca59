using System;

namespace Altarex.Valheim.LivingCompanion.Core
{

    /// <summary>One slot of the wheel.</summary>
    public readonly struct WheelSlot
    {
        public WheelAction Action { get; }
        public WheelRing Ring { get; }
        public int Index { get; }
        /// <summary>One of the keys this mod already owns in its wheel texts.</summary>
        public string LabelKey { get; }
        public bool Toggle { get; }

        public WheelSlot(WheelAction action, WheelRing ring, int index, string labelKey, bool toggle = false)
        {
            Action = action; Ring = ring; Index = index; LabelKey = labelKey; Toggle = toggle;
        }
    }


    /// <summary>What a wheel slot is delivered as and, with Intent, its protocol parts.</summary>
    public readonly struct WheelRoute
    {
        public WheelRouteKind Kind { get; }
        public DialogueIntentKind Intent { get; }
        public int Amount { get; }
        public string Resource { get; }

        /// <summary>
        /// A null resource is stored as "". default(WheelRoute), which None returns, still holds a
        /// null Resource.
        /// </summary>
        public WheelRoute(WheelRouteKind kind, DialogueIntentKind intent = DialogueIntentKind.Status, int amount = 0, string resource = "")
        {
            Kind = kind; Intent = intent; Amount = amount; Resource = resource ?? "";
        }

        public static WheelRoute None => default(WheelRoute);

        public override string ToString() => Kind == WheelRouteKind.Intent ? "Intent:" + Intent + "/" + Amount + "/" + Resource : Kind.ToString();
    }
}

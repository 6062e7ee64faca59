using BepInEx.Configuration;

namespace Altarex.Valheim.LivingCompanion {
  // Own ship settings of the companion. The installed game gives a
  // non-player no way to steer a ship, so helm steering is not offered.
  // What is possible and default on is the boarding of a passenger before
  // the commander sails off, and getting it back after it fell overboard,
  // with stock mechanics only (no teleport).
  internal static class ShipPassengerSettings {
    private static ConfigEntry<bool> passenger;
    private static ConfigEntry<bool> helmsman;
    private static ConfigEntry<bool> overboard;

    /// <summary>
    /// Until this runs, PassengerEnabled and OverboardEnabled read as true.
    /// </summary>
    internal static void Initialize(ConfigFile config) {
      ShipPassengerSettings.overboard = config.Bind("Ships", "OverboardRecovery",
        true, "A passenger that ends up in the sea swims back to its ship, pushes into the hull and uses the stock jump to climb aboard (stock mechanics only: no teleport). When the ship cannot be reached it swims to the nearest shore.");
      ShipPassengerSettings.passenger = config.Bind("Ships", "PassengerMode", true,
        "A following companion boards the ship its commander stands on (only when the ship is nearly still and the way is dry), stays on the deck and leaves with the commander. It never steers.");
      ShipPassengerSettings.helmsman = config.Bind("Ships", "HelmsmanMode", false,
        "Reserved. The installed game gives a non-player no legal way to steer a ship, so this switch only makes the companion say so honestly; it never steers.");
    }

    internal static bool PassengerEnabled => ShipPassengerSettings.passenger == null || ShipPassengerSettings.passenger.Value;
    /// <summary>
    /// Helmsman falls back to false before Initialize, unlike the other two switches, which fall
    /// back to true; each matches its Bind default.
    /// </summary>
    internal static bool HelmsmanRequested => ShipPassengerSettings.helmsman != null && ShipPassengerSettings.helmsman.Value;
    internal static bool OverboardEnabled => ShipPassengerSettings.overboard == null || ShipPassengerSettings.overboard.Value;
  }
}

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One leg home through a known portal pair: in at the field end, out at the home end.
    /// </summary>
    public struct PortalTripPair
    {
        public PortalPoint Entry;
        public PortalPoint Exit;
        public string Tag;
        /// <summary>Both ends were seen linked; an unconfirmed pair is never used.</summary>
        public bool Confirmed;
        /// <summary>The entry portal lets every item through.</summary>
        public bool AllowsAllItems;
    }
}

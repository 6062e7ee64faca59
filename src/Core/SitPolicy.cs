namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How the companion rests. By default as the master
    /// rests: a human sits down by a fire to get the Comfort bonus, so
    /// as Authentic (the default) she sits exactly when the master is
    /// sitting by a fire, never close by and none of her own; with
    /// Authentic off she may also seek a fire of her own to sit by.
    /// </summary>
    public static class SitPolicy
    {
        /// <summary>
        /// Both fields are plain static fields shared by every companion. AlwaysRested starts false
        /// and RestSitting starts true.
        /// </summary>
        public static bool AlwaysRested;

        public static bool RestSitting = true;
    }
}

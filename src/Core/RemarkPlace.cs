using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The place of a discovered object as the remark rules see it: what it is and
    // where, as plain data.
    public struct RemarkPlace
    {
        public string Id;
        public MapMarkerSubkind Subkind;
        public float Meters;
        public string Compass;

        /// <summary>
        /// A null id or compass becomes "". The fields stay public and writable, and
        /// default(RemarkPlace) skips this constructor, so Id and Compass can still be null.
        /// </summary>
        public RemarkPlace(string id, MapMarkerSubkind subkind, float meters, string compass)
        {
            Id = id ?? "";
            Subkind = subkind;
            Meters = meters;
            Compass = compass ?? "";
        }
    }
}

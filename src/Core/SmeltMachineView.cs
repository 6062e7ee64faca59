namespace Altarex.Valheim.LivingCompanion.Core
{
    // One station machine as the player sees it: the adapter scan output plus what
    // is known about reaching and using it.
    public sealed class SmeltMachineView
    {
        public SmelterObservation Obs;                  // raw adapter scan, nothing inferred
        public string Prefab = "";
        public SmelterSpec Spec = new SmelterSpec();     // classification; Spec.Supported reports kind support
        public bool Found = true;                        // scanned near the body or named in the utterance
        public bool Allowed = true;                      // outside someone else's protected area
        public bool RoofOk = true;                       // the generic roof check did not refuse it
        public bool Blocked;                             // command refused it
        public float Distance;

        /// <summary>
        /// Every check must pass, but the roof result only counts for kinds whose spec requires a
        /// roof. With the field defaults, Spec.Supported alone decides.
        /// </summary>
        public bool Usable
        {
            get
            {
                return Found && Allowed && Spec.Supported && (!Spec.RequiresRoof || RoofOk) && !Blocked;
            }
        }
    }
}

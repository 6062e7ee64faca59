/*
 * An immutable value that carries one exploration step: a kind, a world position, a stop distance,
 * a status code with detail text, and three flags. Only code in the same assembly can build it.
 * The place-pass and home flags default to false.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    public readonly struct ExplorationStep
    {
        public ExplorationStepKind Kind { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public float Stop { get; }
        public ExplorationStatusCode Status { get; }
        public string Detail { get; }
        public bool Changed { get; }
        public bool RequestPlacePass { get; }
        public bool Home { get; }
        internal ExplorationStep(ExplorationStepKind kind, double x, double y, double z, float stop,
            ExplorationStatusCode status, string detail, bool changed, bool pass = false, bool home = false)
        {
            Kind = kind; X = x; Y = y; Z = z; Stop = stop; Status = status;
            Detail = detail; Changed = changed; RequestPlacePass = pass; Home = home;
        }
    }

}

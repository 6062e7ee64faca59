/*
 * Chain progression contracts: an adapter that exposes the catalog, clock and command stamp,
 * observes a snapshot, names a step's blocker, and starts, polls, aborts and persists runs; and an
 * advisor that gives scout advice.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IChainAdapter
    {
        IRecipeCatalog Catalog { get; }
        long NowMilliseconds { get; }
        long CommandStamp { get; }
        ProgressionSnapshot Observe();
        int Held(string item);
        string Blocker(ProgressionStep step, ProgressionSnapshot snapshot);
        ChainStartResult Start(ChainAction action);
        ChainFlight Poll(ChainRun run);
        void Abort(string reason);
        bool Persist(ChainRun run);
    }

    public interface IChainScoutAdvisor
    {
        string AdviseScout(ProgressionStep step);
    }
}

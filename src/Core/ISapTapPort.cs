/*
 * Sap tapping on the game side: readiness, finding a root near a point, reading it into a tick by
 * ref, held counts, building a workbench and a collector, extracting, picking up and stopping.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ISapTapPort
    {
        bool Ready(out string reason);
        bool FindRoot(CampaignPoint near, float radius, out CampaignPoint spot);
        void ReadRoot(CampaignPoint spot, ref SapTapTick tick);
        int Held(string item);
        bool BuildWorkbench(CampaignPoint spot, out string reason);
        bool BuildCollector(CampaignPoint spot, out string reason);
        bool Extract(CampaignPoint spot, out string reason);
        int PickUp(CampaignPoint spot, string item);
        void Stop();
    }
}

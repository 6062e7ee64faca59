// Stand-in for the Unity engine: UnityEngine.MonoBehaviour; Awake/OnEnable/Start/OnDisable/OnDestroy run as Unity runs them, the frame loop is StubHost.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [System.NonSerialized] internal bool awoken, started;

        internal override void Activated()
        {
            if (!awoken) { awoken = true; StubHost.Behaviours.Add(this); StubHost.Send(this, "Awake"); if (destroyed) return; }
            if (enabled) StubHost.Send(this, "OnEnable");
        }
        internal override void Deactivated() { if (awoken && enabled) StubHost.Send(this, "OnDisable"); }
        internal override void Enabled() { if (!awoken) Activated(); else StubHost.Send(this, "OnEnable"); }
        internal override void Disabled() { if (awoken) StubHost.Send(this, "OnDisable"); }
        internal override void Destroyed() { if (awoken) StubHost.Send(this, "OnDestroy"); StubHost.Behaviours.Remove(this); }
    }
}

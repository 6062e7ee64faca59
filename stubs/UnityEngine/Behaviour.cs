// Stand-in for the Unity engine: UnityEngine.Behaviour, a component that can be enabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        [SerializeField] bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                bool live = gameObject != null && gameObject.activeInHierarchy;
                on = value;
                if (live) { if (value) Enabled(); else Disabled(); }
            }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
        internal virtual void Enabled() { }
        internal virtual void Disabled() { }
    }
}

// Stand-in for the Unity engine: UnityEngine.PhysicsMaterial, a collider's friction and bounce.
namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }
}

// Stand-in for the game: ZSyncAnimation, sets animator parameters and shares them over the network.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    Animator m_animator;

    void Awake() => m_animator = GetComponentInChildren<Animator>();

    public static int GetHash(string name) => Animator.StringToHash(name);
    /// <summary>
    /// Sets only the local Animator; the game's class also syncs peers.
    /// </summary>
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
    public void SetFloat(string name, float value) { if (m_animator != null) m_animator.SetFloat(name, value); }
    public void SetBool(string name, bool value) { if (m_animator != null) m_animator.SetBool(name, value); }
    public bool HasParameter(string name, AnimatorControllerParameterType type)
    {
        if (m_animator == null) return false;
        foreach (var p in m_animator.parameters) if (p.name == name && p.type == type) return true;
        return false;
    }
}

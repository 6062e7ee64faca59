// Stand-in for the game: WeakSpot, a part of a body with its own damage modifiers.
using UnityEngine;

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

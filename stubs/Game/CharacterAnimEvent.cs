// Stand-in for the game: CharacterAnimEvent, the animation events of a character (attack trigger, dodge frames).
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DodgeMortal() { var c = GetComponentInParent<Character>(); if (c != null) c.GetSEMan(); }
}

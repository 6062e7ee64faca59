// Stand-in for the game: DLCMan, which downloadable content is installed; the host lists what it has.
using System.Collections.Generic;
using UnityEngine;

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public List<string> m_installed = new List<string>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}

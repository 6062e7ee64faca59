// Stand-in for the game: Sign, a sign with a text.
using UnityEngine;

public class Sign : MonoBehaviour
{
    public string m_defaultText = "";
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString("text", m_defaultText) : m_defaultText;
    public void SetText(string text) { if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("text", text); }
}

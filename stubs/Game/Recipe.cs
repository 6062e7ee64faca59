// Stand-in for the game: Recipe, what an item costs to craft and where.
using UnityEngine;

public class Recipe : UnityEngine.ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation != null ? m_craftingStation : quality > 1 ? m_repairStation : null;
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

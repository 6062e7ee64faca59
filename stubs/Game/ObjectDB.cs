// Stand-in for the game: ObjectDB, the item prefabs, recipes and status effects of the game.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        if (name == null) return null;
        foreach (var item in m_items) if (item != null && item.name == name) return item;
        return null;
    }
    public GameObject GetItemPrefab(int hash)
    {
        foreach (var item in m_items) if (item != null && item.name.GetStableHashCode() == hash) return item;
        return null;
    }
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

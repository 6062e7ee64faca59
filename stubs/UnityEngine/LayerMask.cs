// Stand-in for the Unity engine: UnityEngine.LayerMask, with the game's layer names at their numbers.
namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // These layer names are fixed in code, while Unity reads them from the project's tag
            // and layer settings, so NameToLayer and GetMask here know only this table.
            string[] known = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "LightingMaps", "hitbox_character" };
            for (int i = 0; i < known.Length && i < 32; i++) names[i] = known[i];
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) { for (int i = 0; i < 32; i++) if (names[i] == layerName) return i; return -1; }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
}

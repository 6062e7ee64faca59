using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The stock building pieces (ArchStockCatalog) that this world really has: a piece counts only
    /// when its prefab is registered with the scene, carries a Piece and is enabled. The others are
    /// listed in Excluded. Rebuilt when the scene or its prefab count changes.
    /// </summary>
    internal sealed class NativeArchCatalog : IArchPieceCatalog
    {
        private static NativeArchCatalog cached;
        private static ZNetScene cachedScene;
        private static int cachedPrefabs = -1;

        private readonly ArchPieceCatalog pieces;
        private readonly List<string> excluded;

        private NativeArchCatalog(ArchPieceCatalog pieces, List<string> excluded)
        {
            this.pieces = pieces;
            this.excluded = excluded;
        }

        /// <summary>A prefab's extent in its own space, from the colliders it carries.</summary>
        internal struct Measured { internal UnityEngine.Vector3 Min, Max; }

        /// <summary>False when the prefab has no collider to measure.</summary>
        internal static bool TryMeasure(UnityEngine.GameObject prefab, out Measured measured)
        {
            measured = default;
            bool any = false;
            if (prefab == null) return false;
            foreach (UnityEngine.Collider collider in prefab.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                UnityEngine.Bounds b = collider.bounds;
                UnityEngine.Vector3 min = prefab.transform.InverseTransformPoint(b.min), max = prefab.transform.InverseTransformPoint(b.max);
                measured.Min = any ? UnityEngine.Vector3.Min(measured.Min, UnityEngine.Vector3.Min(min, max)) : UnityEngine.Vector3.Min(min, max);
                measured.Max = any ? UnityEngine.Vector3.Max(measured.Max, UnityEngine.Vector3.Max(min, max)) : UnityEngine.Vector3.Max(min, max);
                any = true;
            }
            return any;
        }

        /// <summary>Null until the scene exists.</summary>
        internal static NativeArchCatalog Current()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            if (cached != null && ReferenceEquals(cachedScene, scene) && cachedPrefabs == scene.m_prefabs.Count) return cached;
            var excluded = new List<string>();
            ArchPieceCatalog live = ArchStockCatalog.Default.Without(spec =>
            {
                Piece piece = scene.GetPrefab(spec.Prefab)?.GetComponent<Piece>();
                if (piece != null && piece.m_enabled) return false;
                excluded.Add(spec.Prefab);
                return true;
            });
            cached = new NativeArchCatalog(live, excluded);
            cachedScene = scene;
            cachedPrefabs = scene.m_prefabs.Count;
            return cached;
        }

        public IReadOnlyList<ArchPieceSpec> All => pieces.All;

        internal IReadOnlyList<string> Excluded => excluded;

        public string Fingerprint => pieces.Fingerprint;

        public bool TryGet(string prefab, out ArchPieceSpec spec) => pieces.TryGet(prefab, out spec);

        public bool TryFind(ArchRole role, ArchFamily family, int pitch, out ArchPieceSpec spec) =>
            pieces.TryFind(role, family, pitch, out spec);
    }
}

using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One chest near home as the sort planner sees it: its key, size, label, skip reason and stacks.</summary>
    public sealed class ChestSortChest
    {
        public string Key = "";
        public ChestSortSkip Skip;
        public int Width;
        public int Height;
        public float Distance;
        public ChestSortCategory Hint;
        public ChestSortSource HintSource;
        /// <summary>The prefabs the deposit grant lets in; null lets everything in.</summary>
        public HashSet<string> Allowed;
        public bool NoTidy;
        public float X;
        public float Y;
        public float Z;
        public bool HasPosition;
        public readonly List<ChestSortItem> Items = new List<ChestSortItem>();
        /// <summary>The kinds of stations standing near the chest, each once.</summary>
        public readonly List<ChestSortStationKind> NearStations = new List<ChestSortStationKind>();

        public int Capacity => Width * Height;
    }
}

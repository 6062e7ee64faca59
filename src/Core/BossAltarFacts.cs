namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// An offering altar as the companion sees it: where it stands and how far, whether it is in
    /// sight, which boss it summons with which item and how many, how many of that item the
    /// companion holds, whether it takes the offering on item stands, the spawn radius and delay,
    /// and the profile of the boss it summons.
    /// </summary>
    public sealed class BossAltarFacts
    {
        public int Id;
        public float X;
        public float Y;
        public float Z;
        public float Distance;
        public bool Visible;
        public string BossPrefab = "";
        public string ItemPrefab = "";
        public string ItemName = "";
        public int Needed;
        public int Have;
        public bool UsesItemStands;
        public float SpawnRadius;
        public float SpawnDelay;
        public BossProfile Profile;

        public CampaignPoint Point => new CampaignPoint(X, Y, Z);

        /// <summary>The altar names its boss and its item and asks for at least one.</summary>
        public bool Valid => !string.IsNullOrEmpty(BossPrefab) && !string.IsNullOrEmpty(ItemPrefab) && Needed > 0
            && !float.IsNaN(Distance) && Distance >= 0f;
    }
}

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Words that name a portal pair by where its field end stands.</summary>
    public static class PortalPairNaming
    {
        /// <summary>The place word for a biome, by the game's biome name; "" for none or an unknown one.</summary>
        public static string BiomeWord(string biome)
        {
            switch (biome)
            {
                case "Meadows": return "meadow";
                case "BlackForest": return "forest";
                case "Swamp": return "swamp";
                case "Mountain": return "mountain";
                case "Plains": return "plains";
                case "Ocean": return "sea";
                case "Mistlands": return "mist";
                case "AshLands": return "ash";
                case "DeepNorth": return "north";
                default: return "";
            }
        }
    }
}

/*
 * Maps each terraform verb to its piece prefab name, its display token and the tool that builds
 * it. Callers resolve all three from one TerraformOpKind, and the piece and token lookups share
 * the same path fallback.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    // The terraform prefabs, tokens and tools, one per verb.
    public static class TerraformCatalog
    {
        public const string Hoe = "Hoe";

        public const string Cultivator = "Cultivator";

        public const string LevelPiece = "mud_road_v2";

        public const string TillPiece = "cultivate_v2";

        public const string PathPiece = "path_v2";

        public const string LevelToken = "$piece_levelground";

        public const string TillToken = "$piece_cultivate";

        public const string PathToken = "$piece_path";

        public const string PavedPiece = "paved_road_v2";

        public const string RaisePiece = "raise_v2";

        public const string RaiseToken = "$piece_raise";

        public const string Animation = "swing_hoe";

        public const float AttackStamina = 5f;

        /// <summary>
        /// Raise, Till and Level each get their own piece. Every other kind falls through to the
        /// path piece.
        /// </summary>
        public static string PieceOf(TerraformOpKind kind)
        {
            switch (kind)
            {
                case TerraformOpKind.Raise: return RaisePiece;
                case TerraformOpKind.Till: return TillPiece;
                case TerraformOpKind.Level: return LevelPiece;
            }

            // The fallback keeps the switch total.
            return PathPiece;
        }

        /// <summary>
        /// Uses the same cases and fallback as PieceOf, so the token always belongs to the piece
        /// that PieceOf returns for the same kind.
        /// </summary>
        public static string TokenOf(TerraformOpKind kind)
        {
            switch (kind)
            {
                case TerraformOpKind.Raise: return RaiseToken;
                case TerraformOpKind.Till: return TillToken;
                case TerraformOpKind.Level: return LevelToken;
            }

            return PathToken;
        }

        public static string ToolOf(TerraformOpKind kind)
        {
            // Till is built at the Cultivator; everything else is the Hoe.
            return kind == TerraformOpKind.Till ? Cultivator : Hoe;
        }

        /// <summary>
        /// True only for the level, till and path piece names. C# string equality is ordinal and
        /// case-sensitive, and a null prefab gives false.
        /// </summary>
        public static bool IsKnownPiece(string prefab)
        {
            return prefab == LevelPiece || prefab == TillPiece || prefab == PathPiece;
        }
    }
}

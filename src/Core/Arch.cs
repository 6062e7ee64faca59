/*
 * Declares byte-backed enums for building kinds, families, shapes, styles, roof modes, window
 * density, sides, stages, piece roles and slot kinds, plus failure, outcome and reach verdicts.
 * None has explicit values, so each member's number is its position counted from zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ArchFailure : byte
    {
        None,
        InvalidSpec,
        MissingPiece,
        TerrainTooSteep,
        Water,
        Blocked,
        TooLarge,
        NoTerrain,
        Entrance
    }
    public enum ArchFamily : byte
    {
        Wood,
        CoreWood,
        FineWood,
        Darkwood,
        Stone,
        Iron,
        Furniture
    }
    public enum ArchKind : byte
    {
        SmallHouse,
        Hall,
        Workshop,
        Storehouse,
        Shelter,
        Tower,
        Fence,
        Path,
        Dock
    }
    /// <summary>
    /// Ready is member zero, so a default or unset ArchOutcome field reads as Ready rather than as
    /// a failure.
    /// </summary>
    public enum ArchOutcome : byte
    {
        Ready,
        NeedMaterials,
        NeedStation,
        NoStableDesign,
        NoSite,
        NoPieces,
        NothingToBuild
    }
    public enum ArchReachVerdict : byte
    {
        Unknown,
        Reachable,
        OtherBiome,
        ToolTooWeak
    }
    public enum ArchRole : byte
    {
        Floor,
        Pole,
        Beam,
        Wall,
        WallHalf,
        Door,
        Window,
        GableSlope,
        GableApex,
        Roof,
        RoofRidge,
        RoofOuterCorner,
        RoofInnerCorner,
        RoofCross,
        BaseWall,
        BasePillar,
        Ladder,
        Stair,
        Fence,
        Gate,
        DeckPlank,
        Bed,
        Chair,
        Table,
        Bench,
        Chest,
        Workbench,
        Forge,
        Extension,
        FirePit,
        Hearth,
        Torch,
        PathTile,
        WallQuarter,
        Rug,
        Banner
    }
    public enum ArchRoofMode : byte
    {
        None,
        Gable,
        Hip,
        Shed
    }
    public enum ArchShape : byte
    {
        Rect,
        L,
        T
    }
    /// <summary>
    /// The four compass sides take values 0 to 3 and Auto is 4, so any value below Auto is a
    /// concrete side. Inserting another side would shift Auto's value.
    /// </summary>
    public enum ArchSide : byte
    {
        South,
        East,
        North,
        West,
        Auto
    }
    public enum ArchSlotKind : byte
    {
        Floor,
        Node,
        Stilt,
        WallX,
        WallZ,
        Gable,
        Roof,
        Ridge,
        Obj,
        Beam,
        Fence,
        Deck,
        Light,
        Ladder,
        Path,
        Base
    }
    /// <summary>
    /// Stages are numbered from 0 (Foundation) to 6 (Exterior) in declaration order, so comparing
    /// two stages as numbers follows that order.
    /// </summary>
    public enum ArchStage : byte
    {
        Foundation,
        Floors,
        Posts,
        Walls,
        Roof,
        Interior,
        Exterior
    }
    public enum ArchStyle : byte
    {
        Plain,
        Nordic
    }
    public enum ArchWindows : byte
    {
        None,
        Sparse,
        Normal,
        Rich
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// F6-PointCommand: everything between a neutral aim ray and the body.
///   PointCommandGate.Check   (facts) → accept / refuse / silent quiet
///   PointCommandRules.Classify (hit) → one of the semantic outcomes
/// The Unity assembly builds the inputs; everything that decides anything is
/// here, so it can be unit-tested without Unity.
///
/// The classifier works on NAMES.  Rather than hand the core a dozen Unity
/// types, the assembly resolves each hit once into a <see cref="PointHit"/>
/// (prefab names, which component families it has, what faction it belongs
/// to, whether a pickable yields something, ...) and the core decides from
/// that.
/// </summary>
public sealed class PointHit
{
    /// <summary>Prefab of the hit object, with the (Clone) suffix removed.</summary>
    public string Prefab { get; }

    /// <summary>Which component families the hit object carries, as names:
    /// Character, Humanoid, MineRock, MineRock5, TreeBase, TreeLog, Pickable,
    /// Container, Bed, Door, CraftingStation, TeleportWorld, ItemDrop,
    /// TombStone, Ship, Fireplace, Piece, Destructible.  An object can carry
    /// several.</summary>
    public IReadOnlyCollection<string> Components { get; }

    /// <summary>What a Pickable will give, as an item PREFAB name
    /// ("Raspberry", "Thistle", "Dandelion", ...); empty when the object is not
    /// a pickable or the game did not say.</summary>
    public string PickableItem { get; }

    /// <summary>True for the ground: terrain / heightmap.</summary>
    public bool Terrain { get; }

    /// <summary>Faction as text: "Players", "TrainingDummy",
    /// "Boss", ... empty if none.</summary>
    public string Faction { get; }

    public bool Tamed { get; }
    public bool Dead { get; }
    public bool Boss { get; }
    public bool IsPlayer { get; }
    public bool IsCompanion { get; }
    /// <summary>Fireplace: is the flame lit.</summary>
    public bool Burning { get; }
    /// <summary>General prior from the prefab alone (hare, chicken, fish...).</summary>
    public bool Passive { get; }
    /// <summary>True when the hit is under a ward that is not the
    /// companion's own.</summary>
    public bool InForeignWard { get; }
    /// <summary>The display name of the dropped item that was hit; empty for
    /// any non-item hit.</summary>
    public string ItemName { get; }

    /// <summary>
    /// All inputs are normalised here. The prefab loses its "(Clone)" suffix, null strings become
    /// "", and null, empty or repeated component names are dropped.
    /// </summary>
    public PointHit( string prefab,
                     IEnumerable<string> components,
                     string pickableItem = "",
                     bool terrain = false,
                     string faction = "",
                     bool tamed = false,
                     bool dead = false,
                     bool boss = false,
                     bool isPlayer = false,
                     bool isCompanion = false,
                     bool burning = false,
                     bool passive = false,
                     bool inForeignWard = false,
                     string itemName = "" )
    {
        Prefab = PointCommandRules.CleanName( prefab );
        // Ordinal comparison makes component names case-sensitive: "character" does not match
        // "Character".
        var all = new HashSet<string>( StringComparer.Ordinal );
        if ( components != null )
            foreach ( string c in components )
                if ( ! string.IsNullOrEmpty( c ) )
                    all.Add( c );
        Components = all;
        PickableItem = pickableItem ?? "";
        Terrain = terrain;
        Faction = faction ?? "";
        Tamed = tamed;
        Dead = dead;
        Boss = boss;
        IsPlayer = isPlayer;
        IsCompanion = isCompanion;
        Burning = burning;
        Passive = passive;
        InForeignWard = inForeignWard;
        ItemName = itemName ?? "";
    }

    /// <summary>
    /// Exact, case-sensitive lookup in the normalised component set.
    /// </summary>
    public bool Has( string component ) => Components.Contains( component );
}

/// <summary>
/// What the classifier decided.  Either one of the actions with the facts
/// the body needs to act, or a refusal with the reason to say in chat.
/// <see cref="Right"/> is the privilege a pointed STRUCTURE asks for (ship,
/// bed, chest); None means no privilege was asked.  The classifier never
/// grants anything, it names what is asked.
/// </summary>
public readonly struct PointDecision
{
    public PointAction Action { get; }

    /// <summary>The privilege the outcome asks for when it points at a
    /// structure: None when it asks for none (resources, creatures, world
    /// points, refusals).</summary>
    public PointRight Right { get; }

    /// <summary>Item prefab name for <see cref="PointAction.Gather"/>
    /// ("Resin", "Wood", "Stone"...); empty for every other action.</summary>
    public string Resource { get; }

    /// <summary>Key of the sentence shown on acceptance
    /// - e.g. "pointcmd.do.mine".  Empty if none.</summary>
    public string LabelKey { get; }
    /// <summary>One {0} argument for that key, empty if
    /// the key takes none.</summary>
    public string LabelArg { get; }

    /// <summary>Key of the sentence to speak on refusal;
    /// empty when the decision is an action.</summary>
    public string RefusalKey { get; }
    /// <summary>Argument for the refusal (the prefab name);
    /// empty when there is none.</summary>
    public string RefusalArg { get; }

    /// <summary>No refusal and a real action.</summary>
    public bool Accepted
        => RefusalKey.Length == 0 && Action != PointAction.None;

    /// <summary>
    /// Nulls are turned into "" so that Accepted and ToString can read Length without a null check.
    /// </summary>
    public PointDecision( PointAction action,
                          PointRight right,
                          string resource,
                          string labelKey,
                          string labelArg,
                          string refusalKey,
                          string refusalArg )
    {
        Action = action;
        Right = right;
        Resource = resource ?? "";
        LabelKey = labelKey ?? "";
        LabelArg = labelArg ?? "";
        RefusalKey = refusalKey ?? "";
        RefusalArg = refusalArg ?? "";
    }

    /// <summary>
    /// Refusal fields stay empty, so the decision counts as accepted whenever the action is not
    /// None.
    /// </summary>
    public static PointDecision Do( PointAction action,
                                    string labelKey,
                                    string labelArg = "",
                                    string resource = "",
                                    PointRight right = PointRight.None )
        => new PointDecision( action, right, resource, labelKey, labelArg, "", "" );

    /// <summary>
    /// The action is kept only as context for the refusal. A non-empty key still makes Accepted
    /// false, and Resource is always empty.
    /// </summary>
    public static PointDecision Refuse( string key,
                                        string arg = "",
                                        PointAction context = PointAction.None,
                                        PointRight right = PointRight.None )
        => new PointDecision( context, right, "", "", "", key, arg );

    /// <summary>
    /// For example, a gather of Wood prints "Gather(Wood)", boarding prints
    /// "BoardShip[ShipPassenger]", and a boss refusal prints "refused:pointcmd.refuse.boss".
    /// </summary>
    public override string ToString()
        => Accepted
            ? Action + ( Resource.Length > 0 ? "(" + Resource + ")" : "" )
              + ( Right != PointRight.None ? "[" + Right + "]" : "" )
            : "refused:" + RefusalKey;
}

/// <summary>The classifier and its name tables.</summary>
public static class PointCommandRules
{
    public const bool DefaultEnabled = true;
    /// <summary>
    /// ClampMaxDistance keeps requests between 5 m and 120 m and uses 60 m when the value is not
    /// finite.
    /// </summary>
    public const float DefaultMaxDistanceMeters = 60f;
    public const float MinMaxDistanceMeters = 5f;
    public const float MaxMaxDistanceMeters = 120f;

    /// <summary>How long the modifier must be held to ask the question.</summary>
    public const float LongPressSeconds = 0.6f;

    public const int GatherAmount = 20;

    /// <summary>One-word recall: "Come here" acts only if the companion is
    /// within this.</summary>
    public const float RecallMaxMeters = 70f;

    public const double AttackLeaseSeconds = 60.0;

    public const float CommandDistanceMeters = 3f;

    // ---------------------------------------------------------------
    // Name tables
    // ---------------------------------------------------------------

    private static readonly string[] FirePlaceNames =
    {
        "fire_pit", "hearth", "bonfire", "brazier", "campfire"
    };

    /// <summary>
    /// These names are subtracted from fireplace matching, so a prefab containing both "fire_pit"
    /// and "torch" is treated as a torch.
    /// </summary>
    private static readonly string[] TorchLikeNames =
    {
        "torch", "candle", "lantern", "jacko", "sconce"
    };

    /// <summary>Terrain sentinels: the prefab names the terrain/heightmap
    /// colliders carry.</summary>
    private static readonly string[] GroundNames = { "heightmap", "terrain" };

    /// <summary>Floor-like building pieces: a point on one means the surface
    /// beneath it.  Walls, beams and workbenches stay "an object".</summary>
    private static readonly string[] WalkablePieceNames =
    {
        "floor", "stair", "platform", "bridge"
    };

    /// <summary>
    /// Matching is by lower-case substring, so any prefab containing "raft" or "karve" counts as a
    /// ship even without a Ship component.
    /// </summary>
    private static readonly string[] ShipNames =
    {
        "karve", "raft", "vikingship", "longship", "cargoship"
    };

    /// <summary>
    /// The entry "tree" matches any prefab containing that word. Classify therefore uses this list
    /// only for Destructible hits that are not building pieces.
    /// </summary>
    private static readonly string[] TreeNames =
    {
        "oak", "birch", "beech", "pine_tree", "firtree", "fir_tree",
        "swamptree", "yggashoot", "ashlandstree", "yggdrasil", "_log", "tree"
    };

    // ---------------------------------------------------------------
    // Pure name facts
    // ---------------------------------------------------------------

    /// <summary>Strip the "(Clone)" Unity appends to every instantiated
    /// prefab, and trim.</summary>
    public static string CleanName( string name )
    {
        // Null or empty input gives "", so Prefab is never null.
        if ( string.IsNullOrEmpty( name ) )
            return "";
        // Trimming first means a trailing space cannot hide the suffix.
        string n = name.Trim();
        const string clone = "(Clone)";
        // Repeated suffixes are all removed: "Oak (Clone)(Clone) " becomes "Oak".
        while ( n.EndsWith( clone, StringComparison.Ordinal ) )
            n = n.Substring( 0, n.Length - clone.Length ).TrimEnd();
        return n;
    }

    /// <summary>The request is clamped into the companion's reach.  NaN or
    /// infinity get the default.</summary>
    public static float ClampMaxDistance( float value )
    {
        // Infinity gets the 60 m default, not the 120 m ceiling.
        if ( float.IsNaN( value ) || float.IsInfinity( value ) )
            return DefaultMaxDistanceMeters;
        // Examples: 200 becomes 120, 2 becomes 5, and 45 stays 45.
        return Math.Max( MinMaxDistanceMeters, Math.Min( MaxMaxDistanceMeters, value ) );
    }

    /// <summary>
    /// Only the name is lower-cased, so every table entry must already be lower-case. The test is a
    /// plain substring match.
    /// </summary>
    private static bool Lower( string name, params string[] parts )
    {
        string n = name.ToLowerInvariant();
        foreach ( string p in parts )
            if ( n.Contains( p ) )
                return true;
        return false;
    }

    public static bool IsCampfireLike( string prefab )
        => Lower( prefab, FirePlaceNames ) && ! Lower( prefab, TorchLikeNames );

    public static bool IsTorchLike( string prefab )
        => Lower( prefab, TorchLikeNames );

    public static bool IsShipPrefab( string prefab )
        => Lower( prefab, ShipNames );

    public static bool IsTreePrefab( string prefab )
        => Lower( prefab, TreeNames );

    /// <summary>Which item a mining point yields.  Anything unrecognized
    /// falls back to Stone.</summary>
    public static string OreResource( string prefab )
    {
        // Order matters. "scrap" and "mudpile" are tested before "iron" so that an iron scrap pile
        // yields IronScrap rather than IronOre.
        string n = prefab.ToLowerInvariant();
        if ( n.Contains( "copper" ) )
            return "CopperOre";
        if ( n.Contains( "silver" ) )
            return "SilverOre";
        if ( n.Contains( "obsidian" ) )
            return "Obsidian";
        if ( n.Contains( "mudpile" ) || n.Contains( "scrap" ) )
            return "IronScrap";
        if ( n.Contains( "iron" ) )
            return "IronOre";
        if ( n.Contains( "meteorite" ) || n.Contains( "flametal" ) )
            return "FlametalOreNew";
        if ( n.Contains( "coal" ) )
            return "Coal";
        // "tin" as a whole word (underscore DELIMITED).
        foreach ( string part in n.Split( '_', '-', ' ' ) )
            if ( part == "tin" )
                return "TinOre";
        return "Stone";
    }

    // ---------------------------------------------------------------
    // The classifier (F6-PCM-Semantics)
    // ---------------------------------------------------------------

    /// <summary>The outcomes of a pointed hit, in a fixed priority order.</summary>
    public static PointDecision Classify( PointHit hit )
    {
        // A missing hit is refused, never thrown on.
        if ( hit == null )
            return PointDecision.Refuse( "pointcmd.refuse.nothing" );

        string prefab = hit.Prefab;

        // 1+3. NPC or character: the creature policy matrix.
        if ( hit.Has( "Character" ) || hit.Has( "Humanoid" )
             || hit.Has( "Player" ) || hit.IsPlayer || hit.IsCompanion )
        {
            // Within this branch the order is: self, dead, friendly, boss, harmless. A dead tamed
            // animal is therefore reported as dead, not friendly.
            if ( hit.IsPlayer || hit.IsCompanion )
                return PointDecision.Refuse( "pointcmd.refuse.self", prefab );
            if ( hit.Dead )
                return PointDecision.Refuse( "pointcmd.refuse.dead_target",
                                             prefab,
                                             PointAction.Attack );
            // Each refusal carries Attack as its context, so the body knows which action was
            // declined.
            if ( hit.Tamed || IsFriendlyFaction( hit.Faction ) )
                return PointDecision.Refuse( "pointcmd.refuse.friendly",
                                             prefab,
                                             PointAction.Attack );
            if ( hit.Boss
                 || string.Equals( hit.Faction, "Boss", StringComparison.Ordinal ) )
                return PointDecision.Refuse( "pointcmd.refuse.boss",
                                             prefab,
                                             PointAction.Attack );
            // Passive creatures that are also harmless by name or faction are
            // not attacked.
            if ( hit.Passive && IsHarmless( prefab, hit.Faction ) )
                return PointDecision.Refuse( "pointcmd.refuse.harmless",
                                             prefab,
                                             PointAction.Attack );
            // The label changes with Passive ("hunt" or "attack"), but the action is Attack either
            // way.
            return PointDecision.Do( PointAction.Attack,
                                     hit.Passive
                                         ? "pointcmd.do.hunt"
                                         : "pointcmd.do.attack",
                                     prefab );
        }

        // Anything under someone else's ward is off limits.
        if ( hit.InForeignWard )
            return PointDecision.Refuse( "pointcmd.refuse.ward", prefab );

        // 11. Dropped item (before the world branches: a pile is not a rock).
        if ( hit.Has( "ItemDrop" ) || hit.ItemName.Length > 0 )
        {
            // The display name is preferred over the prefab for the spoken argument.
            string dropName = hit.ItemName.Length > 0 ? hit.ItemName : prefab;
            return PointDecision.Do( PointAction.CollectDrop,
                                     "pointcmd.do.collect", dropName );
        }

        // 7. Grave.
        if ( hit.Has( "TombStone" ) )
            return PointDecision.Do( PointAction.CollectTombstone,
                                     "pointcmd.do.tomb" );

        // 2. Ship (Karve, Knarr, Raft).
        if ( hit.Has( "Ship" ) || IsShipPrefab( prefab ) )
            return PointDecision.Do( PointAction.BoardShip, "pointcmd.do.ship",
                                     "", "", PointRight.ShipPassenger );

        // 6. Door or window.
        if ( hit.Has( "Door" ) )
        {
            // A door whose prefab contains "window" is refused, with OpenDoor as context.
            if ( prefab.ToLowerInvariant().Contains( "window" ) )
                return PointDecision.Refuse( "pointcmd.refuse.window",
                                             prefab, PointAction.OpenDoor );
            return PointDecision.Do( PointAction.OpenDoor, "pointcmd.do.door" );
        }

        // 8. Bed.
        if ( hit.Has( "Bed" ) )
            return PointDecision.Do( PointAction.GoToBed, "pointcmd.do.bed",
                                     "", "", PointRight.BedFeature );

        // Chest or any other container: deposit.
        if ( hit.Has( "Container" ) )
            return PointDecision.Do( PointAction.DepositInChest, "pointcmd.do.chest",
                                     "", "", PointRight.ChestDeposit );

        // Workbench and forge.
        if ( hit.Has( "CraftingStation") )
            return PointDecision.Do( PointAction.UseStation,
                                     "pointcmd.do.station" );

        // 9. Portal.
        if ( hit.Has( "TeleportWorld" ) )
            return PointDecision.Do( PointAction.FollowPortal, "pointcmd.do.portal",
                                     "", "", PointRight.None );

        // Fireplace: only a lit campfire-like one is a place to sit; a torch
        // or anything else that is not campfire-like is refused.
        if ( hit.Has( "Fireplace" ) )
        {
            // A torch-like or unrecognised fire is refused before the lit check, so an unlit torch
            // gets not_fire rather than fire_out.
            if ( IsTorchLike( prefab ) || ! IsCampfireLike( prefab ) )
                return PointDecision.Refuse( "pointcmd.refuse.not_fire", prefab,
                                             PointAction.SitAtFire );

            if ( ! hit.Burning )
                return PointDecision.Refuse(
                    "pointcmd.refuse.fire_out", prefab,
                    PointAction.SitAtFire );

            return PointDecision.Do( PointAction.SitAtFire, "pointcmd.do.sit" );
        }

        // 9 (resource). World resource with a known item.  Checked BEFORE
        // the Destructible branch and AFTER the static objects.
        if ( hit.Has( "Pickable" ) )
        {
            // No item named: nothing to gather.
            if ( hit.PickableItem.Length == 0 )
                return PointDecision.Refuse( "pointcmd.refuse.unknown",
                                             prefab );
            // The item name serves both as the label argument and as the resource to gather.
            return PointDecision.Do( PointAction.Gather, "pointcmd.do.pick",
                                     hit.PickableItem, hit.PickableItem );
        }

        // 10. Trees BEFORE the mining tables: a tree must be chopped, not
        //   refused as a rock with an unknown resource.
        if ( hit.Has( "TreeBase" ) || hit.Has( "TreeLog" ) )
        {
            // A stub or stump of a tree is refused instead of chopped.
            if ( prefab.ToLowerInvariant().Contains( "stub" )
                 || prefab.ToLowerInvariant().Contains( "stump" ) )
                return PointDecision.Refuse( "pointcmd.refuse.stub", prefab,
                                             PointAction.Gather );
            return ChopDecision( prefab );
        }

        // 12. World mining.
        if ( hit.Has( "MineRock" ) || hit.Has( "MineRock5" ) )
        {
            // A mining rock whose name contains "leviathan" is refused as unknown rather than
            // mined.
            if ( Lower( prefab, "leviathan" ) )
                return PointDecision.Refuse( "pointcmd.refuse.unknown",
                                             prefab );
            // Unrecognised rocks yield Stone, so every MineRock hit that reaches here is accepted.
            string item = OreResource( prefab );
            return PointDecision.Do( PointAction.Gather,
                                     "pointcmd.do.mine", item, item );
        }

        // This catch-all for trees runs after mining, so a MineRock always wins. Building pieces
        // are excluded so that a built object with "tree" in its name is never chopped.
        if ( hit.Has( "Destructible" ) && IsTreePrefab( prefab )
             && ! hit.Has( "Piece" ) )
        {
            if ( prefab.ToLowerInvariant().Contains( "stub" )
                 || prefab.ToLowerInvariant().Contains( "stump" ) )
                return PointDecision.Refuse( "pointcmd.refuse.stub", prefab,
                                             PointAction.Gather );
            return ChopDecision( prefab );
        }

        // 13. Terrain / ground / floor.
        if ( hit.Terrain )
            return PointDecision.Do( PointAction.StayAtPoint,
                                     "pointcmd.do.point" );

        // A walkable building piece is a surface to stand on too.
        if ( hit.Has( "Piece" ) && Lower( prefab, WalkablePieceNames ) )
            return PointDecision.Do( PointAction.StayAtPoint,
                                     "pointcmd.do.point" );

        // An empty prefab is spoken as "?" so the refusal sentence always has an argument.
        string left = prefab.Length == 0 ? "?" : prefab;
        return PointDecision.Refuse( "pointcmd.refuse.unknown", left );
    }

    /// <summary>
    /// The resource is always Wood. A known species gets chop_species with the raw prefab as
    /// argument; otherwise chop is used with no argument.
    /// </summary>
    private static PointDecision ChopDecision( string prefab )
    {
        // A named species keeps the prefab as the label argument.
        if ( PointCommandSpecies.Name( prefab, russian: true ).Length != 0 )
            return PointDecision.Do( PointAction.Gather,
                                     "pointcmd.do.chop_species", prefab, "Wood" );

        return PointDecision.Do( PointAction.Gather, "pointcmd.do.chop",
                                 "", "Wood" );
    }

    /// <summary>Animals and birds that count as harmless, by faction or by
    /// prefab name.</summary>
    public static bool IsHarmless( string prefab, string faction )
    {
        // The faction test is exact and case-sensitive. Name parts are loose substrings of the
        // lower-cased prefab.
        return string.Equals( faction, "AnimalsVeg", StringComparison.Ordinal )
               || Lower( prefab, "hare", "chicken", "rooster", "fish",
                         "bird", "crow", "seagull", "butterfly", "bat",
                         "deathsquito" );
    }

    /// <summary>True when the name says "the ground / the terrain".</summary>
    public static bool IsGroundName( string name )
        => Lower( name, GroundNames );

    /// <summary>Friendly factions: players, player-spawned and the training
    /// dummy.</summary>
    public static bool IsFriendlyFaction( string faction )
    {
        // Exact, case-sensitive faction names. An empty faction is never friendly.
        return string.Equals( faction, "Players", StringComparison.Ordinal )
               || string.Equals( faction, "PlayerSpawned", StringComparison.Ordinal )
               || string.Equals( faction, "TrainingDummy", StringComparison.Ordinal );
    }
}

// The game's world, set in code as the game would load it from its assets: items (ObjectDB), prefabs
// (ZNetScene), recipes, pieces, creatures, the ground and the sea, the start's base and the local player.
using System;
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

namespace Altarex.Valheim.LivingCompanion.Example
{
    /// <summary>
    /// Shared static state ties the parts together: Register fills prefabs, scene and workbench and
    /// puts items and recipes into ObjectDB.instance, and Populate and Built then look prefabs up
    /// by name, so Register has to run first.
    /// </summary>
    public static class World
    {
        // The land ends at this x; west of it lies the sea (its bed 6 m below the water's surface).
        public const float ShoreX = -30f;
        /// <summary>
        /// The parent of every prefab and piece table made here. Register sets it and deactivates
        /// it before anything else; until then it is null, and SetParent(null) would leave a prefab
        /// at the scene root, awake.
        /// </summary>
        static Transform prefabs;
        /// <summary>
        /// Every GameObject made by Prefab, in creation order. ScenePrefabs exposes this list.
        /// Register takes the three attack-weapon prefabs back out, and nothing in this file ever
        /// clears it, so a second Register call would add every prefab again.
        /// </summary>
        static readonly List<GameObject> scene = new List<GameObject>();
        /// <summary>
        /// Null until Register adds the CraftingStation to the workbench piece. Recipe and Piece
        /// copy whatever value it holds at the moment they run, so anything made before that point
        /// gets no station.
        /// </summary>
        static CraftingStation workbench;

        /// <summary>
        /// Looks the layer index up by name on every call; the names used in this file are the
        /// game's own layer names.
        /// </summary>
        static int Layer(string name) => LayerMask.NameToLayer(name);
        /// <summary>
        /// Works only for items Item has already put into ObjectDB, so every Drop, Cost and Recipe
        /// call has to come after the Item call for that name.
        /// </summary>
        static ItemDrop Drop(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
        /// <summary>
        /// Localization keys are stored without the leading '$' that the game's tokens carry, so
        /// "$item_wood" is added as "item_wood" with its display text.
        /// </summary>
        static void Word(string token, string text) => Localization.instance.AddWord(token.TrimStart('$'), text);

        // A networked prefab under the inactive parent, so it never wakes; its clones do.
        static GameObject Prefab(string name, string layer = "Default")
        {
            // Layer is set here so every collider placed on the object itself inherits it.
            var go = new GameObject(name) { layer = Layer(layer) };
            go.transform.SetParent(prefabs);
            // Every prefab gets a ZNetView, including ones that never spawn on their own, such as
            // the claw and fist weapons.
            go.AddComponent<ZNetView>();
            scene.Add(go);
            return go;
        }
        // A box of this size whose pivot (the object's origin) stands that far above its bottom.
        static BoxCollider Box(GameObject go, Vector3 size, string layer = null, float pivot = 0f)
        {
            // With no layer, the collider goes on the object itself and takes the object's layer.
            // With a layer, it goes on a child named "collider" on that layer.
            var host = go;
            if (layer != null) { host = new GameObject("collider") { layer = Layer(layer) }; host.transform.SetParent(go.transform, false); }
            var box = host.AddComponent<BoxCollider>();
            // The centre is shifted so the box's bottom sits at -pivot. For wood_pole, size.y 1
            // and pivot 0.5 give centre 0, so the box spans -0.5 to 0.5 around the origin. With
            // pivot 0, the bottom rests on the origin.
            box.size = size; box.center = new Vector3(0f, size.y / 2f - pivot, 0f);
            return box;
        }

        /// <summary>
        /// Builds a plain item prefab with one stack size and weight. The defaults here (no skill,
        /// unarmed animation, no durability, no repair) are what materials keep; Food and Gear
        /// change the shared data afterwards.
        /// </summary>
        static ItemDrop.ItemData.SharedData Item(string prefab, string token, string text, Type type, int stack, float weight)
        {
            var go = Prefab(prefab, "item");
            // The Rigidbody and the 0.4 × 0.3 × 0.4 box let a dropped item fall and rest on the
            // ground.
            go.AddComponent<Rigidbody>();
            Box(go, new Vector3(0.4f, 0.3f, 0.4f));
            var drop = go.AddComponent<ItemDrop>();
            // s is the shared data object itself, so the assignments here and by the callers
            // change the prefab directly.
            var s = drop.m_itemData.m_shared;
            s.m_name = token; s.m_itemType = type; s.m_maxStackSize = stack; s.m_weight = weight;
            s.m_skillType = Skills.SkillType.None; s.m_animationState = ItemDrop.ItemData.AnimationState.Unarmed;
            s.m_useDurability = false; s.m_canBeReparied = false;
            // The drop prefab points back at the item's own prefab, so dropping the item spawns
            // the same object.
            drop.m_itemData.m_dropPrefab = go;
            // The icon is a 1×1 sprite whose texture is named after the display text, so each item
            // has a sprite with a readable name.
            s.m_icons = new[] { Sprite.Create(new Texture2D(1, 1) { name = text }, new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
            Word(token, text);
            // Adding the item to ObjectDB's list is what the later Drop and GetItemPrefab lookups
            // in this file depend on.
            ObjectDB.instance.m_items.Add(go);
            return s;
        }
        /// <summary>
        /// Every food stacks to 20 and weighs 0.3. The mead and the fish change their stack size on
        /// the returned data.
        /// </summary>
        static ItemDrop.ItemData.SharedData Food(string prefab, string token, string text, float health, float stamina, float burn, float regen, Type type = Type.Consumable)
        {
            var s = Item(prefab, token, text, type, 20, 0.3f);
            s.m_food = health; s.m_foodStamina = stamina; s.m_foodBurnTime = burn; s.m_foodRegen = regen;
            return s;
        }
        // A tool or weapon: its damage, tier, skill, animation state, attack animation and durability.
        static ItemDrop.ItemData.SharedData Gear(string prefab, string token, string text, Type type, float weight, HitData.DamageTypes damage, int tier,
            Skills.SkillType skill, ItemDrop.ItemData.AnimationState state, string animation, float durability, float stamina = 6f)
        {
            // Gear always stacks to 1. Gear's other settings are written over the defaults that
            // Item set.
            var s = Item(prefab, token, text, type, 1, weight);
            s.m_damages = damage; s.m_toolTier = tier; s.m_skillType = skill; s.m_animationState = state;
            // Durability gained per level is half the base. For the stone axe, 50 becomes 25.
            s.m_maxDurability = durability; s.m_durabilityPerLevel = durability / 2f; s.m_useDurability = true; s.m_canBeReparied = true;
            s.m_attack.m_attackAnimation = animation; s.m_attack.m_attackStamina = stamina;
            s.m_durabilityDrain = type == Type.Torch ? 1f : 0f; // only a burning torch wears while held; tools and weapons wear by use
            // Every piece of gear starts as a 2 m horizontal swing. The bow and the rod are
            // switched to Projectile further down.
            s.m_attack.m_attackType = Attack.AttackType.Horizontal; s.m_attack.m_attackRange = 2f;
            return s;
        }
        /// <summary>
        /// The recipe is named "Recipe_" plus the item. Both its crafting and its repair station
        /// are the current workbench, so recipes must be made after the workbench exists.
        /// </summary>
        static Recipe Recipe(string item, int amount, params (string item, int amount)[] cost)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + item; r.m_item = Drop(item); r.m_amount = amount; r.m_craftingStation = workbench; r.m_repairStation = workbench;
            r.m_resources = Cost(cost);
            ObjectDB.instance.m_recipes.Add(r);
            return r;
        }
        /// <summary>
        /// Each upgrade level costs the same as the first craft, because amountPerLevel equals
        /// amount. Stone axe: 5 wood and 4 stone per level.
        /// </summary>
        static Piece.Requirement[] Cost((string item, int amount)[] cost) =>
            Array.ConvertAll(cost, c => new Piece.Requirement { m_resItem = Drop(c.item), m_amount = c.amount, m_amountPerLevel = c.amount });

        // A building piece: its cost, its health and material, a collider of its size on the piece layer,
        // its pivot that far above its bottom (the plug-in's catalogue of the game's pieces gives both).
        static GameObject Piece(string prefab, string token, string text, Vector3 size, params (string item, int amount)[] cost) => Piece(prefab, token, text, size, 0f, cost);
        /// <summary>
        /// Every building piece is a networked prefab on the "piece" layer with a Piece and a
        /// WearNTear. Its crafting station is the workbench value at call time.
        /// </summary>
        static GameObject Piece(string prefab, string token, string text, Vector3 size, float pivot, params (string item, int amount)[] cost)
        {
            var go = Prefab(prefab, "piece");
            Box(go, size, null, pivot);
            var piece = go.AddComponent<Piece>();
            piece.m_name = token; piece.m_resources = Cost(cost); piece.m_craftingStation = workbench;
            var wear = go.AddComponent<WearNTear>();
            // One Stone entry in the cost is enough to make a piece stone. The fire pit (5 stone,
            // 2 wood), smelter and kiln get Stone material and 1000 health; all others are wood
            // with 400.
            bool stone = Array.Exists(cost, c => c.item == "Stone");
            wear.m_materialType = stone ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood;
            wear.m_health = stone ? 1000f : 400f;
            Word(token, text);
            return go;
        }
        // A roof piece as the game shapes it: a thin plank sloping (rise per metre) down from its far
        // (-z) edge, or two down from its middle for the ridge cap, spanning the piece's size.
        static GameObject Roof(GameObject go, float slope, bool cap)
        {
            // The single box that Piece added is replaced by planks. Its size and centre are kept
            // to place them.
            var box = go.GetComponent<BoxCollider>(); Vector3 size = box.size, centre = box.center; UnityEngine.Object.DestroyImmediate(box);
            // A cap splits the depth into two halves. The angle comes from the rise per metre:
            // slope 0.5 gives about 26.6°, slope 1 gives 45°.
            float run = cap ? size.z / 2f : size.z, angle = Mathf.Atan(slope);
            // side starts at -1 for a cap, so the loop makes two planks, one per side. Otherwise
            // it starts at 1 and makes only one.
            for (int side = cap ? -1 : 1; side <= 1; side += 2)
            {
                var plank = new GameObject("collider") { layer = Layer("piece") };
                plank.transform.SetParent(go.transform, false);
                // A cap's two planks sit a quarter of the depth to either side of the centre. For
                // a 2 m top, that is ±0.5 m.
                plank.transform.localPosition = centre + new Vector3(0f, 0f, cap ? side * run / 2f : 0f);
                // Each plank is tilted about x by the slope angle. The sign of side mirrors the
                // two halves of a cap.
                plank.transform.localRotation = Quaternion.Euler(side * angle * Mathf.Rad2Deg, 0f, 0f);
                // The plank is as thick as the height left over after the rise, and as long as the
                // slope, both measured along the tilt. For wood_roof (height 1.25, run 2, slope
                // 0.5), the rise is 1, the thickness is 0.25/0.894 ≈ 0.28 and the length is
                // 2/0.894 ≈ 2.24. For wood_roof_45, the thickness is 0.25/0.707 ≈ 0.35 and the
                // length ≈ 2.83.
                plank.AddComponent<BoxCollider>().size = new Vector3(size.x, (size.y - run * slope) / Mathf.Cos(angle), run / Mathf.Cos(angle));
            }
            return go;
        }
        // A ground change a tool places (no collider, no cost).
        static GameObject TerrainPiece(string prefab, string token, string text, Action<TerrainOp.Settings> set)
        {
            // The piece_nonsolid layer and the lack of any Box call leave nothing solid. Only the
            // Piece and the TerrainOp remain.
            var go = Prefab(prefab, "piece_nonsolid");
            var piece = go.AddComponent<Piece>(); piece.m_name = token; piece.m_groundPiece = true;
            // The callback writes straight into the op's own settings object, so each ground piece
            // gets its own level, smooth or paint values.
            var op = go.AddComponent<TerrainOp>(); set(op.m_settings);
            Word(token, text);
            return go;
        }
        /// <summary>
        /// The table object is named after the tool plus "_pieces" and parented under the inactive
        /// container. It is not added to the scene list, so ScenePrefabs never includes it.
        /// </summary>
        static PieceTable Table(GameObject tool, Skills.SkillType skill, params GameObject[] pieces)
        {
            var t = new GameObject(tool.name + "_pieces").AddComponent<PieceTable>();
            t.transform.SetParent(prefabs); t.m_pieces.AddRange(pieces); t.m_skill = skill;
            return t;
        }
        static DropTable Drops(int min, int max, params (string item, int min, int max)[] items)
        {
            var t = new DropTable { m_dropMin = min, m_dropMax = max };
            // Every entry has weight 1, so each listed item is equally likely whenever one is
            // picked.
            foreach (var i in items) t.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(i.item), m_stackMin = i.min, m_stackMax = i.max, m_weight = 1f });
            return t;
        }

        // A body: rigidbody, capsule on the character layer, animator, eye, its Character kind, its mind and drops.
        static T Body<T>(string prefab, string token, string text, Character.Faction faction, float health) where T : Character
        {
            // Every creature and human shares this skeleton: networked transform and animation
            // sync, a Visual child carrying the Animator, and an EyePos child.
            var go = Prefab(prefab, "character");
            go.AddComponent<Rigidbody>();
            // A 1.8 m capsule centred at 0.9 puts its bottom on the object's origin, so a body
            // placed at ground height stands on the ground.
            var capsule = go.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0f, 0.9f, 0f); capsule.height = 1.8f; capsule.radius = 0.4f;
            go.AddComponent<ZSyncTransform>(); go.AddComponent<ZSyncAnimation>();
            var visual = new GameObject("Visual"); visual.transform.SetParent(go.transform); visual.AddComponent<Animator>(); visual.AddComponent<CharacterAnimEvent>();
            // The eye is 1.6 m up, near the top of the 1.8 m capsule.
            var eye = new GameObject("EyePos"); eye.transform.SetParent(go.transform); eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var body = go.AddComponent<T>();
            body.m_eye = eye.transform; body.m_name = token; body.m_faction = faction; body.m_health = health;
            // Only $-tokens get a localization entry. Human passes plain names such as "Bjorn",
            // which are shown as they are.
            if (token.StartsWith("$")) Word(token, text);
            return body;
        }
        static void Loot(Character body, params (string item, int min, int max, float chance)[] drops)
        {
            var cd = body.gameObject.AddComponent<CharacterDrop>();
            // Each drop is rolled on its own chance. In the deer's list, the trophy drops half the
            // time and the meat and hide always do.
            foreach (var d in drops) cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(d.item), m_amountMin = d.min, m_amountMax = d.max, m_chance = d.chance });
        }
        static Player Human(string prefab, string name)
        {
            // Humans are Player bodies in the Players faction with 25 health. The name is used
            // both as token and as text.
            var player = Body<Player>(prefab, name, name, Character.Faction.Players, 25f);
            var go = player.gameObject;
            go.AddComponent<VisEquipment>(); go.AddComponent<FootStep>(); go.AddComponent<PlayerController>();
            // The player's controller: the dodge roll, a root-motion clip whose DodgeMortal event ends the safe part.
            var roll = new AnimationClip { name = "dodge", length = 0.9f, hasRootCurves = true, averageSpeed = new Vector3(0f, 0f, 4f), events = new[] { new AnimationEvent { functionName = "DodgeMortal", time = 0.55f } } };
            var controller = new RuntimeAnimatorController { animationClips = new[] { roll } }; controller.StateTags["dodge"] = "dodge";
            controller.Parameters.Add(new AnimatorControllerParameter { name = "dodge", type = AnimatorControllerParameterType.Trigger });
            // The true argument lets the search find the Animator on the Visual child even though
            // the prefab sits under the inactive container.
            go.GetComponentInChildren<Animator>(true).runtimeAnimatorController = controller;
            // The human animator's parameters the plug-in looks for (lying in a bed, sitting).
            var animator = go.GetComponentInChildren<Animator>(true);
            animator.SetBool("attach_bed", false); animator.SetBool("attach_chair", false); animator.SetBool("emote_sit", false);
            // The trigger is set and then reset, so the prefab's Animator ends with emote_stop
            // unset.
            animator.SetTrigger("emote_stop"); animator.ResetTrigger("emote_stop");
            var skills = go.AddComponent<Skills>();
            // One skill definition per skill type, each rising in steps of 1. None and All are
            // skipped.
            foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
                if (type != Skills.SkillType.None && type != Skills.SkillType.All) skills.m_skills.Add(new Skills.SkillDef { m_skill = type, m_increseStep = 1f });
            return player;
        }

        /// <summary>
        /// Every damage type left unnamed is zero. Dmg(slash: 6f, chop: 15f) is the stone axe's
        /// slash 6 and chop 15.
        /// </summary>
        static HitData.DamageTypes Dmg(float blunt = 0f, float slash = 0f, float pierce = 0f, float chop = 0f, float pickaxe = 0f, float fire = 0f, float lightning = 0f) =>
            new HitData.DamageTypes { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_chop = chop, m_pickaxe = pickaxe, m_fire = fire, m_lightning = lightning };

        /// <summary>
        /// The prefab is looked up by name through ZNetScene, and the rotation falls back to
        /// identity.
        /// </summary>
        static GameObject Place(string prefab, Vector3 at, Quaternion? rotation = null) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, rotation ?? Quaternion.identity);

        // Builds the prefabs and registers them; call before the plug-in loads. Returns the player prefab.
        public static GameObject Register()
        {
            // This has to come first: every Prefab and Table call parents to this container, and
            // deactivating it keeps all the prefabs asleep.
            prefabs = new GameObject("Prefabs").transform; prefabs.gameObject.SetActive(false);
            // A shorthand for the one-handed animation state that most of the gear below shares.
            var A = ItemDrop.ItemData.AnimationState.OneHanded;

            // Materials.
            Item("Wood", "$item_wood", "Wood", Type.Material, 50, 2f);
            Item("Stone", "$item_stone", "Stone", Type.Material, 50, 2f);
            Item("Resin", "$item_resin", "Resin", Type.Material, 50, 0.3f);
            Item("CopperOre", "$item_copperore", "Copper ore", Type.Material, 30, 10f);
            Item("Copper", "$item_copper", "Copper", Type.Material, 30, 10f);
            Item("Coal", "$item_coal", "Coal", Type.Material, 50, 2f);
            Item("RawMeat", "$item_boar_meat", "Boar meat", Type.Material, 20, 1f);
            Item("CarrotSeeds", "$item_carrotseeds", "Carrot seeds", Type.Material, 100, 0.1f);
            Item("Coins", "$item_coins", "Coins", Type.Material, 999, 0.01f);
            Item("Feathers", "$item_feathers", "Feathers", Type.Material, 50, 0.1f);
            Item("ChickenEgg", "$item_chicken_egg", "Egg", Type.Material, 20, 1f);
            Item("LeatherScraps", "$item_leatherscraps", "Leather scraps", Type.Material, 50, 0.5f);
            Item("DeerHide", "$item_deerhide", "Deer hide", Type.Material, 50, 1f);
            Item("TrophyDeer", "$item_trophy_deer", "Deer trophy", Type.Trophy, 20, 2f);
            Item("MeadBaseHealthMinor", "$item_meadbasehealthminor", "Mead base: Minor healing", Type.Material, 1, 1f);
            // The bait's ammo type is its own token, and the fishing rod's m_ammoType below is set
            // to the same token, so the rod uses bait as ammo.
            Item("FishingBait", "$item_fishingbait", "Fishing bait", Type.AmmoNonEquipable, 100, 0.1f).m_ammoType = "$item_fishingbait";
            // More of the game's items no job here uses (the game holds hundreds): prefab=display name.
            foreach (string pair in ("Amber=Amber;AmberPearl=Amber pearl;Ruby=Ruby;SilverNecklace=Silver necklace;Chitin=Chitin;Guck=Guck;Bloodbag=Bloodbag;" +
                "Entrails=Entrails;BoneFragments=Bone fragments;Needle=Needle;WolfFang=Fang;WolfPelt=Wolf pelt;TrollHide=Troll hide;LoxPelt=Lox pelt;" +
                "FreezeGland=Freeze gland;DragonTear=Dragon tear;Tar=Tar;Obsidian=Obsidian;Barley=Barley;Flax=Flax;LinenThread=Linen thread;" +
                "BarleyFlour=Barley flour;ElderBark=Ancient bark;YggdrasilWood=Yggdrasil wood;AncientSeed=Ancient seed;WitheredBone=Withered bone;" +
                "HardAntler=Hard antler;QueenBee=Queen bee;SerpentScale=Serpent scale;Carapace=Carapace;Eitr=Refined eitr;BlackCore=Black core;" +
                "SoftTissue=Soft tissue;ScaleHide=Scale hide;GoblinTotem=Fuling totem;BlackMarble=Black marble;YmirRemains=Ymir flesh;Sap=Sap;" +
                "TrophyBoar=Boar trophy;TrophyNeck=Neck trophy;TrophyGreydwarf=Greydwarf trophy;TrophyGreydwarfBrute=Greydwarf brute trophy;" +
                "TrophyGreydwarfShaman=Greydwarf shaman trophy;TrophySkeleton=Skeleton trophy;TrophySkeletonPoison=Rancid remains trophy;" +
                "TrophyTroll=Troll trophy;TrophyDraugr=Draugr trophy;TrophyDraugrElite=Draugr elite trophy;TrophyBlob=Blob trophy;TrophyLeech=Leech trophy;" +
                "TrophySurtling=Surtling trophy;TrophyWraith=Wraith trophy;TrophyWolf=Wolf trophy;TrophyHatchling=Drake trophy;TrophyFenring=Fenring trophy;" +
                "TrophyUlv=Ulv trophy;TrophyCultist=Cultist trophy;TrophyLox=Lox trophy;TrophyDeathsquito=Deathsquito trophy;TrophyGrowth=Growth trophy;" +
                "TrophyGoblin=Fuling trophy;TrophyGoblinShaman=Fuling shaman trophy;TrophyGoblinBrute=Fuling berserker trophy;TrophySerpent=Serpent trophy;" +
                "TrophyAbomination=Abomination trophy;TrophyStoneGolem=Stone golem trophy;TrophyTick=Tick trophy;TrophySeeker=Seeker trophy;" +
                "TrophyGjall=Gjall trophy;TrophyHare=Misthare trophy").Split(';'))
            {
                // Each pair is split on '=', giving the prefab name and then the display name. A
                // name holding ';' or '=' would therefore break the list.
                string prefab = pair.Split('=')[0];
                bool trophy = prefab.StartsWith("Trophy");
                // Tokens are "$item_" plus the lowercased prefab name, so TrophyWolf gets
                // "$item_trophywolf". Trophies stack to 20 and materials to 50, and all weigh 1.
                Item(prefab, "$item_" + prefab.ToLowerInvariant(), pair.Split('=')[1], trophy ? Type.Trophy : Type.Material, trophy ? 20 : 50, 1f);
            }

            // Food.
            Food("Raspberry", "$item_raspberries", "Raspberries", 7f, 20f, 600f, 1f);
            // Food arguments are health, stamina, burn time and regen. The carrot gives 10 health
            // and 32 stamina for 900 s.
            Food("Carrot", "$item_carrot", "Carrot", 10f, 32f, 900f, 1f);
            Food("CookedMeat", "$item_boar_meat_cooked", "Cooked boar meat", 30f, 10f, 1200f, 2f);
            // The mead carries no food values. Its stack size is cut from Food's 20 to 10.
            Food("MeadHealthMinor", "$item_mead_hp_minor", "Minor healing mead", 0f, 0f, 0f, 0f).m_maxStackSize = 10;
            Food("Fish1", "$animal_fish1", "Perch", 0f, 0f, 0f, 0f, Type.Fish).m_maxStackSize = 1;

            // Tools and weapons.
            Gear("AxeStone", "$item_axe_stone", "Stone axe", Type.OneHandedWeapon, 2f, Dmg(slash: 6f, chop: 15f), 0, Skills.SkillType.Axes, A, "swing_axe", 50f);
            Gear("PickaxeAntler", "$item_pickaxe_antler", "Antler pickaxe", Type.TwoHandedWeapon, 2f, Dmg(pierce: 5f, pickaxe: 18f), 2, Skills.SkillType.Pickaxes,
                ItemDrop.ItemData.AnimationState.TwoHandedAxe, "swing_pickaxe", 100f, 8f);
            Gear("Club", "$item_club", "Club", Type.OneHandedWeapon, 2f, Dmg(blunt: 12f), 0, Skills.SkillType.Clubs, A, "swing_axe", 100f);
            Gear("KnifeButcher", "$item_knife_butcher", "Butcher knife", Type.OneHandedWeapon, 0.3f, Dmg(slash: 2f), 0, Skills.SkillType.Knives, A, "knife_stab", 100f, 4f);
            Gear("SwordBronze", "$item_sword_bronze", "Bronze sword", Type.OneHandedWeapon, 0.8f, Dmg(slash: 35f), 0, Skills.SkillType.Swords, A, "swing_longsword", 200f, 8f);
            Gear("Torch", "$item_torch", "Torch", Type.Torch, 1f, Dmg(blunt: 4f, fire: 4f), 0, Skills.SkillType.Clubs, ItemDrop.ItemData.AnimationState.Torch, "swing_axe", 20f);
            // The hammer, hoe and cultivator deal no damage (default leaves every type at zero).
            // Their build tables are attached once the pieces exist.
            var hammer = Gear("Hammer", "$item_hammer", "Hammer", Type.Tool, 2f, default, 0, Skills.SkillType.None, A, "swing_hammer", 100f);
            var hoe = Gear("Hoe", "$item_hoe", "Hoe", Type.Tool, 2f, default, 0, Skills.SkillType.None, A, "swing_hoe", 100f);
            var cultivator = Gear("Cultivator", "$item_cultivator", "Cultivator", Type.Tool, 2f, default, 0, Skills.SkillType.Farming, A, "swing_hoe", 100f);
            // The bow and the rod cost no stamina to use.
            var bow = Gear("Bow", "$item_bow", "Crude bow", Type.Bow, 1f, Dmg(pierce: 22f), 0, Skills.SkillType.Bows, ItemDrop.ItemData.AnimationState.Bow, "bow_fire", 100f, 0f);
            var arrow = Item("ArrowWood", "$item_arrow_wood", "Wood arrow", Type.Ammo, 100, 0.1f);
            var rod = Gear("FishingRod", "$item_fishingrod", "Fishing rod", Type.OneHandedWeapon, 1f, default, 0, Skills.SkillType.Fishing, ItemDrop.ItemData.AnimationState.FishingRod, "fishing", 100f, 0f);
            // The three building tools wear by 1 durability on each use.
            foreach (var h in new[] { hammer, hoe, cultivator }) h.m_useDurabilityDrain = 1f;
            // The rod's model in the hand, with the line's end at its tip.
            var rodModel = new GameObject("attach"); rodModel.transform.SetParent(Drop("FishingRod").transform, false); new GameObject("_RodTop").transform.SetParent(rodModel.transform, false); rodModel.transform.GetChild(0).localPosition = new Vector3(0.3f, 1.8f, 1.2f);

            // Flying things: the arrow and the fishing float's throw.
            var arrowProjectile = Prefab("bow_projectile", "Default").AddComponent<Projectile>();
            // The arrow falls at 5 and lives for 10 s.
            arrowProjectile.m_gravity = 5f; arrowProjectile.m_ttl = 10f;
            var floatObject = Prefab("fishingfloat", "Default");
            floatObject.AddComponent<Rigidbody>(); floatObject.AddComponent<FishingFloat>();
            var floatThrow = Prefab("fishingfloat_projectile", "Default").AddComponent<Projectile>();
            // When the thrown float hits something, it spawns the float prefab with its Rigidbody
            // and FishingFloat.
            floatThrow.m_spawnOnHit = floatObject; floatThrow.m_gravity = 5f;
            // The bow and the arrow share the "$ammo_arrows" ammo type. A 60 m/s draw-shot
            // replaces the 2 m swing that Gear gave the bow.
            bow.m_ammoType = "$ammo_arrows"; bow.m_attack.m_bowDraw = true; bow.m_attack.m_attackType = Attack.AttackType.Projectile; bow.m_attack.m_projectileVel = 60f;
            // The 30 m AI attack range is how far off a creature holding the bow may shoot.
            bow.m_aiAttackRange = 30f; bow.m_attack.m_attackProjectile = arrowProjectile.gameObject;
            arrow.m_ammoType = "$ammo_arrows"; arrow.m_damages = Dmg(pierce: 22f); arrow.m_attack.m_attackProjectile = arrowProjectile.gameObject;
            // The rod throws the float projectile at 20 m/s, using bait as ammo.
            rod.m_ammoType = "$item_fishingbait"; rod.m_attack.m_attackType = Attack.AttackType.Projectile; rod.m_attack.m_attackProjectile = floatThrow.gameObject;
            rod.m_attack.m_projectileVel = 20f;

            // The workbench first: pieces and recipes name it as their station.
            var bench = Piece("piece_workbench", "$piece_workbench", "Workbench", new Vector3(2f, 1f, 1f), ("Wood", 10));
            // The workbench needs neither a roof nor a fire to craft, and its build range is 20 m.
            workbench = bench.AddComponent<CraftingStation>(); workbench.m_name = "$piece_workbench"; workbench.m_craftRequireRoof = false; workbench.m_craftRequireFire = false; workbench.m_rangeBuild = 20f;
            // The bench needs no station to be built, since it is the first station.
            bench.GetComponent<Piece>().m_craftingStation = null;
            workbench.m_hasCraftTab = true;
            // A 5 × 2 chest holds ten stacks.
            var chest = Piece("piece_chest_wood", "$piece_chestwood", "Chest", new Vector3(1f, 0.75f, 1f), ("Wood", 10)).AddComponent<Container>();
            chest.m_name = "$piece_chestwood"; chest.m_width = 5; chest.m_height = 2;
            var bedPiece = Piece("bed", "$piece_bed", "Bed", new Vector3(2f, 1f, 1f), ("Wood", 8));
            bedPiece.AddComponent<Bed>(); bedPiece.GetComponent<Piece>().m_comfortGroup = global::Piece.ComfortGroup.Bed;
            // The spawn point sits 1 m above the bed's origin, on the mattress.
            var mattress = new GameObject("spawnpoint"); mattress.transform.SetParent(bedPiece.transform, false); mattress.transform.localPosition = Vector3.up;
            bedPiece.GetComponent<Bed>().m_spawnPoint = mattress.transform; // on the mattress, where a sleeper lies
            // The Stone in its cost makes the fire pit a 1000-health stone piece.
            var pit = Piece("fire_pit", "$piece_firepit", "Campfire", new Vector3(1f, 0.75f, 1f), ("Stone", 5), ("Wood", 2));
            // The fire pit needs no station and counts as a comfort source of 1 in the Fire group.
            pit.GetComponent<Piece>().m_craftingStation = null; pit.GetComponent<Piece>().m_comfort = 1; pit.GetComponent<Piece>().m_comfortGroup = global::Piece.ComfortGroup.Fire;
            // At 5000 s per unit, a full pit of 10 wood burns for 50,000 s. Populate fills it this
            // way.
            var fire = pit.AddComponent<Fireplace>(); fire.m_fuelItem = Drop("Wood"); fire.m_maxFuel = 10f; fire.m_secPerFuel = 5000f;
            // The flames child is the object the Fireplace switches with its burning state. The
            // burning area hangs on it.
            var flames = new GameObject("_enabled_high"); flames.transform.SetParent(pit.transform, false); fire.m_enabledObject = flames;
            // Within 1 m of the flames, a character can be burned as well as warmed.
            var burning = flames.AddComponent<EffectArea>(); burning.m_type = EffectArea.Type.Burning | EffectArea.Type.Heat | EffectArea.Type.Fire; burning.m_radius = 1f;
            // A 3 m trigger sphere on the character_trigger layer gives heat and fire without
            // burning.
            var heat = new GameObject("Heat") { layer = Layer("character_trigger") }; heat.transform.SetParent(pit.transform, false);
            heat.AddComponent<SphereCollider>().radius = 3f; heat.GetComponent<SphereCollider>().isTrigger = true; heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
            var torchPiece = Piece("piece_groundtorch_wood", "$piece_groundtorchwood", "Standing wood torch", new Vector3(0.75f, 2f, 0.75f), ("Wood", 2), ("Resin", 2));
            // The standing torch takes resin: up to 4 units, each lasting 20,000 s.
            var torchFire = torchPiece.AddComponent<Fireplace>(); torchFire.m_fuelItem = Drop("Resin"); torchFire.m_maxFuel = 4f; torchFire.m_secPerFuel = 20000f;
            // These wood pieces go into the hammer's table after the stations. Each pivot value
            // puts the piece's origin at its middle height, so a 2 m wall with pivot 1 spans ±1 m.
            var wood = new List<GameObject> {
                Piece("wood_floor", "$piece_woodfloor", "Wood floor 2x2", new Vector3(2f, 0.25f, 2f), ("Wood", 2)),
                Piece("wood_pole", "$piece_woodpole", "Wood pole", new Vector3(0.5f, 1f, 0.5f), 0.5f, ("Wood", 1)),
                Piece("wood_pole2", "$piece_woodpole2", "Wood pole 2m", new Vector3(0.5f, 2f, 0.5f), 1f, ("Wood", 2)),
                Piece("wood_beam", "$piece_woodbeam", "Wood beam 2m", new Vector3(2f, 0.5f, 0.5f), 0.25f, ("Wood", 2)),
                Piece("woodwall", "$piece_woodwall", "Wood wall", new Vector3(2f, 2f, 0.5f), 1f, ("Wood", 2)),
                Piece("wood_wall_half", "$piece_woodwallhalf", "Wood wall half", new Vector3(2f, 1f, 0.5f), 0.5f, ("Wood", 1)),
                Roof(Piece("wood_roof", "$piece_woodroof", "Wood roof 26", new Vector3(2f, 1.25f, 2f), ("Wood", 2)), 0.5f, false),
                Roof(Piece("wood_roof_top", "$piece_woodrooftop", "Wood roof top 26", new Vector3(2f, 0.75f, 2f), ("Wood", 2)), 0.5f, true),
                Roof(Piece("wood_roof_45", "$piece_woodroof45", "Wood roof 45", new Vector3(2f, 2.25f, 2f), 1f, ("Wood", 2)), 1f, false),
                Piece("wood_wall_roof_a", "$piece_woodwallroof", "Wood wall roof 26", new Vector3(2f, 1f, 0.5f), ("Wood", 2)),
                Piece("wood_wall_roof_top", "$piece_woodwallrooftop", "Wood wall roof top 26", new Vector3(2f, 1f, 0.5f), ("Wood", 2)),
                Piece("wood_stair", "$piece_woodstair", "Wood stair", new Vector3(2f, 1f, 2f), ("Wood", 2)),
                Piece("wood_fence", "$piece_woodfence", "Wood fence", new Vector3(2f, 2.25f, 0.5f), 0.25f, ("Wood", 1)),
            };
            // The door has the same size and pivot as a wall and gets a Door component.
            var door = Piece("wood_door", "$piece_wooddoor", "Wood door", new Vector3(2f, 2f, 0.5f), 1f, ("Wood", 4)); door.AddComponent<Door>(); wood.Add(door);

            // Stations.
            var smelterPiece = Piece("smelter", "$piece_smelter", "Smelter", new Vector3(2f, 2f, 2f), ("Stone", 20));
            // The smelter holds 10 ore and 20 coal, and uses 1 coal per copper every 5 s.
            var smelter = smelterPiece.AddComponent<Smelter>(); smelter.m_name = "$piece_smelter"; smelter.m_fuelItem = Drop("Coal");
            // The smelter's m_fuelPerProduct of 1 means each copper bar takes one unit of the coal
            // loaded as fuel.
            smelter.m_maxOre = 10; smelter.m_maxFuel = 20; smelter.m_fuelPerProduct = 1; smelter.m_secPerProduct = 5f;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") });
            var kilnPiece = Piece("charcoal_kiln", "$piece_charcoalkiln", "Charcoal kiln", new Vector3(2f, 2f, 2f), ("Stone", 20));
            // The kiln has no fuel at all: max fuel and fuel per product are both 0. It holds 25
            // wood and turns each into coal in 5 s.
            var kiln = kilnPiece.AddComponent<Smelter>(); kiln.m_name = "$piece_charcoalkiln"; kiln.m_maxOre = 25; kiln.m_maxFuel = 0; kiln.m_fuelPerProduct = 0; kiln.m_secPerProduct = 5f;
            kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("Wood"), m_to = Drop("Coal") });
            var rackPiece = Piece("piece_cookingstation", "$piece_cookingstation", "Cooking station", new Vector3(2f, 1f, 0.5f), ("Wood", 2));
            // Meat left on too long turns into coal.
            var rack = rackPiece.AddComponent<CookingStation>(); rack.m_overCookedItem = Drop("Coal");
            rack.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat"), m_cookTime = 25f });
            var slots = new List<Transform>();
            // There are two cooking slots, 0.8 m up, at x -0.5 and 0.5.
            for (int i = 0; i < 2; i++) { var slot = new GameObject("slot" + i); slot.transform.SetParent(rackPiece.transform); slot.transform.localPosition = new Vector3(i - 0.5f, 0.8f, 0f); slots.Add(slot.transform); }
            // The fire check point is the rack's own origin.
            rack.m_slots = slots.ToArray(); rack.m_fireCheckPoints = new[] { rackPiece.transform };
            var fermenterPiece = Piece("fermenter", "$piece_fermenter", "Fermenter", new Vector3(1.5f, 1.5f, 1.5f), ("Wood", 30));
            var fermenter = fermenterPiece.AddComponent<Fermenter>(); fermenter.m_fermentationDuration = 60f;
            // One mead base ferments in 60 s into 6 meads.
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop("MeadBaseHealthMinor"), m_to = Drop("MeadHealthMinor"), m_producedItems = 6 });
            var portal = Piece("portal_wood", "$piece_portal", "Portal", new Vector3(2f, 3f, 0.5f), ("Wood", 20));
            portal.AddComponent<TeleportWorld>();
            // The workbench leads the hammer's table, followed by the stations and the portal,
            // then the wood pieces.
            var hammerPieces = new List<GameObject> { bench, chest.gameObject, bedPiece, pit, torchPiece, smelterPiece, kilnPiece, rackPiece, fermenterPiece, portal };
            hammerPieces.AddRange(wood);
            hammer.m_buildPieces = Table(ObjectDB.instance.GetItemPrefab("Hammer"), Skills.SkillType.None, hammerPieces.ToArray());

            // The carrot: a plant grown from a sapling the cultivator places, picked when grown.
            var carrotPlant = Prefab("Pickable_Carrot", "Default_small");
            // The grown carrot is a pickable plant giving one carrot. It sits on Default_small
            // with a small box.
            Box(carrotPlant, new Vector3(0.4f, 0.5f, 0.4f));
            var carrotPick = carrotPlant.AddComponent<Pickable>(); carrotPick.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Carrot"); carrotPick.m_amount = 1;
            var sapling = Prefab("sapling_carrot", "piece_nonsolid");
            // The seedling can only be placed on cultivated ground and costs one carrot seed.
            var saplingPiece = sapling.AddComponent<Piece>(); saplingPiece.m_name = "$piece_sapling_carrot"; saplingPiece.m_cultivatedGroundOnly = true;
            saplingPiece.m_resources = Cost(new[] { ("CarrotSeeds", 1) });
            // It grows in 60 to 120 s into the Pickable_Carrot prefab.
            var plant = sapling.AddComponent<Plant>(); plant.m_growTime = 60f; plant.m_growTimeMax = 120f; plant.m_grownPrefabs = new[] { carrotPlant }; plant.m_needCultivatedGround = true;
            Word("$piece_sapling_carrot", "Carrot seedling");
            // The three ground pieces differ only in their settings: levelling within 2 m,
            // smoothing within 2 m, or painting cultivated soil within 2 m.
            var level = TerrainPiece("mud_road_v2", "$piece_levelground", "Level ground", s => { s.m_level = true; s.m_levelRadius = 2f; s.m_smooth = false; s.m_paintType = TerrainModifier.PaintType.Dirt; });
            var path = TerrainPiece("path_v2", "$piece_path", "Pathen", s => { s.m_smooth = true; s.m_smoothRadius = 2f; s.m_paintType = TerrainModifier.PaintType.Dirt; });
            var till = TerrainPiece("cultivate_v2", "$piece_cultivate", "Cultivate", s => { s.m_smooth = true; s.m_paintType = TerrainModifier.PaintType.Cultivate; s.m_paintRadius = 2f; });
            // The hoe only levels and lays paths. Tilling belongs to the cultivator.
            hoe.m_buildPieces = Table(ObjectDB.instance.GetItemPrefab("Hoe"), Skills.SkillType.None, level, path);
            // The cultivator's table carries the Farming skill and holds both tilling and the
            // seedling, so it can till ground and then plant in it.
            cultivator.m_buildPieces = Table(ObjectDB.instance.GetItemPrefab("Cultivator"), Skills.SkillType.Farming, till, sapling);

            // Recipes at the workbench.
            Recipe("AxeStone", 1, ("Wood", 5), ("Stone", 4));
            Recipe("Hammer", 1, ("Wood", 3), ("Stone", 2)).m_craftingStation = null; // the hammer is made in the hand, as in the game
            // The recipes made after the hammer keep the workbench station set by Recipe.
            Recipe("Club", 1, ("Wood", 6));
            // One craft yields 20 arrows for 8 wood.
            Recipe("ArrowWood", 20, ("Wood", 8));
            Recipe("Torch", 1, ("Wood", 1), ("Resin", 1));

            // Nature: a beech and its log, a copper rock, raspberry bushes.
            var log = Prefab("Beech_log", "Default");
            // The log is a 6 m long box, 0.6 m thick.
            Box(log, new Vector3(0.6f, 0.6f, 6f));
            // A log takes 60 damage and always yields exactly one drop of 10 wood.
            var treeLog = log.AddComponent<TreeLog>(); treeLog.m_health = 60f; treeLog.m_dropWhenDestroyed = Drops(1, 1, ("Wood", 10, 10));
            var beech = Prefab("Beech1", "Default");
            Box(beech, new Vector3(0.8f, 8f, 0.8f));
            // A beech takes 30 damage and leaves the log prefab behind; it also drops 1 to 2
            // resin.
            var tree = beech.AddComponent<TreeBase>(); tree.m_health = 30f; tree.m_logPrefab = log; tree.m_dropWhenDestroyed = Drops(1, 1, ("Resin", 1, 2));
            var rock = Prefab("rock4_copper", "static_solid");
            // The rock yields exactly two drops. With oneOfEach set, the two picks are meant to
            // cover both copper ore and stone, 1 to 2 of each.
            var mine = rock.AddComponent<MineRock5>(); mine.m_health = 30f; mine.m_minToolTier = 2; mine.m_dropItems = Drops(2, 2, ("CopperOre", 1, 2), ("Stone", 1, 2)); mine.m_dropItems.m_oneOfEach = true;
            for (int i = 0; i < 4; i++)
            {
                var part = new GameObject("area" + i) { layer = Layer("static_solid") }; part.transform.SetParent(rock.transform, false);
                // i % 2 picks the x side and i < 2 picks the z side. Areas 0 to 3 fall at (-,-),
                // (+,-), (-,+) and (+,+) by 0.75 m, so the four 1.5 m boxes make a 3 × 3 m rock.
                part.transform.localPosition = new Vector3(i % 2 == 0 ? -0.75f : 0.75f, 0f, i < 2 ? -0.75f : 0.75f);
                Box(part, new Vector3(1.5f, 2f, 1.5f));
            }
            var bush = Prefab("RaspberryBush", "Default_small");
            Box(bush, new Vector3(1f, 1f, 1f));
            // Each bush gives one raspberry and grows it back after 300 minutes.
            var berries = bush.AddComponent<Pickable>(); berries.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Raspberry"); berries.m_amount = 1; berries.m_respawnTimeMinutes = 300f;

            // Fish swim in the sea and bite the bait.
            var fish = ObjectDB.instance.GetItemPrefab("Fish1");
            // The Fish component sits on the item prefab itself, so every placed perch bites
            // fishing bait with certainty.
            var swimmer = fish.AddComponent<Fish>(); swimmer.m_baits.Add(new Fish.BaitSetting { m_bait = Drop("FishingBait"), m_chance = 1f });

            // Creatures.
            var boar = Body<Character>("Boar", "$enemy_boar", "Boar", Character.Faction.AnimalsVeg, 10f);
            // Boars eat raspberries and carrots. After a meal they count as fed for 600 s, and
            // they can breed.
            var boarAI = boar.gameObject.AddComponent<MonsterAI>(); boarAI.m_consumeItems.Add(Drop("Raspberry")); boarAI.m_consumeItems.Add(Drop("Carrot"));
            boar.gameObject.AddComponent<Tameable>().m_fedDuration = 600f; boar.gameObject.AddComponent<Procreation>();
            Loot(boar, ("RawMeat", 1, 2, 1f), ("LeatherScraps", 1, 2, 1f));
            var hen = Body<Character>("Hen", "$enemy_hen", "Hen", Character.Faction.AnimalsVeg, 5f);
            // Hens eat carrot seeds and are otherwise set up like the boar.
            var henAI = hen.gameObject.AddComponent<MonsterAI>(); henAI.m_consumeItems.Add(Drop("CarrotSeeds"));
            hen.gameObject.AddComponent<Tameable>().m_fedDuration = 600f; hen.gameObject.AddComponent<Procreation>();
            Loot(hen, ("RawMeat", 1, 1, 1f), ("Feathers", 1, 2, 1f));
            var deer = Body<Character>("Deer", "$enemy_deer", "Deer", Character.Faction.AnimalsVeg, 10f);
            // The deer has an AnimalAI instead of a MonsterAI and takes no food. It walks at 6 and
            // runs at 9.
            deer.gameObject.AddComponent<AnimalAI>(); deer.m_speed = 6f; deer.m_runSpeed = 9f;
            Loot(deer, ("RawMeat", 1, 2, 1f), ("DeerHide", 1, 1, 1f), ("TrophyDeer", 1, 1, 0.5f));
            var clawPrefab = Prefab("Greydwarf_attack", "item");
            // The claw is an ItemDrop made without Item, so it is not in ObjectDB and has no
            // localized name.
            var claw = clawPrefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            claw.m_name = "Greydwarf_attack"; claw.m_itemType = Type.OneHandedWeapon; claw.m_damages = Dmg(slash: 12f); claw.m_attack.m_attackAnimation = "attack"; claw.m_attack.m_attackRange = 2f;
            // Taken back out of the scene list, the claw is reached only as the greydwarf's
            // default item.
            scene.Remove(clawPrefab);
            // A player's bare fists, the weapon a human fights with when the hands are empty.
            var fistPrefab = Prefab("PlayerUnarmed", "item");
            var fists = fistPrefab.AddComponent<ItemDrop>().m_itemData;
            // Fists use the Unarmed skill. They deal 10 blunt with a punch costing 6 stamina.
            fists.m_shared.m_name = "Unarmed"; fists.m_shared.m_itemType = Type.OneHandedWeapon; fists.m_shared.m_skillType = Skills.SkillType.Unarmed;
            fists.m_shared.m_damages = Dmg(blunt: 10f); fists.m_shared.m_attack.m_attackAnimation = "punch"; fists.m_shared.m_attack.m_attackStamina = 6f;
            scene.Remove(fistPrefab);
            var greydwarf = Body<Humanoid>("Greydwarf", "$enemy_greydwarf", "Greydwarf", Character.Faction.ForestMonsters, 40f);
            // The greydwarf is a Humanoid, so it fights with its default items, here the claw.
            greydwarf.gameObject.AddComponent<MonsterAI>(); greydwarf.m_defaultItems = new[] { clawPrefab };
            Loot(greydwarf, ("Resin", 1, 2, 1f), ("Stone", 1, 1, 0.5f));
            var stompPrefab = Prefab("Eikthyr_stomp", "item");
            var stomp = stompPrefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            // The stomp deals 20 blunt plus 10 lightning, reaches 4 m and plays its own animation.
            stomp.m_name = "Eikthyr_stomp"; stomp.m_itemType = Type.OneHandedWeapon; stomp.m_damages = Dmg(blunt: 20f, lightning: 10f); stomp.m_attack.m_attackAnimation = "attack_stomp"; stomp.m_attack.m_attackRange = 4f;
            scene.Remove(stompPrefab);
            var eikthyr = Body<Humanoid>("Eikthyr", "$enemy_eikthyr", "Eikthyr", Character.Faction.Boss, 500f);
            // When killed, Eikthyr sets the global key "defeated_eikthyr".
            eikthyr.m_boss = true; eikthyr.m_defeatSetGlobalKey = "defeated_eikthyr"; eikthyr.m_defaultItems = new[] { stompPrefab };
            eikthyr.gameObject.AddComponent<MonsterAI>();
            var altar = Prefab("offeraltar_deer", "static_solid");
            Box(altar, new Vector3(2f, 1f, 2f));
            // Offering two deer trophies at the altar spawns Eikthyr.
            var bowl = altar.AddComponent<OfferingBowl>(); bowl.m_bossItem = Drop("TrophyDeer"); bowl.m_bossItems = 2; bowl.m_bossPrefab = eikthyr.gameObject;
            // The altar's display word is added under its own token.
            Word("$piece_offerbowl_eikthyr", "Mystical altar");

            // The trader and his wares.
            var haldor = Prefab("Haldor", "character");
            // The trader has a plain box and an Animator child, but no Character body.
            Box(haldor, new Vector3(0.8f, 1.8f, 0.8f));
            var look = new GameObject("Visual"); look.transform.SetParent(haldor.transform); look.AddComponent<Animator>();
            var trader = haldor.AddComponent<Trader>();
            // Each trade is a stack and its price in coins: 10 wood for 20, 20 bait for 35, 50
            // arrows for 50.
            trader.m_items.Add(new Trader.TradeItem { m_prefab = Drop("Wood"), m_stack = 10, m_price = 20 });
            trader.m_items.Add(new Trader.TradeItem { m_prefab = Drop("FishingBait"), m_stack = 20, m_price = 35 });
            trader.m_items.Add(new Trader.TradeItem { m_prefab = Drop("ArrowWood"), m_stack = 50, m_price = 50 });

            // The grave a dead body's items go into, the local player's kind and a second player.
            var grave = Prefab("Player_tombstone", "piece");
            Box(grave, new Vector3(0.6f, 1f, 0.3f));
            // The grave is a container, and its TombStone holds a dead body's items.
            grave.AddComponent<Container>().m_name = "$piece_tombstone"; grave.AddComponent<TombStone>();
            Word("$piece_tombstone", "Tombstone");
            // The prefab named "Player" is the one Register returns and Populate clones for the
            // local player.
            var player = Human("Player", "Human");
            player.m_tombstone = grave; player.m_unarmedWeapon = fists;
            // A second human prefab shares the same grave prefab and fists as the player.
            var bjorn = Human("Bjorn", "Bjorn"); bjorn.m_tombstone = grave; bjorn.m_unarmedWeapon = fists;
            return player.gameObject;
        }

        // The prefabs the scene knows (items, pieces, creatures, world objects).
        public static IEnumerable<GameObject> ScenePrefabs => scene;

        // The ground, the sea, the camera and what stands at start; returns the local player.
        public static Player Populate(GameObject playerPrefab)
        {
            // Populate runs after Register and needs WorldGenerator, ZoneSystem, ZDOMan and
            // ObjectDB already up. The shore line it sets here is the x used by every box below.
            WorldGenerator.instance.m_shoreX = ShoreX;
            var ground = new GameObject("Terrain") { layer = Layer("terrain") };
            // Both ground boxes are placed relative to this height, so their tops sit at ground
            // level and at the sea depth below it.
            ground.transform.position = new Vector3(0f, WorldGenerator.instance.m_groundHeight, 0f);
            ground.AddComponent<Heightmap>();
            // The land box is centred at x (2000 - 30)/2 = 985 with a width of 2030, so it spans x
            // -30 to 2000. It is 10 m thick below ground level and 4200 m deep in z.
            var land = ground.AddComponent<BoxCollider>(); land.center = new Vector3((2000f + ShoreX) / 2f, -5f, 0f); land.size = new Vector3(2000f - ShoreX, 10f, 4200f);
            // The seabed box spans x -300 to -30, width 300 + ShoreX = 270. Its top lies
            // m_seaDepth below ground level.
            var bed = ground.AddComponent<BoxCollider>(); bed.center = new Vector3((ShoreX - 300f) / 2f, -5f - WorldGenerator.instance.m_seaDepth, 0f); bed.size = new Vector3(300f + ShoreX, 10f, 4200f);
            float water = ZoneSystem.instance.m_waterLevel;
            var sea = new GameObject("Water") { layer = Layer("WaterVolume") };
            sea.transform.position = new Vector3((ShoreX - 300f) / 2f, water - 2f, 0f);
            // The water trigger covers the same x span as the seabed. It is 4 m deep, ending at
            // the surface height.
            var seaBox = sea.AddComponent<BoxCollider>(); seaBox.isTrigger = true; seaBox.size = new Vector3(300f + ShoreX, 4f, 4200f);
            sea.AddComponent<WaterVolume>().m_surfaceHeight = water;
            // Three perch float 1.5 m under the surface, 8 m out from the shore, at z -3, 0 and 3.
            for (int i = 0; i < 3; i++) Place("Fish1", new Vector3(ShoreX - 8f, water - 1.5f, i * 3f - 3f));

            // The tag is what makes this the scene's main camera.
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>(); cameraObject.AddComponent<GameCamera>();
            // The store screen, closed; it names the coin a trader takes.
            new GameObject("Store").AddComponent<StoreGui>().m_coinPrefab = Drop("Coins");

            float y = WorldGenerator.instance.m_groundHeight;
            // The player stands at the world origin on the ground.
            var local = UnityEngine.Object.Instantiate(playerPrefab, new Vector3(0f, y, 0f), Quaternion.identity).GetComponent<Player>();
            // The player ID is the session's own ID, under the name "Host".
            local.SetPlayerID(ZDOMan.GetSessionID(), "Host");
            // What the player has learnt: the hammer's pieces and the workbench's recipes.
            foreach (var piece in ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces) local.m_knownRecipes.Add(piece.GetComponent<Piece>().m_name);
            // Every recipe's item name is learnt, the hammer's included.
            foreach (var recipe in ObjectDB.instance.m_recipes) local.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            local.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "");
            local.GetInventory().AddItem("Raspberry", 5, 1, 0, 0L, "");
            local.GetInventory().AddItem("AxeStone", 1, 1, 0, 0L, "");

            // The base, built by the player a few metres to the right (trees spawned ahead stand over 10 m from it).
            var chest = Built("piece_chest_wood", new Vector3(12f, y, 2f), local).GetComponent<Container>().GetInventory();
            chest.AddItem("Wood", 30, 1, 0, 0L, ""); chest.AddItem("Stone", 20, 1, 0, 0L, ""); chest.AddItem("CookedMeat", 5, 1, 0, 0L, "");
            // Two separate calls add two axes, one to each slot, since an axe stacks to 1.
            chest.AddItem("AxeStone", 1, 1, 0, 0L, ""); chest.AddItem("AxeStone", 1, 1, 0, 0L, "");
            Built("piece_workbench", new Vector3(15f, y, 2f), local);
            var pit = Built("fire_pit", new Vector3(13.5f, y, 5.5f), local).GetComponent<Fireplace>();
            // Filling to m_maxFuel gives the pit 10 wood, which at 5000 s a unit burns about
            // 50,000 s.
            pit.SetFuel(pit.m_maxFuel);
            Built("bed", new Vector3(16f, y, 6f), local);
            // A roofed shed behind the start (walls, a ceiling of floor planks, an open doorway on its south
            // side), where a fermenter has the roof and cover the game asks of it.
            foreach (var (x, z, turn) in new[] { (-11.5f, -8f, 0f), (-9.5f, -8f, 0f), (-11.5f, -12f, 0f), (-12.5f, -11f, 90f), (-12.5f, -9f, 90f), (-8.5f, -11f, 90f), (-8.5f, -9f, 90f) })
                Built("woodwall", new Vector3(x, y + 1f, z), local, Quaternion.Euler(0f, turn, 0f));
            // The walls stand with pivot 1 at y + 1, so they reach from y to y + 2. The four 2 × 2
            // floors at y + 2 sit on them and cover x -12.5 to -8.5 and z -12 to -8. The row of
            // walls at z -12 has only the x -11.5 wall, so the gap at x -9.5 is the doorway.
            foreach (var (x, z) in new[] { (-11.5f, -11f), (-9.5f, -11f), (-11.5f, -9f), (-9.5f, -9f) })
                Built("wood_floor", new Vector3(x, y + 2f, z), local);

            // The boss's altar, far off, where the game's locations list has it.
            var altar = Place("offeraltar_deer", new Vector3(300f, y, 300f));
            // The altar's position is registered as a location instance under the prefab name
            // "Eikthyrnir", so searches of the zone system's locations find it there.
            ZoneSystem.instance.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_location = new ZoneLocation { m_prefabName = "Eikthyrnir" }, m_position = altar.transform.position });
            return local;
        }

        // A piece as the player builds it: placed, owned by its builder, at full health.
        public static GameObject Built(string prefab, Vector3 at, Player builder, Quaternion? rotation = null)
        {
            // Built works on any prefab in ZNetScene, piece or not.
            var go = Place(prefab, at, rotation);
            // The ?. skips objects without a Piece. Pieces record the builder's player ID as their
            // creator.
            go.GetComponent<Piece>()?.SetCreator(builder.GetPlayerID());
            // OnPlaced runs the WearNTear's placement step. Objects without one are placed as they
            // are.
            go.GetComponent<WearNTear>()?.OnPlaced();
            return go;
        }
    }
}

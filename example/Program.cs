// The start: does the host's part (the game's world, the loader) and no more, then loads the plug-in
// and reads lines from standard input:
//   frames N | key NAME | type TEXT | click LABEL | screen | look | a console command line (lc_spawn ...)
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The world: networking, items, the console and the screens the plug-in looks at.
            new ZDOMan();
            var world = new GameObject("World");
            world.AddComponent<ZNet>(); world.AddComponent<ObjectDB>(); world.AddComponent<ZoneSystem>(); world.AddComponent<EnvMan>();
            world.AddComponent<Game>(); world.AddComponent<Pathfinding>(); world.AddComponent<MessageHud>(); world.AddComponent<Chat>();
            world.AddComponent<Minimap>(); world.AddComponent<Menu>(); world.AddComponent<InventoryGui>(); world.AddComponent<TextInput>();
            world.AddComponent<Hud>(); world.AddComponent<GameCamera>(); world.AddComponent<Console>();

            // Prefabs live under an inactive parent, so they never wake; their clones do.
            var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
            foreach (var (prefab, name, type, stack, weight) in new[] {
                ("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f), ("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50, 2f),
                ("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f), ("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
                ("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f) })
            {
                var item = new GameObject(prefab); item.transform.SetParent(prefabs.transform);
                item.AddComponent<ZNetView>(); var drop = item.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = name; drop.m_itemData.m_shared.m_itemType = type;
                drop.m_itemData.m_shared.m_maxStackSize = stack; drop.m_itemData.m_shared.m_weight = weight; drop.m_itemData.m_dropPrefab = item;
                ObjectDB.instance.m_items.Add(item);
            }
            var playerPrefab = new GameObject("Player"); playerPrefab.transform.SetParent(prefabs.transform); playerPrefab.layer = LayerMask.NameToLayer("character");
            playerPrefab.AddComponent<ZNetView>(); playerPrefab.AddComponent<Rigidbody>(); playerPrefab.AddComponent<CapsuleCollider>();
            playerPrefab.AddComponent<ZSyncTransform>(); playerPrefab.AddComponent<ZSyncAnimation>(); playerPrefab.AddComponent<VisEquipment>(); playerPrefab.AddComponent<FootStep>();
            var visual = new GameObject("Visual"); visual.transform.SetParent(playerPrefab.transform); visual.AddComponent<Animator>(); visual.AddComponent<CharacterAnimEvent>();
            var eye = new GameObject("EyePos"); eye.transform.SetParent(playerPrefab.transform); eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            var player = playerPrefab.AddComponent<Player>(); player.m_eye = eye.transform; player.m_name = "Human";
            playerPrefab.AddComponent<PlayerController>();
            var skills = playerPrefab.AddComponent<Skills>();
            foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
                if (type != Skills.SkillType.None && type != Skills.SkillType.All) skills.m_skills.Add(new Skills.SkillDef { m_skill = type, m_increseStep = 1f });

            // The loader: finds the plug-in class by its BepInPlugin mark and adds it to a GameObject (Awake runs).
            var pluginType = Assembly.Load("LivingCompanion").GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            if (pluginType == null) System.Console.WriteLine("[Loader] no plug-in found in LivingCompanion.dll");
            else new GameObject("BepInEx_Manager").AddComponent(pluginType);

            // The scene: ZNetScene wakes with its prefabs (the plug-in's patch registers its own), then the local player.
            var sceneObject = new GameObject("_NetScene"); sceneObject.SetActive(false);
            sceneObject.AddComponent<ZNetScene>().m_prefabs.AddRange(ObjectDB.instance.m_items.Append(playerPrefab));
            sceneObject.SetActive(true);
            var local = UnityEngine.Object.Instantiate(playerPrefab, new Vector3(0f, 32f, 0f), Quaternion.identity).GetComponent<Player>();
            local.SetPlayerID(ZDOMan.GetSessionID(), "Host");
            Terminal.InitTerminal();
            StubHost.RunFrames(1);

            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                System.Console.WriteLine("> " + line);
                string word = line.Split(' ')[0], rest = line.Substring(word.Length).Trim();
                switch (word)
                {
                    case "frames": StubHost.RunFrames(int.TryParse(rest, out int n) ? n : 1); break;
                    case "key": foreach (var k in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)) StubHost.Press((KeyCode)Enum.Parse(typeof(KeyCode), k, true)); break;
                    case "hold": { var a = rest.Split(' '); int f = a.Length > 1 && int.TryParse(a[1], out int m) ? m : 1; StubHost.Hold((KeyCode)Enum.Parse(typeof(KeyCode), a[0], true), f); StubHost.RunFrames(f); break; }
                    case "drag": { var a = rest.Split(' ').Select(float.Parse).ToArray(); StubHost.Drag(new Vector2(a[0], a[1]), new Vector2(a[2], a[3])); StubHost.RunFrames(3); break; }
                    case "type": StubHost.Type(rest); break;
                    case "click": StubHost.Click(rest); break;
                    case "screen": System.Console.WriteLine(StubHost.PrintScreen()); break;
                    case "look": Look(local); break;
                    default: Console.instance.TryRunCommand(line); break;
                }
            }
        }

        // Turns the local player to the nearest other character and walks up to it, as a player would.
        static void Look(Player local)
        {
            var target = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => c != local)
                .OrderBy(c => Vector3.Distance(c.transform.position, local.transform.position)).FirstOrDefault();
            if (target == null) { System.Console.WriteLine("Nobody to look at."); return; }
            Vector3 to = target.transform.position - local.transform.position; to.y = 0f;
            local.transform.rotation = Quaternion.LookRotation(to.normalized);
            // The player comes close first, as the companion asks ("come close and press E").
            if (to.magnitude > 2f) local.transform.position += to.normalized * (to.magnitude - 2f);
            System.Console.WriteLine("You come close and look at " + target.m_name + ".");
        }
    }
}

// The start: does the host's part (the game's world, the loader) and no more, then loads the plug-in
// and reads lines from standard input:
//   frames N | key NAME | hold KEY N | type TEXT | click LABEL | screen | look [NAME] | spawn NAME [N] [tame] [TEXT]
//   | give NAME [N] | tp X Z | hit NAME N | as NAME | ping X Z | a console command line (lc_spawn ...)
//   | drag X1 Y1 X2 Y2 (the mouse, screen pixels from the top left); "key A B" presses keys together (a modifier with a key)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion.Example
{
    public static class Program
    {
        // A session is a run of the program: the world is made, the input's lines are carried out, and when the
        // input ends the application quits (every object is destroyed, as the engine does at quit).
        public static void Main(string[] args)
        {
            UnityEngine.Random.InitState(1); // each session rolls the same dice, so a job runs the same every time
            Run();
            StubHost.Quit();
        }

        static void Run()
        {
            // The world: networking, items, the console and the screens the plug-in looks at.
            new ZDOMan();
            var world = new GameObject("World");
            world.AddComponent<ZNet>(); world.AddComponent<ObjectDB>(); world.AddComponent<ZoneSystem>(); world.AddComponent<EnvMan>();
            world.AddComponent<Game>(); world.AddComponent<Pathfinding>(); world.AddComponent<MessageHud>(); world.AddComponent<Chat>();
            world.AddComponent<Minimap>(); world.AddComponent<Menu>(); world.AddComponent<InventoryGui>(); world.AddComponent<TextInput>();
            world.AddComponent<Hud>(); world.AddComponent<Console>(); world.AddComponent<MonoUpdaters>();
            var playerPrefab = World.Register();

            // The loader: finds the plug-in class by its BepInPlugin mark and adds it to a GameObject (Awake runs).
            var pluginType = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LivingCompanion.dll")).GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            if (pluginType == null) System.Console.WriteLine("[Loader] no plug-in found in LivingCompanion.dll");
            else new GameObject("BepInEx_Manager").AddComponent(pluginType);

            // The scene: ZNetScene wakes with its prefabs (the plug-in's patch registers its own), then the world and the local player.
            var sceneObject = new GameObject("_NetScene"); sceneObject.SetActive(false);
            sceneObject.AddComponent<ZNetScene>().m_prefabs.AddRange(World.ScenePrefabs);
            sceneObject.SetActive(true);
            var local = World.Populate(playerPrefab);
            Terminal.InitTerminal();
            StubHost.RunFrames(1);

            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                System.Console.WriteLine("> " + line);
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string word = words[0], rest = line.Substring(word.Length).Trim();
                int Number(int i, int otherwise) => words.Length > i && int.TryParse(words[i], out int n) ? n : otherwise;
                switch (word)
                {
                    case "frames": StubHost.RunFrames(Number(1, 1)); break;
                    case "key": foreach (var k in words.Skip(1)) StubHost.Press(Key(k)); break;
                    case "hold": Hold(Key(words.Length > 1 ? words[1] : ""), Number(2, 1)); break;
                    case "drag" when words.Length > 4: StubHost.Drag(new Vector2(float.Parse(words[1]), float.Parse(words[2])), new Vector2(float.Parse(words[3]), float.Parse(words[4]))); StubHost.RunFrames(3); break;
                    case "type": StubHost.Type(rest); break;
                    case "click": StubHost.Click(rest); break;
                    case "screen": System.Console.WriteLine(StubHost.PrintScreen()); break;
                    case "look": Look(local, rest); break;
                    case "spawn" when words.Length > 1: Spawn(local, words[1], Number(2, 1), words.Skip(words.Length > 2 && int.TryParse(words[2], out _) ? 3 : 2).ToArray()); break;
                    case "give" when words.Length > 1: Give(local, words[1], Number(2, 1)); break;
                    case "tp" when words.Length > 2: Teleport(local, words[1], words[2]); break;
                    case "hit" when words.Length > 2: Hit(local, words[1], Number(2, 0)); break;
                    case "as" when words.Length > 1: local = As(local, rest); break;
                    case "ping" when words.Length > 2: Ping(words[1], words[2]); break;
                    default: Console.instance.TryRunCommand(line); break;
                }
            }
        }

        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        // Holds a key for N frames, then lets it go: the release is seen on the next frame, so keys pressed
        // before it are pressed while the key is still down.
        static void Hold(KeyCode key, int frames)
        {
            StubHost.Hold(key);
            StubHost.RunFrames(Math.Max(1, frames));
            StubHost.Release(key);
        }

        // As the game's spawn command: N of a prefab a few metres ahead of the player, side by side
        // (items as single drops). "tame" tames a creature; other words are a portal's or sign's text.
        static void Spawn(Player local, string name, int count, string[] extra)
        {
            var prefab = ZNetScene.instance.GetPrefab(name) ?? ZNetScene.instance.m_prefabs.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
            if (prefab == null) { System.Console.WriteLine("Missing object " + name); return; }
            bool tame = extra.Contains("tame", StringComparer.OrdinalIgnoreCase);
            string text = string.Join(" ", extra.Where(w => !w.Equals("tame", StringComparison.OrdinalIgnoreCase)));
            Vector3 forward = local.transform.forward; forward.y = 0f; forward = forward.sqrMagnitude > 0f ? forward.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            for (int i = 0; i < count; i++)
            {
                Vector3 at = local.transform.position + forward * (prefab.GetComponent<ItemDrop>() != null ? 2f : 4f) + right * ((i - (count - 1) / 2f) * 1.5f);
                at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
                var go = prefab.GetComponent<Piece>() != null ? World.Built(prefab.name, at, local, Quaternion.LookRotation(-forward))
                    : UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-forward));
                var character = go.GetComponent<Character>();
                if (character != null && tame) character.SetTamed(true);
                if (go.GetComponent<Player>() is Player other && other != local) other.SetPlayerID(local.GetPlayerID() + 1 + Player.GetAllPlayers().Count, other.m_name);
                if (text.Length > 0) go.GetComponent<TeleportWorld>()?.SetText(text);
            }
            System.Console.WriteLine("Spawned " + count + " × " + prefab.name + (tame ? " (tame)" : "") + (text.Length > 0 ? " \"" + text + "\"" : ""));
        }

        static void Give(Player local, string name, int count)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name) ?? ObjectDB.instance.m_items.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
            if (prefab == null) { System.Console.WriteLine("No item " + name); return; }
            var added = local.GetInventory().AddItem(prefab.name, count, 1, 0, 0L, "");
            System.Console.WriteLine(added != null ? "Given " + count + " × " + prefab.name : "The pack has no room for " + prefab.name);
        }

        static void Teleport(Player local, string x, string z)
        {
            if (!float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float px)
                || !float.TryParse(z, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float pz))
            { System.Console.WriteLine("tp X Z: two numbers"); return; }
            local.transform.position = new Vector3(px, WorldGenerator.instance.GetHeight(px, pz), pz);
            System.Console.WriteLine("You are at " + px + " " + pz + (local.InWater() ? " in the water." : "."));
        }

        // The player pings the map at X Z (a middle click on the map), as the game sends it to the chat.
        static void Ping(string x, string z)
        {
            if (!float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float px)
                || !float.TryParse(z, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float pz))
            { System.Console.WriteLine("ping X Z: two numbers"); return; }
            Chat.instance.SendPing(new Vector3(px, WorldGenerator.instance.GetHeight(px, pz), pz));
            System.Console.WriteLine("You ping the map at " + px + " " + pz + ".");
        }

        // The nearest character of that name takes a blow of N damage, as an enemy's hit.
        static void Hit(Player local, string name, int damage)
        {
            var target = Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Named(c, name))
                .OrderBy(c => Vector3.Distance(c.transform.position, local.transform.position)).FirstOrDefault();
            if (target == null) { System.Console.WriteLine("Nobody named " + name + " is here."); return; }
            var hit = new HitData(damage) { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - local.transform.position).normalized, m_hitType = HitData.HitType.EnemyHit };
            target.Damage(hit);
            System.Console.WriteLine(Localization.instance.Localize(target.m_name) + " takes " + damage + " damage (health " + Mathf.Max(0f, target.IsDead() ? 0f : target.GetHealth()).ToString("0") + ").");
        }
        // "as NAME": another player in the world (a second player, Bjorn) becomes the local one, who looks,
        // moves and speaks from then on, as when that player sits at the keyboard.
        static Player As(Player local, string name)
        {
            var other = Player.GetAllPlayers().FirstOrDefault(p => string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
            if (other == null) { System.Console.WriteLine("No player named " + name + "."); return local; }
            Player.m_localPlayer = other;
            System.Console.WriteLine("You play as " + other.GetPlayerName() + ".");
            return other;
        }
        static bool Named(Character c, string name) =>
            string.Equals(Utils.GetPrefabName(c.gameObject), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Localization.instance.Localize(c.m_name), name, StringComparison.OrdinalIgnoreCase)
            || (c is Player p && string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));

        // Turns the local player to the nearest other character and walks up to it, as a player would;
        // "look NAME" to the nearest object of that prefab. The look pitches to the target too.
        static void Look(Player local, string name)
        {
            var target = name.Length == 0 ? UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => c != local).Select(c => c.gameObject)
                .OrderBy(c => Vector3.Distance(c.transform.position, local.transform.position)).FirstOrDefault()
                : UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.gameObject).Where(g => g != local.gameObject && string.Equals(Utils.GetPrefabName(g), name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => Vector3.Distance(c.transform.position, local.transform.position)).FirstOrDefault();
            if (target == null) { System.Console.WriteLine("Nobody to look at."); return; }
            Vector3 to = target.transform.position - local.transform.position; to.y = 0f;
            local.transform.rotation = Quaternion.LookRotation(to.normalized);
            // The player comes close first, as the companion asks ("come close and press E").
            if (to.magnitude > 2f) local.transform.position += to.normalized * (to.magnitude - 2f);
            var box = target.GetComponentInChildren<Collider>();
            local.SetLookDir((box != null ? box.bounds.center : target.transform.position + Vector3.up) - local.m_eye.position);
            System.Console.WriteLine("You come close and look at " + Localization.instance.Localize(target.GetComponent<Character>()?.m_name ?? target.GetComponent<Piece>()?.m_name ?? target.name) + ".");
        }
    }
}

// Host program (the mod loader's and the game's part): one game session around the plug-in, driven by typed lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace WhisperOfTheWorld.Host
{
    /// <summary>
    /// Builds the world, loads the plug-in as the loader does, plays the game's part frame by frame and
    /// executes the player's typed commands. Everything it shows goes to <see cref="System.Console.Out"/>.
    /// Sessions run one at a time; starting one ends the one before.
    /// </summary>
    public sealed class HostSession
    {
        /// <summary>Game and real seconds per frame.</summary>
        public const float FrameSeconds = 0.1f;
        private const float Near = 60f;

        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        private static readonly Regex RichText = new Regex(@"</?(color|b|i|size)(=[^>]*)?>");
        private static HostSession running;
        /// <summary>Seconds since the process started; sessions in one process share it, as time never runs back.</summary>
        private static double clock;

        private WorldFile world;
        private Component plugin;
        private string savePath;

        public bool IsRunning => running == this;

        public void Start(HostOptions options)
        {
            running?.Quit();
            ResetScene();
            world = WorldFile.Load(options.WorldPath);
            running = this;
            if (options.Name != null) world.Player.Name = options.Name;
            if (options.Id != 0) world.Player.Id = options.Id;

            string data = Path.GetFullPath(options.DataDir);
            Directory.CreateDirectory(data);
            Paths.ConfigPath = Path.Combine(data, "config");
            Paths.PluginPath = Path.GetFullPath(options.PluginDirectory);
            global::World.DataFolder = data;
            Application.isBatchMode = options.Server;

            // The game starts: its input, console, menus and HUD, then the loader loads the plug-ins.
            ZInput.Initialize();
            ZInput.UseKeyboard();
            var main = new GameObject("_GameMain");
            main.AddComponent<Game>();
            main.AddComponent<global::Console>();
            main.AddComponent<Menu>();
            main.AddComponent<TextInput>();
            if (!options.Server)
            {
                main.AddComponent<MessageHud>();
                main.AddComponent<Minimap>();
                main.AddComponent<InventoryGui>();
                GUIManager.CustomGUIFront = new GameObject("CustomGUIFront");
            }
            ZNetScene.SendAwake(main);
            LoadPlugin();

            // The game's databases wake, the items first; the helper library announces each.
            var items = new GameObject("_ObjectDB");
            var objectDb = items.AddComponent<ObjectDB>();
            var prefabs = new GameObject("_NetSceneRoot");
            var scene = prefabs.AddComponent<ZNetScene>();
            world.BuildPrefabs(objectDb, scene, Prefabs);
            ZNetScene.SendAwake(items);
            ItemManager.RaiseItemsRegistered();
            ZNetScene.SendAwake(prefabs);
            PrefabManager.RaisePrefabsRegistered();

            // The world starts (this host is its server) with its zones, clock and places.
            var state = LoadState();
            // A client's session id is its own; the world's clock and keys are the server's.
            bool client = options.Connect != null;
            var zn = ZNet.Start(new global::World(world.Name), world.Uid, !client, options.Server,
                options.Server ? 1L : client ? System.Random.Shared.NextInt64(2, long.MaxValue) : world.Player.Id);
            zn.SetNetTime(state?.Time ?? (world.StartDay + world.StartHour / 24.0) * world.DayLengthSeconds);
            var env = new GameObject("_Environment");
            env.AddComponent<EnvMan>().m_dayLengthSec = world.DayLengthSeconds;
            env.AddComponent<ZoneSystem>();
            var wild = env.AddComponent<SpawnSystem>();
            ZNetScene.SendAwake(env);
            if (!client) foreach (var key in state?.Keys ?? new List<string>()) ZoneSystem.instance.SetGlobalKey(key);
            world.BuildWorld(scene, wild);
            if (options.Server) zn.Listen(options.Port);
            if (client)
            {
                int colon = options.Connect.LastIndexOf(':');
                zn.Connect(options.Connect.Substring(0, Math.Max(0, colon)), int.Parse(options.Connect.Substring(colon + 1)), world.Player.Id, world.Player.Name);
            }
            Say($"World '{world.Name}' (uid {world.Uid}). {Clock()}");

            if (!options.Server)
            {
                var p = state?.Player;
                var player = Player.Spawn(world.Player.Name, world.Player.Id, p != null ? new Vector3(p.X, p.Y, p.Z) : world.StartPosition);
                if (p != null) p.Restore(player);
                else world.Equip(player);
                Game.m_playerInitialSpawn?.Invoke();
                Say($"{player.GetPlayerName()} (id {player.GetPlayerID()}) wakes at {Where()}.");
            }
            Frame();
        }

        /// <summary>Runs one typed line; false once the game has closed.</summary>
        public bool Execute(string line)
        {
            if (!IsRunning) return false;
            string[] w = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            string rest = string.Join(" ", w.Skip(1));
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    case "wait": RunFrames(Number(w, 1, 1f)); Say(Clock()); break;
                    // Sleeps anywhere and at any hour; the game lets a player sleep only in a bed
                    // at night.
                    case "sleep": EnvMan.instance.SkipToMorning(); Frame(); Say("You sleep until morning. " + Clock()); break;
                    case "goto": Goto(Number(w, 1, 0f), Number(w, 2, 0f)); break;
                    case "enter": Enter(); break;
                    case "exit": Exit(); break;
                    case "kill": Kill(rest); break;
                    case "pickup": Pickup(w.ElementAtOrDefault(1), (int)Number(w, 2, 1f)); break;
                    case "craft": Craft(w.ElementAtOrDefault(1), (int)Number(w, 2, 1f)); break;
                    case "build": Build(rest); break;
                    case "open": Open(); break;
                    case "die": Die(w.ElementAtOrDefault(1)); break;
                    case "key": PressKeys(rest); break;
                    case "pad": PressPad(rest); break;
                    case "click": Click(rest); break;
                    case "screen": Screen(); break;
                    case "inv": Inventory(); break;
                    case "map": Map(); break;
                    case "save": ZNet.instance.Save(); Say("The world is saved."); break;
                    case "help": Say(Help); break;
                    case "quit": Quit(); return false;
                    default:
                        // Typed into the game console (F5).
                        if (global::Console.instance != null && global::Console.instance.TryRunCommand(line.Trim())) Frame();
                        else Say($"Unknown command '{w[0]}'. Type help.");
                        break;
                }
            }
            catch (HostError e)
            {
                Say(e.Message);
            }
            catch (Exception e)
            {
                // As in the game, a failing action is logged and play goes on.
                new ManualLogSource("Host").LogError($"'{line.Trim()}' failed: {e}");
            }
            return true;
        }

        /// <summary>
        /// Saves and closes as the game does: the character is saved and leaves the world, the world is saved and
        /// shut down, and at the main menu the game quits (every object gets OnApplicationQuit, then OnDestroy).
        /// </summary>
        public void Quit()
        {
            if (!IsRunning) return;
            SaveState();
            if (Player.m_localPlayer != null)
            {
                UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
                Player.m_localPlayer = null;
                Frame();
            }
            if (ZNet.instance != null)
            {
                ZNet.instance.Save();
                ZNet.instance.Shutdown();
                UnityEngine.Object.Destroy(ZNet.instance.gameObject);
                ZNet.instance = null;
                Frame();
            }
            Send("OnApplicationQuit");
            Send("OnDestroy");
            ResetScene();
            running = null;
            Say("The game has closed.");
        }

        /// <summary>Runs frames for the given game seconds.</summary>
        private void RunFrames(float seconds)
        {
            for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); i < n; i++) Frame();
        }

        /// <summary>One frame: time and the world clock advance, spawners act, the plug-in updates, keys are released.</summary>
        public void Frame()
        {
            // Every frame lasts exactly FrameSeconds of game and real time; in Unity the frame
            // length varies.
            clock += FrameSeconds;
            Time.time = Time.realtimeSinceStartup = (float)clock;
            ZNet.instance?.SetNetTime(ZNet.instance.GetTimeSeconds() + FrameSeconds);
            ZNet.instance?.UpdateNet();
            CreatureSpawner.UpdateSpawners();
            Send("Update");
            Input.EndFrame();
            ZInput.EndFrame();
        }

        // ----- The loader ----------------------------------------------------------------------

        private void LoadPlugin()
        {
            // Loads only this one assembly, whereas BepInEx's chainloader scans every assembly in
            // the plug-in folder and orders plug-ins by their dependencies.
            string dll = Path.Combine(Paths.PluginPath, "WhisperOfTheWorld.dll");
            Assembly assembly;
            try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(dll)); }
            catch (FileNotFoundException) { assembly = Assembly.LoadFrom(dll); }
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            new ManualLogSource("BepInEx").LogInfo($"Loading [{meta.Name} {meta.Version}]");
            plugin = new GameObject("BepInEx_Manager").AddComponent(type);
            Send("Awake");
        }

        /// <summary>Sends one of Unity's messages to the plug-in; an exception is logged as Unity does, and the game goes on.</summary>
        private void Send(string message)
        {
            try
            {
                // Only the plug-in receives messages, and only parameterless ones. Unity also
                // sends them to every other script and calls Start, OnEnable and LateUpdate, which
                // this host never sends.
                plugin?.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                    ?.Invoke(plugin, null);
            }
            catch (TargetInvocationException e)
            {
                new ManualLogSource("Unity").LogError($"{message}: {e.InnerException}");
            }
        }

        private static void ResetScene()
        {
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t != null && t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            foreach (var p in Prefabs) UnityEngine.Object.Destroy(p);
            Prefabs.Clear();
            GUIManager.CustomGUIFront = null;
            Player.m_localPlayer = null;
            ZNet.instance = null;
            ZoneSystem.instance = null;
            EnvMan.instance = null;
            ObjectDB.instance = null;
            ZNetScene.instance = null;
            Game.instance = null;
            Minimap.instance = null;
            MessageHud.instance = null;
            InventoryGui.instance = null;
            Menu.instance = null;
            TextInput.instance = null;
            global::Console.instance = null;
            Input.EndFrame();
            ZInput.EndFrame();
            ZInput.UseKeyboard();
        }

        // ----- The player's actions ------------------------------------------------------------

        private Player Me => Player.m_localPlayer ?? throw new HostError("There is no local player here.");

        /// <summary>Walks to the point; inside a dungeon the point stays inside as long as it is in the same dungeon.</summary>
        private void Goto(float x, float z)
        {
            Vector3 at = Me.transform.position, inside = new Vector3(x, at.y, z);
            bool stay = Character.InInterior(at) && Location.GetZoneLocation(inside) is Location l && l == Location.GetZoneLocation(at);
            MoveTo(stay ? inside : new Vector3(x, 0f, z));
        }

        private void MoveTo(Vector3 position)
        {
            // The player is placed at the point within one frame, with no travel in between.
            Me.transform.position = position;
            Frame();
            Say($"You are at {Where()}.");
            var seen = Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, position) <= 30f).ToList();
            if (seen.Count > 0) Say("You see: " + string.Join(", ", seen.Select(c => c.GetHoverName())) + ".");
        }

        private void Enter()
        {
            Vector3 at = Me.transform.position;
            Location location = Location.GetLocation(at);
            if (Character.InInterior(at)) throw new HostError("You are already inside a dungeon.");
            if (location == null || !location.m_hasInterior) throw new HostError("There is no dungeon entrance here.");
            // Moves straight into the interior; in the game the player passes through the
            // entrance's teleport.
            MoveTo(location.GetInteriorPosition());
        }

        private void Exit()
        {
            Vector3 at = Me.transform.position;
            if (!Character.InInterior(at)) throw new HostError("You are not inside a dungeon.");
            var door = Location.GetZoneLocation(at)?.GetComponentsInChildren<Teleport>(true).FirstOrDefault();
            MoveTo(door != null ? door.transform.position : new Vector3(at.x, 0f, at.z));
        }

        private void Kill(string prefab)
        {
            Character target = NearestOrNew(prefab);
            var weapon = Me.GetCurrentWeapon();
            Say($"You kill {target.GetHoverName()}.");
            target.Damage(new HitData
            {
                m_attacker = Me,
                m_damage = target.GetHealth() + 1f,
                m_skill = weapon != null && weapon.m_shared.m_skillType != Skills.SkillType.None ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed
            });
            Frame();
        }

        /// <summary>The nearest living creature of the prefab near the player, or a new one at the player's side.</summary>
        private Character NearestOrNew(string prefab)
        {
            var source = Find(ZNetScene.instance.m_prefabs.Where(p => p.GetComponent<Character>() != null), prefab, "creature");
            Vector3 me = Me.transform.position;
            return Character.GetAllCharacters()
                .Where(c => !c.IsPlayer() && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == source.name && Vector3.Distance(c.transform.position, me) <= Near)
                .OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault()
                ?? ZNetScene.Instantiate(source, me + new Vector3(0f, 0f, 2f), Quaternion.identity).GetComponent<Character>();
        }

        private void Pickup(string name, int amount)
        {
            var prefab = Find(ObjectDB.instance.m_items, name, "item");
            var chest = ChestsInReach().FirstOrDefault(c => c.GetInventory().GetAllItems().Any(i => i.m_dropPrefab == prefab));
            if (chest != null) { Take(chest, prefab, Math.Max(1, amount)); return; }
            // When no chest within reach holds the item, it is created on the spot beside the
            // player, which the game itself never does.
            var go = ZNetScene.Instantiate(prefab, Me.transform.position + new Vector3(0f, 0f, 1f), Quaternion.identity);
            var item = go.GetComponent<ItemDrop>().m_itemData;
            item.m_stack = Math.Max(1, amount);
            bool fits = Me.GetInventory().CanAddItem(item, item.m_stack);
            Say(fits ? $"You pick up {L(item.m_shared.m_name)} x{item.m_stack}." : $"You cannot carry {L(item.m_shared.m_name)} x{item.m_stack}; it stays on the ground.");
            if (fits) Me.Pickup(go);
            Frame();
        }

        private void Craft(string name, int count)
        {
            var prefab = Find(ObjectDB.instance.m_items, name, "item");
            string token = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int each = ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.gameObject == prefab)?.m_amount ?? 1;
            int made = 0;
            // Crafting takes no materials and needs no station here, while the game uses up the
            // recipe's resources at a crafting station.
            for (; made < Math.Max(1, count); made++)
            {
                if (Me.GetInventory().AddItem(prefab.name, each, 1, 0, Me.GetPlayerID(), Me.GetPlayerName(), false, false) == null) break;
                Game.instance.GetPlayerProfile().IncrementStatItemCraft(prefab.name, 1f, false);
            }
            Say(made > 0 ? $"You craft {L(token)} x{made * each}." : $"Your inventory is full; you cannot craft {L(token)}.");
            Frame();
        }

        private void Build(string name)
        {
            var prefab = Find(ZNetScene.instance.m_prefabs.Where(p => p.GetComponent<Piece>() != null), name, "piece");
            // Building needs no hammer or materials here, while the game takes the piece's
            // resources from the inventory.
            var piece = ZNetScene.Instantiate(prefab, Me.transform.position + new Vector3(0f, 0f, 2f), Quaternion.identity).GetComponent<Piece>();
            piece.SetCreator(Me.GetPlayerID());
            Game.instance.GetPlayerProfile().IncrementStatBuildPiecePlaced(prefab.name, 1f, false);
            Say($"You build {L(piece.m_name)}.");
            Frame();
        }

        /// <summary>Opens the nearest chest within reach; the inventory screen shows it for a frame and closes again.</summary>
        private void Open()
        {
            var chest = ChestsInReach().FirstOrDefault() ?? throw new HostError("There is no chest within reach.");
            InventoryGui.instance.Show(chest);
            var items = chest.GetInventory().GetAllItems();
            Say($"You open the {chest.m_name.ToLowerInvariant()}: " + (items.Count == 0 ? "it is empty." : string.Join(", ", items.Select(i => $"{L(i.m_shared.m_name)} x{i.m_stack}")) + "."));
            Frame();
            // The screen closes again after one frame, while in the game it stays open until the
            // player closes it.
            InventoryGui.instance.Hide();
        }

        /// <summary>Takes items out of the chest on the inventory screen: moved from the chest's inventory, not picked up from the ground.</summary>
        private void Take(Container chest, GameObject prefab, int amount)
        {
            InventoryGui.instance.Show(chest);
            int taken = 0;
            foreach (var i in chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab == prefab).ToList())
            {
                int n = Math.Min(amount - taken, i.m_stack);
                if (n <= 0 || Me.GetInventory().AddItem(prefab.name, n, i.m_quality, i.m_variant, i.m_crafterID, i.m_crafterName, false, true) == null) break;
                chest.GetInventory().RemoveItem(i, n);
                taken += n;
            }
            string what = L(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Say(taken > 0 ? $"You take {what} x{taken} from the {chest.m_name.ToLowerInvariant()}." : $"You cannot carry {what}; it stays in the {chest.m_name.ToLowerInvariant()}.");
            Frame();
            InventoryGui.instance.Hide();
        }

        private IEnumerable<Container> ChestsInReach()
        {
            Vector3 me = Me.transform.position;
            return UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => Vector3.Distance(c.transform.position, me) <= 10f)
                .OrderBy(c => Vector3.Distance(c.transform.position, me));
        }

        private void Die(string cause)
        {
            var hit = new HitData { m_damage = Me.GetHealth() + 1f };
            string how;
            switch (cause?.ToLowerInvariant())
            {
                case null: how = ""; break;
                case "fall": hit.m_hitType = HitData.HitType.Fall; how = " from a fall"; break;
                case "drowning": case "drown": hit.m_hitType = HitData.HitType.Drowning; how = " by drowning"; break;
                case "burning": case "fire": hit.m_hitType = HitData.HitType.Burning; how = " in the flames"; break;
                case "freezing": case "cold": hit.m_hitType = HitData.HitType.Freezing; how = " of the cold"; break;
                case "poison": case "poisoned": hit.m_hitType = HitData.HitType.Poisoned; how = " of poison"; break;
                default:
                    hit.m_attacker = NearestOrNew(cause);
                    how = " at the hands of " + hit.m_attacker.GetHoverName();
                    break;
            }
            Say($"You died{how}.");
            Me.Damage(hit);
            RunFrames(3f);
            // Always wakes at the world's start position; the game uses the player's bed when one
            // is set.
            Me.Respawn(world.StartPosition);
            Frame();
            Say($"You wake again at {Where()}.");
        }

        private void PressKeys(string keys)
        {
            foreach (string k in Split(keys))
            {
                string name = k.Equals("enter", StringComparison.OrdinalIgnoreCase) ? "Return" : k.Equals("esc", StringComparison.OrdinalIgnoreCase) ? "Escape" : k;
                if (!Enum.TryParse(name, true, out KeyCode code) || code == KeyCode.None) throw new HostError($"No key '{k}'.");
                Input.Press(code);
            }
            ZInput.UseKeyboard();
            Frame();
        }

        private void PressPad(string buttons)
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["A"] = "JoyButtonA", ["B"] = "JoyButtonB", ["X"] = "JoyButtonX", ["Y"] = "JoyButtonY",
                ["LB"] = "JoyLBumper", ["RB"] = "JoyRBumper", ["Up"] = "JoyDPadUp", ["Down"] = "JoyDPadDown",
                ["Left"] = "JoyDPadLeft", ["Right"] = "JoyDPadRight", ["LS"] = "JoyLStick", ["RS"] = "JoyRStick"
            };
            foreach (string b in Split(buttons))
                ZInput.Press(names.TryGetValue(b, out string joy) ? joy : b.StartsWith("Joy", StringComparison.Ordinal) ? b : throw new HostError($"No pad button '{b}'."));
            Frame();
        }

        private void Click(string label)
        {
            if (label.Length == 0) throw new HostError("Click what?");
            var button = Buttons().FirstOrDefault(b => b.label.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0 && b.button.interactable).button
                ?? throw new HostError($"There is no button '{label}' on the screen.");
            Say($"You click [{Label(button)}].");
            button.onClick.Invoke();
            Frame();
        }

        // ----- What the player sees ------------------------------------------------------------

        private void Screen()
        {
            var panels = Children(GUIManager.CustomGUIFront?.transform).ToList();
            if (panels.Count == 0) Say("No window is open.");
            foreach (var panel in panels)
            {
                Say("+-- window --");
                Show(panel.transform);
                Say("+------------");
            }
        }

        private void Show(Transform t)
        {
            foreach (var child in Children(t))
            {
                var button = child.GetComponent<Button>();
                var text = child.GetComponent<Text>();
                if (button != null) Say($"| [{Label(button)}]{(button.interactable ? "" : " (disabled)")}");
                else if (text != null && text.text.Trim().Length > 0)
                    foreach (string line in RichText.Replace(text.text, "").Split('\n')) Say("| " + line);
                if (button == null) Show(child.transform);
            }
        }

        private void Inventory()
        {
            var weapon = Me.GetCurrentWeapon();
            var items = Me.GetInventory().GetAllItems();
            Say("Inventory: " + (items.Count == 0 ? "empty" : string.Join(", ", items.Select(i => $"{L(i.m_shared.m_name)} x{i.m_stack}{(i == weapon ? " (in hand)" : "")}"))));
            var skills = Me.GetSkills().GetSkillList().Where(s => s.m_level > 0f || s.m_accumulator > 0f).OrderBy(s => s.m_info.m_skill.ToString()).ToList();
            Say("Skills: " + (skills.Count == 0 ? "none" : string.Join(", ", skills.Select(s =>
                L("$skill_" + s.m_info.m_skill.ToString().ToLowerInvariant()) + " " + s.m_level.ToString("0.##", CultureInfo.InvariantCulture)))));
        }

        private void Map()
        {
            var pins = Minimap.instance?.m_pins ?? new List<Minimap.PinData>();
            if (pins.Count == 0) Say("The map has no pins.");
            foreach (var pin in pins) Say($"[pin] {L(pin.m_name)} at ({pin.m_pos.x:0}, {pin.m_pos.z:0})");
        }

        private string Where()
        {
            Vector3 p = Me.transform.position;
            string place = Character.InInterior(p) ? $", inside the dungeon of {Prefab(Location.GetZoneLocation(p))}"
                : Location.GetLocation(p) is Location l ? $", at {Prefab(l)}" : "";
            var sector = WorldGenerator.instance?.GetBiomeSector(p.x, p.z);
            return $"({p.x:0}, {p.z:0}) in {L("$biome_" + Me.GetCurrentBiome().ToString().ToLowerInvariant())}{(sector != null ? " (" + sector.m_name + ")" : "")}{place}";
        }

        private static string Clock()
        {
            float hours = EnvMan.instance.GetDayFraction() * 24f;
            return $"Day {EnvMan.instance.GetDay() + 1}, {(int)hours:00}:{(int)(hours % 1f * 60f):00} ({(EnvMan.IsNight() ? "night" : "day")}).";
        }

        private static IEnumerable<GameObject> Children(Transform t) =>
            t == null ? Enumerable.Empty<GameObject>() : Enumerable.Range(0, t.childCount).Select(i => t.GetChild(i).gameObject).Where(g => g.activeInHierarchy);

        private static IEnumerable<(Button button, string label)> Buttons() =>
            Descendants(GUIManager.CustomGUIFront?.transform).Select(g => g.GetComponent<Button>()).Where(b => b != null).Select(b => (b, Label(b)));

        private static IEnumerable<GameObject> Descendants(Transform t) => Children(t).SelectMany(g => new[] { g }.Concat(Descendants(g.transform)));

        private static string Label(Button b) => RichText.Replace(b.GetComponentsInChildren<Text>(false).FirstOrDefault()?.text ?? "", "");

        private static string Prefab(Component c) => c == null ? "?" : Utils.GetPrefabName(c.gameObject);

        // ----- Helpers -------------------------------------------------------------------------

        private const string Help =
            "Commands: wow_... (console), wait S, sleep, goto X Z, enter, exit, kill PREFAB, pickup ITEM [N], craft ITEM [N],\n" +
            "build PIECE, open, die [fall|drowning|burning|freezing|poison|PREFAB], key K[+K], pad B[+B], click LABEL, screen, inv, map, save, quit";

        private static void Say(string text) => System.Console.Out.WriteLine(text);

        private static string L(string text) => Localization.instance.Localize(text);

        private static GameObject Find(IEnumerable<GameObject> prefabs, string name, string what) =>
            prefabs.FirstOrDefault(p => p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new HostError(string.IsNullOrEmpty(name) ? $"Which {what}?" : $"There is no {what} '{name}' in this world.");

        private static IEnumerable<string> Split(string s) => s.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        private static float Number(string[] w, int index, float fallback)
        {
            if (w.Length <= index) return fallback;
            return float.TryParse(w[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw new HostError($"'{w[index]}' is not a number.");
        }

        private sealed class HostError : Exception
        {
            public HostError(string message) : base(message) { }
        }

        // ----- The game's saves: the world's clock and keys, the character ---------------------

        private sealed class SavedState
        {
            public double Time;
            public List<string> Keys = new List<string>();
            public SavedPlayer Player;
        }

        private sealed class SavedPlayer
        {
            public float X, Y, Z;
            public List<SavedItem> Items = new List<SavedItem>();
            public Dictionary<Skills.SkillType, float> Skills = new Dictionary<Skills.SkillType, float>();
            public Dictionary<string, string> CustomData = new Dictionary<string, string>();

            public void Restore(Player player)
            {
                foreach (var i in Items) WorldFile.Give(player, i.Prefab, i.Stack, i.Quality, i.Equipped);
                WorldFile.SetSkills(player, Skills);
                foreach (var d in CustomData) player.m_customData[d.Key] = d.Value;
            }
        }

        private sealed class SavedItem { public string Prefab; public int Stack, Quality; public bool Equipped; }

        private SavedState LoadState()
        {
            // The game keeps the character in a profile file and the world in its own world files;
            // here the clock, global keys and character share one JSON file per world.
            savePath = Path.Combine(global::World.DataFolder, "worlds_local", world.Name + ".host.json");
            return File.Exists(savePath) ? Newtonsoft.Json.JsonConvert.DeserializeObject<SavedState>(File.ReadAllText(savePath)) : null;
        }

        private void SaveState()
        {
            if (ZNet.instance == null || savePath == null) return;
            var state = new SavedState { Time = ZNet.instance.GetTimeSeconds(), Keys = ZoneSystem.instance?.GetGlobalKeys() ?? new List<string>() };
            var player = Player.m_localPlayer;
            if (player != null)
            {
                var weapon = player.GetCurrentWeapon();
                Vector3 p = player.transform.position;
                state.Player = new SavedPlayer
                {
                    X = p.x, Y = p.y, Z = p.z,
                    Items = player.GetInventory().GetAllItems().Select(i => new SavedItem
                    {
                        Prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : null, Stack = i.m_stack, Quality = i.m_quality, Equipped = i == weapon
                    }).Where(i => i.Prefab != null).ToList(),
                    Skills = player.GetSkills().GetSkillList().ToDictionary(s => s.m_info.m_skill, s => s.m_level),
                    CustomData = new Dictionary<string, string>(player.m_customData)
                };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            File.WriteAllText(savePath, Newtonsoft.Json.JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented));
        }
    }
}

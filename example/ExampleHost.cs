// The example host: it does the part of the mod loader and the game for the plug-in. It builds a
// small world on the stand-ins (stubs/), loads the plug-in as the mod loader does, runs frames and
// carries out the typed commands that stand in for the keyboard, the mouse and the renderer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using SelnoVan.ValheimSpawner;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimSpawner.Example
{
    /// <summary>
    /// Plays the game's side for the plug-in. FromArgs sets the options, and Start must run once
    /// before anything else, because it sets Network, Player and Plugin. After that, Frames
    /// advances time, Execute turns a typed command into input, and Screen and World print the
    /// state as text.
    /// </summary>
    public sealed class ExampleHost
    {
        /// <summary>
        /// Every frame advances by this many seconds. The wait command converts seconds to frames
        /// with it, so wait 1 gives Ceiling(1 / 0.05) = 20 frames.
        /// </summary>
        public const float FrameSeconds = 0.05f;
        public string PlayerName = "Host";
        /// <summary>
        /// Used only when ConnectPort is zero. A value of 0 lets the system choose a free port, and
        /// Listen writes the chosen port back here.
        /// </summary>
        public int Port = 2456;
        /// <summary>
        /// Zero makes this instance the server, which listens on Port. Any other value makes it a
        /// client: it connects to that port, does not listen, and starts away from the origin.
        /// </summary>
        public int ConnectPort;
        public readonly List<string> Admins = new List<string>();
        public readonly List<string> Bans = new List<string>();
        public ZNet Network { get; private set; }
        public Player Player { get; private set; }
        public ValheimSpawnerPlugin Plugin { get; private set; }
        private GameObject _prefabs;
        /// <summary>
        /// Static, so it outlives the instance. Listen stops whatever listener is held before
        /// opening a new one, which releases the old port when Start runs again in the same
        /// process.
        /// </summary>
        private static System.Net.Sockets.TcpListener _listener;
        /// <summary>
        /// Sockets that have been accepted but are not yet peers. A socket waits here until its
        /// host name has arrived or it has closed.
        /// </summary>
        private readonly List<ZTcpSocket> _accepted = new List<ZTcpSocket>();
        /// <summary>
        /// How many of the centre messages Screen has already printed, so each message appears in
        /// only one Screen output.
        /// </summary>
        private int _messagesShown;

        /// <summary>
        /// Options are read in pairs. An option left without a value at the end is ignored. An
        /// unknown option throws, and a non-numeric port throws from int.Parse. --admin and --ban
        /// may be repeated.
        /// </summary>
        public static ExampleHost FromArgs(string[] args)
        {
            var host = new ExampleHost();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--name") host.PlayerName = args[i + 1];
                else if (args[i] == "--port") host.Port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--connect") host.ConnectPort = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--admin") host.Admins.Add(args[i + 1]);
                else if (args[i] == "--ban") host.Bans.Add(args[i + 1]);
                else throw new ArgumentException("Unknown option " + args[i]);
            }
            return host;
        }

        /// <summary>Builds the world, loads the plug-in and runs the first frames.</summary>
        public void Start(string configPath = null)
        {
            EngineHost.Reset();
            // Without a path, the config folder is BepInEx/config under the current directory.
            Paths.ConfigPath = configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            GUIManager.Init();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var game = new GameObject("Game");
            Network = game.AddComponent<ZNet>();
            Network.SetServer(ConnectPort == 0, "Midgard", 0x5EED5EEDL);
            // Admins and bans are applied before Listen opens the port, so they are already in
            // place when the first peer connects.
            foreach (string admin in Admins) Network.AddAdmin(admin);
            foreach (string ban in Bans) Network.Ban(ban);
            game.AddComponent<ZNetScene>();
            game.AddComponent<ObjectDB>();
            game.AddComponent<EnvMan>();
            game.AddComponent<RandEventSystem>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<MessageHud>();
            game.AddComponent<InventoryGui>();
            // BuildWorld uses the instances of EnvMan, ObjectDB, ZNetScene, RandEventSystem and
            // ZoneSystem added above, so it has to run after them.
            BuildWorld();
            Player = SpawnPlayer(PlayerName);
            // A client starts away from the host's spot (one per name), so positions tell the players apart.
            if (ConnectPort != 0) Player.transform.position = new Vector3(10f + (PlayerName.GetStableHashCode() & 15), 0f, 10f);
            // The mod loader's part: a GameObject carrying the plug-in component.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ValheimSpawnerPlugin>();
            Listen();
            // Connects only after the local player exists. The socket carries PlayerName to the
            // host.
            if (ConnectPort != 0) Network.AddPeer(new ZRpc(ZTcpSocket.Connect(ConnectPort, PlayerName)));
            // Three frames, 0.15 s of game time, run before Start returns.
            Frames(3);
        }

        private void BuildWorld()
        {
            // Templates live under this inactive root, so they are never active in the hierarchy.
            // Their copies are created at the root, which is the only place World looks for pieces
            // and ground items.
            _prefabs = new GameObject("Prefabs");
            _prefabs.SetActive(false);
            Localization.instance.AddWord("enemy_stoneling", "Stoneling");
            // Arguments are health, boss and tameable. Eikthyr is the only boss, and the boar is
            // the only creature with Tameable.
            Creature("Boar", "$enemy_boar", 10f, false, true);
            Creature("Greyling", "$enemy_greyling", 20f, false, false);
            Creature("Eikthyr", "$enemy_eikthyr", 500f, true, false);
            Creature("Stoneling", "$enemy_stoneling", 50f, false, false);
            // Arguments are max stack, max quality, durability and weight. The sword and the chest
            // stack to 1 and have 4 qualities. The other items have one quality and no durability.
            Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, true, 1.5f);
            Item("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest, 1, 4, true, 15f);
            Item("CookedMeat", "$item_cookedmeat", ItemDrop.ItemData.ItemType.Consumable, 20, 1, false, 0.1f);
            Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 1, false, 2f);
            Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Misc, 999, 1, false, 0f);
            var env = EnvMan.instance;
            env.m_dayLengthSec = 1800L;
            foreach (string name in new[] { "Clear", "Rain", "ThunderStorm", "Misty" })
                env.m_environments.Add(new EnvSetup { m_name = name, m_default = name == "Clear" });
            RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_random = true });
            ZoneSystem.instance.m_locations.Add(new ZoneLocation { m_prefabName = "Eikthyrnir", m_name = "Eikthyr's altar", m_unique = true });
            ZoneSystem.instance.m_locations.Add(new ZoneLocation { m_prefabName = "Vendor_BlackForest", m_name = "Trader", m_unique = true });
            ZoneSystem.instance.GenerateLocations(42);
            // A chest and a wall placed in the world, and items lying on the ground.
            Placed(Prefab("piece_chest_wood", typeof(Container), typeof(Piece)), new Vector3(4f, 0f, 2f));
            Placed(Prefab("woodwall", typeof(Piece)), new Vector3(-4f, 0f, 2f));
            // The drops look their prefabs up by name in ObjectDB, so they rely on Item having
            // registered Wood and Coins above.
            ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData, 10, new Vector3(2f, 0f, 3f), Quaternion.identity);
            ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData, 25, new Vector3(-2f, 0f, 3f), Quaternion.identity);
        }

        /// <summary>
        /// Every prefab gets a ZNetView plus the requested components. It is parented under the
        /// inactive root and registered in ZNetScene.m_prefabs.
        /// </summary>
        private GameObject Prefab(string prefab, params Type[] components)
        {
            var go = new GameObject(prefab);
            go.transform.SetParent(_prefabs.transform, false);
            go.AddComponent<ZNetView>();
            foreach (Type type in components) go.AddComponent(type);
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        /// <summary>
        /// Each copy is created at the root with no rotation.
        /// </summary>
        private static void Placed(GameObject prefab, Vector3 position) => UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);

        private void Creature(string prefab, string name, float health, bool boss, bool tameable)
        {
            var go = Prefab(prefab, typeof(Character));
            var character = go.GetComponent<Character>();
            character.m_name = name;
            character.m_health = health;
            character.m_boss = boss;
            if (tameable) go.AddComponent<Tameable>();
        }

        private void Item(string prefab, string name, ItemDrop.ItemData.ItemType type, int maxStack, int maxQuality, bool durability, float weight)
        {
            var go = Prefab(prefab, typeof(ItemDrop));
            var drop = go.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = name;
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            shared.m_maxQuality = maxQuality;
            shared.m_useDurability = durability;
            // Every item gets a maximum of 200, including items whose useDurability is false.
            shared.m_maxDurability = 200f;
            shared.m_weight = weight;
            // The item points back to its own template. Drag and World identify inventory items by
            // m_dropPrefab.name, so this link is what names an item.
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
        }

        /// <summary>
        /// The player is built directly as a live root object, not from a template. It has four
        /// skills: Swords, Axes, Run and Jump.
        /// </summary>
        private static Player SpawnPlayer(string name)
        {
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            var skills = go.AddComponent<Skills>();
            foreach (Skills.SkillType type in new[] { Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Run, Skills.SkillType.Jump })
                skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
            var player = go.AddComponent<Player>();
            player.m_maxEitr = 40f;
            player.AddEitr(40f);
            // The character's id comes from its profile, so it is the same at every start.
            player.SetPlayerID(name.GetStableHashCode() & 0x7fffffffL, name);
            player.SetLocalPlayer();
            // The game's camera rides with the player: 2 m up, looking down onto the ground 10 m ahead.
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
            camera.transform.SetParent(go.transform, false);
            camera.transform.localPosition = new Vector3(0f, 2f, 0f);
            // Atan(0.2) is about 11.3 degrees, the pitch at which a camera 2 m up looks at a point
            // 10 m ahead (2 / 10 = 0.2).
            camera.transform.localRotation = Quaternion.Euler((float)(Math.Atan(0.2) * 180.0 / Math.PI), 0f, 0f);
            return player;
        }

        /// <summary>The host listens on 127.0.0.1:Port (0: a free port, written back to Port); a client does not.</summary>
        private void Listen()
        {
            _listener?.Stop();
            _listener = null;
            // A client returns with no listener, so PollConnections never accepts anything.
            if (ConnectPort != 0) return;
            try
            {
                _listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, Port);
                _listener.Start();
                // Writes back the port actually bound, which matters when Port was 0.
                Port = ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // If binding fails, the host keeps running without accepting connections.
                _listener = null;
                System.Console.WriteLine("Not listening on port " + Port + ": " + ex.Message);
            }
        }

        /// <summary>Accepts new connections; each becomes a peer once its name (the host name) has arrived.</summary>
        private void PollConnections()
        {
            while (_listener != null && _listener.Pending()) _accepted.Add(new ZTcpSocket(_listener.AcceptTcpClient(), PlayerName));
            // Loops over a copy because the loop removes sockets from _accepted.
            foreach (ZTcpSocket socket in _accepted.ToArray())
            {
                // A socket that is connected but still has no host name waits for a later poll. A
                // socket that has closed is removed without ever becoming a peer.
                if (!socket.HasHostName && socket.IsConnected()) continue;
                _accepted.Remove(socket);
                if (socket.IsConnected()) Network.AddPeer(new ZRpc(socket));
            }
        }

        public void Frames(int count)
        {
            // Connections are polled before each frame, so a peer that became ready joins that
            // same frame.
            for (int i = 0; i < count; i++) { PollConnections(); EngineHost.RunFrame(FrameSeconds); }
        }

        /// <summary>Carries out one typed command and returns what it prints.</summary>
        public string Execute(string line)
        {
            // Splits the line into at most two parts: the command word and the rest. A null line
            // is treated as empty.
            string[] words = (line ?? string.Empty).Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return string.Empty;
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            switch (words[0])
            {
                case "key": return Key(rest);
                case "click": return Click(rest);
                case "type": return Type(rest);
                case "drag": return Drag(rest);
                case "wait":
                    // At least one frame always runs, so 0.01 or 0 still gives 1 frame. A value
                    // that is not a number throws from float.Parse.
                    Frames(Math.Max(1, (int)Math.Ceiling(float.Parse(rest, CultureInfo.InvariantCulture) / FrameSeconds)));
                    return string.Empty;
                case "screen": return Screen();
                case "world": return World();
                default: return "Unknown command: " + words[0] + "\n";
            }
        }

        private string Key(string name)
        {
            // The key name is parsed ignoring case, so "escape" gives KeyCode.Escape. Two frames
            // run after the press.
            if (!Enum.TryParse(name, true, out KeyCode key)) return "Unknown key: " + name + "\n";
            EngineHost.PressKey(key);
            Frames(2);
            return string.Empty;
        }

        private static IEnumerable<GameObject> Visible(GameObject root)
        {
            // Walks the tree parent-first. A null or inactive object is skipped along with
            // everything beneath it.
            if (root == null || !root.activeInHierarchy) yield break;
            yield return root;
            foreach (Transform child in root.transform)
                foreach (GameObject go in Visible(child.gameObject)) yield return go;
        }

        /// <summary>
        /// Only objects under GUIManager.CustomGUIBack count as HUD.
        /// </summary>
        private static IEnumerable<GameObject> HudObjects() => Visible(GUIManager.CustomGUIBack);

        /// <summary>
        /// The control's own flag must be set, and so must every CanvasGroup on the control or any
        /// of its parents. A single non-interactable group anywhere above disables it.
        /// </summary>
        private static bool Interactable(Selectable selectable)
        {
            if (!selectable.interactable) return false;
            for (Transform t = selectable.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && !group.interactable) return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the first Text found in the button's children, or an empty caption if there is
        /// none.
        /// </summary>
        private static string Caption(Button button) => button.GetComponentInChildren<Text>()?.text ?? string.Empty;

        /// <summary>
        /// A number after the last space selects which match to use: "Spawn 2" gives ("Spawn", 2).
        /// A lone "5" has no space, so it gives ("5", 1).
        /// </summary>
        private static (string text, int nth) TextAndIndex(string rest)
        {
            int space = rest.LastIndexOf(' ');
            if (space > 0 && int.TryParse(rest.Substring(space + 1), out int nth)) return (rest.Substring(0, space), nth);
            return (rest, 1);
        }

        private string Click(string rest)
        {
            var (text, nth) = TextAndIndex(rest);
            // Buttons match on a case-insensitive substring of their caption, in tree order.
            var matches = HudObjects().Select(go => go.GetComponent<Button>())
                .Where(b => b != null && Interactable(b) && Caption(b).Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count >= nth)
            {
                matches[nth - 1].OnPointerClick(new PointerEventData(EventSystem.current));
                Frames(2);
                return string.Empty;
            }
            // When the HUD has fewer than nth matches, the click is queued for the legacy window
            // instead.
            EngineHost.QueueGuiClick(text, nth);
            return LegacyWindowAnswered() ? string.Empty : "No button: " + text + "\n";
        }

        /// <summary>Runs the frame in which the legacy window takes what was queued, and one more; whether it was taken.</summary>
        private bool LegacyWindowAnswered()
        {
            // The flag is read between two frames: the first frame is where the queue is taken,
            // and the second lets the result run.
            Frames(1);
            bool matched = EngineHost.LastGuiQueueMatched;
            Frames(1);
            return matched;
        }

        private static string Hint(InputField field) => (field.placeholder as Text)?.text ?? string.Empty;

        private string Type(string rest)
        {
            // The first word names the field. Everything after the first space is the value,
            // spaces included; without a space the value is empty.
            int space = rest.IndexOf(' ');
            string target = space < 0 ? rest : rest.Substring(0, space);
            string value = space < 0 ? string.Empty : rest.Substring(space + 1);
            // Picks the first interactable field whose placeholder or current text contains the
            // target, ignoring case.
            var field = HudObjects().Select(go => go.GetComponent<InputField>())
                .FirstOrDefault(f => f != null && Interactable(f) &&
                    (Hint(f).Contains(target, StringComparison.OrdinalIgnoreCase) || f.text.Contains(target, StringComparison.OrdinalIgnoreCase)));
            string label = string.Empty;
            // A field without a hint (Count, Quality …) is found by the label just before it, as a player reads it.
            foreach (GameObject go in field == null ? HudObjects() : Enumerable.Empty<GameObject>())
            {
                if (go.GetComponent<InputField>() is InputField f)
                {
                    if (Interactable(f) && label.Contains(target, StringComparison.OrdinalIgnoreCase)) { field = f; break; }
                    label = string.Empty;
                }
                else if (go.GetComponent<Text>() is Text t && go.GetComponentInParent<InputField>() == null && go.GetComponentInParent<Button>() == null) label = t.text;
            }
            if (field != null)
            {
                // Both listeners receive the new text, in the order that typing and then
                // confirming would produce.
                field.text = value;
                field.onValueChanged.Invoke(field.text);
                field.onEndEdit.Invoke(field.text);
                Frames(2);
                return string.Empty;
            }
            EngineHost.QueueGuiText(target, value);
            return LegacyWindowAnswered() ? string.Empty : "No input field: " + target + "\n";
        }

        private string Drag(string rest)
        {
            int space = rest.IndexOf(' ');
            if (space < 0) return "Usage: drag ITEM TARGET\n";
            string prefab = rest.Substring(0, space), target = rest.Substring(space + 1);
            Inventory inventory = Player.GetInventory();
            // The first inventory item whose template name matches is dragged, with its whole
            // stack.
            ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (item == null) return "No item: " + prefab + "\n";
            if (target == "outside")
            {
                // Released outside every inventory window: the game's drop-outside.
                InventoryGui.instance.SetupDragItem(item, inventory, item.m_stack);
                InventoryGui.instance.OnDropOutside();
                Frames(2);
                return string.Empty;
            }
            // A target matches by object name or by a button caption containing it. The
            // UIDragHandler must sit on that same object.
            var handler = HudObjects().Where(go => go.name == target || (go.GetComponent<Button>() != null && Caption(go.GetComponent<Button>()).Contains(target, StringComparison.OrdinalIgnoreCase)))
                .Select(go => go.GetComponent<UIDragHandler>()).FirstOrDefault(h => h != null);
            if (handler == null) return "No drop target: " + target + "\n";
            InventoryGui.instance.SetupDragItem(item, inventory, item.m_stack);
            handler.OnDrop();
            Frames(2);
            return string.Empty;
        }

        /// <summary>What the player would see: the HUD, the legacy window, the toast, the centre messages.</summary>
        public string Screen()
        {
            // An interactable button prints as [caption] and a disabled one as (caption). A field
            // prints as <text>, or <hint> when its text is empty. Since parents come before
            // children, the Text under a button or field is marked as skipped before it is
            // reached, so it is not printed a second time.
            var sb = new StringBuilder();
            var skip = new HashSet<GameObject>();
            foreach (GameObject go in HudObjects())
            {
                if (skip.Contains(go)) continue;
                var button = go.GetComponent<Button>();
                var field = go.GetComponent<InputField>();
                if (button != null)
                {
                    sb.Append(Interactable(button) ? "[" : "(").Append(Caption(button)).AppendLine(Interactable(button) ? "]" : ")");
                    foreach (Text t in go.GetComponentsInChildren<Text>(true)) skip.Add(t.gameObject);
                }
                else if (field != null)
                {
                    sb.Append('<').Append(string.IsNullOrEmpty(field.text) ? Hint(field) : field.text).AppendLine(">");
                    foreach (Text t in go.GetComponentsInChildren<Text>(true)) skip.Add(t.gameObject);
                }
                else if (go.GetComponent<Text>() is Text text && !string.IsNullOrWhiteSpace(text.text))
                    sb.AppendLine(text.text);
            }
            // Lines recorded from the legacy window are appended after the HUD.
            foreach (string drawn in EngineHost.LastGuiRecord) sb.AppendLine(drawn);
            var messages = MessageHud.instance.m_centerMessages;
            // Prints only messages added since the last call, each prefixed with "** ".
            for (; _messagesShown < messages.Count; _messagesShown++) sb.Append("** ").AppendLine(messages[_messagesShown]);
            return sb.ToString();
        }

        /// <summary>
        /// Prints one decimal per axis with the invariant culture, for example (2.0, 0.0, 3.0).
        /// </summary>
        private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        /// <summary>The game state.</summary>
        public string World()
        {
            var sb = new StringBuilder();
            var env = EnvMan.instance;
            float fraction = env.GetDayFraction();
            // The raw fraction as the clock shows it: 0.15 is 06:00, 0.5 noon, 0.85 18:00.
            double clock = fraction < 0.15f ? fraction / 0.15 * 0.25 : fraction <= 0.85f ? 0.25 + (fraction - 0.15) / 0.7 * 0.5 : 0.75 + (fraction - 0.85) / 0.15 * 0.25;
            // The modulo folds a full day back into range, so a fraction of 1.0 shows as 00:00
            // rather than 24:00.
            int minutes = (int)(clock * 24.0 * 60.0) % (24 * 60);
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "day {0} {1:00}:{2:00}; weather {3}{4}; raid {5}",
                env.GetDay(), minutes / 60, minutes % 60, env.GetCurrentEnvironment()?.m_name ?? "-",
                string.IsNullOrEmpty(env.GetForceEnvironment()) ? "" : " (forced)", RandEventSystem.instance.GetActiveEvent()?.m_name ?? "none"));
            Player p = Player;
            if (p != null)
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "player {0} at {1}; health {2:0}/{3:0}; stamina {4:0}/{5:0}; eitr {6:0}/{7:0}; carry {8:0}; fly {9}; ghost {10}",
                    p.GetPlayerName(), V(p.transform.position), p.GetHealth(), p.GetMaxHealth(), p.GetStamina(), p.GetMaxStamina(),
                    p.GetEitr(), p.GetMaxEitr(), p.GetMaxCarryWeight(), p.InDebugFlyMode(), p.InGhostMode()));
            if (InventoryGui.IsVisible()) sb.AppendLine("inventory window open");
            // Without a player, the item list is empty.
            foreach (ItemDrop.ItemData item in p?.GetInventory().GetAllItems() ?? new List<ItemDrop.ItemData>())
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "item {0} x{1} q{2} durability {3:0}{4} at {5},{6}{7}",
                    item.m_dropPrefab?.name, item.m_stack, item.m_quality, item.m_durability, item.m_equipped ? " equipped" : "",
                    item.m_gridPos.x, item.m_gridPos.y, string.Concat(item.m_customData.Select(kv => " " + kv.Key + "=" + kv.Value))));
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer()))
            {
                // The custom name comes from the ZDO's VCS_CustomName string. It is empty when the
                // view, the ZDO or the value is missing.
                string name = c.GetComponent<ZNetView>()?.GetZDO()?.GetString("VCS_CustomName") ?? "";
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "creature {0} level {1} tamed {2}{3} health {4:0} at {5}",
                    ZNetScene.GetPrefabName(c.gameObject), c.GetLevel(), c.IsTamed(), name.Length > 0 ? " name \"" + name + "\"" : "", c.GetHealth(), V(c.transform.position)));
            }
            foreach (ZNetPeer peer in Network.GetPeers()) sb.AppendLine("peer " + peer.m_playerName + " uid " + peer.m_uid + " at " + V(peer.GetRefPos()));
            foreach (string ban in Network.Banned) sb.AppendLine("banned " + ban);
            if (Network.m_disconnectReason.Length > 0) sb.AppendLine("disconnected: " + Network.m_disconnectReason);
            // Only root objects with a Piece are listed, which leaves out the templates under the
            // inactive prefab root.
            foreach (GameObject go in EngineHost.AllGameObjects.Where(g => g.transform.parent == null && g.GetComponent<Piece>() != null))
                sb.AppendLine("piece " + ZNetScene.GetPrefabName(go) + (go.GetComponent<Container>() != null ? " (container)" : "") + " at " + V(go.transform.position));
            // Only drops at the root are listed, so item templates under the prefab root do not
            // appear as ground items.
            foreach (ItemDrop drop in ItemDrop.GetAllItemDrops().Where(d => d.transform.parent == null))
                sb.AppendLine("ground " + ZNetScene.GetPrefabName(drop.gameObject) + " x" + drop.m_itemData.m_stack + " at " + V(drop.transform.position));
            return sb.ToString();
        }
    }
}

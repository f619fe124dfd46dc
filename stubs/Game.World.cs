// Stand-in for the game's own world and UI classes (Valheim's assembly is not available here): EnvMan, EnvSetup, RandEventSystem, RandomEvent, ZoneSystem, LocationInstance, ZoneLocation, Localization, MessageHud, Chat, TextInput, ZInput, GameCamera, Console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = string.Empty;
    public float m_weight = 1f;
    public bool m_default;
}

/// <summary>Day cycle over ZNet's time and the weather: a forced environment, else one picked per period.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    /// <summary>Seconds one environment lasts before the next is picked.</summary>
    public float m_environmentDuration = 120f;
    /// <summary>Net seconds per real second while sleeping through the night.</summary>
    public float m_skipSpeed = 60f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    private string m_forceEnv = string.Empty;
    private bool m_skipTime;
    private double m_skipTarget;
    private GameFrameClock m_clock;

    private void Awake() { instance = this; m_clock.Tick(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay() => GetDay(Now);
    public int GetDay(double time) => m_dayLengthSec < 1L ? 0 : (int)Math.Floor(time / m_dayLengthSec);
    /// <summary>The raw fraction of the day cycle (0 at midnight; 0.15 is 06:00, 0.5 noon, 0.85 18:00).</summary>
    public float GetDayFraction() => m_dayLengthSec < 1L ? 0f : (float)(Now % m_dayLengthSec / m_dayLengthSec);

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? string.Empty;
    public string GetForceEnvironment() => m_forceEnv;

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e != null && e.m_name == name);

    /// <summary>The weather now: the forced one, else a weighted pick that changes every m_environmentDuration seconds.</summary>
    public EnvSetup GetCurrentEnvironment()
    {
        if (m_forceEnv.Length > 0) { EnvSetup forced = GetEnv(m_forceEnv); if (forced != null) return forced; }
        // The weighted pick draws from the whole m_environments list and ignores biome and the
        // player's position. In the game, the weather is chosen from the environments of the
        // current biome.
        float total = 0f;
        foreach (EnvSetup e in m_environments) if (e != null && e.m_weight > 0f) total += e.m_weight;
        if (total <= 0f) return m_environments.Find(e => e != null);
        long period = (long)Math.Floor(Now / Math.Max(1f, m_environmentDuration));
        double roll = new System.Random(unchecked((int)(period * 7919L + (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L)))).NextDouble() * total;
        foreach (EnvSetup e in m_environments)
        {
            if (e == null || e.m_weight <= 0f) continue;
            roll -= e.m_weight;
            if (roll < 0.0) return e;
        }
        return m_environments.FindLast(e => e != null && e.m_weight > 0f);
    }

    public bool IsTimeSkipping() => m_skipTime;

    /// <summary>Sleeping: the server's clock runs fast to the next 06:00.</summary>
    public void SkipToMorning()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || m_skipTime || m_dayLengthSec < 1L) return;
        double now = Now;
        double morning = Math.Floor(now / m_dayLengthSec) * m_dayLengthSec + 0.15 * m_dayLengthSec;
        m_skipTarget = morning > now ? morning : morning + m_dayLengthSec;
        m_skipTime = true;
    }

    private void Update()
    {
        float dt = m_clock.Tick();
        if (!m_skipTime || ZNet.instance == null) return;
        double next = Now + dt * m_skipSpeed;
        if (next >= m_skipTarget) { next = m_skipTarget; m_skipTime = false; }
        ZNet.instance.SetNetTime(next);
    }
}

[Serializable]
public class RandomEvent
{
    public string m_name = string.Empty;
    /// <summary>May start at random (a raid); otherwise only when forced.</summary>
    public bool m_random = true;
    public float m_duration = 60f;
    [NonSerialized] public float m_time;

    public RandomEvent Clone() { var copy = (RandomEvent)MemberwiseClone(); copy.m_time = 0f; return copy; }
}

/// <summary>Raids: on the server every m_eventIntervalMin seconds a roll of m_eventChance % may start one; a forced event runs while set.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public float m_eventIntervalMin = 60f;
    public float m_eventChance = 25f;
    private string m_forcedEventName = string.Empty;
    private RandomEvent m_forcedEvent;
    private RandomEvent m_randomEvent;
    private float m_eventTimer;
    private readonly System.Random m_rng = new System.Random();
    private GameFrameClock m_clock;

    private void Awake() { instance = this; m_clock.Tick(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    public RandomEvent GetEvent(string name) => m_events.Find(e => e != null && e.m_name == name);
    public string GetForcedEvent() => m_forcedEventName;
    public void SetForcedEvent(string name) => m_forcedEventName = name ?? string.Empty;
    public RandomEvent GetActiveEvent() => m_forcedEvent ?? m_randomEvent;

    public void ResetRandomEvent()
    {
        m_randomEvent = null;
        m_eventTimer = 0f;
    }

    private void Update()
    {
        float dt = m_clock.Tick();
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        UpdateForcedEvents(dt);
        UpdateRandomEvent(dt);
    }

    private void UpdateRandomEvent(float dt)
    {
        if (m_randomEvent != null)
        {
            m_randomEvent.m_time += dt;
            if (m_randomEvent.m_time > m_randomEvent.m_duration) ResetRandomEvent();
            return;
        }
        m_eventTimer += dt;
        if (m_eventTimer < m_eventIntervalMin) return;
        m_eventTimer = 0f;
        if (m_rng.NextDouble() * 100.0 < m_eventChance) StartRandomEvent();
    }

    /// <summary>The random-capable events, each at a player's position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var result = new List<KeyValuePair<RandomEvent, Vector3>>();
        foreach (RandomEvent e in m_events)
        {
            if (e == null || !e.m_random) continue;
            // Every event flagged m_random is paired with every living player, with no biome, base
            // or world-progress condition. In the game, an event must meet such conditions at a
            // player's position before it can start.
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && !player.IsDead()) result.Add(new KeyValuePair<RandomEvent, Vector3>(e, player.transform.position));
        }
        return result;
    }

    /// <summary>Starts or ends the forced event to follow GetForcedEvent().</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateForcedEvents(float dt)
    {
        string name = GetForcedEvent();
        if (string.IsNullOrEmpty(name))
        {
            m_forcedEvent = null;
            return;
        }
        if (m_forcedEvent != null && m_forcedEvent.m_name == name) { m_forcedEvent.m_time += dt; return; }
        RandomEvent template = GetEvent(name);
        m_forcedEvent = template?.Clone();
    }

    /// <summary>Picks one of the possible events and starts it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRandomEvent()
    {
        List<KeyValuePair<RandomEvent, Vector3>> possible = GetPossibleRandomEvents();
        if (possible == null || possible.Count == 0) return;
        KeyValuePair<RandomEvent, Vector3> pick = possible[m_rng.Next(possible.Count)];
        // The picked position is dropped, so the started event has no place here. In the game, a
        // raid runs around the position it was picked for.
        m_randomEvent = pick.Key.Clone();
    }
}

public class ZoneLocation
{
    public string m_prefabName = string.Empty;
    public string m_name = string.Empty;
    public bool m_unique;
    public int m_quantity = 1;
    public float m_minDistance;
    public float m_maxDistance = 5000f;
}

public struct LocationInstance
{
    public ZoneLocation m_location;
    public Vector3 m_position;
}

/// <summary>The world's locations: GenerateLocations places every enabled ZoneLocation (seeded, repeatable).</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private bool m_locationsGenerated;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool LocationsGenerated => m_locationsGenerated;

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public void GenerateLocations(int seed)
    {
        m_locationInstances.Clear();
        var rng = new System.Random(seed);
        foreach (ZoneLocation location in m_locations)
        {
            if (location == null) continue;
            int wanted = location.m_unique ? 1 : Math.Max(0, location.m_quantity);
            for (int placed = 0, attempts = 0; placed < wanted && attempts < 1000; attempts++)
            {
                double angle = rng.NextDouble() * Math.PI * 2.0;
                double distance = location.m_minDistance + rng.NextDouble() * Math.Max(0f, location.m_maxDistance - location.m_minDistance);
                // Every instance is placed at height 30 on a ring between m_minDistance and
                // m_maxDistance, with no biome, altitude or terrain test. The game's placement
                // checks the terrain and biome of each candidate zone.
                var position = new Vector3((float)(Math.Cos(angle) * distance), 30f, (float)(Math.Sin(angle) * distance));
                if (RegisterLocation(location, position, false)) placed++;
            }
        }
        m_locationsGenerated = true;
    }

    /// <summary>Adds a location instance in a free zone.</summary>
    public bool RegisterLocation(ZoneLocation location, Vector3 position, bool generated)
    {
        Vector2i zone = GetZone(position);
        if (location == null || m_locationInstances.ContainsKey(zone)) return false;
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = position };
        m_locationsGenerated = true;
        return true;
    }

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances.Values;
}

/// <summary>Replaces each "$token" that has a translation; unknown tokens stay as they are.</summary>
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.CultureInvariant);
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public void AddWord(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return;
        m_translations[key.StartsWith("$", StringComparison.Ordinal) ? key.Substring(1) : key] = value ?? string.Empty;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

/// <summary>On-screen messages: every centre message is kept, newest last.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_centerMessages = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text ?? string.Empty);
        if (amount > 1) text += " x" + amount;
        // Top-left messages and the icon are dropped, and centre messages never expire. In the
        // game, top-left messages show in a list with their icon, and a centre message fades after
        // a while.
        if (type == MessageType.Center) m_centerMessages.Add(text);
    }

    /// <summary>The centre message on screen now (the latest), or empty.</summary>
    public string GetCenterMessage() => m_centerMessages.Count > 0 ? m_centerMessages[m_centerMessages.Count - 1] : string.Empty;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>Host: the chat input has the keyboard.</summary>
    public bool m_focused;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}

/// <summary>The game's text prompt (e.g. naming a sign).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The game's console (F5).</summary>
public class Console : MonoBehaviour
{
    public static Console instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The game's input: named buttons mapped to keys, read through UnityEngine.Input.</summary>
public static class ZInput
{
    /// <summary>Button name → key ("Inventory" is Tab).</summary>
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>(StringComparer.Ordinal)
    {
        { "Inventory", KeyCode.Tab },
        { "Use", KeyCode.E },
        { "Jump", KeyCode.Space },
    };

    /// <summary>
    /// Only the three keyboard buttons in m_buttons exist, and any other name reads as not pressed.
    /// The game's ZInput defines many more buttons, lets players rebind them and also reads
    /// gamepads.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>The camera; it captures the mouse unless a game window needs the cursor.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Only the cursor capture is imitated. This camera does not follow or orbit the player as the
    /// game's camera does.
    /// </summary>
    private void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Player.m_localPlayer == null;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

// Stand-in for Valheim (assembly_valheim): the map's pins, the message HUD, localization, the console,
// input buttons and small helpers.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3 }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
    }

    public static Minimap instance;

    public readonly List<PinData> m_pins = new List<PinData>();
    /// <summary>The large map is open.</summary>
    public bool m_largeMap;

    private void Awake() => instance = this;

    public static bool IsOpen() => instance != null && instance.m_largeMap;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool x5, bool x6)
    {
        text = Localization.instance.Localize(text);
        System.Console.WriteLine((type == MessageType.Center ? "[hud center] " : "[hud] ") + text);
    }
}

public class Localization
{
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    /// <summary>Adds a word: the key is the token without its '$'.</summary>
    public void AddWord(string key, string text) => words[key] = text;

    /// <summary>Replaces each known `$token` with its text; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        text == null ? null : Token.Replace(text, m => words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
}

public class Terminal : MonoBehaviour
{
    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>Runs a typed line as a console command; false if no command has that name.</summary>
    public bool TryRunCommand(string text) => CommandManager.Instance.TryRun(text, this);
}

public class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The game's pause menu.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The game's text entry window (signs, names).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
    }
}

public class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => includeMercurialHash ? "0.0.1-standin" : "0.0.1";
}

/// <summary>Named buttons: gamepad buttons the host presses, and mod buttons bound to keys.</summary>
public class ZInput
{
    public static ZInput instance { get; private set; }

    private static readonly HashSet<string> down = new HashSet<string>();
    private static bool gamepadActive;

    public static ZInput Initialize() => instance = new ZInput();

    public static bool GetButtonDown(string name) => down.Contains(name) || Bound(name, Input.GetKeyDown);
    public static bool GetButton(string name) => down.Contains(name) || Bound(name, Input.GetKey);
    public static bool IsGamepadActive() => gamepadActive;

    /// <summary>Host: the gamepad button goes down in this frame (the gamepad becomes the active device).</summary>
    public static void Press(string name)
    {
        down.Add(name);
        gamepadActive = true;
    }

    /// <summary>Host: a key was pressed, so the keyboard is the active device again.</summary>
    public static void UseKeyboard() => gamepadActive = false;

    /// <summary>Host: the frame is over; every button is released.</summary>
    public static void EndFrame() => down.Clear();

    /// <summary>A mod button's key; while a custom GUI blocks input, only a button active in it fires.</summary>
    private static bool Bound(string name, System.Func<KeyCode, bool> key) =>
        InputManager.Instance.Buttons.TryGetValue(name, out var button) && button.Config != null
        && (button.ActiveInCustomGUI || !GUIManager.IsInputBlocked) && key(button.Config.Value);
}

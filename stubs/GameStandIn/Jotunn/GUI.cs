// Stand-in for Jotunn (Jotunn.Managers.GUIManager, InputManager, Jotunn.Configs.ButtonConfig): panels, texts and
// buttons built as GameObjects under the GUI root, and key bindings of mod buttons.
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
        public string HintToken { get; set; }
        /// <summary>The button also fires while a custom GUI blocks the game's input.</summary>
        public bool ActiveInCustomGUI { get; set; }
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The root of custom GUI panels; the host creates it when the game's GUI exists (null on a server).</summary>
        public static GameObject CustomGUIFront { get; set; }

        private static int inputBlocks;

        /// <summary>True while any panel blocks the game's input.</summary>
        public static bool IsInputBlocked => inputBlocks > 0;

        /// <summary>Each true must be matched by a false.</summary>
        public static void BlockInput(bool state) => inputBlocks += state ? 1 : -1;

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Font NorseBold { get; } = new Font("Norsebold");

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
        {
            GameObject panel = Create("Woodpanel", parent, position);
            panel.AddComponent<Image>().type = Image.Type.Sliced;
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject obj = Create("Text", parent, position);
            Text t = obj.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return obj;
        }

        /// <summary>A button with its label as a child Text.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            GameObject button = Create("Button", parent, position);
            button.AddComponent<Image>().type = Image.Type.Sliced;
            button.AddComponent<Button>();
            Text label = Create("Text", button.transform, Vector2.zero).AddComponent<Text>();
            label.text = text;
            label.font = AveriaSerifBold;
            label.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        private static GameObject Create(string name, Transform parent, Vector2 position)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent);
            obj.transform.position = new Vector3(position.x, position.y, 0f);
            return obj;
        }
    }

    public class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();

        /// <summary>Every mod button, by name.</summary>
        public readonly Dictionary<string, ButtonConfig> Buttons = new Dictionary<string, ButtonConfig>();

        public void AddButton(string modGuid, ButtonConfig buttonConfig) => Buttons[buttonConfig.Name] = buttonConfig;
    }
}

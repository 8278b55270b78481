// Stand-in for the Unity engine (UnityEngine.InputLegacyModule): the keyboard, as the host presses it frame by frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        E = 101,
        J = 106,
        Q = 113,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        PageUp = 280,
        PageDown = 281,
        RightShift = 303,
        LeftShift = 304
    }

    public static class Input
    {
        /// <summary>Keys pressed in this frame; the host holds a key only for the frame it goes down in.</summary>
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key);

        /// <summary>Host: the key goes down in this frame.</summary>
        public static void Press(KeyCode key) => down.Add(key);

        /// <summary>Host: the frame is over; every key is released.</summary>
        public static void EndFrame() => down.Clear();
    }
}

using UnityEngine;

namespace WhisperOfTheWorld.Core
{
    /// <summary>What the running game is doing, read from its live state.</summary>
    internal static class GameState
    {
        /// <summary>A world is loaded and its network is up.</summary>
        public static bool InWorld => ZNet.instance != null && ZNetScene.instance != null;

        /// <summary>This machine runs the quests: a server or a single-player game.</summary>
        public static bool IsAuthority => ZNet.instance != null && ZNet.instance.IsServer();

        public static bool IsDedicated => ZNet.instance != null && ZNet.instance.IsDedicated();

        /// <summary>Running without graphics (a dedicated server); known before any world loads.</summary>
        public static bool IsHeadless => Application.isBatchMode;

        /// <summary>Enemies have noticed the player.</summary>
        public static bool IsLocalPlayerInDanger(Player player) => player != null && player.IsSensed();

        /// <summary>A window may open now: the local player lives, is out of danger, and no game window is open.</summary>
        public static bool IsLocalPlayerInSafeState()
        {
            Player player = Player.m_localPlayer;
            return player != null && !player.IsDead() && !IsLocalPlayerInDanger(player) && DescribeOpenModal() == null;
        }

        /// <summary>The game window that has the player's input, or null when none does.</summary>
        public static string DescribeOpenModal()
        {
            if (Menu.IsVisible()) return "the menu";
            if (InventoryGui.IsVisible()) return "the inventory";
            if (Minimap.IsOpen()) return "the map";
            if (TextInput.IsVisible()) return "a text input";
            if (Console.IsVisible()) return "the console";
            return null;
        }
    }
}

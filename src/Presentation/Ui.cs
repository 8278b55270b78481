using UnityEngine;
using WhisperOfTheWorld.Core;

namespace WhisperOfTheWorld.Presentation
{
    internal static class Ui
    {
        /// <summary>
        /// Translates a localization key when one is given, passing plain text through unchanged.
        /// Content texts may be either; placeholders (e.g. <c>{target}</c>) are resolved by callers.
        /// </summary>
        public static string Localize(string text)
        {
            // Null and empty both come back as an empty string, never null.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var localization = Localization.instance;
            // Before the game's localization exists, keys come back unchanged as raw text.
            return localization == null ? text : localization.Localize(text);
        }

        public static void ShowMessage(string text, bool center = false)
        {
            var hud = MessageHud.instance;
            // With no HUD, or on a headless server, the message is dropped silently.
            if (hud == null || GameState.IsHeadless) return;
            hud.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, Localize(text), 0, null, false, true);
        }

        /// <summary>
        /// The localization token for a biome: <c>$biome_meadows</c> etc. in Valheim's own terms,
        /// so its name is the game's own. A missing biome is shown as "?".
        /// </summary>
        public static string BiomeToken(string biome) =>
            string.IsNullOrEmpty(biome) ? "?" : "$biome_" + biome.ToLowerInvariant();
    }
}

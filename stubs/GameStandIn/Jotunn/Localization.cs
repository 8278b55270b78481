// Stand-in for Jotunn (Jotunn.Managers.LocalizationManager, Jotunn.Entities.CustomLocalization): a mod's
// translations, handed to the game's localization.
using System.Collections.Generic;
using Jotunn.Entities;
using Newtonsoft.Json;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>Adds a JSON object of `"token": "text"` pairs (tokens without '$') to the game's words.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            var words = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent);
            foreach (var pair in words) Localization.instance.AddWord(pair.Key, pair.Value);
            new BepInEx.Logging.ManualLogSource("Jotunn").LogInfo($"Loaded {words.Count} {language} texts");
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;
    }
}

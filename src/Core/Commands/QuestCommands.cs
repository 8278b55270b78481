/*
 * Defines the quest-related console commands. Each one supplies Name, Help and Execute, and
 * OfferCommand and ForgetCommand also supply completion candidates. The host-only commands check
 * GameState.IsAuthority first and return a message instead of acting, then delegate the work to
 * plugin.Authority. The other commands read the client view, the site inspector, the catalog or
 * the content registry and format the result as text. Commands that take an argument use only
 * args[0], ignore any extra arguments, and treat null or empty args as "no argument".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.GameAdapter;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.Core.Commands
{
    /// <summary>`wow_offer` - forces an offer now (optionally a specific template id). Host/SP only.</summary>
    internal sealed class OfferCommand : WowCommand
    {
        public override string Name => "wow_offer";
        public override string Help => "Whisper of the World: offer a quest now, optionally a specific template id (singleplayer/host).";

        public override List<string> CommandOptionList()
        {
            // Offers only templates that are currently available, sorted by id. Returns an empty
            // list when there is no plugin instance. ForgetCommand, by contrast, offers every
            // template key.
            return WhisperPlugin.Instance?.Content.AvailableTemplates.Select(t => t.Id).OrderBy(s => s).ToList() ?? new List<string>();
        }

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            if (!GameState.IsAuthority)
            {
                return "wow_offer only works on the host/server.";
            }

            // With no argument, null is passed and ForceOfferToLocal picks the template itself.
            string templateId = args != null && args.Length > 0 ? args[0] : null;
            return plugin.Authority.ForceOfferToLocal(templateId);
        }
    }

    /// <summary>`wow_offer_debug` - why each template would / would not be offered to the local player now.</summary>
    internal sealed class OfferDebugCommand : WowCommand
    {
        public override string Name => "wow_offer_debug";
        public override string Help => "Whisper of the World: show why each quest would (not) be offered to you now, with chances (singleplayer/host).";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            if (!GameState.IsAuthority)
            {
                return "wow_offer_debug only works on the host/server.";
            }

            // The whole report comes from the authority; this command adds only the authority
            // check.
            return plugin.Authority.DescribeOffersForLocal();
        }
    }

    /// <summary>`wow_sites` - nearby locations / dungeon doors / world structures with their prefab names.</summary>
    internal sealed class SitesCommand : WowCommand
    {
        public override string Name => "wow_sites";
        public override string Help => "Whisper of the World: list locations, dungeon doors and world structures near you (default 30 m), with prefab names for pack authors and whether an opportunity would be offered.";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            // Sites is null on a headless server, so the command returns a message instead of
            // describing anything.
            if (plugin.Sites == null)
            {
                return "Not available on a headless server.";
            }

            float radius = 30f;
            // Invariant-culture parsing accepts "12.5" whatever the system locale is. Input that
            // cannot be parsed silently keeps the 30 m default.
            if (args != null && args.Length > 0 && float.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed))
            {
                // Parsed values are clamped: "500" becomes 200 and "0" becomes 1.
                radius = UnityEngine.Mathf.Clamp(parsed, 1f, 200f);
            }

            return plugin.Sites.Describe(radius);
        }
    }

    /// <summary>`wow_memory` - what the world remembers about your character (visits, completions, skips).</summary>
    internal sealed class MemoryCommand : WowCommand
    {
        public override string Name => "wow_memory";
        public override string Help => "Whisper of the World: show what the world remembers about your character (singleplayer/host).";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            if (!GameState.IsAuthority)
            {
                return "wow_memory only works on the host/server.";
            }

            // The client's memory is flushed before the authority builds its description, so the
            // order of these two calls matters.
            plugin.Client.FlushMemoryNow();
            string text = plugin.Authority.DescribeMemoryForLocal();
            // The text is logged as well as returned, so it stays available after the console
            // output scrolls away.
            Log.Info("wow_memory:\n" + text);
            return text;
        }
    }

    /// <summary>`wow_site_info` - spawner table of the location you are standing in.</summary>
    internal sealed class SiteInfoCommand : WowCommand
    {
        public override string Name => "wow_site_info";
        public override string Help => "Whisper of the World: show the creature spawners of the location/dungeon you are in (day/night, respawn, group) and the creatures there now.";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            // There is no authority check here, so this command also works on clients. It inspects
            // the local player's current position.
            Player player = Player.m_localPlayer;
            string text = player == null
                ? "No local player."
                : SiteInspector.Describe(player.transform.position).TrimEnd();
            Log.Info("wow_site_info:\n" + text);
            return text;
        }
    }

    /// <summary>`wow_forget` - removes a completed-quest memory so it can be offered again (testing aid).</summary>
    internal sealed class ForgetCommand : WowCommand
    {
        public override string Name => "wow_forget";
        public override string Help => "Whisper of the World: forget that you completed a quest so it can be offered again (host/singleplayer; testing).";

        public override List<string> CommandOptionList()
        {
            // Lists all template keys, including unavailable ones, because a completed quest may
            // need to be forgotten even when it is disabled.
            return WhisperPlugin.Instance?.Content.Templates.Keys.OrderBy(s => s).ToList() ?? new List<string>();
        }

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            if (!GameState.IsAuthority)
            {
                return "wow_forget only works on the host/server.";
            }

            // With no argument, ForgetForLocal receives null and decides how to handle it.
            return plugin.Authority.ForgetForLocal(args != null && args.Length > 0 ? args[0] : null);
        }
    }

    /// <summary>`wow_export_catalog` - dumps the prefab/key catalog of this game (with mods) to json in config.</summary>
    internal sealed class ExportCatalogCommand : WowCommand
    {
        public override string Name => "wow_export_catalog";
        public override string Help => "Whisper of the World: export all item/creature/piece prefab names of this game (with mods) to BepInEx/config/WhisperOfTheWorld/catalog-export.json.";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            // The catalog is built on demand. If it is not ready and TryBuild fails, nothing is
            // exported.
            if (!plugin.Catalog.IsReady && !plugin.Catalog.TryBuild())
            {
                return "Catalog not ready: enter a world first.";
            }

            // Both files are written into plugin.DataDirectory. The returned path is the one shown
            // to the user.
            string path = plugin.Catalog.ExportTo(System.IO.Path.Combine(plugin.DataDirectory, "catalog-export.json"));
            // The creature and piece prefab lists are taken from the catalog that was just built
            // or confirmed ready.
            string worldDataPath = WorldDataExporter.Export(
                System.IO.Path.Combine(plugin.DataDirectory, "world-data.json"),
                plugin.Catalog.CreaturePrefabs.ToList(),
                plugin.Catalog.PiecePrefabs.ToList());
            Log.Info("Catalog exported to " + path + "; world data (spawns, vegetation, drops, recipes, locations) to " + worldDataPath + ".");
            return $"Exported {plugin.Catalog.ItemCount} items, {plugin.Catalog.CreatureCount} creatures, {plugin.Catalog.PieceCount} pieces to {path}\nWorld data (spawns, vegetation, drops, recipes, locations): {worldDataPath}";
        }
    }

    /// <summary>`wow_quests` - lists your offers / active / recent quests with progress.</summary>
    internal sealed class QuestsCommand : WowCommand
    {
        public override string Name => "wow_quests";
        public override string Help => "Whisper of the World: list your offers, active and recent quests.";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            var sb = new StringBuilder();
            // The save path line appears only while the authority is running, which happens on the
            // host.
            if (plugin.Authority.IsRunning)
            {
                sb.AppendLine("Authority save: " + plugin.Authority.SavePath);
            }

            PlayerQuestView view = plugin.Client.View;
            // View is null until the client has registered with the authority. In that case the
            // output is only this message, plus the save path if one was shown.
            if (view == null)
            {
                return sb.Append("No quest view yet (not registered with the authority).").ToString();
            }

            sb.AppendLine($"Revision {view.Revision}, {view.Quests.Count} quest(s):");
            foreach (QuestView quest in view.Quests)
            {
                // Deferred quests are marked "(later)".
                sb.Append($"  {quest.InstanceId} [{quest.Category}] {quest.TemplateId} — {quest.Status}{(quest.Deferred ? " (later)" : string.Empty)}");
                if (quest.SecondsLeft.HasValue)
                {
                    // F0 rounds the remaining seconds to a whole number.
                    sb.Append($" {quest.SecondsLeft.Value:F0}s left");
                }

                sb.AppendLine();
                foreach (ObjectiveView objective in quest.Objectives)
                {
                    // The target token is added in parentheses only when it is not null.
                    sb.AppendLine($"      {objective.Type} {objective.Target}{(objective.TargetToken != null ? " (" + objective.TargetToken + ")" : string.Empty)}: {objective.Current}/{objective.Required}");
                }
            }

            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// `wow_reload` - re-scans pack files from disk.
    /// Only the host/server may do this while in a world; content is owned by the authority.
    /// </summary>
    internal sealed class ReloadCommand : WowCommand
    {
        public override string Name => "wow_reload";
        public override string Help => "Whisper of the World: reload content packs from disk (singleplayer/host only).";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            // Outside a world anyone can reload content. Inside a world only the authority may
            // reload.
            if (GameState.InWorld && !GameState.IsAuthority)
            {
                return "wow_reload is only available to the host/server. Content is owned by the authority.";
            }

            plugin.ReloadContent("console");
            // The error count is read from the registry after the reload, so it reflects the files
            // as they are now on disk.
            int errors = plugin.Content.Issues.Count(i => i.Severity == IssueSeverity.Error);
            return $"Reloaded: {plugin.Content.Packs.Count} pack(s), {plugin.Content.Templates.Count} template(s), {errors} error(s). See wow_packs.";
        }
    }
}

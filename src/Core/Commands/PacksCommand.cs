/*
 * Builds the text report for the wow_packs console command from the plugin's ContentRegistry. The
 * report has a header with the pack count and fingerprint, one line per loaded pack, one line per
 * quest template sorted by category and then id, and finally every recorded content issue.
 */
using System.IO;
using System.Linq;
using System.Text;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Content.Models;

namespace WhisperOfTheWorld.Core.Commands
{
    /// <summary>`wow_packs` - lists loaded packs, quest templates, and content issues.</summary>
    internal sealed class PacksCommand : WowCommand
    {
        public override string Name => "wow_packs";
        public override string Help => "Whisper of the World: list content packs, quest templates and validation issues.";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            ContentRegistry content = plugin.Content;
            var sb = new StringBuilder();
            sb.AppendLine($"Packs: {content.Packs.Count} — fingerprint {content.Fingerprint}");
            foreach (LoadedPack pack in content.Packs)
            {
                sb.AppendLine($"  {pack.Pack.PackId} r{pack.Pack.Revision} ({pack.Source}: {Path.GetFileName(pack.FilePath)}) — {pack.Pack.Quests.Count} quest(s)");
            }

            foreach (QuestTemplate template in content.Templates.Values.OrderBy(t => t.Category).ThenBy(t => t.Id))
            {
                // The category toggle is checked separately from availability, so a template can
                // show as "ok (category off)".
                bool categoryOn = plugin.Settings.IsCategoryEnabled(template.Category);
                // The status reads "pending" until reference validation has run, then "ok" or
                // "DISABLED". The reasons are listed only for DISABLED templates.
                string available = !content.ReferencesValidated ? "pending" : content.IsAvailable(template.Id) ? "ok" : "DISABLED";
                sb.AppendLine($"  [{template.Category}] {template.Id} r{template.Revision} — {available}{(categoryOn ? "" : " (category off)")}");
                if (available == "DISABLED")
                {
                    foreach (string reason in content.GetUnavailableReasons(template.Id))
                    {
                        sb.AppendLine("      - " + reason);
                    }
                }
            }

            // The Issues section is left out entirely when there are no issues.
            if (content.Issues.Count > 0)
            {
                sb.AppendLine($"Issues ({content.Issues.Count}):");
                foreach (ContentIssue issue in content.Issues)
                {
                    sb.AppendLine("  " + issue);
                }
            }

            // TrimEnd removes the newline that AppendLine leaves at the end.
            return sb.ToString().TrimEnd();
        }
    }
}

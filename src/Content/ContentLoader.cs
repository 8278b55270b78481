/*
 * Scans pack source directories for top-level JSON files, parses each file into a QuestPack,
 * validates its structure, and collects the packs that pass. LoadAll drives the scan and calls
 * LoadFile once per file. LoadFile reports problems by appending a ContentIssue to the caller's
 * list and returning null, and it does this instead of throwing for the JSON, I/O and access
 * exceptions it catches. Packs are deduplicated case-insensitively by pack id: a later file
 * replaces an earlier one but keeps the position where that id first appeared. The allowlist
 * filters packs only after they are parsed, so skipped packs are still validated and their issues
 * are still reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using WhisperOfTheWorld.Content.Models;

namespace WhisperOfTheWorld.Content
{
    /// <summary>A parsed pack JSON file, the path it was loaded from, and the source label (global/instance).</summary>
    public sealed class LoadedPack
    {
        public QuestPack Pack { get; }
        public string FilePath { get; }
        public string Source { get; }

        public LoadedPack(QuestPack pack, string filePath, string source)
        {
            Pack = pack;
            FilePath = filePath;
            Source = source;
        }
    }

    /// <summary>A directory to scan plus the label recorded for every pack loaded from it.</summary>
    public sealed class PackSource
    {
        public string Directory { get; }
        public string Label { get; }

        public PackSource(string directory, string label)
        {
            Directory = directory;
            Label = label;
        }
    }

    /// <summary>Thresholds used while loading/validating a pack file.</summary>
    public sealed class ContentLoadSettings
    {
        public int SupportedSchema { get; set; }
        public long MaxFileBytes { get; set; }
        public int MaxRewardAmount { get; set; }
        public IReadOnlyCollection<string> KnownBiomes { get; set; }
        public IReadOnlyCollection<string> KnownSkills { get; set; }
        /// <summary>
        /// An empty set means "load every pack file", otherwise only
        /// pack ids in this set are loaded.
        /// </summary>
        public ISet<string> Allowlist { get; set; }
    }

    /// <summary>Scans pack json files and parses them into <see cref="QuestPack"/>. Never throws for bad content.</summary>
    public static class ContentLoader
    {
        /// <summary>
        /// With TypeNameHandling.None and metadata properties ignored, a $type entry in a pack file
        /// cannot choose the CLR type. Unknown properties raise a JsonException, which LoadFile
        /// reports as invalid JSON. Date-like strings stay strings, and nesting deeper than 32
        /// levels fails. Enums must be written as names, because the converter rejects integer
        /// values.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MissingMemberHandling = MissingMemberHandling.Error,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            MaxDepth = 32,
            Converters = { new StringEnumConverter { AllowIntegerValues = false } },
        };

        /// <summary>
        /// Sources are processed in the order given, and files within a source in case-insensitive
        /// name order, so which duplicate wins is deterministic: with a global source listed before
        /// an instance source, an instance pack overrides a global pack with the same id. The
        /// issues list must be non-null; it is only appended to, never cleared.
        /// </summary>
        public static List<LoadedPack> LoadAll(IEnumerable<PackSource> sources, ContentLoadSettings settings, List<ContentIssue> issues)
        {
            // byPackId holds the current winning pack for each id, and order records ids in
            // first-seen order.
            var byPackId = new Dictionary<string, LoadedPack>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (PackSource source in sources)
            {
                // A missing or empty directory is skipped without recording any issue.
                if (string.IsNullOrEmpty(source.Directory) || !Directory.Exists(source.Directory))
                {
                    continue;
                }

                // Only the top directory is scanned, so JSON files in subfolders are never loaded.
                string[] files = Directory.GetFiles(source.Directory, "*.json", SearchOption.TopDirectoryOnly)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                foreach (string file in files)
                {
                    LoadedPack pack = LoadFile(file, source.Label, settings, issues);
                    if (pack == null)
                    {
                        continue;
                    }

                    string packId = pack.Pack.PackId;
                    // A null or empty allowlist loads every pack. This warning uses the full path
                    // as its file, while issues from LoadFile use only the file name.
                    if (settings.Allowlist != null && settings.Allowlist.Count > 0 && !settings.Allowlist.Contains(packId))
                    {
                        issues.Add(new ContentIssue(IssueSeverity.Warning, file, "packId", $"Pack '{packId}' skipped: not in PackAllowlist."));
                        continue;
                    }

                    // The comparison is case-insensitive, so ids "Foo" and "foo" count as the same
                    // pack.
                    if (byPackId.TryGetValue(packId, out LoadedPack previous))
                    {
                        // Same packId: the later file wins.
                        issues.Add(new ContentIssue(IssueSeverity.Warning, file, "packId", $"Pack '{packId}' overrides {previous.Source} file {Path.GetFileName(previous.FilePath)}."));
                    }
                    else
                    {
                        order.Add(packId);
                    }

                    // This assignment runs for both new and duplicate ids, which is how the later
                    // file replaces the earlier one.
                    byPackId[packId] = pack;
                }
            }

            // Example: a.json has id X, b.json has id Y, c.json has id X. Then order is [X, Y], X
            // maps to c.json, and the result is [c, b].
            return order.Select(id => byPackId[id]).ToList();
        }

        /// <summary>
        /// Returns null whenever an Error issue was recorded for the file. Warnings are added to
        /// issues but do not stop the load.
        /// </summary>
        public static LoadedPack LoadFile(string file, string sourceLabel, ContentLoadSettings settings, List<ContentIssue> issues)
        {
            string name = Path.GetFileName(file);
            try
            {
                var fileInfo = new FileInfo(file);
                // The size is checked before the file is read. A file of exactly MaxFileBytes is
                // accepted.
                if (fileInfo.Length > settings.MaxFileBytes)
                {
                    // The KB values use integer division, so a file just over the limit can show
                    // the same number on both sides, for example 1024 KB against 1024 KB.
                    issues.Add(new ContentIssue(IssueSeverity.Error, name, "$", $"File is {fileInfo.Length / 1024} KB, above MaxPackFileSizeKb ({settings.MaxFileBytes / 1024} KB)."));
                    return null;
                }

                string json = File.ReadAllText(file);
                // Syntax errors, unknown members, excess depth and integer enum values all throw a
                // JsonException, which is caught below.
                var pack = JsonConvert.DeserializeObject<QuestPack>(json, SerializerSettings);
                // Only the file name is passed, so validation issues name the file without its
                // directory.
                List<ContentIssue> structuralIssues = ContentValidator.ValidateStructure(pack, name, settings.SupportedSchema, settings.KnownBiomes, settings.MaxRewardAmount,
                    settings.KnownSkills);
                issues.AddRange(structuralIssues);
                // A single Error-severity issue rejects the whole file, even though its other
                // issues have already been added.
                if (structuralIssues.Any(i => i.Severity == IssueSeverity.Error))
                {
                    return null;
                }

                // Keep the source pack id on every template and opportunity.
                foreach (QuestTemplate template in pack.Quests)
                {
                    template.PackId = pack.PackId;
                }

                foreach (OpportunityDefinition opportunity in pack.Opportunities)
                {
                    opportunity.PackId = pack.PackId;
                }

                // The full path is stored here. LoadAll reduces it to a file name in override
                // warnings, and wow_packs does the same when it displays packs.
                return new LoadedPack(pack, file, sourceLabel);
            }
            catch (JsonException ex)
            {
                // The path "$" marks an issue that applies to the whole file rather than to one
                // field. Exception types other than the three caught here propagate to the caller.
                issues.Add(new ContentIssue(IssueSeverity.Error, name, "$", $"Invalid JSON: {ex.Message}"));
            }
            catch (IOException ex)
            {
                issues.Add(new ContentIssue(IssueSeverity.Error, name, "$", $"Cannot read file: {ex.Message}"));
            }
            catch (UnauthorizedAccessException ex)
            {
                issues.Add(new ContentIssue(IssueSeverity.Error, name, "$", $"Cannot read file: {ex.Message}"));
            }

            return null;
        }
    }
}

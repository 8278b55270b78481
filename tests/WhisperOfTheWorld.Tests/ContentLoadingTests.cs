/*
 * Writes pack files into a temporary folder through PackFolder, loads them into a ContentRegistry,
 * and checks the issues, availability and fingerprint the load gives. One test loads a good pack
 * with a catalog. The theory writes one or two files and expects exactly one issue. The
 * fingerprint lists loaded packs as id@revision and is empty when nothing loaded.
 */
using System.Collections.Generic;
using System.IO;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Content.Models;
using Xunit;

namespace WhisperOfTheWorld.Tests
{
    public sealed class ContentLoadingTests : System.IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, which Dispose removes again.
        /// </summary>
        private readonly PackFolder folder = new PackFolder();

        public void Dispose() => folder.Dispose();

        [Fact]
        public void A_good_pack_loads_with_its_pack_id_and_places()
        {
            folder.Write("a.json", PackFolder.Edit("").ToString());
            Directory.CreateDirectory(Path.Combine(folder.Dir, "sub"));
            // The broken file in a subfolder must raise no issue, since only files directly in the
            // folder are loaded.
            folder.Write("sub/broken.json", "{");   // only top-level files are read

            var registry = folder.Load(new FakeCatalog());

            Assert.Empty(registry.Issues);
            // Passing a catalog makes the registry check game references, and ReferencesValidated
            // reports that it did.
            Assert.True(registry.ReferencesValidated);
            Assert.True(registry.IsAvailable("q1"));
            Assert.Equal("test_pack", registry.Templates["q1"].PackId);
            // Opportunities match on both kind and target: CaveDeep matches as a dungeon entrance
            // but not as a location.
            Assert.Equal("test_pack", registry.MatchOpportunity(SiteKind.DungeonEntrance, "CaveDeep").PackId);
            Assert.Null(registry.MatchOpportunity(SiteKind.Location, "CaveDeep"));
        }

        // Files are edits of the base pack (see PackFolder), or raw text when they start with '{'.
        [Theory]
        [InlineData(IssueSeverity.Error, "Invalid JSON: ", "", null, 65536, "{ \"packId\": ")]
        [InlineData(IssueSeverity.Error, "Invalid JSON: Could not find member 'colour' on object of type 'QuestTemplate'", "", null, 65536, "quests[0].colour=1")]
        [InlineData(IssueSeverity.Error, "KB, above MaxPackFileSizeKb (0 KB).", "", null, 100, "")]
        [InlineData(IssueSeverity.Error, "revision must be >= 1.", "", null, 65536, "revision=0")]
        [InlineData(IssueSeverity.Warning, "Main quests never expire; value ignored.", "test_pack@1", null, 65536,
            "quests[0].category='Main';quests[0].generation={'expiresAfterDays':2}")]
        [InlineData(IssueSeverity.Warning, "Pack 'test_pack' skipped: not in PackAllowlist.", "", "other_pack", 65536, "")]
        [InlineData(IssueSeverity.Warning, "Pack 'test_pack' overrides global file a.json.", "test_pack@2", null, 65536, "", "revision=2")]
        [InlineData(IssueSeverity.Error, "Pack 'second' rejected: quest ids already defined by another pack: q1.", "test_pack@1", null, 65536, "", "packId='second'")]
        [InlineData(IssueSeverity.Warning, "Opportunity 'cave': quest 'q1' is not siteOnly; the place will only be recorded.", "test_pack@1", null, 65536,
            "opportunities[0].quest='q1'")]
        public void A_bad_file_gives_one_issue(IssueSeverity severity, string message, string loaded, string allow, int maxBytes, params string[] files)
        {
            // Text starting with '{' is written as is, so broken JSON can be tested; anything else
            // is an edit list applied to the base pack. The index picks the name, a.json first and
            // b.json second, which decides which file the override warning names.
            for (int i = 0; i < files.Length; i++)
                folder.Write((char)('a' + i) + ".json", files[i].StartsWith("{") ? files[i] : PackFolder.Edit(files[i]).ToString());
            var settings = PackFolder.Settings();
            // The size case allows 100 bytes, which the message shows rounded down to 0 KB; the
            // other cases allow 65536.
            settings.MaxFileBytes = maxBytes;
            // An allowlist naming only other_pack makes test_pack be skipped with a warning.
            if (allow != null) settings.Allowlist = new HashSet<string> { allow };

            var registry = folder.Load(settings: settings);

            var issue = Assert.Single(registry.Issues);
            Assert.Equal(severity, issue.Severity);
            Assert.Contains(message, issue.Message);
            // Warnings keep the pack loaded, so those cases expect test_pack@1, or test_pack@2
            // when b.json's revision 2 overrides a.json. Errors and the allowlist skip leave the
            // fingerprint empty, and the rejected second pack leaves only test_pack@1.
            Assert.Equal(loaded, registry.Fingerprint);
        }
    }
}

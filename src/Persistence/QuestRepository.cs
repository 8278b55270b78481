using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Persistence
{
    /// <summary>
    /// Reads and writes the per-world quest save. Locations, in order of preference:
    ///  1. the world's own save directory, when it exists;
    ///  2. otherwise the given fallback directory (covers dedicated servers and odd setups).
    ///
    /// Crash safety: new data is written to a temp file, flushed, then swapped in, and the previous
    /// file is kept as a .bak. An unreadable file is quarantined rather than deleted.
    ///
    /// One file holds every player's quests for the world.
    /// </summary>
    internal sealed class QuestRepository
    {
        /// <summary>
        /// No type names are honoured and metadata is ignored, so the file cannot choose which
        /// classes are built. Unknown fields are skipped, date-like strings stay strings, enums are
        /// written by name, and nesting deeper than 32 fails the read.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            MaxDepth = 32,
            Formatting = Formatting.Indented,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        public string FilePath { get; }
        public bool ReadOnly { get; private set; }

        private readonly string alternatePath;

        private QuestRepository(string filePath, string alternatePath)
        {
            FilePath = filePath;
            this.alternatePath = alternatePath;
        }

        /// <summary>
        /// Builds the repository for the current world.
        /// </summary>
        public static QuestRepository ForCurrentWorld(string fallbackDirectory)
        {
            var zn = ZNet.instance;
            var world = zn != null ? zn.GetWorld() : null;
            var uid = zn != null ? zn.GetWorldUID() : 0;
            var name = world?.m_name ?? (zn != null ? zn.GetWorldName() : "world");

            var fallback = Path.Combine(fallbackDirectory, "saves");
            // The fallback name carries the world uid, so same-named worlds do not share a file.
            // For example, "a/b" with uid 42 becomes "a_b_42.wotw.json".
            var fallbackFile = Path.Combine(fallback, $"{Sanitize(name)}_{uid}.wotw.json");

            // Prefer the world's own directory, resolved per call from the world's current file
            // source. We never create the directory here - that is the game's business.
            string worldDirectory = null;
            try
            {
                if (world != null && world.m_fileSource != (FileHelpers.FileSource)4)
                {
                    var remote = world.GetSaveDirectory(world.m_fileSource);
                    if (!string.IsNullOrEmpty(remote) && Directory.Exists(remote)) worldDirectory = remote;
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Cannot resolve world save directory: {ex.Message}");
            }

            // Both places are checked every load; the newer file wins (see AdoptAlternateIfNewer).
            if (worldDirectory != null)
            {
                // The file in the world's own directory has no uid in its name; world mismatches
                // are caught by the WorldUid check on load.
                var remoteFile = Path.Combine(worldDirectory, Sanitize(name) + ".wotw.json");
                return new QuestRepository(remoteFile, fallbackFile);
            }

            // The fallback directory is created only when it is used as the primary location.
            Directory.CreateDirectory(fallback);
            return new QuestRepository(fallbackFile, null);
        }

        /// <summary>
        /// Loads the save, or a fresh one when none exists yet.
        /// </summary>
        public QuestWorldSave Load(long worldUid, string worldName)
        {
            AdoptAlternateIfNewer(worldUid);
            return LoadPrimary(worldUid, worldName);
        }

        /// <summary>
        /// The world's cloud/local setting changes where its saves live. Without this check,
        /// toggling that setting would silently fork the quest save: work done under one location
        /// invisible under the other. Whichever copy is newer wins; the loser is kept as a
        /// .replaced file rather than deleted.
        /// </summary>
        private void AdoptAlternateIfNewer(long worldUid)
        {
            if (string.IsNullOrEmpty(alternatePath) || !File.Exists(alternatePath)) return;
            try
            {
                var primaryExists = File.Exists(FilePath);
                // On equal write times the primary copy is kept.
                if (primaryExists && File.GetLastWriteTimeUtc(FilePath) >= File.GetLastWriteTimeUtc(alternatePath))
                    return;

                var candidate = TryRead(alternatePath, out var error);
                if (candidate == null)
                {
                    Log.Warning($"Ignoring unreadable quest save at {alternatePath}: {error}");
                    return;
                }
                // A uid of 0 on either side counts as unknown, and the file is then adopted
                // without a world check.
                if (candidate.WorldUid != 0 && worldUid != 0 && candidate.WorldUid != worldUid)
                    return; // belongs to another world

                if (primaryExists)
                    File.Copy(FilePath, $"{FilePath}.replaced-{DateTime.UtcNow:yyyyMMddHHmmss}", overwrite: false);
                File.Copy(alternatePath, FilePath, overwrite: true);
                Log.Warning($"World storage changed (cloud/local): adopted the newer quest save from {alternatePath}. The old file was kept.");
            }
            catch (Exception ex)
            {
                Log.Warning($"Could not adopt quest save from the other storage location: {ex.Message}");
            }
        }

        private QuestWorldSave LoadPrimary(long worldUid, string worldName)
        {
            var save = TryRead(FilePath, out var readError);
            // A null result with the file present means the file exists but could not be read, as
            // opposed to a first run.
            if (save == null && File.Exists(FilePath))
            {
                Log.Error($"Quest save unreadable ({readError}); trying backup.");
                // Quarantine copies and leaves the unreadable file at FilePath; the backup is read
                // instead.
                Quarantine(FilePath);
                save = TryRead(FilePath + ".bak", out var backupError);
                if (save == null && File.Exists(FilePath + ".bak"))
                    Log.Error($"Backup unreadable too ({backupError}).");
                else if (save != null)
                    Log.Warning("Quest save restored from backup.");
            }

            if (save == null)
            {
                Log.Info($"No quest save yet; starting fresh at {FilePath}.");
                return new QuestWorldSave { WorldUid = worldUid, WorldName = worldName };
            }

            // Schema 1 is the newest this code writes; anything higher is loaded but never saved
            // over.
            if (save.SchemaVersion > QuestWorldSave.CurrentSchema)
            {
                // Written by a newer build: load it, but never write over it.
                ReadOnly = true;
                Log.Error($"Quest save schema {save.SchemaVersion} is newer than this mod ({QuestWorldSave.CurrentSchema}). " +
                          "Loaded read-only: progress will NOT be saved. Update the mod.");
            }
            if (save.WorldUid != 0 && worldUid != 0 && save.WorldUid != worldUid)
            {
                Log.Warning($"Quest save belongs to world uid {save.WorldUid}, current is {worldUid}. Keeping it aside and starting fresh.");
                // The other world's file is kept as a copy. The fresh save takes over FilePath at
                // the next Save.
                Quarantine(FilePath);
                return new QuestWorldSave { WorldUid = worldUid, WorldName = worldName };
            }

            // The stored uid and name are rewritten to the current world's, so a save with uid 0
            // is claimed here and a renamed world updates its name.
            save.WorldUid = worldUid;
            save.WorldName = worldName;
            Log.Info($"Quest save loaded: {save.Players.Count} player(s), {save.Ledger.Count} ledger entr(ies).");
            return save;
        }

        public bool Save(QuestWorldSave save)
        {
            // It returns false without touching disk, both for read-only saves and for null.
            if (ReadOnly || save == null) return false;

            var tempPath = FilePath + ".tmp";
            try
            {
                var json = JsonConvert.SerializeObject(save, Settings);
                // A save is only ever worth keeping if it can be read back.
                JsonConvert.DeserializeObject<QuestWorldSave>(json, Settings);

                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var data = Encoding.UTF8.GetBytes(json);
                    fs.Write(data, 0, data.Length);
                    // Flush(true) pushes the data to disk before the swap, so a crash never leaves
                    // a half-written primary.
                    fs.Flush(true);
                }

                if (File.Exists(FilePath))
                    File.Replace(tempPath, FilePath, FilePath + ".bak");
                else
                    File.Move(tempPath, FilePath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Quest save failed", ex);
                // A leftover temp file is removed on failure; a failure to remove it is ignored.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return false;
            }
        }

        private static QuestWorldSave TryRead(string path, out string error)
        {
            error = null;
            if (!File.Exists(path)) return null;
            try
            {
                return JsonConvert.DeserializeObject<QuestWorldSave>(File.ReadAllText(path), Settings);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        private static void Quarantine(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var renamed = $"{path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
                File.Copy(path, renamed, overwrite: false);
                Log.Warning($"Kept a copy of the unreadable file: {renamed}");
            }
            catch (Exception ex)
            {
                Log.Warning($"Could not quarantine quest save: {ex.Message}");
            }
        }

        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "world";
            // Each character that is invalid in file names on this platform becomes an underscore;
            // '/' is invalid everywhere.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}

/*
 * Serves as the BepInEx and Jotunn entry point that builds the mod's services and connects them to
 * the game. Awake creates the services in dependency order, points the Harmony objective hooks at
 * client reporting and the network, loads localization and quest content packs, subscribes to game
 * and Jotunn events that revalidate content once the game registries exist, and registers the
 * console commands. Update ticks the world, authority, client and presentation services every
 * frame, each inside a guard that rate-limits error logs. On quit, authority state is persisted,
 * and OnDestroy disposes services and unsubscribes from events.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Core.Commands;
using WhisperOfTheWorld.Core.Config;
using WhisperOfTheWorld.Domain;
using WhisperOfTheWorld.GameAdapter;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.Presentation;
using WhisperOfTheWorld.Quests;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.Core
{
    /// <summary>
    /// Jotunn's compatibility check requires every peer to run this mod with a matching major and
    /// minor version.
    /// </summary>
    [BepInPlugin("codex.whisperoftheworld", "Whisper of the World", "0.9.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class WhisperPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first thing in Awake, so it is null until the plugin has awoken.
        /// </summary>
        internal static WhisperPlugin Instance { get; private set; }

        internal WowConfig Settings { get; private set; }
        internal EventBus Bus { get; private set; }
        internal ContentRegistry Content { get; private set; }
        internal ValheimGameCatalog Catalog { get; private set; }
        internal WorldAwarenessService World { get; private set; }
        internal QuestNetwork Network { get; private set; }
        internal AuthorityService Authority { get; private set; }
        internal ClientQuestState Client { get; private set; }
        /// <summary>
        /// Ui and Sites stay null on a headless server, so every use of them must tolerate null.
        /// </summary>
        internal QuestUi Ui { get; private set; }
        internal SiteOpportunityController Sites { get; private set; }

        internal string PluginDirectory { get; private set; }
        internal string DataDirectory { get; private set; }
        /// <summary>
        /// Bundled packs sit beside the plugin assembly and user packs sit under the BepInEx config
        /// folder; both depend on directories that are only set in Awake.
        /// </summary>
        internal string BundledPacksDirectory => Path.Combine(PluginDirectory, "packs");
        internal string UserPacksDirectory => Path.Combine(DataDirectory, "packs");

        private Harmony harmony;
        private BiomeGateNotifier biomeGate;
        private ContractPins contractPins;
        /// <summary>
        /// One shared deadline throttles errors from all guarded systems together, not per system.
        /// </summary>
        private float nextErrorLog;

        private void Awake()
        {
            Instance = this;

            // Settings must exist before Log.Init, because the logger reads the debug flag through
            // this lambda on each call.
            Settings = new WowConfig(Config);
            Log.Init(Logger, () => Settings.DebugLogging.Value);

            // When Info.Location has no directory part, the general BepInEx plugin path is used
            // instead.
            PluginDirectory = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
            DataDirectory = Path.Combine(Paths.ConfigPath, "WhisperOfTheWorld");
            // A failure here only logs a warning, so later pack loading must cope with the user
            // pack folder being absent.
            TryCreateDirectory(UserPacksDirectory);

            Bus = new EventBus();
            Content = new ContentRegistry();
            Catalog = new ValheimGameCatalog();
            World = new WorldAwarenessService(Settings, Bus, Catalog);

            // The network is registered before the authority and client services are built,
            // because both take it as a dependency.
            Network = new QuestNetwork();
            Network.Register();
            Authority = new AuthorityService(Settings, Content, Catalog, Network, World, Bus, DataDirectory);
            Client = new ClientQuestState(Settings, Network, Content, Bus);

            // A dedicated server has no UI, so site offers, biome notices and map pins are never
            // created there.
            if (!GameState.IsHeadless)
            {
                Ui = new QuestUi(Settings, Client, Catalog);
                Ui.RegisterInput();
                Sites = new SiteOpportunityController(Settings, Authority, Content, Ui, Client);
                biomeGate = new BiomeGateNotifier(Settings, Catalog, Bus, Client);
                contractPins = new ContractPins(Client);
            }

            harmony = new Harmony("codex.whisperoftheworld");
            // The delegates are assigned before Apply so the patches already have targets the
            // first time they fire.
            ObjectiveHooks.Report = Client.ReportClaim;
            ObjectiveHooks.KillRegistered = token => RewardApplier.RecordBossKill(token, Catalog.Bosses);
            ObjectiveHooks.BossDied = death =>
            {
                // Boss deaths go to the authority instead of local client state; a killer id of 0
                // means no player killer, and in that case the skill is sent as null.
                Network.SendToAuthority(MessageType.BossDeath, new BossDeathMessage
                {
                    Token = death.Token,
                    X = death.Position.x,
                    Y = death.Position.y,
                    Z = death.Position.z,
                    KillerPlayerId = death.KillerPlayerId,
                    KillerSkill = death.KillerPlayerId != 0L ? death.KillerSkill.ToString() : null
                });
            };
            ObjectiveHooks.CreatureDied = death => Client.ReportCreatureDeath(death.Token, death.Position, death.CreatureId);
            ObjectiveHooks.ChestOpened = Client.ReportChestOpened;
            ObjectiveHooks.IsMarked = Client.IsMarked;
            ObjectiveHooks.Apply(harmony);

            // Content loads now, before the game registries exist, so prefab references remain
            // unvalidated until OnRegistriesReady or the first player spawn.
            LoadLocalization();
            ReloadContent("startup");

            // Both registry events share one handler, and Catalog.TryBuild decides whether enough
            // has been registered to proceed.
            PrefabManager.OnPrefabsRegistered += OnRegistriesReady;
            ItemManager.OnItemsRegistered += OnRegistriesReady;
            Game.m_playerInitialSpawn += OnPlayerInitialSpawn;
            SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;

            var commands = CommandManager.Instance;
            commands.AddConsoleCommand(new StatusCommand());
            commands.AddConsoleCommand(new PacksCommand());
            commands.AddConsoleCommand(new ReloadCommand());
            commands.AddConsoleCommand(new OfferCommand());
            commands.AddConsoleCommand(new OfferDebugCommand());
            commands.AddConsoleCommand(new SitesCommand());
            commands.AddConsoleCommand(new SiteInfoCommand());
            commands.AddConsoleCommand(new MemoryCommand());
            commands.AddConsoleCommand(new QuestsCommand());
            commands.AddConsoleCommand(new ForgetCommand());
            commands.AddConsoleCommand(new ExportCatalogCommand());

            Log.Info($"Whisper of the World 0.9.0 loaded (Valheim {Version.GetVersionString(false)}).");
        }

        private void Update()
        {
            // One faulting system must not freeze the others; report rarely.
            var now = Time.realtimeSinceStartup;
            // The null-conditional calls allow for services that were never created, such as Ui on
            // a headless server.
            Guard("world awareness", () => World?.Tick(now));
            Guard("authority", () => Authority?.Tick(now));
            Guard("client", () => Client?.Tick(now));
            Guard("ui", () => Ui?.Update(now));
            Guard("places", () => Sites?.Tick(now));
            Guard("contract pins", () => contractPins?.Tick(now));
        }

        private void Guard(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Any error within five seconds of the last logged one is dropped; for example, a
                // UI error logged at t=10 silences an authority error at t=12, and the next error
                // is logged only at t>=15.
                if (Time.realtimeSinceStartup < nextErrorLog)
                {
                    return;
                }
                nextErrorLog = Time.realtimeSinceStartup + 5f;
                Log.Error($"Update of {name} failed", ex);
            }
        }

        private void OnApplicationQuit()
        {
            // Authority state is saved here, before OnDestroy disposes the authority service.
            Authority?.Persist("application quit");
        }

        private void OnDestroy()
        {
            // Presentation objects are disposed before the Client and Authority services they were
            // built from, and the static event subscriptions are removed so this destroyed
            // instance is no longer called.
            Ui?.Dispose();
            biomeGate?.Dispose();
            contractPins?.Dispose();
            Client?.Dispose();
            Authority?.Dispose();
            harmony?.UnpatchSelf();
            PrefabManager.OnPrefabsRegistered -= OnRegistriesReady;
            ItemManager.OnItemsRegistered -= OnRegistriesReady;
            Game.m_playerInitialSpawn -= OnPlayerInitialSpawn;
            SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
            Bus?.Clear();
        }

        internal void ReloadContent(string reason)
        {
            try
            {
                // The cast to long happens before multiplying, so a large kilobyte setting cannot
                // overflow int; for example, 512 KB gives 524288 bytes.
                var settings = new ContentLoadSettings
                {
                    SupportedSchema = 1,
                    MaxFileBytes = (long)Settings.MaxPackFileSizeKb.Value * 1024,
                    MaxRewardAmount = Settings.MaxRewardAmount.Value,
                    KnownBiomes = Catalog.BiomeNames,
                    KnownSkills = ValheimGameCatalog.SkillNames,
                    Allowlist = Settings.GetPackAllowlist()
                };

                // Bundled packs are listed before the user's config packs.
                var sources = new[]
                {
                    new PackSource(BundledPacksDirectory, "bundled"),
                    new PackSource(UserPacksDirectory, "config")
                };

                Content.Reload(sources, settings, Catalog);
                ReportContent(reason);
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown, so Awake and the event handlers that call
                // this keep running.
                Log.Error("Content reload failed", ex);
            }
        }

        private void ReportContent(string reason)
        {
            foreach (var issue in Content.Issues)
            {
                if (issue.Severity == IssueSeverity.Error)
                {
                    Log.Error(issue.ToString());
                }
                else
                {
                    Log.Warning(issue.ToString());
                }
            }

            // Each issue is logged at error or warning level to match its severity, then a
            // one-line summary notes whether prefab references are still pending.
            var available = Content.AvailableTemplates!.Count();
            Log.Info($"Content ({reason}): {Content.Packs!.Count} pack(s), {Content.Templates!.Count} quest template(s), " +
                     $"{available} available{(Content.ReferencesValidated ? string.Empty : " (prefab references pending)")}.");

            // Per-template reasons are listed only after validation, because before that the
            // unavailability may just be a check that has not run yet.
            if (!Content.ReferencesValidated)
            {
                return;
            }

            foreach (var id in Content.Templates!.Keys.Where(id => !Content.IsAvailable(id)))
            {
                Log.Warning($"Template '{id}' disabled: " + string.Join("; ", Content.GetUnavailableReasons(id)));
            }
        }

        private void OnRegistriesReady()
        {
            // A false result means the registries are not complete yet; the handler waits for the
            // other registry event or the player spawn to try again.
            if (!Catalog.TryBuild())
            {
                return;
            }
            Content.RevalidateReferences(Catalog);
            ReportContent("game catalog ready");
            World!.RequestRefresh("game catalog ready");
        }

        private void OnPlayerInitialSpawn()
        {
            if (Catalog.TryBuild())
            {
                Content.RevalidateReferences(Catalog);
                ReportContent("player spawned");
            }
            // A world refresh is requested even when the catalog could not be built yet.
            World!.RequestRefresh("player spawned");
        }

        /// <summary>
        /// Synchronized configuration can change the allowlist and size or reward limits, so the
        /// content is reloaded under the new values.
        /// </summary>
        private void OnConfigurationSynchronized(object sender, ConfigurationSynchronizationEventArgs e)
        {
            Log.Debug(() => $"Configuration synchronized (initial: {e.InitialSynchronization}).");
            ReloadContent("config synchronized");
        }

        private void LoadLocalization()
        {
            var root = Path.Combine(PluginDirectory, "Localization");
            if (!Directory.Exists(root))
            {
                Log.Warning("Localization folder not found: " + root);
                return;
            }

            var localization = LocalizationManager.Instance.GetLocalization();
            var files = 0;
            // Each subfolder name is treated as a language, and each of its JSON files is added
            // separately, so one bad file is logged and skipped without stopping the rest.
            foreach (var folder in Directory.GetDirectories(root))
            {
                var language = Path.GetFileName(folder);
                foreach (var file in Directory.GetFiles(folder, "*.json"))
                {
                    try
                    {
                        localization.AddJsonFile(language, File.ReadAllText(file));
                        files++;
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Localization file {file} rejected", ex);
                    }
                }
            }
            Log.Debug(() => $"Loaded {files} localization file(s).");
        }

        private static void TryCreateDirectory(string path)
        {
            try
            {
                // Failure is reported as a warning and never thrown, so startup continues.
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                Log.Warning("Cannot create " + path + ": " + ex.Message);
            }
        }
    }
}

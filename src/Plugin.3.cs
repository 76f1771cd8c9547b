/*
 * Entry point of the plugin. Awake binds settings, sets the plugin folder and translations,
 * initialises the modules in a fixed order, applies each Harmony patch class separately, attaches
 * the GUI components and starts watching the config file. Update then drives each module's
 * per-frame step inside its own try block, throttles repeated warnings per source, reloads the
 * config after external edits, and handles the panel and deposit keys. TerminalCommands adds
 * console commands the first time the terminal initialises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Ultimate QOL 1.0. The settings panel opens with a key (F3 by default) and with
    // the command ultimateqol_config.
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string Guid = "Cynotix.UltimateQOL";
        public const string Name = "Ultimate QOL";
        public const string Version = "1.0.0";
        public const string PanelCommand = "ultimateqol_config";
        public const string StatsCommand = "ultimateqol_stats";
        public const string ResetDungeonsCommand = "ultimateqol_resetdungeons";

        /// <summary>
        /// Set first in Awake. Log and Warn check it before use.
        /// </summary>
        internal static Plugin Instance;

        // Step-level failures are throttled per source.
        private readonly Dictionary<string, float> _lastStepWarn = new Dictionary<string, float>();

        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because FileSystemWatcher raises its events on a worker thread, while Update
        /// reads the flag on the main thread.
        /// </summary>
        private volatile bool _fileChanged;
        /// <summary>
        /// Zero means the reload delay has not started yet.
        /// </summary>
        private float _fileChangedAt;

        private void Awake()
        {
            Instance = this;
            Cfg.Initialize(Config);
            // Info.Location is the plugin assembly's path, so this is the folder that holds it.
            ModPaths.PluginFolder = Path.GetDirectoryName(Info.Location);
            Translation.Initialize(ModPaths.PluginFolder);
            AutomationSystem.Initialize();
            DeviceSystem.Initialize();
            DemisterPostSystem.Initialize();
            SignStyles.Initialize();
            ChestStacking.Initialize();
            SerpentSpawns.Initialize();
            SmoothSave.Initialize();
            Difficulty.Initialize();
            try { CreatureInfusions.Initialize(); }
            catch (Exception ex) { Warn("Creature infusions: " + ex.Message); }
            AnimalSystem.Initialize();
            GroundCleanup.Initialize();
            GroundSweep.Initialize();

            try { SoundSystem.Initialize(); }
            catch (Exception ex) { Warn("Equipment sounds: " + ex.Message); }

            // A failure here must not interrupt the patching or the panel loading.
            try
            {
                RecycleSystem.Initialize();
                FarmSystem.Initialize();
                PortalSystem.Initialize();
            }
            catch (Exception ex)
            {
                Warn("Quality-of-life modules: " + ex.Message);
            }

            // Patching comes after every module's Initialize call.
            _harmony = new Harmony(Guid);
            PatchAllSafely();

            ConfigPanel.Ensure(gameObject);
            QolBehaviour.Ensure(gameObject);
            // The component is added only if it is missing, so the object never carries two
            // copies.
            if (gameObject.GetComponent<MenuPanels>() == null)
                gameObject.AddComponent<MenuPanels>();

            // Ultimate SCM cannot be a dependency of the standalone mod, so its
            // settings page is registered only when that mod is present. If it is
            // absent the panel still opens with a key.
            try { SCMPanel.Register(PanelCommand, true); }
            catch (Exception ex) { Warn("Ultimate SCM registration skipped: " + ex.Message); }

            try { CdLeave.Init(); }
            catch (Exception ex) { Warn("Character data (leaving): " + ex.Message); }

            WatchConfigFile();
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        // A patch that fails to apply on a game update must not take the rest of the
        // mod down with it: every other patch is still applied and the skipped one
        // is reported.
        private void PatchAllSafely()
        {
            // Every type in this assembly that carries [HarmonyPatch] is patched separately, so an
            // exception skips only that class.
            Type[] types = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
            for (int i = 0; i < types.Length; i++)
            {
                Type type = types[i];
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception ex) { Warn("Skipped patch " + type.Name + ": " + ex.Message); }
            }
        }

        private void WatchConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                // Watches only the config file's own name inside its folder.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent;
                _watcher.Renamed += OnFileEvent;
                _watcher.IncludeSubdirectories = false;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Warn("Config file watching disabled: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the watcher thread and only sets the flag, so the reload itself happens in
        /// Update on the main thread.
        /// </summary>
        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            _fileChanged = true;
        }

        private void Update()
        {
            // External edits are reloaded on the main thread, half a second after
            // the change was noticed.
            if (_fileChanged)
            {
                // The delay starts on the first frame that sees the flag, and later events do not
                // restart it. Every event within those 0.5 seconds leads to a single reload, and
                // an event after the flag is cleared starts a new cycle.
                if (_fileChangedAt <= 0f) _fileChangedAt = Time.unscaledTime;
                if (Time.unscaledTime - _fileChangedAt > 0.5f)
                {
                    _fileChanged = false;
                    _fileChangedAt = 0f;
                    try { Config.Reload(); }
                    catch (Exception ex) { Warn("Config reload failed: " + ex.Message); }
                }
            }

            // Perf slots 0, 1, 3 and 4 time these steps. Ground cleanup and world cleanup share
            // slot 3 from one stamp, closed by the finally after the world step.
            long stamp;
            stamp = Perf.Begin();
            // Each step has its own try, so a failing step does not skip the later ones. WarnStep
            // limits how often each failure is logged.
            try { DeviceSystem.Sweep(); } catch (Exception ex) { WarnStep("Devices", ex); } finally { Perf.End(0, stamp); }
            stamp = Perf.Begin();
            try { AnimalSystem.Sweep(); } catch (Exception ex) { WarnStep("Animals", ex); } finally { Perf.End(1, stamp); }
            stamp = Perf.Begin();
            try { GroundCleanup.Step(); } catch (Exception ex) { WarnStep("Ground cleanup", ex); }
            try { WorldCleaner.Step(); } catch (Exception ex) { WarnStep("World cleanup", ex); } finally { Perf.End(3, stamp); }
            stamp = Perf.Begin();
            try { GroundSweep.Step(); } catch (Exception ex) { WarnStep("Ground sweep", ex); } finally { Perf.End(4, stamp); }
            // Calls grouped in one try share it, so an exception in an earlier call skips the rest
            // of that group for this frame.
            try { VehicleMarkers.ServerStep(); VehicleMarkers.ClientStep(); PortalPins.Reconcile(); } catch (Exception ex) { WarnStep("Map vehicles", ex); }
            try { MapShare.ClientStep(); } catch (Exception ex) { WarnStep("Map sharing", ex); }
            try { Management.ServerStep(); } catch (Exception ex) { WarnStep("Management", ex); }
            try { CdServer.Step(); CdClient.Step(); CdPanelBridge.EnsureRegistered(); } catch (Exception ex) { WarnStep("Character data", ex); }
            try { QuickConnect.ClientStep(); } catch (Exception ex) { WarnStep("Quick connect", ex); }
            try { BossDespawn.ClientStep(); BossDespawn.ServerStep(); } catch (Exception ex) { WarnStep("Abandoned bosses", ex); }
            try
            {
                StackSizes.Tick();
                PickupRange.Tick();
                BoatSpeed.Tick();
                DayCycle.Tick();
            }
            catch (Exception ex) { WarnStep("Items, boats and day length", ex); }
            try
            {
                SanctuaryBreak.ServerStep();
                SanctuaryBreak.ClientStep();
            }
            catch (Exception ex) { WarnStep("Sanctuaries and bosses", ex); }
            try { BuildCam.ServerStep(); } catch (Exception ex) { WarnStep("Build camera (server)", ex); }
            try { AutoPins.Tick(); } catch (Exception ex) { WarnStep("Auto map pins", ex); }
            try { TreeRegrow.Step(); } catch (Exception ex) { WarnStep("Tree regrowth", ex); }
            try { ConfigSync.KickStep(); } catch (Exception ex) { WarnStep("Players without the mod", ex); }
            try { ServerMonitor.Step(); } catch (Exception ex) { WarnStep("Monitoring", ex); }
            try { NetSteam.Step(); } catch (Exception ex) { WarnStep("Steam send capacity", ex); }
            try { PlayerPerformance.Step(); } catch (Exception ex) { WarnStep("Performance grade", ex); }
            try { MonsterOwnership.Step(); } catch (Exception ex) { WarnStep("Monster management", ex); }
            try { DemisterPostSystem.Tick(); } catch (Exception ex) { WarnStep("Buildable mist post", ex); }

            try { DepositSystem.Tick(); } catch (Exception ex) { WarnStep("Deposit", ex); }
            try { PanelHotkey(); } catch (Exception ex) { WarnStep("Panel key", ex); }

            try { CreatureInfusions.Tick(); } catch (Exception ex) { WarnStep("Creature infusions", ex); }

            // Deposit handling comes after all steps. It is skipped without a local player or
            // while the settings panel is open.
            Player p = Player.m_localPlayer;
            if (p == null || ConfigPanel.IsOpen) return;
            // During a sleep vote, a deposit key set to N is ignored, so that press is not taken
            // as a deposit.
            if (SleepVote.IsVoting && Cfg.DepositKey.Value == KeyCode.N) return;

            if (!Cfg.DepositEnabled.Value || !GameAccess.KeyDown(Cfg.DepositKey.Value)) return;

            // Not while typing in the chat or a sign, and not while dead.
            if (GameAccess.KeyboardBusy() || p.IsDead()) return;

            DepositSystem.Run(p);
        }

        // The panel key. Only without Ctrl or Alt held. While the panel is open the
        // key closes it, unless the panel is capturing a key.
        private static void PanelHotkey()
        {
            KeySetting key = Cfg.PanelKey;
            // Returns unless the configured key went down. A key of None turns the hotkey off.
            if (key == null || key.Value == KeyCode.None || !GameAccess.KeyDown(key.Value)) return;
            if (GameAccess.KeyHeld(KeyCode.LeftControl) || GameAccess.KeyHeld(KeyCode.RightControl)
                || GameAccess.KeyHeld(KeyCode.LeftAlt) || GameAccess.KeyHeld(KeyCode.RightAlt)) return;

            if (ConfigPanel.IsOpen)
            {
                // While the panel is capturing a key, the press is left to the capture instead of
                // closing the panel.
                if (!ConfigPanel.Capturing) ConfigPanel.Close();
            }
            else
            {
                // Opening needs a local player and a keyboard that is not busy with typing.
                if (Player.m_localPlayer == null || GameAccess.KeyboardBusy()) return;
                Translation.Refresh();
                // RequestOpen returns a message and may leave the panel closed.
                string message = ConfigPanel.RequestOpen();
                // Only the message that the server lacks the mod is shown on screen.
                if (!ConfigPanel.IsOpen && message == Translation.T("console_server_no_mod")) GameAccess.Center(message);
            }
        }

        /// <summary>
        /// At most one warning per source every 30 seconds. For example, an error at 10 s is
        /// logged, one at 25 s is dropped, and one at 41 s is logged again.
        /// </summary>
        private void WarnStep(string source, Exception ex)
        {
            float now = Time.unscaledTime;
            float last;
            if (_lastStepWarn.TryGetValue(source, out last) && now - last < 30f) return;
            _lastStepWarn[source] = now;
            Warn(source + " error: " + ex.Message);
        }

        /// <summary>
        /// Disposes the watcher and removes this plugin's patches, ignoring any failure.
        /// </summary>
        private void OnDestroy()
        {
            try { if (_watcher != null) _watcher.Dispose(); } catch { }
            try { if (_harmony != null) _harmony.UnpatchSelf(); } catch { }
        }

        // Messages that never throw back into the caller.
        internal static void Log(string message)
        {
            try { if (Instance != null) Instance.Logger.LogInfo(message); } catch { }
        }

        /// <summary>
        /// Before Instance is set, messages go to the Unity log with a prefix instead.
        /// </summary>
        internal static void Warn(string message)
        {
            try
            {
                if (Instance != null) Instance.Logger.LogWarning(message);
                else UnityEngine.Debug.LogWarning("[Ultimate QOL] " + message);
            }
            catch { }
        }
    }

    // Terminal (chat) commands. The panel itself normally opens with a key; this
    // command is a fallback.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class TerminalCommands
    {
        /// <summary>
        /// The postfix can run on each InitTerminal call. This flag makes only the first call
        /// create the commands.
        /// </summary>
        private static bool _registered;

        private static void Postfix()
        {
            if (_registered) return;
            _registered = true;
            try
            {
                new Terminal.ConsoleCommand(Plugin.PanelCommand, "[" + Plugin.Name + "] Opens the settings panel (also the panel key, F3 by default).",
                    OpenPanel, false, false, false, false, false, false, null, false, false, false);
                new Terminal.ConsoleCommand(Plugin.StatsCommand, "[" + Plugin.Name + "] Shows automation scheduler statistics.",
                    ShowStats, false, false, false, false, false, false, null, false, false, false);
                new Terminal.ConsoleCommand(Plugin.ResetDungeonsCommand, "[" + Plugin.Name + "] [range] Admins: resets the dungeons loaded within range (default 50 m, at most 200) now, ignoring their timers. Never while a player is inside.",
                    ResetDungeons, false, false, false, false, false, false, null, false, true, false);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Console commands could not be added: " + ex.Message);
            }
        }

        private static void ShowStats(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Context == null) return;
            // Reports are joined with newlines and then split again, so every line, including
            // lines inside multi-line reports, is added on its own.
            string[] lines = (DeviceSystem.Report() + "\n" + AnimalSystem.ReportLine() + "\n" + NetSteam.ReportLine() + "\n" + NetCompression.ReportLine() + "\n" + MonsterOwnership.ReportLine()).Split('\n');
            for (int i = 0; i < lines.Length; i++) args.Context.AddString(lines[i]);
        }

        private static void ResetDungeons(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Context == null) return;
            // Only callers for whom ConfigSync.LocalCanEdit is true may reset dungeons.
            if (!ConfigSync.LocalCanEdit)
            {
                args.Context.AddString("Only the host or an admin of the server can reset dungeons.");
                return;
            }
            // Default range is 50. The argument is parsed with the invariant culture, so "75.5"
            // works in any locale, and clamped to 1..200: "500" gives 200 and "0" gives 1. Text
            // that does not parse keeps 50.
            float range = 50f;
            if (args.Length > 1)
            {
                float parsed;
                if (float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    range = Mathf.Clamp(parsed, 1f, 200f);
            }
            // The number of dungeons found in range. Zero gets its own message.
            int count = DungeonReset.ForceNear(range);
            args.Context.AddString(count == 0
                ? "No loaded dungeon within " + range + " m."
                : count + " dungeon(s) within " + range + " m will be reset in a moment (see the log for the result).");
        }

        private static void OpenPanel(Terminal.ConsoleEventArgs args)
        {
            Translation.Refresh();
            // Unlike the hotkey, this path does not check for a local player or a busy keyboard.
            string message = ConfigPanel.RequestOpen();
            // Any message from the request is shown in the console.
            if (!string.IsNullOrEmpty(message) && args != null && args.Context != null)
                args.Context.AddString(message);
        }
    }
}

/*
 * Starts the mod and drives it every frame. Awake sets up the settings, translations and
 * subsystems, applies each Harmony patch class on its own, adds the UI components and starts
 * watching the config file. Update reloads the config after an outside edit, debounced and
 * ignoring the mod's own saves. It then runs the subsystems' per-frame steps in guarded groups
 * with profiler laps, and last handles the deposit key. Warnings are throttled per step (30 s) and
 * per message (2 min). TerminalCommands adds the console commands once, and SoundDef turns a
 * volume setting into a sound factor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll in OnDestroy removes only the patches this
        /// plugin made.
        /// </summary>
        public const string Guid = "Cynotix.UltimateQOL";
        public const string Name = "Ultimate QOL";
        public const string Version = "1.0.28";
        /// <summary>
        /// Registered both as a console command and with SCMPanel in Awake; the other command names
        /// are only used by TerminalCommands.
        /// </summary>
        public const string PanelCommand = "ultimateqol_config";
        public const string StatsCommand = "ultimateqol_stats";
        public const string ResetDungeonsCommand = "ultimateqol_resetdungeons";
        public const string NjordCommand = "ultimateqol_njord";
        public const string ResetProgressCommand = "ultimateqol_resetprogress";
        public const string LookTraceCommand = "ultimateqol_tracelook";
        public const string NoticeTestCommand = "ultimateqol_testnotice";
        public const string CheckCommand = "ultimateqol_check";

        /// <summary>
        /// Set first in Awake; Log and Warn check it for null so they can be called before then or
        /// after teardown.
        /// </summary>
        internal static Plugin Instance;
        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Written by the watcher's event handler off the main thread and read in Update, hence
        /// volatile; it is the only thing the handler touches.
        /// </summary>
        private volatile bool _fileChanged;
        /// <summary>
        /// Unscaled time at which Update first saw the pending change; 0 means no debounce is
        /// running.
        /// </summary>
        private float _fileChangedAt;
        /// <summary>
        /// Hash of the config file as it was right after the mod's latest own save, or null when it
        /// could not be read.
        /// </summary>
        private static string _lastOwnHash;
        /// <summary>
        /// Last Cfg.LastOwnChange value already hashed; starting at -100 means the file is hashed
        /// on the first frame unless Cfg.LastOwnChange also holds -100.
        /// </summary>
        private float _lastOwnHashed = -100f;

        private void Awake()
        {
            // Assigned before any module starts, so Warn calls made during the setup below go to
            // the BepInEx logger.
            Instance = this;
            Cfg.Initialize(Config);
            // The plugin DLL's folder, stored before Translation.Initialize receives it.
            ModPaths.PluginFolder = Path.GetDirectoryName(base.Info.Location);
            Translation.Initialize(ModPaths.PluginFolder);
            AutomationSystem.Initialize();
            DeviceSystem.Initialize();
            DemisterPostSystem.Initialize();
            SignStyles.Initialize();
            ChestStacking.Initialize();
            SerpentSpawns.Initialize();
            SmoothSave.Initialize();
            Difficulty.Initialize();
            PlayerRules.Initialize();
            // Guarded alone: a failure here is only logged, and the rest of Awake still runs.
            try { CreatureInfusions.Initialize(); }
            catch (Exception e) { Warn("Creature infusions: " + e.Message); }
            AnimalSystem.Initialize();
            GroundCleanup.Initialize();
            GroundSweep.Initialize();
            try { SoundSystem.Initialize(); }
            catch (Exception e) { Warn("Equipment sounds: " + e.Message); }
            // These three share one guard, so an exception in RecycleSystem also skips FarmSystem
            // and PortalSystem, and one in FarmSystem skips PortalSystem.
            try
            {
                RecycleSystem.Initialize();
                FarmSystem.Initialize();
                PortalSystem.Initialize();
            }
            catch (Exception e)
            {
                Warn("Quality-of-life modules: " + e.Message);
            }
            Diag.Listen();
            _harmony = new Harmony(Guid);
            // Patches go in after all modules above have been initialized.
            PatchAllSafely();
            ConfigPanel.Ensure(base.gameObject);
            QolBehaviour.Ensure(base.gameObject);
            // The component is added only when missing, so the GameObject never gets a second
            // MenuPanels.
            if (base.gameObject.GetComponent<MenuPanels>() == null) base.gameObject.AddComponent<MenuPanels>();
            try { SCMPanel.Register(PanelCommand, true); }
            catch (Exception e) { Warn("Ultimate SCM registration skipped: " + e.Message); }
            try { CdLeave.Init(); } catch (Exception e) { Warn("Character data (leaving): " + e.Message); }
            WatchConfigFile();
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        private void PatchAllSafely()
        {
            // Patches are processed one class at a time. A class that cannot be
            // patched is skipped instead of disabling the whole mod.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                // Only classes carrying [HarmonyPatch] directly (inherit is false) are processed;
                // each one is counted for diagnostics before it is tried.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                Diag.PatchClasses++;
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    // The skipped class and reason are recorded for the ultimateqol_check report
                    // as well as logged.
                    Diag.NoteSkipped(type.Name, e.Message);
                    Warn("Skipped patch " + type.Name + ": " + e.Message);
                }
            }
        }

        private void WatchConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                // The filter is the config file's exact name in its own folder, so other files
                // there raise no events.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent;
                // Created and Renamed are handled like Changed, so a save that replaces the file
                // instead of writing into it is still noticed.
                _watcher.Renamed += OnFileEvent;
                _watcher.IncludeSubdirectories = false;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Warn("Config file watching disabled: " + e.Message); }
        }

        /// <summary>
        /// Returns the Base64 SHA-1 of the whole file, or null on any read error; it only serves to
        /// tell whether the file differs from the mod's own last save.
        /// </summary>
        private static string FileHash(string path)
        {
            try
            {
                using (SHA1 sha = SHA1.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs on a watcher thread, so it only raises the flag; reading and reloading happen later
        /// in Update on the main thread.
        /// </summary>
        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            _fileChanged = true;
        }

        private void Update()
        {
            // Starts this frame's profile; each ModProfile.Lap below records the time of the step
            // before it under that name.
            ModProfile.Start();
            // The frame after each own change, that save is on disk: its content is remembered, so
            // the check below compares with the latest own save.
            if (Cfg.LastOwnChange != _lastOwnHashed) { _lastOwnHashed = Cfg.LastOwnChange; _lastOwnHash = FileHash(Config.ConfigFilePath); }
            // Debounce: the first frame that sees the flag stores the time, and the file is only
            // checked once more than 0.5 s have passed. Later events in that window do not move
            // the start, e.g. events at 10.0 s and 10.3 s are handled together on the first frame
            // after 10.5 s.
            if (_fileChanged)
            {
                if (_fileChangedAt <= 0f) _fileChangedAt = Time.unscaledTime;
                if (Time.unscaledTime - _fileChangedAt > 0.5f)
                {
                    // A change within 3 s of the mod's own save counts as its own. It is still
                    // treated as foreign when both hashes are known and differ, e.g. own save at
                    // 20.0 s and another program's write at 20.2 s gives a different hash, so the
                    // file is reloaded.
                    bool own = Time.unscaledTime - Cfg.LastOwnChange < 3f;
                    string hash = FileHash(Config.ConfigFilePath);
                    if (own && hash != null && _lastOwnHash != null && hash != _lastOwnHash) own = false;
                    // Cleared before the reload; an event arriving after this starts a new
                    // debounce cycle.
                    _fileChanged = false;
                    _fileChangedAt = 0f;
                    if (!own)
                    {
                        try { Config.Reload(); }
                        catch (Exception e) { Warn("Config reload failed: " + e.Message); }
                    }
                }
            }
            // Each group below has its own try/catch, so an exception stops only the rest of its
            // group. The error is reported through WarnStep under the group's name, and the
            // following groups still run this frame.
            try { RecipeEdits.Tick(); } catch (Exception e) { WarnStep("Recipes", e); }
            try
            {
                CreatureEdits.Tick();
                ItemEdits.Tick();
                ModTexts.Tick();
            }
            catch (Exception e) { WarnStep("Mod Manager", e); }
            try
            {
                NjordWrath.Tick();
                NjordSea.Frame();
            }
            catch (Exception e) { WarnStep("Njord's Wrath", e); }
            try { PerfSystem.Frame(); }
            catch (Exception e) { WarnStep("Personal performance", e); }
            try { CombatTweaks.Tick(); ComfortTweaks.Tick(); }
            catch (Exception e) { WarnStep("Combat and comfort rules", e); }
            try { HudTint.Tick(); }
            catch (Exception e) { WarnStep("HUD text color", e); }
            try
            {
                SkillRewards.Tick();
                FishingNet.Tick();
            }
            catch (Exception e) { WarnStep("Skill rewards", e); }
            try { PortalTransport.Tick(); }
            catch (Exception e) { WarnStep("Portal transport", e); }
            try
            {
                AutoEat.Tick();
                WisplightLevels.Tick();
                MegingjordLevels.Tick();
                QuickBenchRepair.Tick();
            }
            catch (Exception e) { WarnStep("Auto eat and Wisplight", e); }
            try { ItemDrawers.Tick(); }
            catch (Exception e) { WarnStep("Item drawers", e); }
            try { GameFixes.Tick(); }
            catch (Exception e) { WarnStep("Game fixes", e); }
            try { PerfExtras.Tick(); PlayerExtras.Tick(); }
            catch (Exception e) { WarnStep("Personal extras", e); }
            try { ComfortAssist.Tick(); }
            catch (Exception e) { WarnStep("Comfort assistant", e); }
            try { WorldQol.Tick(); }
            catch (Exception e) { WarnStep("Base and tamed animals", e); }
            try { BoatNudge.Tick(); }
            catch (Exception e) { WarnStep("Boat nudge", e); }
            try { StandSwap.Tick(); }
            catch (Exception e) { WarnStep("Armor stand swap", e); }
            try
            {
                LootedDungeons.Tick();
                MistControl.Tick();
            }
            catch (Exception e) { WarnStep("Map and view", e); }
            try { Archery.Tick(); }
            catch (Exception e) { WarnStep("Bows and crossbows", e); }
            try { TorchWarmth.Tick(); }
            catch (Exception e) { WarnStep("Torch warmth", e); }
            try { PlayerRules.Tick(); }
            catch (Exception e) { WarnStep("Player rules", e); }
            { long started = Perf.Begin(); try { DeviceSystem.Sweep(); } catch (Exception e) { WarnStep("Devices", e); } finally { Perf.End(Perf.Devices, started); } }
            ModProfile.Lap("Devices");
            { long started = Perf.Begin(); try { AnimalSystem.Sweep(); } catch (Exception e) { WarnStep("Animals", e); } finally { Perf.End(Perf.Animals, started); } }
            ModProfile.Lap("Animals");
            { long started = Perf.Begin();
            try { GroundCleanup.Step(); }
            catch (Exception e) { WarnStep("Ground cleanup", e); }
            ModProfile.Lap("Ground cleanup");
            try { WorldCleaner.Step(); }
            catch (Exception e) { WarnStep("World cleanup", e); } finally { Perf.End(Perf.Cleanup, started); } }
            ModProfile.Lap("World cleanup");
            try { MonsterDespawn.Step(); }
            catch (Exception e) { WarnStep("Abandoned monsters", e); }
            ModProfile.Lap("Abandoned monsters");
            { long started = Perf.Begin(); try { GroundSweep.Step(); } catch (Exception e) { WarnStep("Ground sweep", e); } finally { Perf.End(Perf.Sweep, started); } }
            ModProfile.Lap("Ground sweep");
            try
            {
                VehicleMarkers.ServerStep();
                VehicleMarkers.ClientStep();
                PortalPins.Reconcile();
            }
            catch (Exception e) { WarnStep("Map vehicles", e); }
            ModProfile.Lap("Map vehicles");
            try { MapShare.ClientStep(); }
            catch (Exception e) { WarnStep("Map sharing", e); }
            ModProfile.Lap("Map sharing");
            try { Management.ServerStep(); }
            catch (Exception e) { WarnStep("Management", e); }
            ModProfile.Lap("Management");
            try
            {
                CdServer.Step();
                CdClient.Step();
                CdPanelBridge.EnsureRegistered();
            }
            catch (Exception e) { WarnStep("Character data", e); }
            ModProfile.Lap("Character data");
            try { QuickConnect.ClientStep(); }
            catch (Exception e) { WarnStep("Quick connect", e); }
            ModProfile.Lap("Quick connect");
            try
            {
                BossDespawn.ClientStep();
                BossDespawn.ServerStep();
            }
            catch (Exception e) { WarnStep("Abandoned bosses", e); }
            ModProfile.Lap("Abandoned bosses");
            try
            {
                StackSizes.Tick();
                PickupRange.Tick();
                BoatSpeed.Tick();
                DayCycle.Tick();
            }
            catch (Exception e) { WarnStep("Items, boats and day length", e); }
            ModProfile.Lap("Items, boats and day length");
            try
            {
                SanctuaryBreak.ServerStep();
                SanctuaryBreak.ClientStep();
            }
            catch (Exception e) { WarnStep("Sanctuaries and bosses", e); }
            ModProfile.Lap("Sanctuaries and bosses");
            try { BuildCam.ServerStep(); }
            catch (Exception e) { WarnStep("Build camera (server)", e); }
            ModProfile.Lap("Build camera (server)");
            try { AutoPins.Tick(); }
            catch (Exception e) { WarnStep("Auto map pins", e); }
            ModProfile.Lap("Auto map pins");
            try { TreeRegrow.Step(); }
            catch (Exception e) { WarnStep("Tree regrowth", e); }
            ModProfile.Lap("Tree regrowth");
            // Kick and client steps are guarded apart, so one failing does not stop the other, but
            // they share one profiler lap.
            try { ConfigSync.KickStep(); }
            catch (Exception e) { WarnStep("Players without the mod", e); }
            try { ConfigSync.ClientStep(); }
            catch (Exception e) { WarnStep("Settings from the server", e); }
            ModProfile.Lap("Players without the mod");
            try { ServerMonitor.Step(); }
            catch (Exception e) { WarnStep("Monitoring", e); }
            ModProfile.Lap("Monitoring");
            try { NetSteam.Step(); }
            catch (Exception e) { WarnStep("Steam send capacity", e); }
            ModProfile.Lap("Steam send capacity");
            try { PlayerPerformance.Step(); }
            catch (Exception e) { WarnStep("Performance grade", e); }
            ModProfile.Lap("Performance grade");
            try { MonsterOwnership.Step(); }
            catch (Exception e) { WarnStep("Monster management", e); }
            ModProfile.Lap("Monster management");
            try { DemisterPostSystem.Tick(); }
            catch (Exception e) { WarnStep("Buildable mist post", e); }
            ModProfile.Lap("Buildable mist post");
            try
            {
                UStonePrefab.Tick();
                UStoneServer.Step();
            }
            catch (Exception e) { WarnStep("Ultimate Stone", e); }
            ModProfile.Lap("Ultimate Stone");
            try { DepositSystem.Tick(); }
            catch (Exception e) { WarnStep("Deposit", e); }
            ModProfile.Lap("Deposit");
            try { PanelHotkey(); }
            catch (Exception e) { WarnStep("Panel key", e); }
            ModProfile.Lap("Panel key");
            try { ChestSearch.Tick(); }
            catch (Exception e) { WarnStep("Chest search", e); }
            ModProfile.Lap("Chest search");
            try { StoragePanel.Tick(); }
            catch (Exception e) { WarnStep("Nearby chests panel", e); }
            ModProfile.Lap("Nearby chests panel");
            try { TombReach.Tick(); }
            catch (Exception e) { WarnStep("Tombstone within reach", e); }
            ModProfile.Lap("Tombstone within reach");
            try
            {
                PortalLimit.Tick();
                JoinNotice.Tick();
                // The restart logic keeps ticking while ServerRestart.Busy even when the setting
                // is off; with no setting object at all it never ticks.
                if (Cfg.RsEnabled != null && (Cfg.RsEnabled.Value || ServerRestart.Busy)) ServerRestart.Tick();
            }
            catch (Exception e) { WarnStep("Portal limit and player notices", e); }
            ModProfile.Lap("Portal limit and player notices");
            try { ChestTake.Tick(); }
            catch (Exception e) { WarnStep("Taking from chests", e); }
            ModProfile.Lap("Taking from chests");
            try { StationPull.Tick(); }
            catch (Exception e) { WarnStep("Feed stations (look ahead)", e); }
            ModProfile.Lap("Feed stations");
            try { CreatureInfusions.Tick(); }
            catch (Exception e) { WarnStep("Creature infusions", e); }
            ModProfile.Lap("Creature infusions");
            // From here on only the deposit key is handled, and it needs a local player with
            // neither the settings panel nor chest search open.
            Player player = Player.m_localPlayer;
            if (player == null || ConfigPanel.IsOpen || ChestSearch.Open) return;
            // During a sleep vote, N is not used for depositing when N is the deposit key.
            if (SleepVote.IsVoting && Cfg.DepositKey.Value == KeyCode.N) return;
            // When the chest finder shares the deposit key and its modifier is held down, the
            // press is left to the chest finder.
            if (ChestSearch.On && Cfg.ChestFinderKey.Value == Cfg.DepositKey.Value &&
                Cfg.ChestFinderModifier.Value != KeyCode.None && GameAccess.KeyHeld(Cfg.ChestFinderModifier.Value)) return;
            // Deposits only on the frame the key goes down, not while it is held, and never while
            // typing or dead.
            if (!Cfg.DepositEnabled.Value || !GameAccess.KeyDown(Cfg.DepositKey.Value)) return;
            if (GameAccess.KeyboardBusy() || player.IsDead()) return;
            DepositSystem.Run(player);
        }

        /// <summary>
        /// Toggles the settings panel with the panel key; a key of None turns the hotkey off.
        /// </summary>
        private static void PanelHotkey()
        {
            KeySetting key = Cfg.PanelKey;
            if (key == null || key.Value == KeyCode.None) return;
            if (!GameAccess.KeyDown(key.Value)) return;
            // Presses with Ctrl or Alt held are ignored, so key combinations using the same key do
            // not toggle the panel.
            if (GameAccess.KeyHeld(KeyCode.LeftControl) || GameAccess.KeyHeld(KeyCode.RightControl) ||
                GameAccess.KeyHeld(KeyCode.LeftAlt) || GameAccess.KeyHeld(KeyCode.RightAlt)) return;
            if (ConfigPanel.IsOpen)
            {
                // The key closes an open panel unless ConfigPanel.Capturing is set, and it never
                // reopens the panel on the same press.
                if (!ConfigPanel.Capturing) ConfigPanel.Close();
                return;
            }
            // Out in the world, and with no game screen or text box open.
            if (Player.m_localPlayer == null || GameAccess.KeyboardBusy()) return;
            // Refreshed before opening, so the answer below is compared with the text in the
            // current language.
            Translation.Refresh();
            string answer = ConfigPanel.RequestOpen();
            // Only the "server has no mod" answer (the panel opens read-only) is also shown in the
            // center of the screen; other answers stay silent here.
            if (answer == Translation.T("console_server_no_mod")) GameAccess.Center(answer);
        }

        /// <summary>
        /// Time of the last reported error for each step name used by WarnStep.
        /// </summary>
        private readonly Dictionary<string, float> _lastStepWarn = new Dictionary<string, float>();

        /// <summary>
        /// Reports at most one error per step name every 30 s. A step failing every frame from
        /// t=100 s logs at 100 s, then next at the first failure at or after 130 s.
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
        /// Waits up to 5 s for the background file writes. If they have not finished, it logs which
        /// were still running, and the previous file is left whole.
        /// </summary>
        private void OnApplicationQuit()
        {
            try
            {
                if (!Background.Wait(5000))
                    Warn("Closing: some files were still being written after 5 s (" +
                         Background.ReportLine() +
                         "). The previous version of each file stays whole.");
            }
            catch { }
        }

        /// <summary>
        /// Waits again, then disposes the watcher and removes this plugin's patches; each step is
        /// guarded, so a failure in one does not block the next.
        /// </summary>
        private void OnDestroy()
        {
            try { Background.Wait(5000); } catch { }
            try { if (_watcher != null) _watcher.Dispose(); } catch { }
            try { if (_harmony != null) _harmony.UnpatchAll(_harmony.Id); } catch { }
        }

        /// <summary>
        /// Writes nothing when Instance is null and swallows any logging error.
        /// </summary>
        internal static void Log(string message)
        {
            try { if (Instance != null) Instance.Logger.LogInfo(message); } catch { }
        }

        // The same warning raised from many places in a row is logged once
        // every two minutes instead of once per call.
        private static readonly Dictionary<string, int> WarnedAt =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Records the warning for diagnostics first, then throttles and logs; a null message is
        /// never throttled or stored but is still logged.
        /// </summary>
        internal static void Warn(string message)
        {
            // Diagnostics first and independently guarded, so a logging failure
            // can never hide the report that was being written (ultimateqol_check).
            try { Diag.NoteWarning(message); } catch { }
            try
            {
                // Milliseconds since system start; the unchecked difference stays right across its
                // wraparound, e.g. last 2,147,483,000 and now -2,147,483,000 give 1,296 ms, so the
                // repeat is suppressed.
                int now = Environment.TickCount;
                // Warn can be called from any thread, so the throttle table is locked.
                lock (WarnedAt)
                {
                    int last;
                    if (message != null && WarnedAt.TryGetValue(message, out last) &&
                        unchecked(now - last) < 120000)
                        return;
                    // Once the table holds more than 128 messages it is emptied entirely, so every
                    // message may be logged again at once.
                    if (WarnedAt.Count > 128) WarnedAt.Clear();
                    if (message != null) WarnedAt[message] = now;
                }
            }
            catch { }
            // Before the plugin exists, or after Instance is lost, the warning goes to Unity's log
            // with the mod name as prefix.
            try { if (Instance != null) Instance.Logger.LogWarning(message); else Debug.LogWarning("[" + Name + "] " + message); } catch { }
        }
    }

    /// <summary>
    /// Runs after Terminal.InitTerminal; the flag lets only the first call add the commands, so
    /// later terminal setups do not add them again.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class TerminalCommands
    {
        private static bool _registered;

        private static void Postfix()
        {
            if (_registered) return;
            _registered = true;
            try
            {
                // Creating each ConsoleCommand registers it with the game's terminal; the objects
                // themselves are not kept.
                new Terminal.ConsoleCommand(Plugin.PanelCommand,
                    "[Ultimate QOL] Opens the settings panel (also the panel key, F3 by default).",
                    OpenPanel, false, false, false, false);
                new Terminal.ConsoleCommand(
                    Plugin.StatsCommand,
                    "[Ultimate QOL] Shows automation scheduler statistics.",
                    ShowStats, false, false, false, true);
                new Terminal.ConsoleCommand(
                    Plugin.CheckCommand,
                    "[Ultimate QOL] Makes a full report for the mod author " +
                    "(versions, mods, settings, errors). It is copied: paste it on Discord.",
                    Diag.Run, false, false, false, false);
                new Terminal.ConsoleCommand(
                    "ultimateqol_log",
                    "[Ultimate QOL] [on | off] Records what happens to items " +
                    "(recycling, upgrades, items taken out of inventories, dropped " +
                    "or destroyed) and who did it, to find a problem. Do the action " +
                    "that goes wrong, then type " + Plugin.CheckCommand + ". Off again by itself.",
                    ActionLog.Run, false, false, false, false);
                // The text promises a 50 m default and a 200 m limit; ResetDungeons enforces both,
                // while the player check is left to DungeonReset.ForceNear.
                new Terminal.ConsoleCommand(
                    Plugin.ResetDungeonsCommand,
                    "[Ultimate QOL] [range] Admins: resets the dungeons loaded within " +
                    "range (default 50 m, at most 200) now, ignoring their timers. " +
                    "Never while a player is inside.",
                    ResetDungeons, false, false, false, true, false, false, null, false, true, false);
                new Terminal.ConsoleCommand(
                    Plugin.NjordCommand,
                    "[Ultimate QOL] fog | bolt | poison | whirl | ghost | clear  " +
                    "Admins: shows a phenomenon of Njord's Wrath here and now, to test it.",
                    NjordTest, false, false, false, true);
                new Terminal.ConsoleCommand(
                    Plugin.ResetProgressCommand,
                    "[Ultimate QOL] Admins: removes the boss and event keys of the " +
                    "world and every key of this character, to test the progress lock.",
                    ResetProgress, false, false, false, true);
                new Terminal.ConsoleCommand(
                    Plugin.LookTraceCommand,
                    "[Ultimate QOL] Diagnostic: finds who causes the zero-direction " +
                    "warning (writes the callers to the log). Run again to turn off.",
                    LookTraceRun, false, false, false, true);
                new Terminal.ConsoleCommand(
                    "normelix", "",
                    Normelix.Run, false, false, false, true);
                new Terminal.ConsoleCommand(
                    Plugin.NoticeTestCommand,
                    "[Ultimate QOL] join | leave | both [name]  Shows the line of a "
                    + "player joining or leaving, only on this screen, to test it alone.",
                    NoticeTest, false, false, false, true);
            }
            catch (Exception e)
            {
                Plugin.Warn("Console commands could not be added: " + e.Message);
            }
        }

        // Shows one join or leave line on this screen only, to check the style
        // and placement by yourself: "ultimateqol_testnotice join Viking".
        private static void NoticeTest(Terminal.ConsoleEventArgs args)
        {
            // Does nothing without a terminal to print to.
            if (args == null || args.Context == null) return;
            // With no argument both lines are shown; the kind is lower-cased, so "JOIN" also
            // works.
            string kind = args.Length > 1 ? args[1].ToLowerInvariant() : "both";
            // All words after the kind form the name, passed through PortalSystem.Clean with 24 as
            // the limit, so "join Old Viking" shows "Old Viking"; an empty result falls back to
            // "Viking".
            string name = args.Length > 2 ? PortalSystem.Clean(string.Join(" ", args.Args, 2, args.Length - 2), 24) : "Viking";
            if (string.IsNullOrEmpty(name)) name = "Viking";
            if (kind == "join" || kind == "both") PickupList.AddNotice(name, true);
            if (kind == "leave" || kind == "both") PickupList.AddNotice(name, false);
            // An unknown kind matched neither add call above, so only the usage line is printed.
            if (kind != "join" && kind != "leave" && kind != "both")
            { args.Context.AddString("Use: ultimateqol_testnotice join | leave | both [name]"); return; }
            args.Context.AddString("Test line shown (only on this screen).");
        }

        /// <summary>
        /// Builds one text from five subsystem reports and prints it line by line, so multi-line
        /// reports keep their breaks.
        /// </summary>
        private static void ShowStats(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Context == null) return;
            string report = DeviceSystem.Report() + "\n" + AnimalSystem.ReportLine() + "\n" +
                            NetSteam.ReportLine() + "\n" + NetCompression.ReportLine() + "\n" +
                            MonsterOwnership.ReportLine();
            foreach (string line in report.Split('\n')) args.Context.AddString(line);
        }

        private static void ResetDungeons(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Context == null) return;
            // Only an editor of the settings, host or admin, may reset dungeons.
            if (!ConfigSync.LocalCanEdit)
            { args.Context.AddString("Only the host or an admin of the server can reset dungeons."); return; }
            // The range defaults to 50 m and is parsed with the invariant culture, so "75.5" works
            // in any locale. It is then clamped to 1 to 200, e.g. "500" gives 200, "0" gives 1,
            // and text that is not a number keeps 50.
            float range = 50f;
            if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float wanted))
                range = Mathf.Clamp(wanted, 1f, 200f);
            // The count of dungeons queued for reset; the outcome itself is only logged later.
            int reset = DungeonReset.ForceNear(range);
            args.Context.AddString(reset == 0
                ? "No loaded dungeon within " + range.ToString() + " m."
                : reset.ToString() + " dungeon(s) within " + range.ToString() +
                  " m will be reset in a moment (see the log for the result).");
        }

        private static void NjordTest(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Context == null) return;
            if (!ConfigSync.LocalCanEdit)
            { args.Context.AddString("Only the host or an admin of the server can test Njord's Wrath."); return; }
            // The first argument, or an empty string when none is given, goes to NjordSea.Command
            // together with the local player, which may be null.
            string report = NjordSea.Command(args.Length > 1 ? args[1] : "", Player.m_localPlayer);
            foreach (string line in report.Split('\n')) args.Context.AddString(line);
            // Only reports with more than one line are also written to the log.
            if (report.IndexOf('\n') >= 0) Plugin.Log(report);
        }

        private static void LookTraceRun(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Context == null) return;
            args.Context.AddString(LookTrace.Toggle());
        }

        private static void ResetProgress(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Context == null) return;
            if (!ConfigSync.LocalCanEdit)
            {
                args.Context.AddString("Only the host or an admin of the server can do this.");
                return;
            }
            string report;
            // A failure is printed as the result instead of escaping the console command.
            try { report = ProgressLock.ResetProgress(); }
            catch (Exception e) { report = "Removing the progress failed: " + e.Message; }
            args.Context.AddString(report);
        }

        /// <summary>
        /// Any non-empty answer from RequestOpen is printed to the console; an empty answer prints
        /// nothing.
        /// </summary>
        private static void OpenPanel(Terminal.ConsoleEventArgs args)
        {
            Translation.Refresh();
            string problem = ConfigPanel.RequestOpen();
            if (!string.IsNullOrEmpty(problem) && args != null && args.Context != null)
                args.Context.AddString(problem);
        }
    }

    /// <summary>
    /// One equipment sound with its id, its words and an optional volume setting that Factor turns
    /// into a multiplier.
    /// </summary>
    internal sealed class SoundDef
    {
        internal string Id;
        internal string[] Words;
        internal IntSetting Volume;

        /// <summary>
        /// 1 when there is no volume setting or SoundSystem.OwnVolume is set; otherwise the percent
        /// divided by 100 and clamped to 0..1, e.g. 75 gives 0.75, 150 gives 1 and -10 gives 0.
        /// </summary>
        internal float Factor
        {
            get
            {
                if (Volume == null || SoundSystem.OwnVolume) return 1f;
                return Mathf.Clamp01(Volume.Value / 100f);
            }
        }
    }
}

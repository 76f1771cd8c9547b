/*
 * Checks, against a host that runs the game's loader, that the plug-in starts with its console
 * commands and that the check command writes a report. It also checks how the settings file is
 * watched: outside edits are read back on a later frame, while the mod's own saves are not. Every
 * test begins with Loaded.Ensure and keeps the old StorageRange value to put back in its finally,
 * since all tests share one plug-in and one set of settings.
 */
using System.IO;
using System.Threading;
using BepInEx;
using Host;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>The start: the loader adds the plug-in, its patches apply, its console commands answer.</summary>
    public sealed class StartTests
    {
        [Fact]
        public void LoaderStartsThePlugin_PatchesApply_CommandsAreRegistered()
        {
            Loaded.Ensure();
            Assert.NotNull(Plugin.Instance);
            // The host's session must hold the very object the loader made, not a second instance.
            Assert.Same(Plugin.Instance, HostSession.Plugin);
            foreach (string command in new[]
            {
                Plugin.PanelCommand, Plugin.StatsCommand, Plugin.ResetDungeonsCommand, Plugin.NjordCommand,
                Plugin.ResetProgressCommand, Plugin.LookTraceCommand, Plugin.NoticeTestCommand, Plugin.CheckCommand, "ultimateqol_log"
            })
            {
                // The command is passed as the assert's message, so a failure names the one that
                // is missing.
                Assert.True(Terminal.commands.ContainsKey(command), command);
            }
        }

        [Fact]
        public void CheckCommand_WritesTheReportWithVersionAndChangedSettings_NoPatchSkipped()
        {
            Loaded.Ensure();
            string path = Path.Combine(Paths.ConfigPath, "UltimateQOL_check.txt");
            // Deleted first, so the wait below can only see a report written in this run.
            File.Delete(path);
            object old = Cfg.StorageRange.Entry.BoxedValue;
            try
            {
                Cfg.StorageRange.Entry.BoxedValue = 33f;
                HostSession.Command(Plugin.CheckCommand);
                // Polls up to 200 times 10 ms, about 2 s, for the file to appear; the extra 50 ms
                // gives a report that appeared mid-write time to finish before it is read.
                for (int i = 0; i < 200 && !File.Exists(path); i++) Thread.Sleep(10);
                Thread.Sleep(50);
                string text = File.ReadAllText(path);
                Assert.Contains(Plugin.Version, text);
                Assert.Contains("StorageRange = 33", text);
                // Every patch class finds its game target.
                Assert.DoesNotContain("SKIPPED", text);
            }
            finally { Cfg.StorageRange.Entry.BoxedValue = old; }
        }

        [Fact]
        public void SettingsFile_OutsideEditIsReloadedOnALaterFrame()
        {
            Loaded.Ensure();
            string path = Plugin.Instance.Config.ConfigFilePath;
            object old = Cfg.StorageRange.Entry.BoxedValue;
            try
            {
                // Sets a known value, so the line to replace in the file is exactly "StorageRange
                // = 21" followed by a line feed.
                Cfg.StorageRange.Entry.BoxedValue = 21f;
                // Past the 3 s in which a write counts as the mod's own save.
                HostSession.Frames(160);
                // Taken after the wait, so a higher version can only come from the outside edit
                // below.
                int version = Cfg.Version;
                string text = File.ReadAllText(path);
                File.WriteAllText(path, text.Replace("StorageRange = 21\n", "StorageRange = 27\n"));
                // The edit is picked up on a frame, so each try both sleeps 20 ms and runs 5
                // frames, for up to 100 tries.
                for (int i = 0; i < 100 && Cfg.StorageRange.Value != 27f; i++)
                {
                    Thread.Sleep(20);
                    HostSession.Frames(5);
                }
                Assert.Equal(27f, Cfg.StorageRange.Value);
                Assert.True(Cfg.Version > version);

                // An outside edit within the 3 s after an own save differs from that save, so it is read too.
                Cfg.StorageRange.Entry.BoxedValue = 21f;
                // Only two frames pass, so the next write lands inside the window that follows the
                // save of 21.
                HostSession.Frames(2);
                File.WriteAllText(path, File.ReadAllText(path).Replace("StorageRange = 21\n", "StorageRange = 24\n"));
                for (int i = 0; i < 40 && Cfg.StorageRange.Value != 24f; i++)
                {
                    Thread.Sleep(20);
                    HostSession.Frames(2);
                }
                Assert.Equal(24f, Cfg.StorageRange.Value);
            }
            finally { Cfg.StorageRange.Entry.BoxedValue = old; }
        }

        [Fact]
        public void SettingsFile_EachOwnSaveIsNotReadBack()
        {
            Loaded.Ensure();
            BepInEx.Configuration.ConfigFile file = Plugin.Instance.Config;
            object old = Cfg.StorageRange.Entry.BoxedValue;
            try
            {
                Cfg.StorageRange.Entry.BoxedValue = 5f;
                Thread.Sleep(150);
                HostSession.Frames(30);
                // A second own save, then a value not yet written: a read-back would bring the 6 back.
                Cfg.StorageRange.Entry.BoxedValue = 6f;
                // From here a set stays in memory only: the file keeps 6 while the value becomes
                // 9.
                file.SaveOnConfigSet = false;
                Cfg.StorageRange.Entry.BoxedValue = 9f;
                Thread.Sleep(150);
                HostSession.Frames(30);
                Assert.Equal(9f, Cfg.StorageRange.Value);
            }
            finally
            {
                // Turned back on before the restore, so the old value is written to the file
                // again.
                file.SaveOnConfigSet = true;
                Cfg.StorageRange.Entry.BoxedValue = old;
            }
        }
    }
}

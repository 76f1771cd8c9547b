/*
 * Checks that the English translation table is installed and used: the settings panel opened by
 * its console command draws English captions and nothing shaped like a key, the deposit key's
 * failure message reaches the HUD in English, and Translation.T hands back an unknown key
 * unchanged while filling numbered arguments. Each test first calls Loaded.Ensure, and the two
 * that change shared state put it back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    // The English table: the panel and the features show plain English, never key names.
    public class TranslationTests
    {
        // A key name as the code writes them: lower case words joined by '_' (panel_title, deposit_done).
        static readonly Regex KeyName = new Regex("^[a-z][a-z0-9]*(_[a-z0-9]+)+$");

        [Fact]
        public void PanelPageShowsEnglishTextNotKeyNames()
        {
            Loaded.Ensure();
            Assert.True(File.Exists(Path.Combine(Loaded.Root, "BepInEx", "plugins", "UltimateQOL", "Translations", "English.json")));
            HostSession.Command("ultimateqol_config");
            HostSession.Frames(3);
            Assert.True(ConfigPanel.IsOpen);
            try
            {
                var texts = GuiLog.Controls.Select(c => c.Text).Where(t => !string.IsNullOrEmpty(t)).ToList();
                Assert.Contains("Ultimate QOL", texts);
                Assert.Contains(texts, t => t.Contains("Storage"));
                // Trimmed so padding cannot hide a key; 'panel_title' matches KeyName and fails
                // the test, while 'Ultimate QOL' has a space and capitals and passes.
                Assert.DoesNotContain(texts, t => KeyName.IsMatch(t.Trim()));
            }
            finally
            {
                ConfigPanel.Close();
                HostSession.Frames(2);
            }
        }

        [Fact]
        public void DepositWithNoChestNearShowsEnglishMessage()
        {
            Loaded.Ensure();
            Player p = Player.m_localPlayer;
            Vector3 was = p.transform.position;
            // Kept boxed so finally can restore it without knowing its type.
            object on = Cfg.DepositEnabled.Entry.BoxedValue;
            Cfg.DepositEnabled.Entry.BoxedValue = true;
            Loaded.MovePlayer(new Vector3(-4100f, 0f, 2700f));
            try
            {
                HostSession.Frames(30);
                Input.PressKey(Cfg.DepositKey.Value);
                HostSession.Frames(3);
                Assert.Contains("No chest nearby.", MessageHud.instance.m_shown);
            }
            finally
            {
                Loaded.MovePlayer(was);
                Cfg.DepositEnabled.Entry.BoxedValue = on;
                HostSession.Frames(1);
            }
        }

        [Fact]
        public void UnknownKeyShowsAsTheKeyAndPlaceholdersAreFilled()
        {
            Loaded.Ensure();
            Assert.Equal("no_such_key_here", Translation.T("no_such_key_here"));
            // Arguments fill in order: 3 lands in the item count and 2 in the chest count.
            Assert.Equal("Stored 3 items in 2 chests.", Translation.T("deposit_done", 3, 2));
        }
    }
}

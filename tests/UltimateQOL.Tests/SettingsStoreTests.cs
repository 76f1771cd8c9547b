using System;
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>The settings store: Cfg bound on the loader's ConfigFile, its .cfg file written and read back.</summary>
    public sealed class SettingsStoreTests
    {
        [Fact]
        public void FileIsWrittenWithDefaults_OutsideEditIsReadBack_OutOfRangeIsClamped()
        {
            // The loader's file of the plug-in, bound once at its start in the tests' fresh config folder; the
            // settings stay bound to it, so the whole world keeps its settings.
            Loaded.Ensure();
            ConfigFile file = Plugin.Instance.Config;
            string path = file.ConfigFilePath;

            // A fresh config folder gets the file, with the sections, the descriptions and the defaults.
            Assert.True(File.Exists(path));
            string text = File.ReadAllText(path);
            Assert.Contains("[1 - Storage]", text);
            Assert.Contains("[150 - Performance (personal)]", text);
            Assert.Contains("## Distance (meters) in which containers are used by the deposit key.", text);
            Assert.Contains("StorageRange = 20\n", text);
            Assert.Contains("DepositKey = N\n", text);
            Assert.Contains("DepositEnabled = false\n", text);

            // A value edited in the file from outside is read back by Reload, and listeners are told.
            int version = Cfg.Version;
            int changed = 0;
            Action onChanged = () => changed++;
            Cfg.Changed += onChanged;
            try
            {
                File.WriteAllText(path, text.Replace("StorageRange = 20\n", "StorageRange = 35\n"));
                file.Reload();
                Assert.Equal(35f, Cfg.StorageRange.Value);
                Assert.True(Cfg.Version > version);
                Assert.True(changed > 0);

                // A value outside the range the code gives (1-50) is clamped to its end.
                File.WriteAllText(path, text.Replace("StorageRange = 20\n", "StorageRange = 500\n"));
                file.Reload();
                Assert.Equal(50f, Cfg.StorageRange.Value);
            }
            finally
            {
                Cfg.Changed -= onChanged;
                File.WriteAllText(path, text);
                file.Reload();
            }
        }
    }
}

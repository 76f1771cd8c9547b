// Stand-in for the loader's BepInEx.BaseUnityPlugin: the component a plug-in class derives from, with its Info, Config and Logger.
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // The chain loader hands over the info it filled in; a plug-in added by hand builds its own from its attribute.
            PluginInfo info = Chainloader.TakeLoading(GetType());
            if (info == null)
            {
                info = new PluginInfo();
                info.Metadata = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                info.Location = GetType().Assembly.Location;
            }
            info.Instance = this;
            Info = info;
            string guid = info.Metadata != null ? info.Metadata.GUID : GetType().FullName;
            string name = info.Metadata != null ? info.Metadata.Name : GetType().Name;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false);
            Logger = BepInEx.Logging.Logger.CreateLogSource(name);
        }
    }
}

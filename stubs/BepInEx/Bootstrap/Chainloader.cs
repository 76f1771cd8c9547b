// Stand-in for the loader's BepInEx.Bootstrap.Chainloader: loads a plug-in assembly and adds each [BepInPlugin] class to a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        [ThreadStatic] private static PluginInfo _loading;
        [ThreadStatic] private static Type _loadingType;

        /// <summary>
        /// Stand-in only: loads the plug-in assembly at <paramref name="dllPath"/>, registers every
        /// [BepInPlugin] class in PluginInfos, then adds each one to a new GameObject (which runs its
        /// Awake) and returns the instances.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugin(string dllPath)
        {
            string full = Path.GetFullPath(dllPath);
            Assembly asm = null;
            string name = AssemblyName.GetAssemblyName(full).FullName;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.FullName == name) { asm = a; break; }
            if (asm == null) asm = Assembly.LoadFrom(full);
            var infos = new List<KeyValuePair<Type, PluginInfo>>();
            foreach (Type type in asm.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (meta == null) continue;
                var info = new PluginInfo { Metadata = meta, Location = full };
                PluginInfos[meta.GUID] = info;
                infos.Add(new KeyValuePair<Type, PluginInfo>(type, info));
            }
            var plugins = new List<BaseUnityPlugin>();
            foreach (KeyValuePair<Type, PluginInfo> pair in infos)
            {
                var go = new GameObject(pair.Value.Metadata.Name);
                _loading = pair.Value;
                _loadingType = pair.Key;
                try { plugins.Add((BaseUnityPlugin)go.AddComponent(pair.Key)); }
                finally { _loading = null; _loadingType = null; }
            }
            return plugins;
        }

        internal static PluginInfo TakeLoading(Type type)
        {
            if (_loading == null || _loadingType != type) return null;
            PluginInfo info = _loading;
            _loading = null;
            return info;
        }
    }
}

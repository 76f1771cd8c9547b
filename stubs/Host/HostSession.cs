// Stand-in for the game's and the loader's start: loads the plug-in the way the loader does, then starts a world
// (a server with a local player) with the game's core objects and a few prefabs, and steps frames.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class HostSession
    {
        public static string Root;
        public static BaseUnityPlugin Plugin;
        public static GameObject Prefabs;
        public static GameObject Main;

        // Loads the plug-in from <root>/BepInEx/plugins/UltimateQOL (copied there from pluginDll's folder) with its
        // config in <root>/BepInEx/config, then starts the world. Once per process: Harmony patches are global.
        public static void Start(string root, string pluginDll)
        {
            if (Plugin != null) return;
            Root = Path.GetFullPath(root);
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            string folder = Path.Combine(Paths.PluginPath, "UltimateQOL");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Paths.ConfigPath);
            string from = Path.GetDirectoryName(Path.GetFullPath(pluginDll));
            File.Copy(pluginDll, Path.Combine(folder, Path.GetFileName(pluginDll)), true);
            string texts = Path.Combine(from, "Translations");
            if (Directory.Exists(texts))
            {
                Directory.CreateDirectory(Path.Combine(folder, "Translations"));
                foreach (string f in Directory.GetFiles(texts)) File.Copy(f, Path.Combine(folder, "Translations", Path.GetFileName(f)), true);
            }
            // The plug-in finds the Steam types by name only, so their assembly is loaded first, as in the game.
            typeof(Steamworks.CSteamID).ToString();
            List<BaseUnityPlugin> loaded = Chainloader.LoadPlugin(Path.Combine(folder, Path.GetFileName(pluginDll)));
            Plugin = loaded.Count > 0 ? loaded[0] : null;
            EngineLoop.Step();
            StartWorld();
        }

        // The game's world scene: network as a server with a local player, the scene's managers, the HUDs, the console.
        public static void StartWorld()
        {
            Prefabs = new GameObject("_Prefabs");
            Prefabs.SetActive(false);
            List<GameObject> items = new List<GameObject>
            {
                Item("Wood", "$item_wood", 50, 2f),
                Item("Stone", "$item_stone", 50, 2f),
                Item("Resin", "$item_resin", 50, 0.3f),
                Item("Coins", "$item_coins", 999, 0.01f)
            };
            List<GameObject> prefabs = new List<GameObject>(items) { Chest(), Creature("Boar", "$enemy_boar") };

            ZNet.SetServer(true, false, "Local", "", new World { m_name = "Local", m_uid = 1 });
            Main = new GameObject("_GameMain");
            Main.SetActive(false);
            Main.AddComponent<ZNet>();
            ZNetScene scene = Main.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(prefabs);
            ObjectDB db = Main.AddComponent<ObjectDB>();
            db.m_items.AddRange(items);
            Main.AddComponent<ZoneSystem>();
            Main.AddComponent<EnvMan>();
            Main.AddComponent<Game>();
            Main.AddComponent<MessageHud>();
            Main.AddComponent<Hud>();
            Main.AddComponent<Minimap>();
            Main.AddComponent<InventoryGui>();
            Main.AddComponent<Chat>();
            Main.AddComponent<Console>();
            Main.AddComponent<StoreGui>().m_coinPrefab = items[3].GetComponent<ItemDrop>();
            Main.SetActive(true);
            EngineLoop.Step();
            GameObject player = new GameObject("Player");
            player.transform.SetParent(Prefabs.transform);
            player.AddComponent<ZNetView>();
            player.AddComponent<ZSyncTransform>();
            player.AddComponent<Player>().m_faction = Character.Faction.Players;
            Game.instance.m_playerPrefab = player;
            Game.instance.SpawnPlayer(Vector3.zero, false);
            EngineLoop.Step();
        }

        // Runs one line as the game's console does.
        public static void Command(string line)
        {
            if (global::Console.instance != null) global::Console.instance.TryRunCommand(line);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step();
        }

        public static GameObject Item(string name, string token, int stack, float weight)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_weight = weight;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        private static GameObject Chest()
        {
            GameObject go = new GameObject("piece_chest_wood");
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = "$piece_chestwood";
            Container c = go.AddComponent<Container>();
            c.m_name = "$piece_chestwood";
            c.m_width = 5;
            c.m_height = 2;
            go.AddComponent<WearNTear>();
            return go;
        }

        private static GameObject Creature(string name, string token)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<Character>().m_name = token;
            go.AddComponent<MonsterAI>();
            return go;
        }
    }
}

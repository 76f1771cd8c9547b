// Stand-in for the game's SpawnSystem: spawns the creatures of its spawn lists around the players of its zone.
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public float m_spawnDistance = 10f;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_timer;
    // When each entry last had its turn (the game keeps these in the zone's ZDO).
    public Dictionary<SpawnData, System.DateTime> m_spawnTimes = new Dictionary<SpawnData, System.DateTime>();

    public void Awake()
    {
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 4f) return;
        m_timer = 0f;
        UpdateSpawning();
    }

    // Each entry, at its time of day, has a turn for every spawn interval passed since its last (at most its maximum):
    // it spawns near the local player while fewer than its maximum are around and its chance comes up.
    public void UpdateSpawning()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null) return;
        System.DateTime now = ZNet.instance.GetTime();
        foreach (SpawnSystemList list in m_spawnLists)
        {
            foreach (SpawnData critter in list.m_spawners)
            {
                if (!critter.m_enabled || critter.m_prefab == null) continue;
                if ((!critter.m_spawnAtDay && EnvMan.IsDay()) || (!critter.m_spawnAtNight && EnvMan.IsNight())) continue;
                System.DateTime last;
                m_spawnTimes.TryGetValue(critter, out last);
                int turns = Mathf.Min(critter.m_maxSpawned, (int)((now - last).TotalSeconds / critter.m_spawnInterval));
                if (turns > 0) m_spawnTimes[critter] = now;
                for (int i = 0; i < turns; i++)
                {
                    if (GetNrOfInstances(critter.m_prefab, player.transform.position, 40f, false, false) >= critter.m_maxSpawned) continue;
                    if (Random.Range(0f, 100f) > critter.m_spawnChance) continue;
                    Vector3 spawnPoint = player.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * critter.m_spawnDistance;
                    if (IsSpawnPointGood(critter, ref spawnPoint)) Spawn(critter, spawnPoint, false);
                }
            }
        }
    }

    // A point in the entry's biome, away from the players.
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        return (spawn.m_biome & Heightmap.FindBiome(spawnPoint)) != 0 && !Player.IsPlayerInRange(spawnPoint, 5f);
    }

    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
    }

    // The characters of that prefab within range; tamed ones only when counting for procreation.
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            string name = character.gameObject.name;
            if (name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - 7);
            if (name != prefab.name || Vector3.Distance(character.transform.position, center) > maxRange) continue;
            if (procreationOnly && !character.IsTamed()) continue;
            count++;
        }
        return count;
    }
}

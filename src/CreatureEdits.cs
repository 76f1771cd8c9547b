using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace UltimateQOL
{
    // Changes the game's creatures from the Mod Manager's text list: health, speed, resistances,
    // how hard each attack hits and what they drop. The game's own values are kept and put back
    // whenever the list changes or the Mod Manager is switched off.
    internal static class CreatureEdits
    {
        // Another mod that owns creature drops; while it is loaded the drops are left to it
        private const string DropThatGuid = "asharppen.valheim.drop_that";

        // Counts each time the changes are applied again
        internal static int AppliedVersion;

        // The prefab banks, text and switch last applied from
        private static ZNetScene _scene;
        private static ObjectDB _db;
        private static string _text;
        private static bool _on;

        /// <summary>
        /// The game's values by creature, recorded only before the first change since the last
        /// restore. Speeds are walk, normal, run, swim, fly slow and fly fast.
        /// </summary>
        private static readonly Dictionary<Character, float> HealthOriginal = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, float[]> SpeedOriginal = new Dictionary<Character, float[]>();
        private static readonly Dictionary<Character, HitData.DamageModifiers> ModsOriginal = new Dictionary<Character, HitData.DamageModifiers>();
        /// <summary>
        /// An attack is an item that several creatures may carry, so its damage is kept by the
        /// item's shared data.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, HitData.DamageTypes> DamageOriginal = new Dictionary<ItemDrop.ItemData.SharedData, HitData.DamageTypes>();
        private static readonly Dictionary<CharacterDrop, List<CharacterDrop.Drop>> DropsOriginal = new Dictionary<CharacterDrop, List<CharacterDrop.Drop>>();

        internal static string Text
        {
            get { return Cfg.CreatureChanges == null ? "" : Cfg.CreatureChanges.Value ?? ""; }
        }

        internal static bool On
        {
            get { return Cfg.MmOn != null && Cfg.MmOn.Value; }
        }

        /// <summary>
        /// While a drop mod is loaded, drop changes are neither shown as editable nor applied.
        /// </summary>
        internal static bool DropsLocked
        {
            get
            {
                try { return Chainloader.PluginInfos.ContainsKey(DropThatGuid); }
                catch { return false; }
            }
        }

        // ------------------------------------------------------------------ text

        /// <summary>
        /// Format is "key|health|speed|res|attacks|drops" joined by ';'. Res is ten modifier numbers
        /// joined by ',' (empty = as the game has it), attacks "item:percent" joined by ',', drops
        /// "item:min:max:chance:onePerPlayer" joined by ',', with "-" for a creature that drops
        /// nothing. For example "Boar|200|150||Boar_bite:200|-" doubles health and bite damage,
        /// makes it half again as fast and leaves it without drops.
        /// </summary>
        internal static Dictionary<string, CeEntry> Parse(string text)
        {
            Dictionary<string, CeEntry> map = new Dictionary<string, CeEntry>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return map;
            foreach (string line0 in text.Split(';'))
            {
                string line = line0.Trim();
                if (line.Length == 0) continue;
                string[] f = line.Split('|');
                // Positions carry meaning, so a short line is dropped whole.
                if (f.Length < 6 || !RecipeEdits.ValidName(f[0])) continue;
                CeEntry e = new CeEntry { Key = f[0] };
                // An empty health or speed means "as the game has it"; numbers are clamped.
                e.Health = Int(f[1], -1, 1, 1000000);
                e.Speed = Int(f[2], -1, 10, 500);
                if (f[3].Length > 0)
                {
                    string[] res = f[3].Split(',');
                    e.Res = new int[10];
                    for (int i = 0; i < e.Res.Length; i++)
                        e.Res[i] = i < res.Length ? Int(res[i], -1, 0, 8) : -1;
                }
                if (f[4].Length > 0)
                {
                    e.Attacks = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (string a in f[4].Split(','))
                    {
                        string[] p = a.Split(':');
                        if (p.Length < 2 || !RecipeEdits.ValidName(p[0])) continue;
                        int pct = Int(p[1], -1, 0, 1000);
                        if (pct >= 0) e.Attacks[p[0]] = pct;
                    }
                }
                if (f[5].Length > 0)
                {
                    e.Drops = new List<CeDrop>();
                    // "-" is the empty drop list; at most 32 drops are read.
                    string[] drops = f[5] == "-" ? new string[0] : f[5].Split(',');
                    for (int i = 0; i < drops.Length && e.Drops.Count < 32; i++)
                    {
                        string[] p = drops[i].Split(':');
                        if (p.Length < 5 || !RecipeEdits.ValidName(p[0])) continue;
                        CeDrop d = new CeDrop { Item = p[0], Min = Int(p[1], 1, 0, 999), Chance = Int(p[3], 1000, 1, 1000), OnePerPlayer = p[4] == "1" };
                        // Max is never below Min.
                        d.Max = Int(p[2], d.Min, d.Min, 999);
                        e.Drops.Add(d);
                    }
                }
                // A later line with the same key replaces the earlier one.
                if (!e.Empty) map[e.Key] = e;
            }
            return map;
        }

        // Empty or unreadable text gives the "not set" value; numbers are clamped
        private static int Int(string s, int empty, int min, int max)
        {
            int v;
            if (string.IsNullOrEmpty(s) || !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return empty;
            return Mathf.Clamp(v, min, max);
        }

        /// <summary>
        /// Creatures and attacks are written in sorted order, so the same edits always give the
        /// same text. Empty entries are left out.
        /// </summary>
        internal static string Write(Dictionary<string, CeEntry> map)
        {
            List<string> keys = new List<string>(map.Keys);
            keys.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder(keys.Count * 48);
            for (int i = 0; i < keys.Count; i++)
            {
                CeEntry e = map[keys[i]];
                if (e == null || e.Empty || !RecipeEdits.ValidName(keys[i])) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(keys[i]).Append('|')
                  .Append(e.Health >= 1 ? e.Health.ToString(CultureInfo.InvariantCulture) : "").Append('|')
                  .Append(e.Speed >= 10 ? e.Speed.ToString(CultureInfo.InvariantCulture) : "").Append('|');
                bool anyRes = false;
                if (e.Res != null)
                    for (int r = 0; r < e.Res.Length; r++) if (e.Res[r] >= 0) anyRes = true;
                if (anyRes)
                {
                    for (int r = 0; r < 10; r++)
                    {
                        if (r > 0) sb.Append(',');
                        if (r < e.Res.Length && e.Res[r] >= 0) sb.Append(e.Res[r].ToString(CultureInfo.InvariantCulture));
                    }
                }
                sb.Append('|');
                if (e.Attacks != null)
                {
                    List<string> names = new List<string>(e.Attacks.Keys);
                    names.Sort(StringComparer.Ordinal);
                    bool first = true;
                    for (int a = 0; a < names.Count; a++)
                    {
                        if (!RecipeEdits.ValidName(names[a])) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(names[a]).Append(':').Append(e.Attacks[names[a]].ToString(CultureInfo.InvariantCulture));
                    }
                }
                sb.Append('|');
                if (e.Drops != null)
                {
                    bool first = true;
                    for (int d = 0; d < e.Drops.Count; d++)
                    {
                        CeDrop it = e.Drops[d];
                        if (it == null || !RecipeEdits.ValidName(it.Item)) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(it.Item).Append(':').Append(it.Min.ToString(CultureInfo.InvariantCulture))
                          .Append(':').Append(it.Max.ToString(CultureInfo.InvariantCulture))
                          .Append(':').Append(it.Chance.ToString(CultureInfo.InvariantCulture))
                          .Append(':').Append(it.OnePerPlayer ? '1' : '0');
                    }
                    // A list with no drops still stands for "drops nothing".
                    if (first) sb.Append('-');
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ game values

        /// <summary>
        /// The creature's attacks: its default items and random weapons that deal damage, each once.
        /// </summary>
        internal static List<ItemDrop> Attacks(GameObject prefab)
        {
            List<ItemDrop> list = new List<ItemDrop>();
            Humanoid h = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (h == null) return list;
            AddAttacks(list, h.m_defaultItems);
            AddAttacks(list, h.m_randomWeapon);
            return list;
        }

        private static void AddAttacks(List<ItemDrop> list, GameObject[] items)
        {
            if (items == null) return;
            for (int i = 0; i < items.Length; i++)
            {
                ItemDrop d = items[i] != null ? items[i].GetComponent<ItemDrop>() : null;
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null || list.Contains(d)) continue;
                // Judged by the game's own damage, so an attack set to 0 % is still listed.
                if (OriginalDamage(d.m_itemData.m_shared) > 0f) list.Add(d);
            }
        }

        // The game's own values, even while they are changed
        internal static float OriginalHealth(Character c)
        {
            float v;
            if (c == null) return 0f;
            return HealthOriginal.TryGetValue(c, out v) ? v : c.m_health;
        }

        internal static HitData.DamageModifiers OriginalMods(Character c)
        {
            HitData.DamageModifiers v;
            if (c == null) return default(HitData.DamageModifiers);
            return ModsOriginal.TryGetValue(c, out v) ? v : c.m_damageModifiers;
        }

        /// <summary>Total damage of an attack as the game has it.</summary>
        internal static float OriginalDamage(ItemDrop.ItemData.SharedData sh)
        {
            HitData.DamageTypes v;
            if (sh == null) return 0f;
            return DamageOriginal.TryGetValue(sh, out v) ? v.GetTotalDamage() : sh.m_damages.GetTotalDamage();
        }

        internal static List<CharacterDrop.Drop> OriginalDrops(CharacterDrop cd)
        {
            List<CharacterDrop.Drop> v;
            if (cd == null) return null;
            return DropsOriginal.TryGetValue(cd, out v) ? v : cd.m_drops;
        }

        /// <summary>
        /// One resistance by its slot: blunt, slash, pierce, chop, pickaxe, fire, frost, lightning,
        /// poison, spirit. Any other slot reads as normal.
        /// </summary>
        internal static HitData.DamageModifier GetRes(HitData.DamageModifiers m, int i)
        {
            switch (i)
            {
                case 0: return m.m_blunt;
                case 1: return m.m_slash;
                case 2: return m.m_pierce;
                case 3: return m.m_chop;
                case 4: return m.m_pickaxe;
                case 5: return m.m_fire;
                case 6: return m.m_frost;
                case 7: return m.m_lightning;
                case 8: return m.m_poison;
                case 9: return m.m_spirit;
                default: return HitData.DamageModifier.Normal;
            }
        }

        private static void SetRes(ref HitData.DamageModifiers m, int i, HitData.DamageModifier v)
        {
            switch (i)
            {
                case 0: m.m_blunt = v; break;
                case 1: m.m_slash = v; break;
                case 2: m.m_pierce = v; break;
                case 3: m.m_chop = v; break;
                case 4: m.m_pickaxe = v; break;
                case 5: m.m_fire = v; break;
                case 6: m.m_frost = v; break;
                case 7: m.m_lightning = v; break;
                case 8: m.m_poison = v; break;
                case 9: m.m_spirit = v; break;
            }
        }

        // ------------------------------------------------------------------ apply

        // Puts the game's values back and applies the list again whenever the prefabs, the text or the switch changes
        internal static void Tick()
        {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0) return;
            // Switching off works like empty text, so everything is put back and nothing is
            // applied.
            string text = On ? Text : "";
            if (ReferenceEquals(scene, _scene) && ReferenceEquals(db, _db) && _on == On && string.Equals(text, _text, StringComparison.Ordinal)) return;
            _scene = scene;
            _db = db;
            _text = text;
            _on = On;
            // Values go back to the game's own before each apply, so changes never build on
            // earlier changes and a removed entry is simply not applied again.
            RestoreAll();
            if (text.Length > 0) Apply(scene, db, Parse(text));
            AppliedVersion++;
        }

        private static void RestoreAll()
        {
            foreach (KeyValuePair<Character, float> kv in HealthOriginal)
                if (kv.Key != null) kv.Key.m_health = kv.Value;
            foreach (KeyValuePair<Character, float[]> kv in SpeedOriginal)
            {
                Character c = kv.Key;
                if (c == null) continue;
                c.m_walkSpeed = kv.Value[0]; c.m_speed = kv.Value[1]; c.m_runSpeed = kv.Value[2];
                c.m_swimSpeed = kv.Value[3]; c.m_flySlowSpeed = kv.Value[4]; c.m_flyFastSpeed = kv.Value[5];
            }
            foreach (KeyValuePair<Character, HitData.DamageModifiers> kv in ModsOriginal)
                if (kv.Key != null) kv.Key.m_damageModifiers = kv.Value;
            foreach (KeyValuePair<ItemDrop.ItemData.SharedData, HitData.DamageTypes> kv in DamageOriginal)
                if (kv.Key != null) kv.Key.m_damages = kv.Value;
            foreach (KeyValuePair<CharacterDrop, List<CharacterDrop.Drop>> kv in DropsOriginal)
                if (kv.Key != null) kv.Key.m_drops = kv.Value;
            HealthOriginal.Clear();
            SpeedOriginal.Clear();
            ModsOriginal.Clear();
            DamageOriginal.Clear();
            DropsOriginal.Clear();
        }

        private static void Apply(ZNetScene scene, ObjectDB db, Dictionary<string, CeEntry> map)
        {
            bool dropsLocked = DropsLocked;
            foreach (KeyValuePair<string, CeEntry> item in map)
            {
                try
                {
                    GameObject prefab = scene.GetPrefab(item.Key);
                    Character c = prefab != null ? prefab.GetComponent<Character>() : null;
                    if (c == null) continue;
                    CeEntry e = item.Value;
                    if (e.Health >= 1)
                    {
                        if (!HealthOriginal.ContainsKey(c)) HealthOriginal[c] = c.m_health;
                        c.m_health = e.Health;
                    }
                    if (e.Speed >= 10)
                    {
                        float[] s;
                        if (!SpeedOriginal.TryGetValue(c, out s))
                        {
                            s = new float[] { c.m_walkSpeed, c.m_speed, c.m_runSpeed, c.m_swimSpeed, c.m_flySlowSpeed, c.m_flyFastSpeed };
                            SpeedOriginal[c] = s;
                        }
                        // Every way of moving is scaled by the same percentage.
                        float f = e.Speed / 100f;
                        c.m_walkSpeed = s[0] * f; c.m_speed = s[1] * f; c.m_runSpeed = s[2] * f;
                        c.m_swimSpeed = s[3] * f; c.m_flySlowSpeed = s[4] * f; c.m_flyFastSpeed = s[5] * f;
                    }
                    if (e.Res != null)
                    {
                        if (!ModsOriginal.ContainsKey(c)) ModsOriginal[c] = c.m_damageModifiers;
                        HitData.DamageModifiers mods = ModsOriginal[c];
                        for (int i = 0; i < e.Res.Length && i < 10; i++)
                            if (e.Res[i] >= 0) SetRes(ref mods, i, (HitData.DamageModifier)e.Res[i]);
                        c.m_damageModifiers = mods;
                    }
                    if (e.Attacks != null && e.Attacks.Count > 0)
                    {
                        List<ItemDrop> attacks = Attacks(prefab);
                        for (int i = 0; i < attacks.Count; i++)
                        {
                            int pct;
                            if (!e.Attacks.TryGetValue(attacks[i].gameObject.name, out pct)) continue;
                            ItemDrop.ItemData.SharedData sh = attacks[i].m_itemData.m_shared;
                            // The first recorded damage is the game's own, whichever creature changed
                            // the shared attack first.
                            if (!DamageOriginal.ContainsKey(sh)) DamageOriginal[sh] = sh.m_damages;
                            HitData.DamageTypes d = DamageOriginal[sh];
                            d.Modify(pct / 100f);
                            sh.m_damages = d;
                        }
                    }
                    CharacterDrop cd = prefab.GetComponent<CharacterDrop>();
                    if (e.Drops != null && cd != null && !dropsLocked)
                    {
                        List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>(e.Drops.Count);
                        for (int i = 0; i < e.Drops.Count; i++)
                        {
                            CeDrop it = e.Drops[i];
                            GameObject dp = db != null ? db.GetItemPrefab(it.Item) : null;
                            if (dp == null) dp = scene.GetPrefab(it.Item);
                            if (dp == null)
                            {
                                ErrorGuards.Once("ce:" + item.Key + ":" + it.Item, "Mod Manager: " + item.Key + " drops unknown item " + it.Item);
                                continue;
                            }
                            drops.Add(new CharacterDrop.Drop { m_prefab = dp, m_amountMin = it.Min, m_amountMax = Mathf.Max(it.Min, it.Max), m_chance = it.Chance / 1000f, m_onePerPlayer = it.OnePerPlayer });
                        }
                        if (!DropsOriginal.ContainsKey(cd)) DropsOriginal[cd] = cd.m_drops;
                        cd.m_drops = drops;
                    }
                }
                catch (Exception ex)
                {
                    // A creature that fails is reported once, and the others are still applied.
                    ErrorGuards.Once("ce:" + item.Key, "Mod Manager: could not change creature " + item.Key + ": " + ex.Message);
                }
            }
        }
    }
}

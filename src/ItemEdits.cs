/*
 * Reads a text list of item edits, turns it into a map of item name to setting code to clamped
 * value, and writes those values into the game's shared item data by reflection. The edits can
 * reach plain item fields, the two damage blocks, the primary and secondary attack blocks, and the
 * effect a consumable applies. Specs builds the table of editable settings once, dropping any
 * whose field the running game lacks; SpecOf, Parse, Get and Set all go through it. Tick drives
 * everything: when the item database, the text or the switch differs from the last pass,
 * RestoreAll writes the recorded game values back and Apply records each first-seen value before
 * overwriting it. Effects are picked by a 24-bit name hash, with a sorted label list rebuilt per
 * database and language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    // Changes the game's item settings from a text list: an item name, then the settings to change
    // about it as code=value pairs. The game's own values are kept and put back whenever the list
    // changes or is switched off. Every setting is one the game already has.
    internal static partial class ItemEdits
    {
        // Number of group flags, one more than the last group used
        internal const int Groups = 9;

        // The item's damage blocks, the base one and the one added per quality level
        private static FieldInfo _damages, _damagesLevel;

        // What can be changed, built on first use
        private static FieldSpec[] _specs;

        // Finds a setting by its code
        private static Dictionary<string, FieldSpec> _byCode;

        // A setting that is a choice rather than a number
        internal const string EffectCode = "sef";

        // What can be chosen for it, built from the game's own list and rebuilt when that list or the language changes
        private static ObjectDB _effDb; private static string _effLang;
        /// <summary>
        /// _effByHash finds an effect by its hash; _effHashes and _effLabels are parallel arrays
        /// whose slot 0 holds hash 0 and an empty label, standing for no effect.
        /// </summary>
        private static Dictionary<int, StatusEffect> _effByHash; private static int[] _effHashes;
        /// <summary>
        /// Frame of the last check, so BuildEffects asks for the selected language at most once per
        /// frame while the database is unchanged.
        /// </summary>
        private static string[] _effLabels; private static int _effFrame = -1;

        /// <summary>
        /// Sorted, distinct skill enum values with 0 included, built once by SkillValues and then
        /// reused.
        /// </summary>
        private static int[] _skillValues;

        // Each attack's own settings, for the weapons
        private static FieldInfo _attack1, _attack2;

        // An attack's fields, found by the attack's number and the field's name
        private static System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo> AttackFieldCache = new System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo>(System.StringComparer.Ordinal);
        /// <summary>
        /// Returns a bit set for attack n: 0 when the attack is absent or has no animation,
        /// otherwise 1, plus 2 for a projectile, 4 for a bow draw and 8 for a reload. For example,
        /// an attack with a projectile that needs reloading gives 1 | 2 | 8 = 11. These bits match
        /// the Need values (1, 2, 4, 8) that At gives the attack specs in Specs.
        /// </summary>
        internal static int AttackFlags(ItemDrop.ItemData.SharedData sh, int n)
        {
            // AttackOf returns object, so the cast gives null both for a missing attack and for a
            // value of another type.
            Attack a = AttackOf(sh, n) as Attack;
            if (a == null || string.IsNullOrEmpty(a.m_attackAnimation)) return 0;
            int f = 1;
            if (a.m_attackProjectile != null) f |= 2;
            if (a.m_bowDraw) f |= 4;
            if (a.m_requiresReload) f |= 8;
            return f;
        }

        // The settings block an attack uses, nothing when there is no such attack
        private static object AttackOf(ItemDrop.ItemData.SharedData sh, int n)
        {
            if (sh == null) return null;
            // Reading Specs runs its one-time reflection lookup, which fills _attack1 and
            // _attack2; the getter returns an array, so control goes on to the null check below.
            if (_attack1 == null && Specs == null) return null;
            FieldInfo fi = n == 1 ? _attack1 : _attack2;
            if (fi == null) return null;
            // A reflection failure is reported as no attack, not thrown.
            try { return fi.GetValue(sh); } catch { return null; }
        }

        // The effect an item applies when it is consumed
        private static FieldInfo _consume;

        // The consume effect as a stats effect, nothing when it is another kind or there is none
        internal static SE_Stats StatsOf(ItemDrop.ItemData.SharedData sh)
            { return ConsumeSE(sh) as SE_Stats; }
        /// <summary>
        /// Slot 2 reads m_skillLevel2, slot 1 m_skillLevel, and any other slot m_raiseSkill, each
        /// as its numeric enum value; 0 when the consume effect is missing or not a stats effect.
        /// </summary>
        internal static int SkillIdOf(ItemDrop.ItemData.SharedData sh, int slot)
        {
            SE_Stats st = StatsOf(sh);
            if (st == null) return 0;
            return slot == 2 ? (int)st.m_skillLevel2 : slot == 1 ? (int)st.m_skillLevel : (int)st.m_raiseSkill;
        }
        internal static object ConsumeSE(ItemDrop.ItemData.SharedData sh)
        {
            if (sh == null) return null;
            // The same lazy trick as in AttackOf: evaluating Specs fills _consume on first use.
            if (_consume == null && Specs == null) return null;
            if (_consume == null) return null;
            // Returns the raw field value, so the caller gets whatever effect object the item
            // holds, or null.
            try { return _consume.GetValue(sh); } catch { return null; }
        }
        internal static bool HasConsume(ItemDrop.ItemData.SharedData sh)
            { return ConsumeSE(sh) != null; }

        // A setting held directly on the item
        private static FieldSpec F(string code, string field, int group, FKind kind, float min, float max)
            { return new FieldSpec { Code = code, Field = field, Group = group, Kind = kind, Min = min, Max = max }; }

        // The numbers in a consumable's effect, found by their names
        private static Dictionary<Type, Dictionary<string, FieldInfo>> StatusFields = new Dictionary<Type, Dictionary<string, FieldInfo>>();
        /// <summary>
        /// Caches field lookups per runtime effect type and name, including misses (null), so a
        /// name that one effect type lacks is looked up only once for that type. Only public
        /// instance fields are found.
        /// </summary>
        private static FieldInfo StatusInfo(object se, string name)
        {
            if (se == null) return null;
            Type t = se.GetType();
            Dictionary<string, FieldInfo> d;
            if (!StatusFields.TryGetValue(t, out d)) { d = new Dictionary<string, FieldInfo>(StringComparer.Ordinal); StatusFields[t] = d; }
            FieldInfo fi;
            if (!d.TryGetValue(name, out fi)) { fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public); d[name] = fi; }
            return fi;
        }
        /// <summary>
        /// Resistance specs (Res &gt;= 0) read from the stats effect's modifier list; every other
        /// status spec reads the named field, and an absent field or failed read gives 0.
        /// </summary>
        private static float GetStatus(ItemDrop.ItemData.SharedData sh, FieldSpec s)
        {
            object se = ConsumeSE(sh);
            if (s.Res >= 0) return ResGet(se as SE_Stats, s.Res);
            FieldInfo fi = StatusInfo(se, s.StatusField);
            if (fi == null) return 0f;
            try { return ToFloat(fi.GetValue(se)); } catch { return 0f; }
        }
        private static void SetStatus(ItemDrop.ItemData.SharedData sh, FieldSpec s, float value)
        {
            object se = ConsumeSE(sh);
            // Resistance values are clamped and then rounded, for example 3.6 within 0..8 becomes
            // 4, because they are stored as an enum value.
            if (s.Res >= 0) { ResSet(se as SE_Stats, s.Res, Mathf.RoundToInt(Mathf.Clamp(value, s.Min, s.Max))); return; }
            FieldInfo fi = StatusInfo(se, s.StatusField);
            if (fi == null) return;
            // FromFloatOn is used so that a vector field keeps its other components. Failures are
            // ignored, leaving the field as it was.
            try { fi.SetValue(se, FromFloatOn(fi, se, Mathf.Clamp(value, s.Min, s.Max))); } catch { }
        }

        // The damage kinds, in the order of their codes, by the names the game stores them under
        internal static readonly string[] DamageFields = new string[] {
            "m_damage", "m_blunt", "m_slash", "m_pierce", "m_chop", "m_pickaxe",
            "m_fire", "m_frost", "m_lightning", "m_poison", "m_spirit"
        };

        // Each damage kind's field in the damage block
        private static readonly FieldInfo[] DamageInfo = new FieldInfo[DamageFields.Length];

        // Counts each time the changes are applied again
        internal static int AppliedVersion;

        // The item list, text and switch last applied from, and the game's own values of what was changed
        private static ObjectDB _db;
        private static string _text;
        private static bool _on;
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Dictionary<string, float>> Original =
            new Dictionary<ItemDrop.ItemData.SharedData, Dictionary<string, float>>();
        private static readonly Dictionary<object, Dictionary<string, float>> StatusOriginal =
            new Dictionary<object, Dictionary<string, float>>();
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, StatusEffect> ConsumeOriginal =
            new Dictionary<ItemDrop.ItemData.SharedData, StatusEffect>();

        /// <summary>
        /// Builds an attack setting: the code reads like "a1_sta", the group is 7 for attack 1 and
        /// 8 for attack 2, and the attack's field name goes in StatusField even though Status stays
        /// false, so Specs resolves it on the attack type. Need is the AttackFlags bit the attack
        /// must have.
        /// </summary>
        private static FieldSpec At(int n, string suffix, string field, FKind kind, float min, float max, int need = 1)
            { return new FieldSpec { Code = "a" + n + "_" + suffix, Field = null, Group = 6 + n, Kind = kind, Min = min, Max = max, Attack = n, StatusField = field, Need = need }; }
        private static FieldSpec Pick(string code, int group, int choice, string field)
        {
            // Choice 1 is the consume effect itself, holding an effect hash up to the 24-bit limit
            // of EffectHash; choices 2 to 4 are skill-type fields on the effect; choice 5 is the
            // skill field on the item. Skill choices keep the cap of 1000.
            FieldSpec s = new FieldSpec { Code = code, Field = null, Group = group, Kind = FKind.Int, Min = 0, Max = 1000, Choice = choice };
            if (choice == 5) s.Field = field;                 // the skill a weapon works at, on the item itself
            else if (choice >= 2) { s.Status = true; s.StatusField = field; }
            else s.Max = 16777215;
            return s;
        }
        /// <summary>
        /// Resistance against damage kind index, codes rs0 to rs9; StatusField "res" + index is the
        /// key that RestoreStatus parses back. The value 0..8 is stored as a damage modifier enum
        /// value.
        /// </summary>
        private static FieldSpec Rs(int index)
            { return new FieldSpec { Code = "rs" + index, Field = null, Group = 6, Kind = FKind.Int, Min = 0, Max = 8, Status = true, StatusField = "res" + index, Res = index }; }
        /// <summary>
        /// Slot records which skill-type choice (1, 2 or 3) this level modifier belongs to.
        /// </summary>
        private static FieldSpec Sk(string code, string field, int slot, float min, float max)
            { return new FieldSpec { Code = code, Field = null, Group = 6, Kind = FKind.Float, Min = min, Max = max, Status = true, StatusField = field, Skill = slot }; }
        /// <summary>
        /// Index selects the kind in DamageFields; level chooses the per-level block over the base
        /// block. Field stays null, which is how Get and SetValue recognise damage specs.
        /// </summary>
        private static FieldSpec D(string code, int index, bool level)
            { return new FieldSpec { Code = code, Field = null, Group = 2, Kind = FKind.Float, Min = 0f, Max = 100000f, Damage = index, Level = level }; }
        /// <summary>
        /// A number on the consume effect, resolved by name against the effect's runtime type when
        /// read or written.
        /// </summary>
        private static FieldSpec St(string code, string field, float min, float max, FKind kind = FKind.Float)
            { return new FieldSpec { Code = code, Field = null, Group = 6, Kind = kind, Min = min, Max = max, Status = true, StatusField = field }; }

        // The resistance a stats effect gives against one damage kind, an exact entry before a shared one
        private static int ResGet(SE_Stats ss, int index)
        {
            // The kind's bit is 1 << index, for example index 2 gives 4. An entry with exactly
            // that type returns at once; otherwise the first entry with a non-zero modifier whose
            // type includes the bit is used; 0 when no entry matches.
            if (ss == null || ss.m_mods == null) return 0;
            HitData.DamageType type = (HitData.DamageType)(1 << index);
            int shared = 0;
            for (int i = 0; i < ss.m_mods.Count; i++)
            {
                HitData.DamageModPair pair = ss.m_mods[i];
                if (pair.m_type == type) return (int)pair.m_modifier;
                if (shared == 0 && (pair.m_type & type) != 0) shared = (int)pair.m_modifier;
            }
            return shared;
        }

        // Takes the damage kind out of every entry, then adds its own entry unless the value is none
        private static void ResSet(SE_Stats ss, int index, int value)
        {
            // Has no effect unless the consume effect is a stats effect.
            if (ss == null) return;
            if (ss.m_mods == null)
            {
                // With no list and a value of 0, there is nothing to remove and nothing to add.
                if (value == 0) return;
                ss.m_mods = new List<HitData.DamageModPair>(2);
            }
            List<HitData.DamageModPair> mods = ss.m_mods;
            HitData.DamageType type = (HitData.DamageType)(1 << index);
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = mods.Count - 1; i >= 0; i--)
            {
                HitData.DamageModPair pair = mods[i];
                if ((pair.m_type & type) == 0) continue;
                HitData.DamageType rest = pair.m_type & ~type;
                // An entry covering only this kind is removed; a combined entry keeps its other
                // bits, so a pair for bits 4 | 8 with index 2 is left with 8.
                if (rest == 0) mods.RemoveAt(i);
                else { pair.m_type = rest; mods[i] = pair; }
            }
            // 0 means no modifier, so the kind is left without its own entry.
            if (value == 0) return;
            HitData.DamageModPair added = default(HitData.DamageModPair);
            added.m_type = type;
            added.m_modifier = (HitData.DamageModifier)value;
            mods.Add(added);
        }

        /// <summary>
        /// Keys stored in StatusOriginal are status field names; "res0" to "res9" go back through
        /// ResSet, and any other name is written to the named field.
        /// </summary>
        private static void RestoreStatus(object se, string field, float value)
        {
            if (field.StartsWith("res", StringComparison.Ordinal))
            {
                int index;
                // Only indexes 0 to 9, the range Rs creates, are accepted.
                if (int.TryParse(field.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index >= 0 && index < 10)
                    ResSet(se as SE_Stats, index, Mathf.RoundToInt(value));
                return;
            }
            FieldInfo fi = StatusInfo(se, field);
            if (fi == null) return;
            try { fi.SetValue(se, FromFloatOn(fi, se, value)); } catch { }
        }

        // A vector setting changes only its height
        private static object FromFloatOn(FieldInfo fi, object owner, float value)
        {
            // The current vector is read so that only y changes and x and z stay as they were.
            if (fi.FieldType == typeof(Vector3))
            {
                Vector3 v = (Vector3)fi.GetValue(owner);
                v.y = value;
                return v;
            }
            return FromFloat(fi, value);
        }

        /// <summary>
        /// Enum and int targets are rounded, bool is true at 0.5 or more, float passes through, and
        /// any other type goes through Convert with the invariant culture.
        /// </summary>
        private static object FromFloat(FieldInfo fi, float value)
        {
            Type t = fi.FieldType;
            if (t.IsEnum) return Enum.ToObject(t, Mathf.RoundToInt(value));
            if (t == typeof(bool)) return value >= 0.5f;
            if (t == typeof(int)) return Mathf.RoundToInt(value);
            if (t == typeof(float)) return value;
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        // Any stored value as a float: a vector gives its height, as FromFloatOn writes it
        private static float ToFloat(object value)
        {
            // Null reads as 0 and enums give their integer value, so Get returns a number for
            // every field kind FromFloat writes.
            if (value == null) return 0f;
            if (value is float) return (float)value;
            if (value is bool) return (bool)value ? 1f : 0f;
            if (value is Vector3) return ((Vector3)value).y;
            if (value is Enum) return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }

        // A short number for an effect, from its name, never zero for an effect
        internal static int EffectHash(object effect)
        {
            // Anything that is not a Unity object, including null, gives 0.
            UnityEngine.Object obj = effect as UnityEngine.Object;
            if (obj == null) return 0;
            string name = obj.name ?? "";
            // Each character is XORed into the hash, which is then multiplied by a constant; uint
            // arithmetic wraps on overflow.
            uint hash = 2166136261u;
            for (int i = 0; i < name.Length; i++)
            {
                hash ^= name[i];
                hash *= 16777619u;
            }
            // Keeping the low 24 bits lets the hash fit under the 16777215 cap of the effect spec
            // and pass through a float exactly, since floats hold every integer up to 2^24.
            int result = (int)hash & 16777215;
            // 0 is reserved for no effect, so a hash that comes out as 0 is stored as 1.
            return result != 0 ? result : 1;
        }

        /// <summary>
        /// Rebuilds the effect lookup and sorted labels from the database's status effect list.
        /// Nothing is built while there is no database or no list.
        /// </summary>
        private static void BuildEffects()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects == null) return;
            // Within one frame on the same database, the cached tables are reused without asking
            // for the language.
            if (_effHashes != null && _effFrame == Time.frameCount && ReferenceEquals(db, _effDb)) return;
            _effFrame = Time.frameCount;
            string lang = GameAccess.SelectedLanguage();
            // A rebuild happens only when the database object or the selected language has changed
            // since the last build.
            if (ReferenceEquals(db, _effDb) && _effHashes != null && string.Equals(lang, _effLang, StringComparison.Ordinal)) return;
            _effDb = db;
            _effLang = lang;

            Dictionary<int, StatusEffect> byHash = new Dictionary<int, StatusEffect>();
            List<KeyValuePair<string, int>> entries = new List<KeyValuePair<string, int>>();
            Dictionary<string, int> labelCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < db.m_StatusEffects.Count; i++)
            {
                StatusEffect effect = db.m_StatusEffects[i];
                if (effect == null) continue;
                int hash = EffectHash(effect);
                // When two effects hash the same, the first one wins and the later one cannot be
                // chosen.
                if (byHash.ContainsKey(hash)) continue;
                byHash[hash] = effect;
                string label = GameAccess.Localize(effect.m_name);
                // A label that is empty or starts with '$' or '[' is taken as untranslated, and
                // the object's name is shown instead.
                if (string.IsNullOrEmpty(label) || label[0] == '$' || label[0] == '[') label = effect.name;
                int count;
                labelCounts.TryGetValue(label, out count);
                labelCounts[label] = count + 1;
                entries.Add(new KeyValuePair<string, int>(label, hash));
            }
            // Labels that appear more than once get the effect's own name added
            for (int i = 0; i < entries.Count; i++)
            {
                // For example, two effects both labelled "Rested" become "Rested (name)", each
                // with its own object name, so every choice can be told apart.
                if (labelCounts[entries[i].Key] > 1)
                    entries[i] = new KeyValuePair<string, int>(entries[i].Key + " (" + byHash[entries[i].Value].name + ")", entries[i].Value);
            }
            // Sorted case-insensitively, matching the comparer used to count labels.
            entries.Sort((x, y) => string.Compare(x.Key, y.Key, StringComparison.OrdinalIgnoreCase));

            // Slot 0 is the empty "no effect" choice with hash 0, so real effects start at index
            // 1.
            _effHashes = new int[entries.Count + 1];
            _effLabels = new string[entries.Count + 1];
            _effHashes[0] = 0;
            _effLabels[0] = "";
            for (int i = 0; i < entries.Count; i++)
            {
                _effHashes[i + 1] = entries[i].Value;
                _effLabels[i + 1] = entries[i].Key;
            }
            // The lookup map is assigned last, after both arrays are filled.
            _effByHash = byHash;
        }

        /// <summary>
        /// Null for hash 0, an unknown hash, or when no database has been loaded yet.
        /// </summary>
        internal static StatusEffect FindEffect(int hash)
        {
            BuildEffects();
            StatusEffect effect;
            if (_effByHash == null || !_effByHash.TryGetValue(hash, out effect)) return null;
            return effect;
        }

        internal static int[] EffectHashes
        {
            get
            {
                BuildEffects();
                // Before any database exists, this gives a single 0 entry, the no-effect choice.
                return _effHashes ?? new int[1];
            }
        }

        internal static string EffectLabel(int hash)
        {
            BuildEffects();
            if (_effHashes == null) return null;
            // Index 0 is the no-effect slot, so it gives null in the same way as a hash that is
            // not found.
            int index = Array.IndexOf(_effHashes, hash);
            if (index <= 0) return null;
            return _effLabels[index];
        }

        internal static int[] SkillValues
        {
            get
            {
                // Enum values 0 and All are left out, and duplicates are skipped; 0 is added once
                // up front as the no-skill value before sorting.
                if (_skillValues != null) return _skillValues;
                List<int> values = new List<int>(32) { 0 };
                foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
                {
                    int v = (int)type;
                    if (v != 0 && type != Skills.SkillType.All && !values.Contains(v)) values.Add(v);
                }
                values.Sort();
                _skillValues = values.ToArray();
                return _skillValues;
            }
        }

        /// <summary>
        /// Choice 1 lists effect hashes; every other spec, including the skill choices 2 to 5, gets
        /// the skill values.
        /// </summary>
        internal static int[] ChoiceValues(FieldSpec s)
            { return s.Choice != 1 ? SkillValues : EffectHashes; }

        /// <summary>
        /// False for null data as well as for non-consumable types.
        /// </summary>
        internal static bool IsConsumable(ItemDrop.ItemData.SharedData sh)
            { return sh != null && sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable; }

        /// <summary>
        /// Builds every candidate setting, resolves the reflection fields they need, and keeps only
        /// the specs whose fields exist in the running game. The result is cached in _specs and
        /// indexed in _byCode, so later calls do no reflection.
        /// </summary>
        internal static FieldSpec[] Specs
        {
            get
            {
                if (_specs != null) return _specs;
                Type shared = typeof(ItemDrop.ItemData.SharedData);
                List<FieldSpec> all = new List<FieldSpec>(80)
                {
                    F("wt", "m_weight", 0, FKind.Float, 0f, 100000f),
                    F("stk", "m_maxStackSize", 0, FKind.Int, 1f, 9999f),
                    F("val", "m_value", 0, FKind.Int, 0f, 1000000f),
                    F("ql", "m_maxQuality", 0, FKind.Int, 1f, 10f),
                    F("tp", "m_teleportable", 0, FKind.Bool, 0f, 1f),
                    F("fhp", "m_food", 1, FKind.Float, 0f, 100000f),
                    F("fst", "m_foodStamina", 1, FKind.Float, 0f, 100000f),
                    F("fei", "m_foodEitr", 1, FKind.Float, 0f, 100000f),
                    F("fti", "m_foodBurnTime", 1, FKind.Float, 0f, 1000000f),
                    F("frg", "m_foodRegen", 1, FKind.Float, 0f, 10000f),
                    F("afo", "m_attackForce", 2, FKind.Float, 0f, 100000f),
                    F("abk", "m_backstabBonus", 2, FKind.Float, 0f, 1000f),
                    Pick("wsk", 2, 5, "m_skillType"),
                    F("arm", "m_armor", 3, FKind.Float, 0f, 100000f),
                    F("arl", "m_armorPerLevel", 3, FKind.Float, 0f, 100000f),
                    F("blk", "m_blockPower", 3, FKind.Float, 0f, 100000f),
                    F("bll", "m_blockPowerPerLevel", 3, FKind.Float, 0f, 100000f),
                    F("dfl", "m_deflectionForce", 3, FKind.Float, 0f, 1000000f),
                    F("dfll", "m_deflectionForcePerLevel", 3, FKind.Float, 0f, 1000000f),
                    F("ud", "m_useDurability", 4, FKind.Bool, 0f, 1f),
                    F("dur", "m_maxDurability", 4, FKind.Float, 1f, 1000000f),
                    F("durl", "m_durabilityPerLevel", 4, FKind.Float, 0f, 1000000f),
                    F("udd", "m_useDurabilityDrain", 4, FKind.Float, 0f, 1000f),
                    F("dds", "m_durabilityDrain", 4, FKind.Float, 0f, 100f),
                    F("mov", "m_movementModifier", 5, FKind.Norm, -1f, 100f),
                    F("eir", "m_eitrRegenModifier", 5, FKind.Norm, -10f, 1000f),
                    F("hms", "m_homeItemsStaminaModifier", 5, FKind.Norm, -10f, 1000f),
                    F("htr", "m_heatResistanceModifier", 5, FKind.Norm, -10f, 1000f),
                    F("jps", "m_jumpStaminaModifier", 5, FKind.Norm, -10f, 1000f),
                    F("ats", "m_attackStaminaModifier", 5, FKind.Norm, -10f, 1000f),
                    F("bls", "m_blockStaminaModifier", 5, FKind.Norm, -10f, 1000f),
                    F("dgs", "m_dodgeStaminaModifier", 5, FKind.Norm, -10f, 1000f),
                    F("sws", "m_swimStaminaModifier", 5, FKind.Norm, -10f, 1000f),
                    F("sns", "m_sneakStaminaModifier", 5, FKind.Norm, -10f, 1000f),
                    F("rns", "m_runStaminaModifier", 5, FKind.Norm, -10f, 1000f),
                    St("se_dur", "m_ttl", 0f, 100000f),
                    St("se_hot", "m_healthOverTime", 0f, 100000f),
                    St("se_sot", "m_staminaOverTime", 0f, 100000f),
                    St("se_eot", "m_eitrOverTime", 0f, 100000f),
                    St("se_hreg", "m_healthRegenMultiplier", 0f, 100f, FKind.Mult),
                    St("se_sreg", "m_staminaRegenMultiplier", 0f, 100f, FKind.Mult),
                    St("se_ereg", "m_eitrRegenMultiplier", 0f, 100f, FKind.Mult),
                    St("se_spd", "m_speedModifier", -1f, 100f, FKind.Norm),
                    St("se_cw", "m_addMaxCarryWeight", 0f, 100000f),
                    St("se_arm", "m_addArmor", 0f, 100000f),
                    St("se_jump", "m_jumpModifier", -1f, 100f, FKind.Norm),
                    St("se_fall", "m_fallDamageModifier", -1f, 100f, FKind.Norm),
                    St("se_dmg", "m_damageModifier", -100f, 1000f, FKind.Norm),
                    St("se_hup", "m_healthUpFront", 0f, 100000f),
                    St("se_sup", "m_staminaUpFront", 0f, 100000f),
                    St("se_eup", "m_eitrUpFront", 0f, 100000f),
                    St("se_jsu", "m_jumpStaminaUseModifier", -1f, 10f, FKind.Norm),
                    St("se_asu", "m_attackStaminaUseModifier", -1f, 10f, FKind.Norm),
                    St("se_bsu", "m_blockStaminaUseModifier", -1f, 10f, FKind.Norm),
                    St("se_dsu", "m_dodgeStaminaUseModifier", -1f, 10f, FKind.Norm),
                    St("se_wsu", "m_swimStaminaUseModifier", -1f, 10f, FKind.Norm),
                    St("se_hsu", "m_homeItemStaminaUseModifier", -1f, 10f, FKind.Norm),
                    St("se_nsu", "m_sneakStaminaUseModifier", -1f, 10f, FKind.Norm),
                    St("se_usu", "m_runStaminaUseModifier", -1f, 10f, FKind.Norm),
                    St("se_noi", "m_noiseModifier", -1f, 10f, FKind.Norm),
                    St("se_stl", "m_stealthModifier", -1f, 10f, FKind.Norm),
                    St("se_swp", "m_swimSpeedModifier", -1f, 100f, FKind.Norm),
                    St("se_stg", "m_staggerModifier", -1f, 10f, FKind.Norm),
                    St("se_tmb", "m_timedBlockBonus", 0f, 100f),
                    Sk("se_sk1", "m_skillLevelModifier", 1, -100f, 100f),
                    Sk("se_sk2", "m_skillLevelModifier2", 2, -100f, 100f),
                    Sk("se_rsk", "m_raiseSkillModifier", 3, -1f, 10f),
                    Pick(EffectCode, 6, 1, null),
                    Pick("sk1t", 6, 2, "m_skillLevel"),
                    Pick("sk2t", 6, 3, "m_skillLevel2"),
                    Pick("skrt", 6, 4, "m_raiseSkill"),
                    Rs(0), Rs(1), Rs(2), Rs(3), Rs(4), Rs(5), Rs(6), Rs(7), Rs(8), Rs(9)
                };
                // Base damage codes d0 to d10 and per-level codes l0 to l10, one per DamageFields
                // entry.
                for (int i = 0; i < DamageFields.Length; i++) all.Add(D("d" + i, i, false));
                for (int i = 0; i < DamageFields.Length; i++) all.Add(D("l" + i, i, true));
                // The same 23 settings are added for attack 1 and attack 2.
                for (int n = 1; n <= 2; n++)
                {
                    all.Add(At(n, "sta", "m_attackStamina", FKind.Float, 0f, 1000f));
                    all.Add(At(n, "eit", "m_attackEitr", FKind.Float, 0f, 1000f));
                    all.Add(At(n, "hp", "m_attackHealth", FKind.Float, 0f, 1000f));
                    all.Add(At(n, "rng", "m_attackRange", FKind.Float, 0f, 100f));
                    all.Add(At(n, "ang", "m_attackAngle", FKind.Float, 0f, 360f));
                    all.Add(At(n, "spd", "m_speedFactor", FKind.Mult, 0f, 5f));
                    all.Add(At(n, "dmg", "m_damageMultiplier", FKind.Mult, 0f, 100f));
                    all.Add(At(n, "frc", "m_forceMultiplier", FKind.Mult, 0f, 100f));
                    all.Add(At(n, "stg", "m_staggerMultiplier", FKind.Mult, 0f, 100f));
                    all.Add(At(n, "rec", "m_recoilPushback", FKind.Float, 0f, 100f));
                    all.Add(At(n, "rsk", "m_raiseSkillAmount", FKind.Float, 0f, 10f));
                    // Need 2 marks projectile settings, 4 bow-draw settings and 8 reload settings,
                    // matching the AttackFlags bits.
                    all.Add(At(n, "pvl", "m_projectileVel", FKind.Float, 0f, 500f, 2));
                    all.Add(At(n, "pvm", "m_projectileVelMin", FKind.Float, 0f, 500f, 2));
                    all.Add(At(n, "pac", "m_projectileAccuracy", FKind.Float, 0f, 90f, 2));
                    all.Add(At(n, "pam", "m_projectileAccuracyMin", FKind.Float, 0f, 90f, 2));
                    all.Add(At(n, "prj", "m_projectiles", FKind.Int, 1f, 50f, 2));
                    all.Add(At(n, "bst", "m_projectileBursts", FKind.Int, 1f, 50f, 2));
                    all.Add(At(n, "bin", "m_burstInterval", FKind.Float, 0f, 10f, 2));
                    all.Add(At(n, "ddm", "m_drawDurationMin", FKind.Float, 0f, 30f, 4));
                    all.Add(At(n, "dsd", "m_drawStaminaDrain", FKind.Float, 0f, 1000f, 4));
                    all.Add(At(n, "rld", "m_reloadTime", FKind.Float, 0f, 60f, 8));
                    all.Add(At(n, "rsd", "m_reloadStaminaDrain", FKind.Float, 0f, 1000f, 8));
                    all.Add(At(n, "chn", "m_attackChainLevels", FKind.Int, 1f, 10f));
                }

                // Only public instance fields are found, so a spec naming a non-public field is
                // dropped below.
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public;
                _consume = shared.GetField("m_consumeStatusEffect", Flags);
                _damages = shared.GetField("m_damages", Flags);
                _damagesLevel = shared.GetField("m_damagesPerLevel", Flags);
                _attack1 = shared.GetField("m_attack", Flags);
                _attack2 = shared.GetField("m_secondaryAttack", Flags);
                // Each damage kind's field is found on the damage block's type; when the block
                // field is missing, every kind is null and all damage specs are dropped.
                Type damageType = _damages != null ? _damages.FieldType : null;
                for (int i = 0; i < DamageFields.Length; i++)
                    DamageInfo[i] = damageType != null ? damageType.GetField(DamageFields[i], Flags) : null;

                // Only what this version of the game has is kept
                _byCode = new Dictionary<string, FieldSpec>(StringComparer.Ordinal);
                List<FieldSpec> kept = new List<FieldSpec>(all.Count);
                for (int i = 0; i < all.Count; i++)
                {
                    FieldSpec s = all[i];
                    // The checks run in this order: effect choice, other status settings, attack
                    // settings, plain item fields (including skill choice 5), and finally damage
                    // settings, which are the only specs left with no Field.
                    if (s.Choice == 1)
                    {
                        if (_consume == null || shared.GetField("m_itemType", Flags) == null) continue;
                    }
                    else if (s.Status)
                    {
                        if (_consume == null) continue;
                    }
                    else if (s.Attack > 0)
                    {
                        FieldInfo attack = s.Attack == 1 ? _attack1 : _attack2;
                        if (attack == null) continue;
                        // The key joins the attack number and field name, for example
                        // "1.m_attackStamina", so each attack's lookups are cached separately.
                        string key = s.Attack + "." + s.StatusField;
                        FieldInfo fi;
                        if (!AttackFieldCache.TryGetValue(key, out fi))
                        {
                            fi = attack.FieldType.GetField(s.StatusField, Flags);
                            AttackFieldCache[key] = fi;
                        }
                        if (fi == null) continue;
                        // The resolved attack field is stored on the spec so Get and SetValue use
                        // it directly.
                        s.Info = fi;
                    }
                    else if (s.Field != null)
                    {
                        s.Info = shared.GetField(s.Field, Flags);
                        if (s.Info == null) continue;
                    }
                    else if (DamageInfo[s.Damage] == null || _damages == null)
                    {
                        continue;
                    }
                    // Only specs that pass the checks above are reachable by code, so Parse drops
                    // codes for settings this game lacks.
                    _byCode[s.Code] = s;
                    kept.Add(s);
                }
                _specs = kept.ToArray();
                return _specs;
            }
        }

        /// <summary>
        /// Builds the spec table on first use; null for an unknown code.
        /// </summary>
        internal static FieldSpec SpecOf(string code)
        {
            if (_byCode == null) { FieldSpec[] unused = Specs; }
            FieldSpec s;
            if (_byCode == null || !_byCode.TryGetValue(code, out s)) return null;
            return s;
        }

        /// <summary>
        /// Reads the current value as a float. Dispatch follows the spec kind: the effect choice
        /// gives the effect's hash, status specs read the consume effect, attack specs read their
        /// attack block, specs with no Field read a damage block, and the rest read the item field.
        /// Missing data or a failed read gives 0.
        /// </summary>
        internal static float Get(ItemDrop.ItemData.SharedData sh, FieldSpec s)
        {
            if (sh == null || s == null) return 0f;
            if (s.Choice == 1) return EffectHash(ConsumeSE(sh));
            if (s.Status) return GetStatus(sh, s);
            try
            {
                if (s.Attack > 0)
                {
                    object attack = AttackOf(sh, s.Attack);
                    return attack != null ? ToFloat(s.Info.GetValue(attack)) : 0f;
                }
                if (s.Field == null)
                {
                    // The damage block is read from the base or the per-level field according to
                    // the spec's Level flag.
                    object block = (s.Level ? _damagesLevel : _damages).GetValue(sh);
                    return ToFloat(DamageInfo[s.Damage].GetValue(block));
                }
                return ToFloat(s.Info.GetValue(sh));
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Values are clamped to the spec's range before writing; RestoreAll skips this by calling
        /// SetValue directly, so recorded game values go back unchanged.
        /// </summary>
        private static void Set(ItemDrop.ItemData.SharedData sh, FieldSpec s, float value)
            { SetValue(sh, s, Mathf.Clamp(value, s.Min, s.Max)); }

        private static void SetValue(ItemDrop.ItemData.SharedData sh, FieldSpec s, float value)
        {
            try
            {
                if (s.Choice == 1)
                {
                    // A hash of 0 or less clears the consume effect; a positive hash that matches
                    // no current effect leaves the item as it is.
                    int hash = Mathf.RoundToInt(value);
                    StatusEffect effect = hash <= 0 ? null : FindEffect(hash);
                    if (hash > 0 && effect == null) return;
                    _consume.SetValue(sh, effect);
                    return;
                }
                if (s.Status) { SetStatus(sh, s, value); return; }
                if (s.Attack > 0)
                {
                    object attack = AttackOf(sh, s.Attack);
                    if (attack != null) s.Info.SetValue(attack, FromFloat(s.Info, value));
                    return;
                }
                if (s.Field == null)
                {
                    // The damage block is a value, so it is changed and then written back
                    FieldInfo blockField = s.Level ? _damagesLevel : _damages;
                    object block = blockField.GetValue(sh);
                    // Writes into the block object read above; the next line then stores that
                    // block back on the item.
                    DamageInfo[s.Damage].SetValue(block, value);
                    blockField.SetValue(sh, block);
                    return;
                }
                s.Info.SetValue(sh, FromFloat(s.Info, value));
            }
            catch { }
        }

        // "item|code=value,code=value;item|..." into item, then code, then value
        internal static Dictionary<string, Dictionary<string, float>> Parse(string text)
        {
            // Splits on ';' into entries and on '|' into name and pairs; anything after a second
            // '|' is ignored. Item names are compared ordinally.
            Dictionary<string, Dictionary<string, float>> map = new Dictionary<string, Dictionary<string, float>>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return map;
            foreach (string entry in text.Split(';'))
            {
                string[] parts = entry.Trim().Split('|');
                // Entries with no '|', a name RecipeEdits.ValidName rejects, or an empty pair list
                // are skipped.
                if (parts.Length < 2 || !RecipeEdits.ValidName(parts[0]) || parts[1].Length == 0) continue;
                Dictionary<string, float> values = new Dictionary<string, float>(StringComparer.Ordinal);
                string[] pairs = parts[1].Split(',');
                // At most 160 distinct codes are kept per item; a repeated code overwrites its
                // earlier value.
                for (int i = 0; i < pairs.Length && values.Count < 160; i++)
                {
                    int eq = pairs[i].IndexOf('=');
                    // A pair with no '=' or an empty code is skipped. Codes are not trimmed, so
                    // "wt =1" has code "wt " and is dropped as unknown.
                    if (eq <= 0) continue;
                    string code = pairs[i].Substring(0, eq);
                    FieldSpec s = SpecOf(code);
                    float v;
                    // Unknown codes, unparsable numbers, NaN and infinity are dropped, and numbers
                    // use the invariant culture. For example, "wt=-3,stk=20000" stores wt as 0 and
                    // stk as 9999.
                    if (s != null && float.TryParse(pairs[i].Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v))
                        values[code] = Mathf.Clamp(v, s.Min, s.Max);
                }
                // An item with no usable pairs is left out, and a later entry for the same name
                // replaces an earlier one.
                if (values.Count > 0) map[parts[0]] = values;
            }
            return map;
        }

        /// <summary>
        /// Writes a map back into the text form Parse reads. Names and codes are sorted ordinally
        /// so the same map always gives the same text, and values are written with up to six
        /// decimals in the invariant culture. Items with no values or invalid names are left out.
        /// </summary>
        internal static string Write(Dictionary<string, Dictionary<string, float>> map)
        {
            List<string> names = new List<string>(map.Keys);
            names.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder(names.Count * 32);
            for (int i = 0; i < names.Count; i++)
            {
                Dictionary<string, float> values = map[names[i]];
                if (values == null || values.Count == 0 || !RecipeEdits.ValidName(names[i])) continue;
                List<string> codes = new List<string>(values.Keys);
                codes.Sort(StringComparer.Ordinal);
                if (sb.Length > 0) sb.Append(';');
                sb.Append(names[i]).Append('|');
                for (int j = 0; j < codes.Count; j++)
                {
                    if (j > 0) sb.Append(',');
                    sb.Append(codes[j]).Append('=').Append(values[codes[j]].ToString("0.######", CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }

        internal static string Text
        {
            // An unset config entry or a null value reads as empty text.
            get { return Cfg.ItemChanges == null ? "" : Cfg.ItemChanges.Value ?? ""; }
        }

        internal static bool On
        {
            get { return Cfg.MmOn != null && Cfg.MmOn.Value; }
        }

        // Puts the game's values back and applies the list again whenever the item list, the text or the switch changes
        internal static void Tick()
        {
            // Runs the restore-and-apply cycle when anything it depends on changes, and returns
            // early otherwise.
            ObjectDB db = ObjectDB.instance;
            // Waits until the database exists and has its items, so prefab lookups in Apply can
            // succeed.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // With the switch off the text counts as empty, so the pass only restores.
            string text = On ? Text : "";
            // Reference and ordinal checks let repeated calls cost almost nothing while nothing
            // has changed.
            if (ReferenceEquals(db, _db) && _on == On && string.Equals(text, _text, StringComparison.Ordinal)) return;
            _db = db;
            _text = text;
            _on = On;
            // Restoring first means Apply records the game's own values rather than values left by
            // an earlier list.
            RestoreAll();
            if (text.Length > 0) Apply(db, Parse(text));
            // Increases on every pass, including passes that only restore.
            AppliedVersion++;
        }

        /// <summary>
        /// Writes every recorded value back and clears the records. Item fields go back first, then
        /// status effect fields, then the item's effect choice. Status values are keyed by the
        /// effect object they were read from, so they return to that object whichever effect is
        /// attached at the time.
        /// </summary>
        private static void RestoreAll()
        {
            if (Original.Count > 0)
            {
                // Original only gains entries in Apply after SpecOf has built _byCode, so the
                // table is set here.
                Dictionary<string, FieldSpec> byCode = _byCode;
                foreach (KeyValuePair<ItemDrop.ItemData.SharedData, Dictionary<string, float>> item in Original)
                {
                    if (item.Key == null) continue;
                    foreach (KeyValuePair<string, float> kv in item.Value)
                    {
                        FieldSpec s;
                        // SetValue without clamping writes the recorded value back exactly.
                        if (byCode.TryGetValue(kv.Key, out s)) SetValue(item.Key, s, kv.Value);
                    }
                }
                Original.Clear();
            }
            if (StatusOriginal.Count > 0)
            {
                foreach (KeyValuePair<object, Dictionary<string, float>> effect in StatusOriginal)
                {
                    if (effect.Key == null) continue;
                    foreach (KeyValuePair<string, float> kv in effect.Value)
                        RestoreStatus(effect.Key, kv.Key, kv.Value);
                }
                StatusOriginal.Clear();
            }
            if (ConsumeOriginal.Count > 0)
            {
                foreach (KeyValuePair<ItemDrop.ItemData.SharedData, StatusEffect> kv in ConsumeOriginal)
                {
                    // A missing item or consume field is skipped; a failed write is ignored.
                    if (kv.Key == null || _consume == null) continue;
                    try { _consume.SetValue(kv.Key, kv.Value); } catch { }
                }
                ConsumeOriginal.Clear();
            }
        }

        /// <summary>
        /// For each listed item, records the game's value of each setting the first time it is
        /// touched, then writes the clamped new value. A failure on one item is reported once and
        /// the other items still apply.
        /// </summary>
        private static void Apply(ObjectDB db, Dictionary<string, Dictionary<string, float>> map)
        {
            foreach (KeyValuePair<string, Dictionary<string, float>> item in map)
            {
                try
                {
                    // Items are found by prefab name; names with no prefab, no ItemDrop or no
                    // shared data are skipped.
                    GameObject prefab = db.GetItemPrefab(item.Key);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                    if (sh == null) continue;
                    Dictionary<string, float> original;
                    // The per-item record is kept across items, so a name that maps to the same
                    // shared data adds to one record.
                    if (!Original.TryGetValue(sh, out original))
                    {
                        original = new Dictionary<string, float>(item.Value.Count);
                        Original[sh] = original;
                    }

                    // The effect is chosen first, so its own settings are changed on the chosen one
                    float effectValue;
                    if (item.Value.TryGetValue(EffectCode, out effectValue) && SpecOf(EffectCode) != null)
                    {
                        // Only the first effect seen is kept as the original, so a later change
                        // cannot replace the game's own effect.
                        if (!ConsumeOriginal.ContainsKey(sh)) ConsumeOriginal[sh] = ConsumeSE(sh) as StatusEffect;
                        Set(sh, SpecOf(EffectCode), effectValue);
                    }

                    foreach (KeyValuePair<string, float> kv in item.Value)
                    {
                        if (kv.Key == EffectCode) continue;
                        FieldSpec s = SpecOf(kv.Key);
                        if (s == null) continue;
                        if (s.Status)
                        {
                            // This is the effect attached now, which may be the one just chosen,
                            // so the recorded value and the change both land on that object.
                            object se = ConsumeSE(sh);
                            // Status settings are skipped for items with no consume effect.
                            if (se == null) continue;
                            Dictionary<string, float> statusOriginal;
                            if (!StatusOriginal.TryGetValue(se, out statusOriginal))
                            {
                                statusOriginal = new Dictionary<string, float>(4);
                                StatusOriginal[se] = statusOriginal;
                            }
                            // Recorded by field name and only the first time, so an effect shared
                            // by several items keeps its true game value as the original.
                            if (!statusOriginal.ContainsKey(s.StatusField)) statusOriginal[s.StatusField] = Get(sh, s);
                            Set(sh, s, kv.Value);
                        }
                        else
                        {
                            // Keyed by code, which RestoreAll uses to find the spec again.
                            if (!original.ContainsKey(kv.Key)) original[kv.Key] = Get(sh, s);
                            Set(sh, s, kv.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The key includes the item name, so each failing item is reported once.
                    ErrorGuards.Once("ie:" + item.Key, "Mod Manager: could not change item " + item.Key + ": " + ex.Message);
                }
            }
        }

        // Whether the list changes this setting of the item now
        internal static bool Changes(ItemDrop.ItemData.SharedData sh, string code)
            { Dictionary<string, float> original; return Original.TryGetValue(sh, out original) && original.ContainsKey(code); }

        // The game's own value of a setting, even while it is changed
        internal static float OriginalValue(ItemDrop.ItemData.SharedData sh, FieldSpec s)
        {
            // For the effect choice, the recorded effect's hash is returned; when the effect was
            // never changed, the current value is used.
            if (sh == null || s == null) return 0f;
            if (s.Choice == 1)
            {
                StatusEffect effect;
                if (!ConsumeOriginal.TryGetValue(sh, out effect)) return Get(sh, s);
                return EffectHash(effect);
            }
            if (s.Status)
            {
                // Status records are looked up under the effect attached now, so values recorded
                // on another effect are not found here and the current value is returned.
                object se = ConsumeSE(sh);
                Dictionary<string, float> statusOriginal;
                float statusValue;
                if (se != null && StatusOriginal.TryGetValue(se, out statusOriginal) && statusOriginal.TryGetValue(s.StatusField, out statusValue))
                    return statusValue;
                return Get(sh, s);
            }
            Dictionary<string, float> original;
            float value;
            // Item, attack and damage settings come from the per-item record by code, or the
            // current value when not recorded.
            if (Original.TryGetValue(sh, out original) && original.TryGetValue(s.Code, out value)) return value;
            return Get(sh, s);
        }

        /// <summary>
        /// Describes one editable setting: its code in the text, where it lives (item field, damage
        /// block, attack block or consume effect), its clamp range and its resolved field.
        /// </summary>
        internal sealed class FieldSpec
        {
            /// <summary>
            /// The key used in the text list and in _byCode.
            /// </summary>
            internal string Code;
            /// <summary>
            /// Field name on the item's shared data, set for plain settings and skill choice 5;
            /// null marks damage, attack and effect specs.
            /// </summary>
            internal string Field;
            /// <summary>
            /// A number from 0 to 8, below Groups; 7 and 8 are attacks 1 and 2.
            /// </summary>
            internal int Group;
            internal FKind Kind;
            /// <summary>
            /// Every parsed or set value is clamped to Min..Max.
            /// </summary>
            internal float Min;
            internal float Max;
            /// <summary>
            /// For damage specs, selects the per-level block instead of the base block.
            /// </summary>
            internal bool Level;
            /// <summary>
            /// True when the value lives on the consume effect, not on the item.
            /// </summary>
            internal bool Status;
            /// <summary>
            /// The field name on the consume effect or attack block, or "res" plus the resistance
            /// index.
            /// </summary>
            internal string StatusField;
            /// <summary>
            /// Skill choice slot 1 to 3 for the level modifiers made by Sk, otherwise 0.
            /// </summary>
            internal int Skill;
            /// <summary>
            /// 0 for none, otherwise the attack number, 1 or 2.
            /// </summary>
            internal int Attack;
            /// <summary>
            /// 0 for plain numbers, 1 for the effect choice, 2 to 4 for the effect's skill types, 5
            /// for the item's skill.
            /// </summary>
            internal int Choice;
            /// <summary>
            /// Resolved in Specs for plain item and attack settings.
            /// </summary>
            internal FieldInfo Info;
            /// <summary>
            /// Index into DamageFields for damage specs, otherwise -1.
            /// </summary>
            internal int Damage = -1;
            /// <summary>
            /// Resistance kind index for Rs specs, otherwise -1.
            /// </summary>
            internal int Res = -1;
            /// <summary>
            /// AttackFlags bit the attack must have for this setting to apply.
            /// </summary>
            internal int Need = 1;
        }

        /// <summary>
        /// Reads and writes in this file convert by the field's runtime type, not by Kind.
        /// </summary>
        internal enum FKind
        {
            Float,
            Int,
            Bool,
            // A factor around 1, stepped by its own size
            Mult,
            // A change around 0, where -0.05 means 5 % less
            Norm
        }
    }
}

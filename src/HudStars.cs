/*
 * Adds star rows to enemy nameplates when a creature's level is higher than the game's own rows
 * show, and tints those stars. After each EnemyHud.UpdateHuds, Update reads the private m_huds
 * dictionary by reflection and copies its entries into Keys and Values, through an emitted
 * enumerator delegate or a slower key walk. For each Character it either centres the game's own
 * 2/3-star row or builds a Row. A Row clones a template star taken from the base hud's level_3 or
 * level_2 child. Layout places level-1 stars (at most 20) around the row's CenterX, and Paint
 * applies the colour from CreatureInfusions. Rows and caches are keyed by the hud data object,
 * reset when the EnemyHud instance changes and pruned every 64 frames.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class HudStars
    {
        /// <summary>
        /// For example, a level 25 creature would need 24 stars but is limited to 20.
        /// </summary>
        private const int MaxStars = 20;
        /// <summary>
        /// Multiplies the star width to get the spacing when the template gives no usable
        /// horizontal offset.
        /// </summary>
        private const float StarGap = 1.1f;
        private const float StarFallbackWidth = 16f;
        /// <summary>
        /// Gap between the bottom of a boss's health bar and its star row.
        /// </summary>
        private const float StarBelowHealthPx = 8f;
        /// <summary>
        /// Resolved lazily from the runtime type of the first hud data object that needs them, then
        /// reused for every entry.
        /// </summary>
        private static System.Reflection.FieldInfo _hudsField, _guiField, _level2Field, _level3Field, _barField;
        /// <summary>
        /// Keyed by the value object from m_huds, so each nameplate has at most one Row.
        /// </summary>
        private static readonly Dictionary<object, Row> Rows = new Dictionary<object, Row>();
        private static EnemyHud _owner;
        /// <summary>
        /// Instance IDs of game star rows already shifted; CenterGameStars moves each row only
        /// once.
        /// </summary>
        private static readonly HashSet<int> Centered = new HashSet<int>();
        private static System.Collections.IDictionary _huds;
        private static int _frame;
        /// <summary>
        /// Keys and Values are parallel scratch lists, refilled at the start of each Update and
        /// cleared at the end.
        /// </summary>
        private static readonly List<Character> Keys = new List<Character>();
        private static readonly List<object> Values = new List<object>();
        /// <summary>
        /// Cache for HasGameStars, keyed by hud data object; cleared in bulk by Prune or when it
        /// grows past 512.
        /// </summary>
        private static readonly Dictionary<object, bool> GameStars = new Dictionary<object, bool>();
        private sealed class Row
        {
            public GameObject Root;
            public readonly List<GameObject> Stars = new List<GameObject>();
            public readonly List<Component> Images = new List<Component>();
            public readonly List<Color> Original = new List<Color>();
            /// <summary>
            /// Starting at -1 makes the first Update call Layout whatever star count is wanted.
            /// </summary>
            public int Count = -1;
            public bool Colored;
            public Color Color;
            public float CenterX;           // bar centre, on the row's local x axis
        }

        internal static void Update(EnemyHud hud)
        {
            if (hud == null) { return; }
            // A new EnemyHud means a new dictionary, so rows from the old hud are dropped and the
            // template lookup is allowed again.
            if (!ReferenceEquals(hud, _owner))
            {
                _owner = hud;
                if (_hudsField == null) { _hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds"); }
                _huds = _hudsField != null ? _hudsField.GetValue(hud) as System.Collections.IDictionary : null;
                // _copyTried is never reset, so building the delegate is attempted only once.
                if (_copy == null && !_copyTried)
                {
                    _copyTried = true;
                    _copy = MakeCopy(_hudsField);
                }
                Rows.Clear();
                // A destroyed template star compares as null, so Template can search again after
                // this reset.
                _tplTried = false;
            }
            if (_huds == null) { return; }
            if (_huds.Count == 0)
            {
                if (Rows.Count > 0) { Rows.Clear(); }
                return;
            }
            // Runs Prune on one frame in 64, when the low six bits of the counter are zero.
            if ((++_frame & 63) == 0) { Prune(); }
            Keys.Clear();
            Values.Clear();
            if (_copy != null)
            {
                try { _copy(_huds, Keys, Values); }
                catch { _copy = null; Keys.Clear(); Values.Clear(); }
            }
            if (_copy == null)
            {
                foreach (object key in _huds.Keys)
                {
                    Character c = key as Character;
                    if (c == null) { continue; }
                    Keys.Add(c);
                    Values.Add(_huds[key]);
                }
            }
            for (int n = 0; n < Keys.Count; n++)
            {
                Character c = Keys[n];
                object data = Values[n];
                if (c == null || data == null) { continue; }
                int level = c.GetLevel();
                Row row;
                Rows.TryGetValue(data, out row);
                // Level 4 and above always need own stars. Levels 2 and 3 need them only when the
                // plate has no game stars. Level 5 gives 4 own stars; level 3 with m_level2 set
                // uses the game's row.
                bool extra = level > 3 || (level >= 2 && !HasGameStars(data));
                // Centre the game's own row for 2/3-star names.
                if (extra == false && level >= 2) { CenterGameStars(data); }
                if (!extra)
                {
                    // Creatures that no longer need own stars keep their Row but hidden.
                    if (row != null && row.Root != null && row.Root.activeSelf) { row.Root.SetActive(false); }
                    continue;
                }
                if (row == null)
                {
                    row = Build(data, c.IsBoss());
                    if (row == null) { continue; }
                    Rows[data] = row;
                }
                // A Root destroyed together with its nameplate makes the entry stale, so it is
                // forgotten.
                if (row.Root == null) { Rows.Remove(data); continue; }
                if (!row.Root.activeSelf) { row.Root.SetActive(true); }
                // Level 5 wants 4 stars, one fewer than the level, and never more than MaxStars.
                int want = Mathf.Min(level - 1, MaxStars);
                if (row.Count != want) { Layout(row, want); }
                Color infusion;
                bool colored = CreatureInfusions.StarColor(c, out infusion);
                // Repaints only when tinting turns on or off or the colour changes.
                if (colored != row.Colored || (colored && infusion != row.Color)) { Paint(row, colored, infusion); }
            }
            Keys.Clear();
            Values.Clear();
        }

        /// <summary>
        /// Fills the given lists with the current entries for other callers, using the same fast
        /// path and fallback as Update; returns false when nothing was copied.
        /// </summary>
        internal static bool Snapshot(List<Character> keys, List<object> values)
        {
            keys.Clear();
            values.Clear();
            if (_huds == null || _huds.Count == 0) { return false; }
            if (_copy != null)
            {
                try { _copy(_huds, keys, values); return keys.Count > 0; }
                catch { _copy = null; keys.Clear(); values.Clear(); }
            }
            foreach (object key in _huds.Keys)
            {
                Character c = key as Character;
                if (c == null) { continue; }
                keys.Add(c);
                values.Add(_huds[key]);
            }
            return keys.Count > 0;
        }

        private static System.Action<object, List<Character>, List<object>> _copy;
        private static bool _copyTried;

        // Enumerates the private Dictionary through its own generic enumerator, so one Current read
        // yields Key and Value together. IL is generated from the dictionary's own element types, so it
        // adapts rather than baking a layout in; any surprise returns null and the callers fall back to
        // walking the keys.
        private static System.Action<object, List<Character>, List<object>> MakeCopy(System.Reflection.FieldInfo field)
        {
            try
            {
                System.Type dict = field != null ? field.FieldType : null;
                // Only an exact Dictionary<,> is accepted, because the emitted code relies on its
                // struct enumerator and pair properties.
                if (dict == null || !dict.IsGenericType || dict.GetGenericTypeDefinition() != typeof(Dictionary<,>)) { return null; }
                System.Type[] args = dict.GetGenericArguments();
                // The value must be a reference type, because it goes to List<object>.Add without
                // boxing.
                if (args[0] != typeof(Character) || args[1].IsValueType) { return null; }

                System.Reflection.MethodInfo getEnum = dict.GetMethod("GetEnumerator", System.Type.EmptyTypes);
                System.Type enumType = getEnum != null ? getEnum.ReturnType : null;
                // The enumerator must be a value type, because the emitted code calls it on a
                // local's address with call rather than callvirt.
                if (enumType == null || !enumType.IsValueType) { return null; }
                System.Reflection.MethodInfo moveNext = enumType.GetMethod("MoveNext", System.Type.EmptyTypes);
                System.Reflection.MethodInfo current = enumType.GetProperty("Current").GetGetMethod();
                System.Reflection.MethodInfo dispose = enumType.GetMethod("Dispose", System.Type.EmptyTypes);
                System.Type pair = current.ReturnType;
                System.Reflection.MethodInfo pairKey = pair.GetProperty("Key").GetGetMethod();
                System.Reflection.MethodInfo pairVal = pair.GetProperty("Value").GetGetMethod();
                System.Reflection.MethodInfo addK = typeof(List<Character>).GetMethod("Add", new[] { typeof(Character) });
                System.Reflection.MethodInfo addV = typeof(List<object>).GetMethod("Add", new[] { typeof(object) });
                if (moveNext == null || dispose == null || pairKey == null || pairVal == null) { return null; }

                // skipVisibility is true so that the emitted code can reach the element types
                // whatever their accessibility.
                var dm = new System.Reflection.Emit.DynamicMethod("UQ_CopyHuds", null,
                    new[] { typeof(object), typeof(List<Character>), typeof(List<object>) }, typeof(HudStars).Module, true);
                var il = dm.GetILGenerator();
                System.Reflection.Emit.LocalBuilder en = il.DeclareLocal(enumType);
                System.Reflection.Emit.LocalBuilder kv = il.DeclareLocal(pair);
                var top = il.DefineLabel();
                var done = il.DefineLabel();

                // Casts the argument to the dictionary type, gets its enumerator and stores it in
                // a local.
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Castclass, dict);
                il.Emit(System.Reflection.Emit.OpCodes.Callvirt, getEnum);
                il.Emit(System.Reflection.Emit.OpCodes.Stloc, en);

                il.MarkLabel(top);
                // Loop head: exits to done as soon as MoveNext returns false.
                il.Emit(System.Reflection.Emit.OpCodes.Ldloca, en);
                il.Emit(System.Reflection.Emit.OpCodes.Call, moveNext);
                il.Emit(System.Reflection.Emit.OpCodes.Brfalse, done);
                il.Emit(System.Reflection.Emit.OpCodes.Ldloca, en);
                il.Emit(System.Reflection.Emit.OpCodes.Call, current);
                il.Emit(System.Reflection.Emit.OpCodes.Stloc, kv);
                // Adds the pair's Key to the first list and its Value to the second.
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
                il.Emit(System.Reflection.Emit.OpCodes.Ldloca, kv);
                il.Emit(System.Reflection.Emit.OpCodes.Call, pairKey);
                il.Emit(System.Reflection.Emit.OpCodes.Callvirt, addK);
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_2);
                il.Emit(System.Reflection.Emit.OpCodes.Ldloca, kv);
                il.Emit(System.Reflection.Emit.OpCodes.Call, pairVal);
                il.Emit(System.Reflection.Emit.OpCodes.Callvirt, addV);
                il.Emit(System.Reflection.Emit.OpCodes.Br, top);

                il.MarkLabel(done);
                // Disposes the enumerator after the loop ends normally, then returns.
                il.Emit(System.Reflection.Emit.OpCodes.Ldloca, en);
                il.Emit(System.Reflection.Emit.OpCodes.Call, dispose);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (System.Action<object, List<Character>, List<object>>)dm.CreateDelegate(typeof(System.Action<object, List<Character>, List<object>>));
            }
            catch { return null; }
        }

        // Whether a creature already carries the game's own 2/3-star rating, cached per hud entry.
        private static bool HasGameStars(object data)
        {
            bool has;
            if (GameStars.TryGetValue(data, out has)) { return has; }
            // The first entry's type decides the field; a plate whose m_level2 is unset or
            // destroyed counts as having no game stars.
            if (_level2Field == null) { _level2Field = data.GetType().GetField("m_level2"); }
            object l2 = _level2Field != null ? _level2Field.GetValue(data) : null;
            // A destroyed UnityEngine.Object compares equal to null, so it counts as missing.
            has = l2 is Object && (Object)l2 != null;
            if (GameStars.Count > 512) { GameStars.Clear(); }
            GameStars[data] = has;
            return has;
        }

        private static void Prune()
        {
            // Prune uses lower limits than HasGameStars, so with more than 64 cached entries
            // GameStars is emptied every 64 frames.
            if (GameStars.Count > 64) { GameStars.Clear(); }
            if (Centered.Count > 256) { Centered.Clear(); }
            List<object> gone = null;
            foreach (KeyValuePair<object, Row> kv in Rows)
            {
                // Only rows whose Root was destroyed are removed; hidden rows stay for reuse.
                if (kv.Value.Root != null) { continue; }
                if (gone == null) { gone = new List<object>(); }
                gone.Add(kv.Key);
            }
            if (gone != null) { for (int i = 0; i < gone.Count; i++) { Rows.Remove(gone[i]); } }
        }

        private static bool _tplTried;
        private static GameObject _tplStar;
        private static RectTransform _tplRow;
        private static Vector3 _tplCenter;
        private static Vector3 _tplSpacing;

        /// <summary>
        /// Finds the template star once per hud. It prefers level_3 with at least two children,
        /// taking their midpoint and offset, and otherwise uses one star of level_2.
        /// </summary>
        private static bool Template()
        {
            if (_tplStar != null) { return true; }
            if (_tplTried) { return false; }
            _tplTried = true;
            EnemyHud hud = EnemyHud.instance;
            if (hud == null || hud.m_baseHud == null) { return false; }
            RectTransform l3 = hud.m_baseHud.transform.Find("level_3") as RectTransform;
            RectTransform l2 = hud.m_baseHud.transform.Find("level_2") as RectTransform;
            if (l3 != null && l3.childCount >= 2)
            {
                Transform first = l3.GetChild(0), second = l3.GetChild(1);
                _tplStar = first.gameObject;
                _tplRow = l3;
                _tplCenter = (first.localPosition + second.localPosition) * 0.5f;
                _tplSpacing = second.localPosition - first.localPosition;
                // Stars that sit on top of each other give no offset, so the width is used
                // instead: a 16-pixel star gives 17.6.
                if (Mathf.Abs(_tplSpacing.x) < 1f) { _tplSpacing = new Vector3(StarWidth(first) * StarGap, 0f, 0f); }
            }
            else if (l2 != null)
            {
                Transform star = l2.childCount > 0 ? l2.GetChild(0) : l2;
                _tplStar = star.gameObject;
                _tplRow = l2;
                // If level_2 has no children it is used as the star itself, centred at zero.
                _tplCenter = star == l2 ? Vector3.zero : star.localPosition;
                _tplSpacing = new Vector3(StarWidth(star) * StarGap, 0f, 0f);
            }
            return _tplStar != null;
        }

        private static float StarWidth(Transform t)
        {
            RectTransform rt = t as RectTransform;
            float w = rt != null ? rt.rect.width : 0f;
            // Falls back to 16 when the rect is missing or at most 1 wide.
            return w > 1f ? w : StarFallbackWidth;
        }

        private static Row Build(object data, bool boss)
        {
            if (!Template()) { return null; }
            if (_guiField == null) { _guiField = data.GetType().GetField("m_gui"); }
            GameObject plate = _guiField != null ? _guiField.GetValue(data) as GameObject : null;
            if (plate == null) { return null; }
            var go = new GameObject("UQ_Stars", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // Parents without keeping the world position, so the row takes the plate's local
            // space.
            rt.SetParent(plate.transform, false);
            rt.localScale = Vector3.one;
            Row row = new Row { Root = go };
            var own = boss ? plate.transform.Find("Health") as RectTransform : null;
            if (own != null)
            {
                // Boss names get the row just below their health bar.
                rt.anchorMin = own.anchorMin;
                rt.anchorMax = own.anchorMax;
                rt.pivot = own.pivot;
                // Takes the width of the health bar and the height of the template row.
                rt.sizeDelta = new Vector2(own.sizeDelta.x, _tplRow.sizeDelta.y);
                // With a health bar 10 high, the row sits 18 below the bar's anchored position.
                rt.anchoredPosition = own.anchoredPosition - new Vector2(0f, own.rect.height + StarBelowHealthPx);
                // Moves the centre from the pivot to the middle: pivot x 0 and width 200 gives
                // 100; pivot 0.5 gives 0.
                row.CenterX = (0.5f - rt.pivot.x) * own.rect.width;
            }
            else
            {
                rt.anchorMin = _tplRow.anchorMin;
                rt.anchorMax = _tplRow.anchorMax;
                rt.pivot = _tplRow.pivot;
                rt.sizeDelta = _tplRow.sizeDelta;
                rt.anchoredPosition = _tplRow.anchoredPosition;
                row.CenterX = _tplCenter.x;
                Vector3 mid;
                // Converts the bar's world centre into the row's local x when it can be measured;
                // otherwise keeps the template centre.
                if (BarCenter(data, out mid)) { row.CenterX = rt.InverseTransformPoint(mid).x; }
            }
            return row;
        }

        // Centre of the frame holding this hud's health bar, in world space.
        private static bool BarCenter(object data, out Vector3 mid)
        {
            mid = Vector3.zero;
            try
            {
                // Searches public and non-public fields, unlike the m_level2 and m_gui lookups.
                if (_barField == null)
                {
                    _barField = data.GetType().GetField("m_healthSlow",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                }
                Component bar = _barField != null ? _barField.GetValue(data) as Component : null;
                // The parent of m_healthSlow is taken as the bar's frame.
                RectTransform mask = bar != null ? bar.transform.parent as RectTransform : null;
                if (mask == null) { return false; }
                mid = mask.TransformPoint(mask.rect.center);
                return true;
            }
            catch { return false; }
        }

        // Centres a game-built 2/3-star row over its bar, once per row.
        private static void CenterGameStars(object data)
        {
            try
            {
                if (_level2Field == null) { _level2Field = data.GetType().GetField("m_level2"); }
                if (_level3Field == null) { _level3Field = data.GetType().GetField("m_level3"); }
                Vector3 mid;
                bool measured = false;
                for (int pass = 0; pass < 2; pass++)
                {
                    System.Reflection.FieldInfo field = pass == 0 ? _level2Field : _level3Field;
                    RectTransform stars = field != null ? field.GetValue(data) as RectTransform : null;
                    // Centered.Add returns false for rows already centred, so each game row is
                    // shifted at most once.
                    if (stars == null || !Centered.Add(stars.GetInstanceID())) { continue; }
                    if (!measured)
                    {
                        if (!BarCenter(data, out mid)) { return; }
                        measured = true;
                    }
                    else
                    {
                        // The second row measures again, but its result is not checked.
                        BarCenter(data, out mid);
                    }
                    Vector3 sum = Vector3.zero;
                    int count = 0;
                    for (int i = 0; i < stars.childCount; i++)
                    {
                        RectTransform star = stars.GetChild(i) as RectTransform;
                        if (star == null) { continue; }
                        // Averages the world centres of the stars to find where the row currently
                        // sits.
                        sum += star.TransformPoint(star.rect.center);
                        count++;
                    }
                    // A row with no star children is measured by its own rect centre.
                    Vector3 current = count > 0 ? sum / count : stars.TransformPoint(stars.rect.center);
                    Transform parent = stars.parent;
                    if (parent == null) { continue; }
                    // Converts the world offset into the parent's space and applies only x, so the
                    // vertical position stays the same.
                    Vector3 shift = parent.InverseTransformVector(mid - current);
                    stars.localPosition += new Vector3(shift.x, 0f, 0f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Grows the list of clones up to count, then shows and places the first count stars and
        /// hides the rest; stars are never destroyed.
        /// </summary>
        private static void Layout(Row row, int count)
        {
            System.Type imageType = CreatureInfusions.ImageType;
            System.Reflection.PropertyInfo colorProp = CreatureInfusions.ImageColor;
            while (row.Stars.Count < count)
            {
                GameObject star = Object.Instantiate(_tplStar, row.Root.transform, false);
                star.name = "star";
                star.SetActive(true);
                row.Stars.Add(star);
                if (imageType == null || colorProp == null) { continue; }
                // Includes inactive children, records each colour before tinting, and applies any
                // current tint while keeping the original alpha.
                Component[] images = star.GetComponentsInChildren(imageType, true);
                for (int i = 0; i < images.Length; i++)
                {
                    try
                    {
                        Color original = (Color)colorProp.GetValue(images[i], null);
                        row.Images.Add(images[i]);
                        row.Original.Add(original);
                        if (row.Colored) { colorProp.SetValue(images[i], new Color(row.Color.r, row.Color.g, row.Color.b, original.a), null); }
                    }
                    catch { }
                }
            }
            float y = _tplCenter.y;
            for (int i = 0; i < row.Stars.Count; i++)
            {
                GameObject star = row.Stars[i];
                if (star == null) { continue; }
                bool on = i < count;
                if (star.activeSelf != on) { star.SetActive(on); }
                if (on)
                {
                    // With 4 stars, a spacing of 17.6 and CenterX 0, the x positions are -26.4,
                    // -8.8, 8.8 and 26.4.
                    float x = row.CenterX + (i - (count - 1) * 0.5f) * _tplSpacing.x;
                    star.transform.localPosition = new Vector3(x, y, 0f);
                }
            }
            row.Count = count;
        }

        private static void Paint(Row row, bool colored, Color c)
        {
            // State is stored before painting so that stars cloned later by Layout pick up the
            // same tint.
            row.Colored = colored;
            row.Color = c;
            System.Reflection.PropertyInfo colorProp = CreatureInfusions.ImageColor;
            if (colorProp == null) { return; }
            for (int i = 0; i < row.Images.Count; i++)
            {
                Component image = row.Images[i];
                if (image == null) { continue; }
                Color original = row.Original[i];
                // Keeps each image's own alpha when tinting and restores the recorded colour when
                // untinting.
                try { colorProp.SetValue(image, colored ? new Color(c.r, c.g, c.b, original.a) : original, null); }
                catch { }
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class HudStarsPatch
    {
        private static void Postfix(EnemyHud __instance)
        {
            // Separate try blocks mean a failure in one update does not stop the other.
            try { HudStars.Update(__instance); } catch { }
            try { HealthBarHide.Update(); } catch { }
        }
    }
}

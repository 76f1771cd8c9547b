/*
 * Parses two config strings, one for recipes and one for build pieces, into per-prefab edits and
 * writes them onto live ObjectDB recipes and ZNetScene piece prefabs. Tick, run from the update
 * loop, compares the database, scene, both texts and the recipe count with its last run, and calls
 * Apply only on a change or when a periodic check finds an edit overwritten. Apply first restores
 * each object whose fields still match what it set, then snapshots originals and applies the new
 * edits. The Original and Applied dictionaries link these steps, and Problems collects keys that
 * could not be resolved.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Edits vanilla (and other mods') recipes and build costs from configuration, and puts
    /// them back if the configuration stops asking.
    /// </summary>
    internal static class RecipeEdits
    {
        /// <summary>
        /// Upper bounds used both when parsing and again when applying, so station levels and
        /// amounts outside these ranges never reach the game objects.
        /// </summary>
        internal const int MaxLevel = 10;
        internal const int MaxAmount = 9999;

        /// <summary>Bumped each time the edits are (re)applied, so anything that renders them can refresh.</summary>
        internal static int AppliedVersion;

        // Cheap change detection: the ObjectDB instance that was edited and both texts.
        private static ObjectDB _db;
        /// <summary>
        /// Compared by reference in Tick together with _db; a different instance of either counts
        /// as a new world and forces a full reset.
        /// </summary>
        private static ZNetScene _scene;
        private static string _recText, _pieceText;
        /// <summary>
        /// Unscaled time at which the next Intact check may run; it starts at zero, so the first
        /// check is not delayed.
        /// </summary>
        private static float _verifyAt;

        // Crafting stations, located lazily once and remembered.
        private static List<CraftingStation> _stations;

        // ------------------------------------------------------------------ parsing

        /// <summary>Prefab names are written into a config string, so they may not contain any separator or line break.</summary>
        internal static bool ValidName(string s)
        {
            // Each rejected character is one of the separators that Parse splits on, or a line
            // break, so a valid name survives a Write and Parse round trip unchanged.
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == ';' || c == '|' || c == ',' || c == ':' || c == '\n' || c == '\r') return false;
            }
            return true;
        }

        /// <summary>
        /// Splits text into entries on ';' and fields on '|' as
        /// key|enabled|station|level|amount|requirements, where requirements are
        /// item:amount:perLevel:recover joined by ','. Lines with fewer than six fields or an
        /// invalid key are skipped, and a later line with the same key replaces an earlier one.
        /// Example: "Sword|1|-|2||Wood:5:1:0" enables the recipe, removes its station, sets level
        /// 2, leaves the amount unchanged and needs five Wood plus one per level, not recovered.
        /// </summary>
        internal static Dictionary<string, EditEntry> Parse(string text)
        {
            var map = new Dictionary<string, EditEntry>(System.StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return map;

            string[] lines = text.Split(';');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;
                string[] f = line.Split('|');
                if (f.Length < 6 || !ValidName(f[0])) continue;

                var e = new EditEntry { Key = f[0] };
                // Any value other than "1" or "0", including an empty one, becomes -1, which
                // ApplyTo treats as leave unchanged.
                e.Enabled = f[1] == "1" ? 1 : f[1] == "0" ? 0 : -1;
                // An empty station means unchanged; the text "-" is kept as it is and later clears
                // the station.
                e.Station = f[2].Length == 0 ? null : f[2];
                // Empty or unparsable gives -1 (unchanged), while a number is clamped, so "0"
                // becomes 1 and "25" becomes MaxLevel.
                e.Level = Int(f[3], -1, 1, MaxLevel);
                e.Amount = Int(f[4], -1, 1, MaxAmount);
                if (f[5].Length > 0)
                {
                    e.Reqs = new List<EditReq>();
                    string[] reqs = f[5].Split(',');
                    // At most 16 requirements are kept, and malformed parts without an amount or
                    // with a bad item name are dropped without counting toward that limit.
                    for (int j = 0; j < reqs.Length && e.Reqs.Count < 16; j++)
                    {
                        string[] p = reqs[j].Split(':');
                        if (p.Length < 2 || !ValidName(p[0])) continue;
                        // Amount falls back to 1 and per-level to 0 when unparsable; recover is
                        // true unless the fourth part is exactly "0", including when that part is
                        // absent.
                        e.Reqs.Add(new EditReq
                        {
                            Item = p[0],
                            Amount = Int(p[1], 1, 1, MaxAmount),
                            PerLevel = p.Length > 2 ? Int(p[2], 0, 0, MaxAmount) : 0,
                            Recover = p.Length > 3 ? p[3] != "0" : true
                        });
                    }
                }
                // Entries for which EditEntry.Empty holds are not stored, so they are neither
                // applied nor written back.
                if (!e.Empty) map[e.Key] = e;
            }
            return map;
        }

        /// <summary>
        /// Returns empty for a null, empty or non-integer string, otherwise the invariant-culture
        /// value clamped to min..max; because empty may lie outside that range, an unset field
        /// stays distinguishable from a clamped one.
        /// </summary>
        private static int Int(string s, int empty, int min, int max)
        {
            int v;
            if (string.IsNullOrEmpty(s) || !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return empty;
            return Mathf.Clamp(v, min, max);
        }

        internal static string Write(Dictionary<string, EditEntry> map)
        {
            // Keys are sorted ordinally, so the same map always produces the same string.
            var keys = new List<string>(map.Keys);
            keys.Sort(System.StringComparer.Ordinal);
            var sb = new StringBuilder(keys.Count * 48);
            for (int i = 0; i < keys.Count; i++)
            {
                EditEntry e = map[keys[i]];
                if (e == null || e.Empty || !ValidName(e.Key)) continue;
                if (sb.Length > 0) sb.Append(';');
                // Unset enabled, level and amount are written as empty fields, which Parse reads
                // back as -1. The '|' after amount is written even with no requirements, which
                // keeps the six fields that Parse requires.
                sb.Append(e.Key).Append('|')
                  .Append(e.Enabled < 0 ? "" : e.Enabled == 1 ? "1" : "0").Append('|')
                  .Append(e.Station ?? "").Append('|')
                  .Append(e.Level < 0 ? "" : e.Level.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(e.Amount < 0 ? "" : e.Amount.ToString(CultureInfo.InvariantCulture)).Append('|');
                // Each requirement is written with all four parts, so its per-level amount and
                // recover flag survive a round trip.
                if (e.Reqs != null)
                {
                    for (int j = 0; j < e.Reqs.Count; j++)
                    {
                        EditReq r = e.Reqs[j];
                        if (!ValidName(r.Item)) continue;
                        if (j > 0) sb.Append(',');
                        sb.Append(r.Item).Append(':').Append(r.Amount.ToString(CultureInfo.InvariantCulture))
                          .Append(':').Append(r.PerLevel.ToString(CultureInfo.InvariantCulture))
                          .Append(':').Append(r.Recover ? '1' : '0');
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Both properties fall back to an empty string when the config entry or its value is null,
        /// so Parse and Tick's comparisons never see null.
        /// </summary>
        internal static string RecipeText  { get { return Cfg.RecipeChanges   == null ? "" : (Cfg.RecipeChanges.Value   ?? ""); } }
        internal static string PieceText   { get { return Cfg.BuildCostChanges == null ? "" : (Cfg.BuildCostChanges.Value ?? ""); } }

        // ------------------------------------------------------------------ apply

        /// <summary>Called from the update loop. Cheap while nothing changed.</summary>
        internal static void Tick()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            if (db == null || scene == null || db.m_recipes == null) return;

            string rt = RecipeText, pt = PieceText;
            // A new ObjectDB (a new world) discards every edit: recipes live in that database.
            bool fresh = !ReferenceEquals(db, _db) || !ReferenceEquals(scene, _scene);
            // The recipe count is part of the check, so a recipe list that grows or shrinks under
            // unchanged texts still triggers a new apply.
            bool same = !fresh && string.Equals(rt, _recText) && string.Equals(pt, _pieceText)
                     && db.m_recipes.Count == _recCount;
            if (same)
            {
                // While edits are in place, check every few seconds that nothing else has replaced them.
                if (RecipeApplied.Count == 0 && PieceApplied.Count == 0) return;
                float now = Time.unscaledTime;
                // Returns until _verifyAt is reached; the second test lets a check run at once if
                // _verifyAt lies more than ten seconds ahead of the clock. Example: a check at
                // time 100 sets the next one for 103.
                if (now < _verifyAt && now > _verifyAt - 10f) return;
                _verifyAt = now + 3f;
                // When an edit has been overwritten, control falls through to re-apply without
                // clearing the dictionaries, so Apply can still restore the edits that remain its
                // own.
                if (Intact()) return;
            }
            if (fresh)
            {
                // Objects from the old world are dropped without being restored, and the station
                // list is rebuilt from the new scene on its next use.
                RecipeOriginal.Clear();
                RecipeApplied.Clear();
                PieceOriginal.Clear();
                PieceApplied.Clear();
                _stations = null;
            }
            _db = db; _scene = scene; _recText = rt; _pieceText = pt; _recCount = db.m_recipes.Count;

            // Both texts are parsed again on every apply, and AppliedVersion rises only after
            // Apply has finished.
            Apply(db, scene, Parse(rt), Parse(pt));
            AppliedVersion++;
        }

        /// <summary>
        /// True when every recipe and piece this mod has changed still exists and still shows that change.
        /// </summary>
        private static bool Intact()
        {
            // Same compares requirement arrays by reference, so replacing an array counts as a
            // change even when its contents are equal.
            foreach (KeyValuePair<Recipe, RecipeState> kv in RecipeApplied)
            {
                if (kv.Key == null || !Same(kv.Key, kv.Value)) return false;
            }
            foreach (KeyValuePair<Piece, PieceState> kv in PieceApplied)
            {
                if (kv.Key == null || !Same(kv.Key, kv.Value)) return false;
            }
            return true;
        }

        private static bool Same(Recipe r, RecipeState s)
        {
            return r.m_enabled == s.Enabled && ReferenceEquals(r.m_craftingStation, s.Station)
                && r.m_minStationLevel == s.Level && r.m_amount == s.Amount && r.m_resources == s.Reqs;
        }

        private static bool Same(Piece p, PieceState s)
        {
            return p.m_enabled == s.Enabled && ReferenceEquals(p.m_craftingStation, s.Station)
                && p.m_resources == s.Reqs;
        }

        private static void Apply(ObjectDB db, ZNetScene scene, Dictionary<string, EditEntry> recipes, Dictionary<string, EditEntry> pieces)
        {
            // Problems describes only the current apply; ApplyTo, Build and the lookups below add
            // to it.
            Problems.Clear();

            // Put edits from a previous apply back first, and only where nothing else has replaced them
            // in the meantime.
            foreach (KeyValuePair<Recipe, RecipeState> kv in RecipeOriginal)
            {
                Recipe r = kv.Key;
                RecipeState applied;
                if (r == null || !RecipeApplied.TryGetValue(r, out applied)) continue;
                // Restoring only while Same holds leaves in place any value that something else
                // wrote after this edit.
                if (Same(r, applied)) Restore(r, kv.Value);
            }
            foreach (KeyValuePair<Piece, PieceState> kv in PieceOriginal)
            {
                Piece p = kv.Key;
                PieceState applied;
                if (p == null || !PieceApplied.TryGetValue(p, out applied)) continue;
                if (Same(p, applied)) Restore(p, kv.Value);
            }
            // All four dictionaries are emptied, including entries that were not restored, because
            // they are rebuilt from the parsed entries below.
            RecipeOriginal.Clear();
            RecipeApplied.Clear();
            PieceOriginal.Clear();
            PieceApplied.Clear();

            if (recipes.Count > 0)
            {
                var found = new HashSet<string>(System.StringComparer.Ordinal);
                for (int i = 0; i < db.m_recipes.Count; i++)
                {
                    Recipe r = db.m_recipes[i];
                    if (r == null) continue;
                    EditEntry e;
                    // Recipes are matched by object name, so every distinct recipe object in the
                    // list whose name has an entry receives that edit.
                    if (!recipes.TryGetValue(r.name, out e)) continue;
                    found.Add(r.name);
                    if (RecipeOriginal.ContainsKey(r)) continue;        // another entry already edited this object
                    // The snapshot is taken before ApplyTo changes the object and Current after
                    // it, which records what Intact later checks against.
                    RecipeOriginal[r] = Snapshot(r);
                    ApplyTo(db, scene, r, e);
                    RecipeApplied[r] = Current(r);
                }
                // A key that matched no recipe at all is reported here; a matched key with a bad
                // station or item is reported by ApplyTo or Build instead.
                foreach (string key in recipes.Keys) if (!found.Contains(key)) Problems.Add(key);
            }

            foreach (KeyValuePair<string, EditEntry> kv in pieces)
            {
                // Pieces are looked up by prefab name in the scene instead of being scanned, so
                // each key edits at most one piece.
                Piece piece = PieceOf(scene, kv.Key);
                if (piece == null) { Problems.Add(kv.Key); continue; }
                PieceOriginal[piece] = Snapshot(piece);
                ApplyTo(db, scene, piece, kv.Value);
                PieceApplied[piece] = Current(piece);
            }
        }

        private static void ApplyTo(ObjectDB db, ZNetScene scene, Recipe r, EditEntry e)
        {
            // Each field changes only when the entry sets it, so -1 and a null station leave the
            // game's value alone.
            if (e.Enabled >= 0) r.m_enabled = e.Enabled == 1;

            if (e.Station != null)
            {
                // "-" removes the station; an unknown station name is reported and leaves the
                // current station as it was.
                if (e.Station == "-") r.m_craftingStation = null;
                else
                {
                    CraftingStation s = StationOf(scene, e.Station);
                    if (s != null) r.m_craftingStation = s; else Problems.Add(e.Key);
                }
            }
            // Clamping here keeps the range even for an entry that was not produced by Parse.
            if (e.Level >= 1) r.m_minStationLevel = Mathf.Clamp(e.Level, 1, MaxLevel);
            if (e.Amount >= 1) r.m_amount = Mathf.Clamp(e.Amount, 1, MaxAmount);

            if (e.Reqs != null)
            {
                // A null result means no requirement item resolved, and the recipe keeps its old
                // requirements.
                Piece.Requirement[] reqs = Build(db, e, recipe: true);
                if (reqs != null) r.m_resources = reqs;
            }
        }

        private static void ApplyTo(ObjectDB db, ZNetScene scene, Piece p, EditEntry e)
        {
            // Only enabled, station and requirements are applied to a piece; the entry's level and
            // amount are ignored.
            if (e.Enabled >= 0) p.m_enabled = e.Enabled == 1;

            if (e.Station != null)
            {
                if (e.Station == "-") p.m_craftingStation = null;
                else
                {
                    CraftingStation s = StationOf(scene, e.Station);
                    if (s != null) p.m_craftingStation = s; else Problems.Add(e.Key);
                }
            }
            if (e.Reqs != null)
            {
                Piece.Requirement[] reqs = Build(db, e, recipe: false);
                if (reqs != null) p.m_resources = reqs;
            }
        }

        private static Piece.Requirement[] Build(ObjectDB db, EditEntry e, bool recipe)
        {
            // A requirement whose item prefab is not found in the ObjectDB is skipped and its key
            // reported. Example: Wood:5:1:1 plus one unknown item gives a single requirement of
            // five Wood, with one more per level for recipes only.
            var list = new List<Piece.Requirement>(e.Reqs.Count);
            for (int i = 0; i < e.Reqs.Count; i++)
            {
                EditReq er = e.Reqs[i];
                var item = ItemOf(db, er.Item);
                if (item == null) { Problems.Add(e.Key); continue; }
                list.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = Mathf.Clamp(er.Amount, 1, MaxAmount),
                    m_amountPerLevel = recipe ? Mathf.Clamp(er.PerLevel, 0, MaxAmount) : 0,
                    m_recover = er.Recover
                });
            }
            // When nothing resolved, null is returned so callers keep the existing requirements
            // instead of assigning an empty array.
            if (list.Count == 0) { Problems.Add(e.Key); return null; }
            return list.ToArray();
        }

        /// <summary>
        /// Holds a recipe's field values at one moment, and serves both for the original values and
        /// for the values this class set.
        /// </summary>
        private sealed class RecipeState
        {
            internal bool Enabled; internal CraftingStation Station; internal int Level; internal int Amount;
            internal Piece.Requirement[] Reqs;
        }

        private sealed class PieceState
        {
            internal bool Enabled; internal CraftingStation Station;
            internal Piece.Requirement[] Reqs;
        }

        /// <summary>
        /// Original holds values from before the edit and is used to restore them, while Applied
        /// holds what the edit produced and is what Intact and Apply compare against; Apply fills
        /// both with the same keys.
        /// </summary>
        private static readonly Dictionary<Recipe, RecipeState> RecipeOriginal = new Dictionary<Recipe, RecipeState>();
        private static readonly Dictionary<Recipe, RecipeState> RecipeApplied = new Dictionary<Recipe, RecipeState>();
        private static readonly Dictionary<Piece, PieceState>   PieceOriginal = new Dictionary<Piece, PieceState>();
        private static readonly Dictionary<Piece, PieceState>   PieceApplied = new Dictionary<Piece, PieceState>();

        /// <summary>Prefab names from the configuration that do not resolve to a recipe or piece.</summary>
        internal static readonly HashSet<string> Problems = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Starts at -1, which never equals a list count.
        /// </summary>
        private static int _recCount = -1;

        /// <summary>
        /// Copies the requirement array and its entries, so the saved originals keep their values
        /// even if the live requirement objects are later changed in place.
        /// </summary>
        private static RecipeState Snapshot(Recipe r)
        {
            return new RecipeState { Enabled = r.m_enabled, Station = r.m_craftingStation, Level = r.m_minStationLevel,
                Amount = r.m_amount, Reqs = CopyReqs(r.m_resources) };
        }

        /// <summary>
        /// Keeps the live array reference rather than a copy, because Same checks requirements by
        /// reference.
        /// </summary>
        private static RecipeState Current(Recipe r)
        {
            return new RecipeState { Enabled = r.m_enabled, Station = r.m_craftingStation, Level = r.m_minStationLevel,
                Amount = r.m_amount, Reqs = r.m_resources };
        }

        private static PieceState Snapshot(Piece p)
        {
            return new PieceState { Enabled = p.m_enabled, Station = p.m_craftingStation, Reqs = CopyReqs(p.m_resources) };
        }

        private static PieceState Current(Piece p)
        {
            return new PieceState { Enabled = p.m_enabled, Station = p.m_craftingStation, Reqs = p.m_resources };
        }

        /// <summary>
        /// Assigns the snapshot's copied array, not the array instance the recipe held before the
        /// edit.
        /// </summary>
        private static void Restore(Recipe r, RecipeState s)
        {
            r.m_enabled = s.Enabled; r.m_craftingStation = s.Station; r.m_minStationLevel = s.Level;
            r.m_amount = s.Amount; r.m_resources = s.Reqs;
        }

        private static void Restore(Piece p, PieceState s)
        {
            p.m_enabled = s.Enabled; p.m_craftingStation = s.Station; p.m_resources = s.Reqs;
        }

        /// <summary>
        /// The copy has the same length as the source, null slots stay null, and every other slot
        /// gets a new Requirement with the same item, amounts and recover flag.
        /// </summary>
        private static Piece.Requirement[] CopyReqs(Piece.Requirement[] src)
        {
            if (src == null) return null;
            var copy = new Piece.Requirement[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                Piece.Requirement r = src[i];
                if (r == null) continue;
                copy[i] = new Piece.Requirement
                {
                    m_resItem = r.m_resItem, m_amount = r.m_amount,
                    m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient,
                    m_amountPerLevel = r.m_amountPerLevel, m_recover = r.m_recover
                };
            }
            return copy;
        }

        internal static ItemDrop ItemOf(ObjectDB db, string prefab)
        {
            // A null database or an empty name gives null, which Build treats as an unknown item.
            if (db == null || string.IsNullOrEmpty(prefab)) return null;
            GameObject go = db.GetItemPrefab(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        internal static Piece PieceOf(ZNetScene scene, string prefab)
        {
            // The prefab named UQOL_UltimateStone is treated as not found, so it is never edited
            // and its key is reported as a problem.
            if (scene == null || string.IsNullOrEmpty(prefab) || prefab == "UQOL_UltimateStone") return null;
            GameObject go = scene.GetPrefab(prefab);
            return go != null ? go.GetComponent<Piece>() : null;
        }

        internal static CraftingStation StationOf(ZNetScene scene, string prefab)
        {
            if (scene == null || string.IsNullOrEmpty(prefab)) return null;
            GameObject go = scene.GetPrefab(prefab);
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }

        internal static List<CraftingStation> Stations()
        {
            ZNetScene scene = ZNetScene.instance;
            // Once built, the cached list is returned until Tick clears it for a new world; with
            // no scene, an empty list is returned and nothing is cached.
            if (_stations != null || scene == null) return _stations ?? new List<CraftingStation>();

            var list = new List<CraftingStation>();
            var names = new HashSet<string>(System.StringComparer.Ordinal);
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject go = scene.m_prefabs[i];
                if (go == null) continue;
                CraftingStation st = go.GetComponent<CraftingStation>();
                // Stations are de-duplicated by m_name, keeping the first prefab found with each
                // name.
                if (st == null || string.IsNullOrEmpty(st.m_name) || !names.Add(st.m_name)) continue;
                list.Add(st);
            }
            // The list is sorted by localized name, ignoring case.
            list.Sort((a, b) => string.Compare(GameAccess.Localize(a.m_name), GameAccess.Localize(b.m_name), System.StringComparison.OrdinalIgnoreCase));
            _stations = list;
            return list;
        }

        /// <summary>The recipe's values before any edit (its current values if it was not edited).</summary>
        internal static void Original(Recipe r, out bool enabled, out CraftingStation station, out int level, out int amount, out Piece.Requirement[] reqs)
        {
            // Falls back to the recipe's live values when no edit is recorded; a null recipe gives
            // disabled, no station, level 1, amount 1 and no requirements.
            RecipeState s;
            if (r != null && RecipeOriginal.TryGetValue(r, out s))
            {
                enabled = s.Enabled; station = s.Station; level = s.Level; amount = s.Amount; reqs = s.Reqs;
                return;
            }
            enabled = r != null && r.m_enabled; station = r != null ? r.m_craftingStation : null;
            level = r != null ? r.m_minStationLevel : 1; amount = r != null ? r.m_amount : 1;
            reqs = r != null ? r.m_resources : null;
        }

        internal static void Original(Piece p, out bool enabled, out CraftingStation station, out Piece.Requirement[] reqs)
        {
            PieceState s;
            if (p != null && PieceOriginal.TryGetValue(p, out s))
            {
                enabled = s.Enabled; station = s.Station; reqs = s.Reqs;
                return;
            }
            // A null piece gives disabled, no station and no requirements.
            enabled = p != null && p.m_enabled;
            station = p != null ? p.m_craftingStation : null;
            reqs = p != null ? p.m_resources : null;
        }
    }
}

/*
 * Gates crafting, cooking, building and using items behind boss kills. Each item gets a rank: the
 * listed materials have fixed ranks 1 to 6, and anything else takes its rank from its recipe's
 * ingredients, recursively, so a bronze tool ranks like bronze. Rank n is unmet while the boss at
 * index n-1 of BossRules.Bosses is not beaten, counted per player or per world. The May checks
 * return false and show a message when the rank is unmet, and OnGui marks locked items in open
 * inventory grids. Ranks are memoized until ObjectDB.instance changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class ProgressLock
    {
        /// <summary>
        /// Rules apply only on the config authority, or when the server has the mod as well.
        /// </summary>
        private static bool Active => ConfigSync.IsAuthority || ConfigSync.ServerHasMod;
        private static bool On(BoolSetting s) => s != null && s.Value && Active;
        internal static bool CraftRule => On(Cfg.PlCraft);
        internal static bool BuildRule => On(Cfg.PlBuild);
        internal static bool CookRule => On(Cfg.PlCook);
        internal static bool UseRule => On(Cfg.PlUse);

        /// <summary>
        /// Fixed ranks by lowercase prefab id; filled once in the static constructor and never
        /// cleared.
        /// </summary>
        private static readonly Dictionary<string, int> Table = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// The ObjectDB the caches below were built against; Fresh drops them all when it changes.
        /// </summary>
        private static ObjectDB _db;
        private static readonly Dictionary<string, int> Memo = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<Piece, int> PieceMemo = new Dictionary<Piece, int>();
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> Ids =
            new Dictionary<ItemDrop.ItemData.SharedData, string>();
        /// <summary>
        /// Ids being resolved further up the current recursion, used to stop recipe cycles.
        /// </summary>
        private static readonly HashSet<string> Busy = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Unmet's cache: the end of the window in unscaled time, the player it was built for, a
        /// bit mask of boss indices already read, and a bit mask of those found unbeaten.
        /// </summary>
        private static float _unmetUntil;
        private static Player _unmetFor;
        private static int _unmetKnown;
        private static int _unmetMissing;

        /// <summary>
        /// Ids are split on commas, trimmed and lowercased; empty entries are skipped, and a later
        /// entry for the same id replaces the earlier rank.
        /// </summary>
        private static void Add(int biome, string ids)
        {
            foreach (var id in ids.Split(','))
            {
                var k = id.Trim().ToLowerInvariant();
                if (k.Length > 0) Table[k] = biome;
            }
        }

        static ProgressLock()
        {
            Add(1, "copper,copperore,copperscrap,tin,tinore,bronze,bronzescrap,bronzenails,finewood,trollhide,bjornhide,bjornpaw,bjornmeat,cookedbjornmeat,carrot,carrotseeds,thistle,blueberries,roundlog");
            Add(2, "iron,ironore,ironscrap,ironnails,chain,ooze,root,bloodbag,entrails,turnip,turnipseeds,serpentmeat,serpentmeatcooked,guck,witheredbone");
            Add(3, "silver,silverore,obsidian,wolfpelt,wolffang,wolfclaw,wolfhairbundle,wolfmeat,cookedwolfmeat,freezegland,onion,onionseeds,dragontear,crystal,jutered,fenrisclaw,fenrishair");
            Add(4, "blackmetal,blackmetalscrap,barley,barleyflour,flax,linenthread,tar,loxpelt,loxmeat,cookedloxmeat,cloudberry,needle,goblintotem");
            Add(5, "eitr,sap,yggdrasilwood,carapace,blackmarble,blackcore,wisp,scalehide,juteblue,bilebag,mechanicalspring,dvergrneedle,haremeat,cookedharemeat,bugmeat,cookedbugmeat,giantbloodsack,royaljelly,mushroomjotunpuffs");
            Add(6, "flametal,flametalore,flametalnew,flametalorenew,charredbone,charredcogwheel,moltencore,grausten,proustitepowder,blackwood,askhide,askbladder,morgensinew,morgenheart,gemstonered,gemstonegreen,gemstoneblue,charcoalresin,sulfurstone,volturemeat,cookedvolturemeat,voltureegg,asksvinmeat,cookedasksvinmeat,bonemawserpentmeat,cookedbonemawserpentmeat,fiddleheadfern,mushroomsmokepuff,vineberry,celestialfeather");
        }

        private static void Fresh()
        {
            var db = ObjectDB.instance;
            if (ReferenceEquals(db, _db)) return;
            _db = db;
            Memo.Clear();
            PieceMemo.Clear();
            Ids.Clear();
            Busy.Clear();
        }

        /// <summary>
        /// Cuts a parenthesised suffix and lowercases, e.g. "IronNails (Clone)" becomes
        /// "ironnails". A "(" at position 0 is kept, so this cut never empties the name.
        /// </summary>
        private static string Clean(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            var paren = id.IndexOf('(');
            if (paren > 0) id = id.Substring(0, paren);
            return id.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Prefers the drop prefab's name; without it, the shared display name is used with a
        /// leading "$item_" removed, e.g. "$item_Copper" gives "copper". Only prefab-based ids are
        /// cached by shared data.
        /// </summary>
        private static string IdOf(ItemDrop.ItemData item)
        {
            if (Ids.TryGetValue(item.m_shared, out var hit)) return hit;
            var prefab = item.m_dropPrefab;
            if (prefab != null) hit = Clean(prefab.name);
            else
            {
                hit = item.m_shared.m_name ?? "";
                if (hit.StartsWith("$item_", StringComparison.OrdinalIgnoreCase)) hit = hit.Substring(6);
                hit = Clean(hit);
            }
            if (hit.Length > 0 && prefab != null) Ids[item.m_shared] = hit;
            return hit;
        }

        // The richest boss a thing is the price of. Zero is no boss at all.
        internal static int RankOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 0;
            Fresh();
            var id = IdOf(item);
            return id.Length == 0 ? 0 : RankOfId(id, item);
        }

        private static int RankOfDrop(ItemDrop drop)
        {
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return 0;
            var id = Clean(drop.gameObject.name);
            return id.Length == 0 ? 0 : RankOfId(id, drop.m_itemData);
        }

        /// <summary>
        /// Looks in the memo, then the fixed table, then falls back to the item's recipe at quality
        /// 1. An id already in Busy counts as 0, errors also give 0, and every result is memoized.
        /// </summary>
        private static int RankOfId(string id, ItemDrop.ItemData data)
        {
            if (Memo.TryGetValue(id, out var hit)) return hit;
            if (Table.TryGetValue(id, out hit)) { Memo[id] = hit; return hit; }
            // A recipe that loops back on itself is wood again, never a locked tool.
            if (!Busy.Add(id)) return 0;
            // The finally step removes the id from Busy even when the lookup throws, so later
            // calls are not mistaken for cycles.
            try { hit = RankOfRecipe(ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(data) : null, 1); }
            catch { hit = 0; }
            finally { Busy.Remove(id); }
            Memo[id] = hit;
            return hit;
        }

        /// <summary>
        /// Ingredients with no amount at the requested quality are skipped, so an upgrade is judged
        /// by what that level costs. The rank is the highest ingredient rank, or the lowest when
        /// only one ingredient is needed. Example: copper (1) and wolf pelt (3) give 3, or 1 with
        /// one-of. With no counted ingredient the result is 0, not the int.MaxValue start.
        /// </summary>
        internal static int RankOfRecipe(Recipe recipe, int quality)
        {
            if (recipe == null || recipe.m_resources == null) return 0;
            Fresh();
            var any = recipe.m_requireOnlyOneIngredient;
            var rank = any ? int.MaxValue : 0;
            var named = false;
            for (var i = 0; i < recipe.m_resources.Length; i++)
            {
                var r = recipe.m_resources[i];
                if (r == null || r.m_resItem == null || r.GetAmount(Mathf.Max(1, quality)) <= 0) continue;
                var got = RankOfDrop(r.m_resItem);
                named = true;
                if (any) { if (got < rank) rank = got; }
                else if (got > rank) rank = got;
            }
            return named ? rank : 0;
        }

        /// <summary>
        /// Highest rank among the piece's level-1 costs, memoized per piece until ObjectDB changes.
        /// </summary>
        private static int RankOfPiece(Piece piece)
        {
            if (piece == null || piece.m_resources == null) return 0;
            Fresh();
            if (PieceMemo.TryGetValue(piece, out var hit)) return hit;
            hit = 0;
            for (var i = 0; i < piece.m_resources.Length; i++)
            {
                var r = piece.m_resources[i];
                if (r != null && r.m_resItem != null && r.GetAmount(1) > 0) hit = Mathf.Max(hit, RankOfDrop(r.m_resItem));
            }
            PieceMemo[piece] = hit;
            return hit;
        }

        /// <summary>
        /// Consumable results count as food and fall under the cooking rule rather than the
        /// crafting rule.
        /// </summary>
        internal static bool IsFood(Recipe recipe) =>
            recipe != null && recipe.m_item != null && recipe.m_item.m_itemData != null &&
            recipe.m_item.m_itemData.m_shared != null &&
            recipe.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;

        /// <summary>
        /// A boss counts as beaten either by the local player's own kill or by the world state, as
        /// BossRules.PerPlayer chooses.
        /// </summary>
        private static bool Met(BossInfo boss) => BossRules.PerPlayer ? BossExtras.Killed(boss) : BossRules.WorldDefeated(boss);

        // Reads of the first thirty-one bosses are cached for half a second, or until the player is somebody else.
        internal static bool Unmet(int biome)
        {
            // Rank 0 and ranks past the boss list are never locked. Example: rank 3 reads
            // Bosses[2] and uses bit 1 << 2 = 4.
            if (biome <= 0) return false;
            var index = biome - 1;
            if (index >= BossRules.Bosses.Count) return false;
            if (index >= 31) return !Met(BossRules.Bosses[index]);
            var now = Time.unscaledTime;
            var who = Player.m_localPlayer;
            // An expired window or a change of player empties the known mask, so each boss is read
            // at most once per half second per player.
            if (now >= _unmetUntil || !ReferenceEquals(who, _unmetFor))
            {
                _unmetUntil = now + 0.5f; _unmetFor = who; _unmetKnown = 0;
            }
            var bit = 1 << index;
            if ((_unmetKnown & bit) == 0)
            {
                _unmetKnown |= bit;
                if (Met(BossRules.Bosses[index])) _unmetMissing &= ~bit; else _unmetMissing |= bit;
            }
            return (_unmetMissing & bit) != 0;
        }

        /// <summary>
        /// Messages are built once per rank and rebuilt after the translation version changes; the
        /// rank is clamped into BossBiomes.Order, so rank 0 uses the first entry.
        /// </summary>
        internal static string Say(int biome)
        {
            if (_saidVersion != Translation.Version)
            {
                Array.Clear(Said, 0, Said.Length);
                _saidVersion = Translation.Version;
            }
            var index = Mathf.Clamp(biome - 1, 0, BossBiomes.Order.Length - 1);
            return Said[index] ?? (Said[index] = Translation.T("pl_need", BossBiomes.BiomeName(BossBiomes.Order[index])));
        }

        private static readonly string[] Said = new string[8];
        private static int _saidVersion = -1;

        internal static void Refuse(int biome) => BossRules.Notify(Say(biome));

        internal static bool MayCraft(Recipe recipe, ItemDrop.ItemData upgrade)
        {
            if (recipe == null || !(CraftRule || CookRule)) return true;
            if (IsFood(recipe) ? !CookRule : !CraftRule) return true;
            // A new craft is checked at quality 1; upgrading a quality 2 item checks the quality 3
            // costs.
            var want = upgrade == null ? 1 : upgrade.m_quality + 1;
            // The crafted item's own rank also counts, so cheap inputs do not unlock a product
            // that is itself ranked.
            var biome = Mathf.Max(RankOfRecipe(recipe, want), RankOfDrop(recipe.m_item));
            if (!Unmet(biome)) return true;
            Refuse(biome);
            return false;
        }

        internal static bool MayPlace(Piece piece)
        {
            if (piece == null || !BuildRule) return true;
            var biome = RankOfPiece(piece);
            if (!Unmet(biome)) return true;
            Refuse(biome);
            return false;
        }

        internal static bool MayCook(ItemDrop.ItemData item)
        {
            if (item == null || !CookRule) return true;
            var biome = RankOf(item);
            if (!Unmet(biome)) return true;
            Refuse(biome);
            return false;
        }

        private static GUIStyle _chip;
        private static float _chipScale = -1f;
        private static readonly Color Amber = new Color(1f, 0.78f, 0.34f, 1f);
        private static readonly System.Reflection.FieldInfo TipField = SafeTipField();

        /// <summary>
        /// Ammo is never gated; other items need a food value or must be equipable.
        /// </summary>
        internal static bool Usable(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var kind = item.m_shared.m_itemType;
            return kind != ItemDrop.ItemData.ItemType.Ammo && kind != ItemDrop.ItemData.ItemType.AmmoNonEquipable &&
                   (item.m_shared.m_food > 0f || item.IsEquipable());
        }

        internal static bool Locked(ItemDrop.ItemData item, out int biome)
        {
            biome = 0;
            // biome is assigned inside the condition and stays 0 when the rule is off or the item
            // is not usable.
            return UseRule && Usable(item) && (biome = RankOf(item)) > 0 && Unmet(biome);
        }

        private static AccessTools.FieldRef<Player, HashSet<string>> KnownMaterial = SafeKnown();

        private static AccessTools.FieldRef<Player, HashSet<string>> SafeKnown()
        {
            try { return AccessTools.Field(typeof(Player), "m_knownMaterial") != null ? AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial") : null; }
            catch { return null; }
        }

        /// <summary>
        /// Removes world global keys whose name (the text before any space) starts with a digit, is
        /// no GlobalKeys member, or has a value of 41 or more. It then removes every unique key of
        /// the local player and each boss trophy from the player's known materials. Memo and the
        /// Unmet window are reset, so the next check reads fresh state.
        /// </summary>
        internal static string ResetProgress()
        {
            var world = ZoneSystem.instance;
            var who = Player.m_localPlayer;
            if (world == null || who == null) return "Enter a world first.";
            var removedGlobal = 0;
            var globalKeys = world.GetGlobalKeys();
            for (var i = 0; i < globalKeys.Count; i++)
            {
                var key = globalKeys[i];
                if (string.IsNullOrEmpty(key)) continue;
                var name = key.Split(' ')[0];
                if (name.Length == 0) continue;
                if (char.IsDigit(name[0]) || !Enum.TryParse<GlobalKeys>(name, true, out var parsed) ||
                    (int)parsed >= 41) { world.RemoveGlobalKey(key); removedGlobal++; }
            }
            var removedPlayer = 0;
            // Copied first because keys are removed while iterating.
            var playerKeys = new List<string>(who.GetUniqueKeys());
            for (var i = 0; i < playerKeys.Count; i++) if (who.RemoveUniqueKey(playerKeys[i])) removedPlayer++;
            var takenTrophies = 0;
            var known = KnownMaterial != null ? KnownMaterial.Invoke(who) : null;
            if (known != null && ObjectDB.instance != null)
                for (var i = 0; i < BossRules.Bosses.Count; i++)
                {
                    var boss = BossRules.Bosses[i];
                    var prefab = boss != null && !string.IsNullOrEmpty(boss.Trophy) ? ObjectDB.instance.GetItemPrefab(boss.Trophy) : null;
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                        known.Remove(drop.m_itemData.m_shared.m_name)) takenTrophies++;
                }
            Memo.Clear();
            _unmetUntil = 0f;
            return "Progress removed: " + removedGlobal + " world key(s), " + removedPlayer + " key(s) of this character, " +
                   takenTrophies + " boss trophy(ies) forgotten. The world's settings were kept.";
        }

        /// <summary>
        /// True while ShowHandItems runs, so the equips it triggers are not refused.
        /// </summary>
        internal static bool ShowingHands;

        /// <summary>
        /// message only decides whether the refusal text is shown; the result is the same either
        /// way.
        /// </summary>
        internal static bool MayUse(ItemDrop.ItemData item, bool message)
        {
            if (item == null || !UseRule || !Usable(item)) return true;
            var biome = RankOf(item);
            if (!Unmet(biome)) return true;
            if (message) Refuse(biome);
            return false;
        }

        private static System.Reflection.FieldInfo SafeTipField()
        {
            try { var t = AccessTools.TypeByName("UITooltip"); return t != null ? AccessTools.Field(t, "m_tooltip") : null; }
            catch { return null; }
        }

        /// <summary>
        /// Reads the static m_tooltip of UITooltip by reflection; any failure counts as no tooltip.
        /// </summary>
        private static bool TipRect(out Rect rect)
        {
            rect = new Rect();
            try
            {
                var tip = TipField != null ? TipField.GetValue(null) as GameObject : null;
                return tip != null && tip.activeInHierarchy && QolUi.ScreenRect(tip.transform, out rect);
            }
            catch { return false; }
        }

        /// <summary>
        /// Draws only in Repaint events while the inventory is shown, and rebuilds the label style
        /// when the UI scale changes by more than 0.01.
        /// </summary>
        internal static void OnGui()
        {
            if (!UseRule) return;
            var e = Event.current;
            if (e == null || e.type != EventType.Repaint) return;
            var gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible() || Player.m_localPlayer == null) return;
            QolUi.Ensure();
            var scale = QolUi.Scale;
            if (_chip == null || Mathf.Abs(scale - _chipScale) > 0.01f)
            {
                _chipScale = scale;
                _chip = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    fontSize = Mathf.RoundToInt(13f * scale),
                    clipping = TextClipping.Overflow
                };
            }
            var hasTip = TipRect(out var tip);
            DrawGrid(gui.m_playerGrid, hasTip, tip, scale);
            if (gui.IsContainerOpen()) DrawGrid(gui.ContainerGrid, hasTip, tip, scale);
        }

        /// <summary>
        /// Grid elements are indexed row by row, e.g. width 8 and position (3,2) give element 19.
        /// Cells narrower than 8 pixels are skipped, and a chip that would overlap the visible
        /// tooltip is not drawn.
        /// </summary>
        private static void DrawGrid(InventoryGrid grid, bool hasTip, Rect tip, float s)
        {
            if (grid == null || GameAccess.GridElements == null || !grid.gameObject.activeInHierarchy) return;
            var inv = grid.GetInventory();
            var elements = GameAccess.GridElements.Invoke(grid);
            if (inv == null || elements == null) return;
            var width = inv.GetWidth();
            var items = inv.GetAllItems();
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null || !Locked(item, out _)) continue;
                var slot = item.m_gridPos.y * width + item.m_gridPos.x;
                if (slot < 0 || slot >= elements.Count || elements[slot] == null || !elements[slot].gameObject.activeInHierarchy) continue;
                if (!QolUi.ScreenRect(elements[slot].transform, out var cell) || cell.width < 8f) continue;
                var size = 16f * s;
                // A 16-pixel chip scaled by s, inset 2 pixels from the cell's top right corner,
                // with a 2-pixel amber bar along its bottom.
                var chip = new Rect(cell.xMax - size - 2f * s, cell.yMin + 2f * s, size, size);
                if (hasTip && chip.Overlaps(tip)) continue;
                QolUi.Fill(chip, new Color(0.05f, 0.045f, 0.04f, 0.88f));
                QolUi.Fill(new Rect(chip.x, chip.yMax - 2f * s, chip.width, 2f * s), Amber);
                _chip.normal.textColor = Amber;
                GUI.Label(chip, "?", _chip);
            }
        }
    }
}

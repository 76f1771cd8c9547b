/*
 * Tracks tameable creatures that have a loaded animal definition and rescales their taming,
 * feeding, breeding and growth values from config, always starting from the game values captured
 * when each was first seen. Register builds one AnimalState per Tameable instance and stores it in
 * both a list and an id map. Sweep walks that list a few creatures at a time, takes one food item
 * from nearby containers and runs the game's feeding reset through reflection. Config changes go
 * through OnCfgChanged, which may re-register every live character before ReapplyAll rescales
 * every tracked creature, egg and fledgling. Extra creatures without AI get their own path for
 * chest taming, eating from the ground and hand feeding, and AllowBreeding enforces limits across
 * the server and within a range.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class AnimalSystem
    {
        /// <summary>
        /// Per-creature record, kept until its Tameable is destroyed. The Vanilla fields are read
        /// once at registration, so every rescale multiplies the original game value and never an
        /// already scaled one. For example, a taming time of 1800 at 200 percent becomes 900, and a
        /// later switch back to 100 percent restores 1800, not 900.
        /// </summary>
        internal sealed class AnimalState
        {
            /// <summary>
            /// Unity instance id of the Tameable. It is the key in ById and is what Remove uses to
            /// drop the map entry.
            /// </summary>
            internal int Id;
            internal Tameable Tame;
            internal ZNetView NView;
            internal MonsterAI AI;
            internal AnimalDef Def;
            internal Procreation Breeding;
            /// <summary>
            /// Maps an item's shared name, as found on ItemData, to its prefab name, so an item in
            /// a hand or a chest can be matched to this creature.
            /// </summary>
            internal readonly Dictionary<string, string> Food = new Dictionary<string, string>();
            /// <summary>
            /// Maps the prefab name back to its ItemDrop. It is used to rebuild a rejected item and
            /// to check the prefab sent by the feed RPC.
            /// </summary>
            internal readonly Dictionary<string, ItemDrop> FoodDrop = new Dictionary<string, ItemDrop>();
            /// <summary>
            /// Game time after which Sweep may next try to feed this creature.
            /// </summary>
            internal float Next;
            internal int VanillaMaxCreatures;
            internal float VanillaPregnancy;
            internal float VanillaTame;
            internal float VanillaFed;
        }

        internal static int Known { get { return All.Count; } }

        internal static void Initialize()
        {
            // Without this subscription, config edits would not reach creatures that are already
            // registered.
            Cfg.Changed += OnCfgChanged;
        }

        internal static int Count { get { return All.Count; } }

        /// <summary>
        /// Returns null for a null Tameable, and for one that was never registered or was skipped
        /// because it had no definition.
        /// </summary>
        internal static AnimalState Get(Tameable t)
        {
            AnimalState st;
            if (t == null || !ById.TryGetValue(t.GetInstanceID(), out st)) return null;
            return st;
        }

        /// <summary>
        /// Registering the same instance id twice does nothing. A creature without a ZNetView or
        /// without a matching definition stays untracked, so Get returns null for it and the
        /// patched entry points fall back to vanilla.
        /// </summary>
        internal static void Register(Tameable t)
        {
            if (t == null) return;
            int id = t.GetInstanceID();
            if (ById.ContainsKey(id)) return;
            ZNetView nv = t.GetComponent<ZNetView>();
            if (nv == null) return;
            AnimalState st = new AnimalState();
            st.Id = id;
            st.Tame = t;
            st.NView = nv;
            st.AI = t.GetComponent<MonsterAI>();
            st.Breeding = t.GetComponent<Procreation>();
            // The definition is looked up by prefab name, so all clones of one prefab share a
            // definition.
            st.Def = Cfg.AnimalFor(Utils.GetPrefabName(t.gameObject));
            if (st.Def == null) return;
            FillFood(st);
            if (st.Breeding != null)
            {
                // Breeding values are captured here, before ApplyBreeding below overwrites them.
                st.VanillaMaxCreatures = st.Breeding.m_maxCreatures;
                st.VanillaPregnancy = st.Breeding.m_pregnancyDuration;
            }
            st.VanillaTame = t.m_tamingTime;
            st.VanillaFed = t.m_fedDuration;
            // Only chest-tamed extra creatures without AI get the feed handler. Any earlier
            // handler under the same name is cleared before the new one, bound to this state, is
            // added.
            if (st.AI == null && st.Def != null && st.Def.Extra && st.Def.NoAI && nv.IsValid())
            {
                try
                {
                    // The lambda captures this local, so the handler always acts on the state
                    // built in this call.
                    AnimalState captured = st;
                    nv.Unregister(RpcFeed);
                    nv.Register<string>(RpcFeed, delegate(long sender, string prefab) { OnHandFeed(captured, prefab); });
                }
                catch (Exception e) { Plugin.Warn("Animal feeding message could not be registered: " + e.Message); }
            }
            // The first check falls randomly between 5 and 120 seconds, which spreads creatures
            // that loaded together across different Sweep passes.
            st.Next = Time.time + UnityEngine.Random.Range(5f, CheckEvery);
            // The state is added to the map and the list only after it is fully built. The two
            // calls after it then push the current config onto the live components.
            ById[id] = st;
            All.Add(st);
            ApplyBreeding(st);
            ApplyTameSpeeds(st);
        }

        // Multiplier from a stored percent (100 = vanilla).
        private static float Scale(IntSetting s, bool inverse)
        {
            // The percent is clamped to 1..500 so it can never divide by zero, and a missing
            // setting counts as 100. With inverse set, 200 gives 0.5 and 50 gives 2. Without it,
            // 200 gives 2.
            int p = s != null ? Mathf.Clamp(s.Value, 1, 500) : 100;
            return inverse ? 100f / p : p / 100f;
        }

        // Applied to a live creature from the vanilla values remembered at registration.
        private static void ApplyTameSpeeds(AnimalState st)
        {
            Tameable t = st.Tame;
            if (t == null) return;
            // When the definition is inactive, the vanilla times are written back, which undoes an
            // earlier scale. A zero vanilla value is left as it is. TameSpeed is inverse, so a
            // higher percent means shorter taming. FoodSpeed is direct: at 150 percent a fed
            // duration of 600 becomes 900.
            bool on = st.Def.Active;
            if (st.VanillaTame > 0f)
                t.m_tamingTime = on ? st.VanillaTame * Scale(st.Def.TameSpeed, true) : st.VanillaTame;
            if (st.VanillaFed > 0f)
                t.m_fedDuration = on ? st.VanillaFed * Scale(st.Def.FoodSpeed, false) : st.VanillaFed;
        }

        // ----- egg and fledgling growing -------------------------------------

        // An egg or a chick just appeared; if a loaded definition has growing
        // speeds for it, remember the grow time the game gave it and shorten or
        // stretch that one timer.
        internal static void RegisterGrowth(Component c, bool egg)
        {
            // An egg matches a definition that names the hatchling, the adult the hatchling grows
            // into, or the young prefab. The first definition with an egg speed that matches wins.
            if (c == null) return;
            AnimalDef d = null;
            float vanilla;
            if (egg)
            {
                // The egg flag decides which component type c is taken to be; a wrong flag makes
                // this cast throw.
                EggGrow e = (EggGrow)(object)c;
                vanilla = e.m_growTime;
                if (e.m_grownPrefab == null) return;
                string grown = e.m_grownPrefab.name;
                string adult = AdultOf(e.m_grownPrefab);
                for (int i = 0; i < Cfg.Animals.Count && d == null; i++)
                {
                    AnimalDef x = Cfg.Animals[i];
                    if (x.EggSpeed == null) continue;
                    if (x.Prefab == grown || x.Prefab == adult || (x.Young != null && x.Young == grown)) d = x;
                }
            }
            else
            {
                Growup g = (Growup)(object)c;
                vanilla = g.m_growTime;
                // A fledgling matches either through the adult it grows into or through its own
                // prefab named as the definition's Young.
                string prefab = Utils.GetPrefabName(c.gameObject);
                string adult = g.m_grownPrefab != null ? g.m_grownPrefab.name : null;
                for (int i = 0; i < Cfg.Animals.Count && d == null; i++)
                {
                    AnimalDef x = Cfg.Animals[i];
                    if (x.GrowSpeed == null) continue;
                    if ((adult != null && x.Prefab == adult) || (x.Young != null && x.Young == prefab)) d = x;
                }
            }
            // Nothing is tracked when no definition matches or the game's grow time is zero or
            // less, so Growing only holds entries that can be rescaled.
            if (d == null || vanilla <= 0f) return;
            GrowState gs = new GrowState();
            gs.C = c;
            gs.Def = d;
            gs.Vanilla = vanilla;
            gs.Egg = egg;
            Growing.Add(gs);
            ApplyGrowth(gs);
        }

        // The creature an egg becomes, read from the prefab so the egg and the
        // fledgling match one definition.
        private static string AdultOf(GameObject young)
        {
            // Returns null when the young prefab has no Growup, or when its Growup names no grown
            // prefab.
            Growup g = young != null ? young.GetComponent<Growup>() : null;
            return g != null && g.m_grownPrefab != null ? g.m_grownPrefab.name : null;
        }

        private static void ApplyGrowth(GrowState gs)
        {
            // This uses the same inverse scale as taming: an EggSpeed of 200 on a 1200 second egg
            // gives 600. An inactive definition restores the captured time.
            IntSetting s = gs.Egg ? gs.Def.EggSpeed : gs.Def.GrowSpeed;
            float value = gs.Def.Active ? gs.Vanilla * Scale(s, true) : gs.Vanilla;
            if (gs.Egg) ((EggGrow)(object)gs.C).m_growTime = value;
            else ((Growup)(object)gs.C).m_growTime = value;
        }

        // Vanilla time for a definition's creature, read from the prefabs. Grow and
        // egg times are cached by the definition's id. kind: 0 = fledgling grow time,
        // 1 = egg grow time, 2 = time to become tame, otherwise food lasting time.
        internal static float VanillaTime(AnimalDef d, int kind)
        {
            // Any exception while reading prefabs returns 0, the same value as no match.
            try
            {
                ZNetScene sc = ZNetScene.instance;
                if (sc == null || d == null) return 0f;
                if (kind == 0)
                {
                    // The fledgling's Growup that grows into this creature.
                    float v;
                    // The "y" prefix keeps fledgling times apart from egg times, which are cached
                    // under the bare id in the same dictionary. A zero result is cached too, so a
                    // creature with no fledgling is not searched again.
                    if (EggTimes.TryGetValue("y" + d.Id, out v)) return v;
                    float g = 0f;
                    GameObject yp = d.Young != null ? sc.GetPrefab(d.Young) : null;
                    Growup yg = yp != null ? yp.GetComponent<Growup>() : null;
                    // The definition's Young prefab is tried first, and only when it grows into
                    // this creature. Otherwise every prefab is scanned until the first positive
                    // time.
                    if (yg != null && yg.m_grownPrefab != null && yg.m_grownPrefab.name == d.Prefab) g = yg.m_growTime;
                    if (g <= 0f && sc.m_prefabs != null)
                    {
                        for (int i = 0; i < sc.m_prefabs.Count && g <= 0f; i++)
                        {
                            GameObject p = sc.m_prefabs[i];
                            Growup pg = p != null ? p.GetComponent<Growup>() : null;
                            if (pg != null && pg.m_grownPrefab != null && pg.m_grownPrefab.name == d.Prefab) g = pg.m_growTime;
                        }
                    }
                    EggTimes["y" + d.Id] = g;
                    return g;
                }
                if (kind == 1)
                {
                    float v;
                    if (EggTimes.TryGetValue(d.Id, out v)) return v;
                    float g = 0f;
                    if (sc.m_prefabs != null)
                    {
                        for (int i = 0; i < sc.m_prefabs.Count && g <= 0f; i++)
                        {
                            GameObject p = sc.m_prefabs[i];
                            EggGrow eg = p != null ? p.GetComponent<EggGrow>() : null;
                            if (eg == null || eg.m_grownPrefab == null) continue;
                            string grown = eg.m_grownPrefab.name;
                            // An egg counts when it hatches straight into the adult, into the
                            // Young, or into something that grows into the adult.
                            if (grown == d.Prefab || (d.Young != null && grown == d.Young) || AdultOf(eg.m_grownPrefab) == d.Prefab) g = eg.m_growTime;
                        }
                    }
                    EggTimes[d.Id] = g;
                    return g;
                }
                GameObject go = sc.GetPrefab(d.Prefab);
                Tameable t = go != null ? go.GetComponent<Tameable>() : null;
                // A prefab without a Tameable reports 1800 and 600, the same values ApplyPrefab
                // gives a Tameable it adds.
                if (t == null) return kind == 2 ? 1800f : 600f;
                return kind == 2 ? t.m_tamingTime : t.m_fedDuration;
            }
            catch { return 0f; }
        }

        private static void FillFood(AnimalState st)
        {
            // Both maps are cleared first, so a rebuild after a config change drops foods that
            // were taken out of the list.
            st.Food.Clear();
            st.FoodDrop.Clear();
            IEnumerable<ItemDrop> foods = null;
            // A creature with AI uses its live MonsterAI consume list. An extra creature without
            // AI uses the foods from its definition.
            if (st.AI != null) foods = st.AI.m_consumeItems;
            else if (st.Def != null && st.Def.NoAI) foods = ParseFoods(st.Def);
            if (foods == null) return;
            foreach (ItemDrop d in foods)
            {
                // Incomplete items are skipped. A repeated shared name or prefab overwrites the
                // earlier entry.
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
                string prefab = d.gameObject.name;
                st.Food[d.m_itemData.m_shared.m_name] = prefab;
                st.FoodDrop[prefab] = d;
            }
        }

        /// <summary>
        /// This is a swap removal: the last entry moves into index, so the order is not kept.
        /// Callers either walk backwards or read the same index again.
        /// </summary>
        private static void Remove(int index)
        {
            AnimalState st = All[index];
            ById.Remove(st.Id);
            int last = All.Count - 1;
            All[index] = All[last];
            All.RemoveAt(last);
        }

        // The game reads m_maxCreatures and m_pregnancyDuration from the Procreation
        // component, so only the live copy is changed, never the shared prefab.
        private static void ApplyBreeding(AnimalState st)
        {
            Procreation pr = st.Breeding;
            if (pr == null) return;
            bool on = st.Def.Active;
            // With neither limit set, the cap is the larger of the vanilla cap and 50, so a
            // vanilla 4 becomes 50. With any limit set, the game's own cap is raised to 1000000
            // and AllowBreeding's counts decide instead.
            int huge = (st.Def.MaxServer == null || st.Def.MaxServer.Value == 0) && (st.Def.MaxRange == null || st.Def.MaxRange.Value == 0) ? Math.Max(st.VanillaMaxCreatures, 50) : 1000000;
            pr.m_maxCreatures = on && st.Def.NoCrowd.Value ? huge : st.VanillaMaxCreatures;
            // Pregnancy takes zero seconds while SkipPregnancy is on. Otherwise the captured
            // duration is restored.
            pr.m_pregnancyDuration = on && st.Def.SkipPregnancy.Value ? 0f : st.VanillaPregnancy;
        }

        // `Foods` is a comma list of item prefab ids. No custom item asset is
        // created; unknown ids are skipped. Up to three are kept.
        internal static System.Collections.Generic.List<ItemDrop> ParseFoods(AnimalDef d)
        {
            // The capacity of three matches the cap below. The method returns an empty list, not
            // null, when there is nothing to parse.
            System.Collections.Generic.List<ItemDrop> foods = new System.Collections.Generic.List<ItemDrop>(3);
            if (d == null || d.Foods == null || ObjectDB.instance == null) return foods;
            System.Collections.Generic.List<string> names = Cfg.ExtraNames(d.Foods.Value);
            // The loop stops at three foods found. Unknown ids and repeats don't count, so
            // "A,B,A,C,D" with every id known yields A, B and C.
            for (int i = 0; i < names.Count && foods.Count < 3; i++)
            {
                GameObject it = ObjectDB.instance.GetItemPrefab(names[i]);
                ItemDrop id = it != null ? it.GetComponent<ItemDrop>() : null;
                if (id != null && !foods.Contains(id)) foods.Add(id);
            }
            return foods;
        }

        // Prepares an extra creature's prefab and its existing instances: taming
        // component, foods and breeding component, or restores the original foods.
        internal static void ApplyPrefab(AnimalDef d)
        {
            if (d == null || !d.Extra) return;
            ZNetScene sc = ZNetScene.instance;
            // When the scene or the item database is not ready, the work is only flagged. Sweep
            // later retries through Cfg.SyncExtra once both exist.
            if (sc == null || ObjectDB.instance == null) { _applyPending = true; return; }
            GameObject go = sc.GetPrefab(d.Prefab);
            if (go == null) return;
            try
            {
                MonsterAI ai = go.GetComponent<MonsterAI>();
                // A prefab without MonsterAI is handled only when the definition says NoAI.
                if (ai == null && !d.NoAI) return;
                // The original consume settings are copied once, guarded by Captured, so a later
                // restore brings back the prefab's first values and not ones this method wrote.
                if (ai != null && !d.Captured)
                {
                    d.OrigConsume = ai.m_consumeItems != null ? new System.Collections.Generic.List<ItemDrop>(ai.m_consumeItems) : null;
                    d.OrigConsumeRange = ai.m_consumeRange;
                    d.OrigSearchRange = ai.m_consumeSearchRange;
                    d.OrigSearchInterval = ai.m_consumeSearchInterval;
                    d.Captured = true;
                }
                System.Collections.Generic.List<ItemDrop> useFoods = ParseFoods(d);
                // Taming is on when the definition is active and the creature is either native or
                // allowed to tame with at least one parsed food.
                bool useTameable = d.Active && (d.Native || ((d.AllowTame != null && d.AllowTame.Value) && useFoods.Count > 0));
                Tameable t = go.GetComponent<Tameable>();
                // A Tameable added here gets 600 and 1800 as defaults. AddedTameable later chooses
                // an empty food list over a restore of the originals.
                if (t == null && useTameable && !d.Native) { t = go.AddComponent<Tameable>(); t.m_fedDuration = 600f; t.m_tamingTime = 1800f; d.AddedTameable = true; }
                if (t != null && useTameable && !d.Native)
                {
                    // Changing the prefab does not touch creatures already spawned. This loop adds
                    // a Tameable to each live copy that lacks one and has a valid view, copying
                    // the prefab's times.
                    System.Collections.Generic.List<Character> all = Character.GetAllCharacters();
                    for (int i = 0; i < all.Count; i++)
                    {
                        Character c = all[i];
                        if (c == null || c.GetComponent<Tameable>() != null || Utils.GetPrefabName(c.gameObject) != d.Prefab) continue;
                        ZNetView nv = c.GetComponent<ZNetView>();
                        if (nv == null || !nv.IsValid()) continue;
                        Tameable nt = c.gameObject.AddComponent<Tameable>();
                        nt.m_fedDuration = t.m_fedDuration; nt.m_tamingTime = t.m_tamingTime;
                    }
                }
                // Each live copy gets its own copy of the list, separate from the prefab's list
                // and from every other creature's list.
                if (ai != null && CanUseFoods(useTameable, useFoods))
                {
                    System.Collections.Generic.List<Character> all = Character.GetAllCharacters();
                    for (int i = 0; i < all.Count; i++)
                    {
                        Character c = all[i];
                        if (c == null || Utils.GetPrefabName(c.gameObject) != d.Prefab) continue;
                        MonsterAI m = c.GetComponent<MonsterAI>();
                        if (m != null) m.m_consumeItems = new System.Collections.Generic.List<ItemDrop>(useFoods);
                    }
                }
                bool foodsUsed = useTameable && useFoods.Count > 0;
                if (ai != null)
                {
                    if (foodsUsed)
                    {
                        ai.m_consumeItems = new System.Collections.Generic.List<ItemDrop>(useFoods);
                        // The ranges default to 2, 5 and 10 only when they are zero or less, so a
                        // prefab with its own values keeps them.
                        if (ai.m_consumeRange <= 0f) ai.m_consumeRange = 2f;
                        if (ai.m_consumeSearchRange <= 0f) ai.m_consumeSearchRange = 5f;
                        if (ai.m_consumeSearchInterval <= 0f) ai.m_consumeSearchInterval = 10f;
                    }
                    else if (!d.AddedTameable) { ai.m_consumeItems = d.OrigConsume != null ? new System.Collections.Generic.List<ItemDrop>(d.OrigConsume) : new System.Collections.Generic.List<ItemDrop>(); ai.m_consumeRange = d.OrigConsumeRange; ai.m_consumeSearchRange = d.OrigSearchRange; ai.m_consumeSearchInterval = d.OrigSearchInterval; }
                    else ai.m_consumeItems = new System.Collections.Generic.List<ItemDrop>();
                }
                // An added Procreation breeds the creature's own prefab with a 300 second
                // pregnancy. The counts are reset so that server totals start to include this
                // kind.
                if (useTameable && !d.Native && d.AllowBreed != null && d.AllowBreed.Value && go.GetComponent<Procreation>() == null) { Procreation p = go.AddComponent<Procreation>(); p.m_offspring = go; p.m_pregnancyDuration = 300f; d.AddedProcreation = true; AnimalCounts.Reset(); }
            }
            catch (Exception e) { Plugin.Warn("Creature " + d.Prefab + " could not be prepared: " + e.Message); }
        }

        private static void OnCfgChanged()
        {
            // When SyncExtra reports a change, the counts are reset and each live character's
            // Tameable is offered to Register. Known creatures are skipped and newly matching ones
            // are picked up.
            if (Cfg.SyncExtra())
            {
                AnimalCounts.Reset();
                try { System.Collections.Generic.List<Character> all = Character.GetAllCharacters(); for (int i = 0; i < all.Count; i++) { if (all[i] != null) Register(all[i].GetComponent<Tameable>()); } }
                catch (Exception e) { Plugin.Warn("Animal list refresh failed: " + e.Message); }
            }
            ReapplyAll();
        }

        private static void ReapplyAll()
        {
            // The loop walks backwards because Remove swaps the last entry into the removed slot.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                AnimalState st = All[i];
                if (st.Tame == null) { Remove(i); continue; }
                // Only creatures without AI rebuild their foods here, since their list comes from
                // config. Creatures with AI keep the list read at registration.
                if (st.AI == null) FillFood(st);
                ApplyBreeding(st);
                ApplyTameSpeeds(st);
            }
            for (int i = Growing.Count - 1; i >= 0; i--)
            {
                GrowState gs = Growing[i];
                // Destroyed egg or fledgling components are dropped with the same swap removal.
                if (gs.C == null) { int g = Growing.Count - 1; Growing[i] = Growing[g]; Growing.RemoveAt(g); continue; }
                ApplyGrowth(gs);
            }
        }

        internal static void Sweep()
        {
            float now = Time.time;
            // Deferred prefab work is retried once, as soon as both the scene and the item
            // database exist.
            if (_applyPending && ObjectDB.instance != null && ZNetScene.instance != null) { _applyPending = false; Cfg.SyncExtra(); }
            // AnimalCounts is stepped on every call. The rest runs at most once per 5 seconds.
            AnimalCounts.Step(now);
            if (now < _nextPass) return;
            _nextPass = now + PassEvery;
            for (int g = Growing.Count - 1; g >= 0; g--) { if (Growing[g].C == null) { int last = Growing.Count - 1; Growing[g] = Growing[last]; Growing.RemoveAt(last); } }
            if (All.Count == 0) return;
            bool anyFeed = false;
            // When no active definition has feeding on, the loop below only prunes destroyed
            // creatures.
            for (int i = 0; i < Cfg.Animals.Count; i++) if (Cfg.Animals[i].Active && Cfg.Animals[i].Feed.Value) anyFeed = true;
            int n = All.Count;
            int made = 0;
            ContainerEvents.Suppress = true;
            try
            {
                // k limits the walk to the list length at the start of the pass, and made caps
                // actual feed attempts at six.
                for (int k = 0; k < n && made < MaxPerPass; k++)
                {
                    if (All.Count == 0) return;
                    if (_cursor >= All.Count) _cursor = 0;
                    AnimalState st = All[_cursor];
                    // The cursor is not advanced, because the entry moved in by Remove now sits at
                    // this index.
                    if (st.Tame == null) { Remove(_cursor); continue; }
                    _cursor++;
                    if (!anyFeed || !st.Def.Active || !st.Def.Feed.Value) continue;
                    if (st.Next > now) continue;
                    made++;
                    float wait = CheckEvery;
                    try { wait = Feed(st, now); }
                    catch (Exception e) { Plugin.Warn("Animal feeding skipped: " + e.Message); }
                    // A random 0 to 10 seconds is added so creatures drift apart instead of all
                    // coming due on the same pass.
                    st.Next = now + wait + UnityEngine.Random.value * 10f;
                }
            }
            finally { ContainerEvents.Suppress = false; Buffer.Clear(); }
        }

        /// <summary>
        /// CheckEvery is the default wait and the upper clamp for waits. FeedBefore is how long
        /// before the fed time runs out a tamed creature gets topped up.
        /// </summary>
        private const float CheckEvery = 120f;
        private const float PassEvery = 5f;
        private const int MaxPerPass = 6;
        private const float FeedBefore = 240f;

        private static float Feed(AnimalState st, float now)
        {
            ZNetView nv = st.NView;
            // Only the owner writes the creature's ZDO. Other peers just wait for the next check.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return CheckEvery;
            if (ResetFeeding == null || st.Food.Count == 0) return CheckEvery;
            bool wild = !st.Tame.IsTamed();
            // A wild creature is only fed here when it is tamed by chest.
            if (wild && !ChestTames(st)) return CheckEvery;
            ZDO zdo = nv.GetZDO();
            if (zdo == null || ZNet.instance == null) return CheckEvery;
            // The last feeding is stored as DateTime ticks. A value out of range is reset to 0, so
            // the constructor cannot throw and the creature looks long unfed.
            long last = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            long maxTicks = System.DateTime.MaxValue.Ticks;
            if (last < 0L || last > maxTicks) last = 0L;
            double sinceLast = (ZNet.instance.GetTime() - new System.DateTime(last)).TotalSeconds;
            float fed = st.Tame.m_fedDuration;
            if (wild)
            {
                // A wild creature waits out its current fed time plus 2 seconds. With a fed time
                // of 600 and 550 seconds passed, the next check comes in 52 seconds.
                if (sinceLast < fed) return Mathf.Clamp(fed - (float)sinceLast + 2f, 5f, CheckEvery);
            }
            else if (sinceLast < fed - Mathf.Min(FeedBefore, fed * 0.5f)) return CheckEvery;
            // Buffer keeps these containers after the take, so ReturnOrDrop can put a rejected
            // item back into the same chests.
            ContainerRegistry.Query(st.Tame.transform.position, st.Def.FeedRange.Value, true, 0L, Buffer);
            ContainerRegistry.ClaimPending = false;
            if (Buffer.Count == 0) { _noFood++; return CheckEvery; }
            string name; bool original;
            // Exactly one accepted item is taken. The name that comes back is the prefab key into
            // FoodDrop, and original tells Template how to rebuild the item.
            int taken = ContainerTransfer.TakeAccepted(Buffer, st.Food, null, 1, out name, out original);
            if (taken != 1) { _noFood++; return ContainerRegistry.RetryDelay(CheckEvery); }
            ItemDrop foodDrop;
            st.FoodDrop.TryGetValue(name, out foodDrop);
            // When the item has no drop or the feeding did not register, the item goes back to a
            // chest or is dropped at the creature.
            if (foodDrop == null || !Eat(st))
            {
                if (foodDrop != null) ReturnOrDrop(st.Tame.transform.position, ContainerTransfer.Template(foodDrop, original), 1);
                return CheckEvery;
            }
            _fed++;
            if (!wild) return CheckEvery;
            // A wild creature that has eaten is checked again after fed plus 2 seconds, clamped to
            // 5..120. A fed time of 600 gives 120.
            return Mathf.Clamp(fed + 2f, 5f, CheckEvery);
        }

        private static bool CanUseFoods(bool tameOk, System.Collections.Generic.List<ItemDrop> foods)
        {
            return tameOk && foods != null && foods.Count > 0;
        }

        private static bool Eat(AnimalState st)
        {
            // Success is measured by whether the stored last-feeding value changed. An exception
            // from the reflected call is logged and still falls through to that comparison.
            ZDO zdo = st.NView != null && st.NView.IsValid() ? st.NView.GetZDO() : null;
            if (zdo == null || ResetFeeding == null) return false;
            long before = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            try
            {
                ResetFeeding.Invoke(st.Tame, null);
                Transform tr = st.Tame.transform;
                if (st.Tame.m_sootheEffect != null) st.Tame.m_sootheEffect.Create(tr.position, tr.rotation, null, 1f);
            }
            catch (Exception e) { Plugin.Warn("Animal could not eat: " + e.Message); }
            return zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) != before;
        }

        // True while the creature wants food; a failed read counts as not hungry.
        private static bool IsHungry(AnimalState st)
        {
            try { return st.Tame.IsHungry(); }
            catch { return false; }
        }

        // The food prefab for an item when it belongs to this creature, else null.
        internal static string FoodPrefab(AnimalState st, ItemDrop.ItemData item)
        {
            // The lookup goes by the item's shared name. The result is the prefab name used as the
            // FoodDrop key.
            if (item == null || item.m_shared == null) return null;
            string prefab;
            return st.Food.TryGetValue(item.m_shared.m_name, out prefab) ? prefab : null;
        }

        // Taming step for a creature tamed by chest: a hungry creature eats a food
        // lying nearby, otherwise the remaining time counts down and the creature
        // becomes tame at zero. Returns whether the caller runs its vanilla body.
        internal static bool TamingStep(Tameable t)
        {
            // Creatures that are not chest-tamed return true so the vanilla step runs. Chest-tamed
            // creatures always return false, even when this peer is not the owner or the creature
            // is already tame.
            AnimalState st = Get(t);
            if (st == null || !ChestTames(st)) return true;
            try
            {
                ZNetView nv = st.NView;
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || t.IsTamed()) return false;
                if (IsHungry(st)) { EatFromGround(st); return false; }
                // 3 seconds per tick.
                if (DecreaseTime != null) DecreaseTime.Invoke(t, new object[] { 3f });
                // When the countdown reader is missing, the remaining time reads as 1, so the
                // creature never becomes tame in this method.
                float left = RemainingTime != null ? (float)RemainingTime.Invoke(t, null) : 1f;
                if (left <= 0f) MakeTame(st);
                else if (t.m_sootheEffect != null) t.m_sootheEffect.Create(t.transform.position, t.transform.rotation, null, 1f);
            }
            catch (Exception e) { Plugin.Warn("Taming step failed: " + e.Message); }
            return false;
        }

        // A food item already on the ground near the creature counts the same as
        // one carried: eat it when it is one of this creature's foods.
        private static void EatFromGround(AnimalState st)
        {
            // The item layer mask is resolved lazily, once; -1 marks it as not yet resolved.
            if (_itemMask < 0) _itemMask = LayerMask.GetMask("item");
            // The search uses a 3 unit radius. At most 32 colliders fit the shared buffer, and any
            // further hits are not seen.
            int n = Physics.OverlapSphereNonAlloc(st.Tame.transform.position, 3f, ItemHits, _itemMask);
            for (int i = 0; i < n; i++)
            {
                Collider c = ItemHits[i];
                ItemDrop drop = c != null && c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (drop == null || FoodPrefab(st, drop.m_itemData) == null) continue;
                // One item is removed from the stack before eating, and the loop stops after the
                // first food eaten, so one item is eaten per call at most.
                if (!drop.RemoveOne()) continue;
                Eat(st);
                break;
            }
            // The references are cleared so the shared array does not keep colliders alive between
            // calls.
            for (int i = 0; i < n; i++) ItemHits[i] = null;
        }

        // Taming call for a creature tamed by chest: the vanilla body is skipped and
        // a creature not yet tame is tamed at once. Other creatures run vanilla.
        internal static bool TameCall(Tameable t)
        {
            AnimalState st = Get(t);
            if (st == null || !ChestTames(st)) return true;
            try
            {
                if (!t.IsTamed()) MakeTame(st);
            }
            catch (Exception e) { Plugin.Warn("Taming failed: " + e.Message); }
            return false;
        }

        // Marks the creature tame, plays the tamed effect and tells the closest player.
        private static void MakeTame(AnimalState st)
        {
            Tameable t = st.Tame;
            // Without a Character component, nothing is changed.
            Character ch = t.GetComponent<Character>();
            if (ch == null) return;
            ch.SetTamed(true);
            try
            {
                if (t.m_tamedEffect != null) t.m_tamedEffect.Create(t.transform.position, t.transform.rotation, null, 1f);
                // The message goes only to the closest player within 30 units.
                Player pl = Player.GetClosestPlayer(t.transform.position, 30f);
                if (pl != null) pl.Message(MessageHud.MessageType.Center, ch.m_name + " $hud_tamedone");
            }
            catch { }
        }

        /// <summary>
        /// These stay null when the method is not found. Feed, Eat and TamingStep check for that
        /// before invoking.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ResetFeeding = GameAccess.FindMethod(typeof(Tameable), "ResetFeedingTimer");
        // Taming countdown methods, reached by reflection.
        private static readonly System.Reflection.MethodInfo DecreaseTime = HarmonyLib.AccessTools.Method(
            typeof(Tameable), "DecreaseRemainingTime", new Type[] { typeof(float) }, null);
        private static readonly System.Reflection.MethodInfo RemainingTime = GameAccess.FindMethod(typeof(Tameable), "GetRemainingTime");
        /// <summary>
        /// A fixed buffer shared by EatFromGround calls, so the physics query allocates nothing.
        /// </summary>
        private static readonly Collider[] ItemHits = new Collider[32];
        private static int _itemMask = -1;
        /// <summary>
        /// Shared between Feed and ReturnOrDrop within one Sweep pass, and cleared in Sweep's
        /// finally.
        /// </summary>
        private static readonly List<Container> Buffer = new List<Container>(32);
        /// <summary>
        /// All and ById hold the same states. All drives the walk in Sweep and ById serves Get.
        /// </summary>
        private static readonly List<AnimalState> All = new List<AnimalState>(64);
        private static readonly Dictionary<int, AnimalState> ById = new Dictionary<int, AnimalState>();
        /// <summary>
        /// Set by ApplyPrefab while the scene or item database is missing.
        /// </summary>
        private static bool _applyPending;
        private static float _nextPass;
        /// <summary>
        /// The cursor persists across passes, so each pass resumes where the previous one stopped.
        /// </summary>
        private static int _cursor;
        /// <summary>
        /// Counters that are only read by ReportLine.
        /// </summary>
        private static long _fed, _noFood;

        /// <summary>
        /// Holds the egg or fledgling component, its definition and the grow time the game gave it.
        /// </summary>
        private sealed class GrowState { internal Component C; internal AnimalDef Def; internal float Vanilla; internal bool Egg; }
        private static readonly List<GrowState> Growing = new List<GrowState>(64);
        /// <summary>
        /// Cache for VanillaTime; egg and fledgling entries share it under different keys.
        /// </summary>
        private static readonly Dictionary<string, float> EggTimes = new Dictionary<string, float>();
        /// <summary>
        /// The RPC name is shared by the sender in HandFeed and the handler added in Register.
        /// </summary>
        internal const string RpcFeed = "Cynotix.UQ.AnFeed";

        // Tamed by chest: an extra creature without AI whose definition allows taming.
        private static bool ChestTames(AnimalState st)
        {
            // All five conditions must hold. A creature with AI, or a definition without
            // AllowTame, follows the normal Tameable path.
            return st.AI == null && st.Def.Extra && st.Def.NoAI && st.Def.AllowTame != null && st.Def.AllowTame.Value;
        }

        private static void ReturnOrDrop(Vector3 position, ItemDrop.ItemData template, int amount)
        {
            // Store returns how many items went back into the Buffer containers, and only the rest
            // is dropped. With amount 1, the item is either stored or dropped once.
            if (amount <= 0) return;
            int back = ContainerTransfer.Store(Buffer, template, amount, false);
            int rest = amount - back;
            if (rest <= 0) return;
            try
            {
                // Drop in the item's own stack sizes; one call per stack size
                // keeps each dropped item whole and the loop finite.
                int cap = Mathf.Max(1, template.m_shared.m_maxStackSize);
                while (rest > 0)
                {
                    int part = Mathf.Min(cap, rest);
                    ItemDrop.DropItem(template, part, position + Vector3.up, Quaternion.identity);
                    rest -= part;
                }
            }
            catch (Exception e) { Plugin.Warn("Could not return animal food: " + e.Message); }
        }

        // Breeding check run by the owner: blocked breeding, a limit across the
        // server and a limit of tamed copies within range.
        internal static bool AllowBreeding(Procreation p)
        {
            // A prefab with no loaded definition is blocked only when this system added its
            // Procreation, so an added component on a switched-off definition cannot breed, while
            // vanilla breeders stay unaffected.
            string prefab = Utils.GetPrefabName(p.gameObject);
            AnimalDef d = Cfg.AnimalFor(prefab);
            if (d == null)
            {
                AnimalDef any = Cfg.AnimalAny(prefab);
                return any == null || !any.AddedProcreation;
            }
            if (d.BlockBreed != null && d.BlockBreed.Value) return false;
            // An added Procreation is also blocked whenever breeding or taming is switched off for
            // the definition.
            if (d.AddedProcreation && ((d.AllowBreed != null && !d.AllowBreed.Value) || (d.AllowTame != null && !d.AllowTame.Value))) return false;
            int total = d.MaxServer.Value;
            int near = d.MaxRange.Value;
            // With both limits at zero or below, breeding is allowed without counting anything.
            if (total <= 0 && near <= 0) return true;
            ZNetView nv = p.GetComponent<ZNetView>();
            // Non-owners and creatures without a ZDO allow breeding, which leaves the limit checks
            // to the owning peer.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return true;
            int count;
            // The server-wide count is read by the ZDO's prefab hash and blocks once it reaches
            // the limit.
            if (total > 0 && AnimalCounts.TryGet(zdo.GetPrefab(), out count) && count >= total) return false;
            if (near > 0)
            {
                // The Procreation's own offspring prefab is also counted, since it can differ from
                // the definition's Young.
                string youngA = p.m_offspring != null ? Utils.GetPrefabName(p.m_offspring) : null;
                if (CountNear(p.transform.position, d.LimitRange.Value, d.Prefab, d.Young, youngA) >= near) return false;
            }
            return true;
        }

        // Tamed copies of this creature's kinds within range, the parents included.
        private static int CountNear(Vector3 center, float range, string adult, string young1, string young2)
        {
            // Distances are compared squared to avoid a square root: a range of 10 compares
            // against 100.
            float max = range * range;
            int n = 0;
            System.Collections.Generic.List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null) continue;
                if ((c.transform.position - center).sqrMagnitude > max) continue;
                if (!c.IsTamed()) continue;
                string p = Utils.GetPrefabName(c.gameObject);
                if (p == adult || (young1 != null && p == young1) || (young2 != null && p == young2)) n++;
            }
            return n;
        }

        // Handler registered on a chest-tameable creature, so a player who is not
        // the owner can hand it a food. Only the owner acts, and only for one of
        // the creature's foods.
        private static void OnHandFeed(AnimalState st, string prefab)
        {
            // Peers that are not the owner ignore the message. A null prefab becomes an empty
            // string, which never matches a food key.
            if (st == null || st.Tame == null || st.NView == null || !st.NView.IsOwner()) return;
            string food = prefab ?? "";
            if (!st.FoodDrop.ContainsKey(food)) return;
            Eat(st);
        }

        // Feed a chest-tameable creature one of its foods from the local player's
        // hand. Returns true when the interaction was handled; false hands control
        // back to the vanilla Tameable. A creature that is not hungry refuses.
        internal static bool HandFeed(Tameable t, Humanoid user, ItemDrop.ItemData item)
        {
            AnimalState st = Get(t);
            if (st == null || !ChestTames(st)) return false;
            // Only the local player's interaction is handled. Any other user falls back to
            // vanilla.
            if (user == null || user != Player.m_localPlayer) return false;
            string food = FoodPrefab(st, item);
            if (food == null) return false;
            string who = GameAccess.Localize(t.GetComponent<Character>() != null ? t.GetComponent<Character>().m_name : t.name);
            // A creature that is not hungry reports itself handled, so the item stays in the
            // inventory and vanilla does not run.
            if (!IsHungry(st)) { user.Message(MessageHud.MessageType.Center, Translation.T("an_not_hungry", who)); return true; }
            // When the item cannot be removed, the call still counts as handled and nothing is
            // fed.
            if (!user.GetInventory().RemoveOneItem(item)) return true;
            // The owner eats at once. Any other peer sends the food prefab to the owner, and the
            // message below is shown without waiting for the outcome.
            if (st.NView.IsOwner()) Eat(st); else st.NView.InvokeRPC(RpcFeed, food);
            user.Message(MessageHud.MessageType.Center, Translation.T("an_fed", who));
            return true;
        }

        internal static string ReportLine()
        {
            // One status line: tracked creatures, successful feedings, checks that found no food,
            // and the counts summary.
            return "animals: " + All.Count + " known, fed " + _fed + " times, " + _noFood + " checks without food; " + AnimalCounts.Describe();
        }
    }
}

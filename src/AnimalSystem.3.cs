using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Tamed and tameable animals.
    //
    //  * feeding: when an animal's fed time runs out, or a little before for tamed ones,
    //    it takes one food item from a container within range and eats it.
    //  * speeds: taming, feeding, growth and egg times are scaled per creature.
    //  * extra creatures: configured creatures get a Tameable and, if allowed, a
    //    Procreation of their own; those without a MonsterAI are tamed from containers,
    //    from food on the ground or by hand.
    //  * breeding limits: a server-wide count and a count within range are checked
    //    before a creature may breed.
    internal static class AnimalSystem
    {
        private const float CheckEvery = 120f;
        private const float PassEvery = 5f;
        private const int MaxPerPass = 6;
        private const float FeedBefore = 240f;

        private static readonly List<AnimalState> All = new List<AnimalState>(64);
        private static readonly Dictionary<int, AnimalState> ById = new Dictionary<int, AnimalState>();
        private static readonly List<Container> Buffer = new List<Container>(32);
        private static readonly List<GrowState> Growing = new List<GrowState>(64);
        private static readonly Dictionary<string, float> EggTimes = new Dictionary<string, float>();

        private static bool _applyPending;
        private static float _nextPass;
        private static int _cursor;
        private static long _fed;
        private static long _noFood;

        private static readonly MethodInfo ResetFeeding = AccessTools.Method(typeof(Tameable), "ResetFeedingTimer");
        private static readonly MethodInfo DecreaseTime = AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime", new Type[] { typeof(float) });
        private static readonly MethodInfo RemainingTime = AccessTools.Method(typeof(Tameable), "GetRemainingTime");
        private static readonly Collider[] ItemHits = new Collider[32];
        private static int _itemMask = -1;
        internal const string RpcFeed = "Cynotix.UQ.AnFeed";

        internal static void Initialize()
        {
            // re-apply whenever the settings change
            Cfg.Changed += OnCfgChanged;
        }

        internal static int Count { get { return All.Count; } }

        internal static AnimalState Get(Tameable t)
        {
            if (t != null)
            {
                AnimalState a;
                if (ById.TryGetValue(t.GetInstanceID(), out a))
                    return a;
            }
            return null;
        }

        internal static void Register(Tameable t)
        {
            if (t == null)
                return;
            int id = t.GetInstanceID();
            if (ById.ContainsKey(id))
                return;

            ZNetView nv = t.GetComponent<ZNetView>();
            if (nv == null)
                return;

            AnimalState st = new AnimalState();
            st.Id = id;
            st.Tame = t;
            st.NView = nv;
            st.AI = t.GetComponent<MonsterAI>();
            st.Breeding = t.GetComponent<Procreation>();
            st.Def = Cfg.AnimalFor(Utils.GetPrefabName(t.gameObject));
            // A creature with no configuration is never stored. A later call to Register, for
            // example after a settings change, can still pick it up.
            if (st.Def == null)
                return;

            FillFood(st);
            if (st.Breeding != null)
            {
                // The vanilla values are captured once, at registration. Every later apply scales
                // from them rather than from the current fields, so applying again never
                // compounds.
                st.VanillaMaxCreatures = st.Breeding.m_maxCreatures;
                st.VanillaPregnancy = st.Breeding.m_pregnancyDuration;
            }
            st.VanillaTame = t.m_tamingTime;
            st.VanillaFed = t.m_fedDuration;

            // An extra creature without a MonsterAI is fed by hand; the food reaches the
            // owner's client over RPC, since only the owner may change its feeding timer.
            if (st.AI == null && st.Def.Extra && st.Def.NoAI && nv.IsValid())
            {
                try
                {
                    // The state is copied to a local so the handler is bound to this animal's
                    // state.
                    AnimalState captured = st;
                    // Any earlier handler under the same name is removed first, so registering
                    // again does not leave two of them.
                    nv.Unregister(RpcFeed);
                    nv.Register<string>(RpcFeed, delegate(long sender, string prefab)
                    {
                        OnHandFeed(captured, prefab);
                    });
                }
                catch (Exception e)
                {
                    Plugin.Warn("Animal feeding message could not be registered: " + e.Message);
                }
            }

            // The first check comes at a random time between 5 and CheckEvery seconds, so animals
            // registered together are not all fed in the same pass.
            st.Next = Time.time + UnityEngine.Random.Range(5f, CheckEvery);
            ById[id] = st;
            All.Add(st);
            ApplyBreeding(st);
            ApplyTameSpeeds(st);
        }

        // 100 % is the default; the inverse turns a higher speed into a shorter time.
        private static float Scale(IntSetting s, bool inverse)
        {
            // The speed is clamped to 1..500 percent. At 200 % the inverse factor is 0.5, so a
            // taming time of 1800 becomes 900. The plain factor is 2, so a fed time of 600 becomes
            // 1200.
            int v = s != null ? Mathf.Clamp(s.Value, 1, 500) : 100;
            return inverse ? 100f / v : v / 100f;
        }

        // Set the animal's own taming and feeding times from the vanilla ones.
        private static void ApplyTameSpeeds(AnimalState st)
        {
            Tameable t = st.Tame;
            if (t == null)
                return;
            bool on = st.Def.Active;
            if (st.VanillaTame > 0f)
                t.m_tamingTime = on ? st.VanillaTame * Scale(st.Def.TameSpeed, true) : st.VanillaTame;
            if (st.VanillaFed > 0f)
                t.m_fedDuration = on ? st.VanillaFed * Scale(st.Def.FoodSpeed, false) : st.VanillaFed;
        }

        internal static void RegisterGrowth(Component c, bool egg)
        {
            if (c == null)
                return;
            AnimalDef d = null;
            float vanilla;
            if (egg)
            {
                EggGrow g = (EggGrow)c;
                vanilla = g.m_growTime;
                if (g.m_grownPrefab == null)
                    return;
                string grown = g.m_grownPrefab.name;
                string grownAdult = AdultOf(g.m_grownPrefab);
                for (int i = 0; i < Cfg.Animals.Count && d == null; i++)
                {
                    AnimalDef cand = Cfg.Animals[i];
                    if (cand.EggSpeed != null && (cand.Prefab == grown || cand.Prefab == grownAdult || (cand.Young != null && cand.Young == grown)))
                        d = cand;
                }
            }
            else
            {
                Growup g = (Growup)c;
                vanilla = g.m_growTime;
                string me = Utils.GetPrefabName(c.gameObject);
                string grown = g.m_grownPrefab != null ? g.m_grownPrefab.name : null;
                for (int i = 0; i < Cfg.Animals.Count && d == null; i++)
                {
                    AnimalDef cand = Cfg.Animals[i];
                    if (cand.GrowSpeed != null && ((grown != null && cand.Prefab == grown) || (cand.Young != null && cand.Young == me)))
                        d = cand;
                }
            }
            if (d == null || vanilla <= 0f)
                return;
            GrowState gs = new GrowState();
            gs.C = c;
            gs.Def = d;
            gs.Vanilla = vanilla;
            gs.Egg = egg;
            Growing.Add(gs);
            ApplyGrowth(gs);
        }

        // The adult a young prefab grows into, or null if it does not grow up.
        private static string AdultOf(GameObject young)
        {
            Growup g = young != null ? young.GetComponent<Growup>() : null;
            return g != null && g.m_grownPrefab != null ? g.m_grownPrefab.name : null;
        }

        private static void ApplyGrowth(GrowState gs)
        {
            IntSetting s = gs.Egg ? gs.Def.EggSpeed : gs.Def.GrowSpeed;
            float t = gs.Def.Active ? gs.Vanilla * Scale(s, true) : gs.Vanilla;
            if (gs.Egg)
                ((EggGrow)gs.C).m_growTime = t;
            else
                ((Growup)gs.C).m_growTime = t;
        }

        // The prefab's own time: 0 growing up, 1 egg, 2 taming, otherwise feeding.
        // Growth and egg times are cached, since finding them means a scene lookup.
        internal static float VanillaTime(AnimalDef d, int kind)
        {
            try
            {
                ZNetScene s = ZNetScene.instance;
                if (s == null || d == null)
                    return 0f;
                if (kind == 0)
                {
                    float v;
                    // The young's growth time is stored under "y" plus the Id, which keeps it
                    // apart from the egg time stored under the bare Id in the same dictionary. A
                    // result of 0 is cached too, so the scene is not searched again.
                    if (EggTimes.TryGetValue("y" + d.Id, out v))
                        return v;

                    // the configured young prefab, if its Growup grows into the adult
                    float t = 0f;
                    GameObject o = d.Young != null ? s.GetPrefab(d.Young) : null;
                    Growup g = o != null ? o.GetComponent<Growup>() : null;
                    if (g != null && g.m_grownPrefab != null && g.m_grownPrefab.name == d.Prefab)
                        t = g.m_growTime;
                    // If the configured young does not grow into this adult, the first prefab in
                    // the scene whose Growup does is used instead.
                    if (t <= 0f && s.m_prefabs != null)
                        for (int i = 0; i < s.m_prefabs.Count && t <= 0f; i++)
                        {
                            GameObject x = s.m_prefabs[i];
                            Growup y = x != null ? x.GetComponent<Growup>() : null;
                            if (y != null && y.m_grownPrefab != null && y.m_grownPrefab.name == d.Prefab)
                                t = y.m_growTime;
                        }
                    EggTimes["y" + d.Id] = t;
                    return t;
                }
                if (kind == 1)
                {
                    float v;
                    if (EggTimes.TryGetValue(d.Id, out v))
                        return v;

                    // the first egg that hatches into the creature, its young or its young's adult
                    float t = 0f;
                    if (s.m_prefabs != null)
                        for (int i = 0; i < s.m_prefabs.Count && t <= 0f; i++)
                        {
                            GameObject x = s.m_prefabs[i];
                            EggGrow y = x != null ? x.GetComponent<EggGrow>() : null;
                            if (y == null || y.m_grownPrefab == null)
                                continue;
                            string gp = y.m_grownPrefab.name;
                            if (gp == d.Prefab || (d.Young != null && gp == d.Young) || AdultOf(y.m_grownPrefab) == d.Prefab)
                                t = y.m_growTime;
                        }
                    EggTimes[d.Id] = t;
                    return t;
                }

                GameObject cp = s.GetPrefab(d.Prefab);
                Tameable ct = cp != null ? cp.GetComponent<Tameable>() : null;
                // A creature without a Tameable of its own reports the same times the mod gives to
                // a Tameable it adds: 1800 for taming and 600 for feeding.
                if (ct == null) return kind == 2 ? 1800f : 600f;
                return kind == 2 ? ct.m_tamingTime : ct.m_fedDuration;
            }
            catch
            {
                return 0f;
            }
        }

        // The animal's food: the MonsterAI's consume list, or the configured Foods for a
        // creature without AI. The item prefab is remembered so the food can be returned
        // if the animal ends up not eating.
        private static void FillFood(AnimalState st)
        {
            st.Food.Clear();
            st.FoodDrop.Clear();
            IEnumerable<ItemDrop> items = null;
            if (st.AI != null)
                items = st.AI.m_consumeItems;
            else if (st.Def != null && st.Def.NoAI)
                items = ParseFoods(st.Def);
            if (items == null)
                return;
            foreach (ItemDrop d in items)
            {
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null)
                    continue;
                string p = d.gameObject.name;
                st.Food[d.m_itemData.m_shared.m_name] = p;
                st.FoodDrop[p] = d;
            }
        }

        /// <summary>
        /// The last entry is moved into the freed slot, so removal is constant-time but does not
        /// keep the order. Callers go backwards through the list, or do not advance their cursor,
        /// so that no entry is skipped.
        /// </summary>
        private static void Remove(int index)
        {
            AnimalState st = All[index];
            ById.Remove(st.Id);
            int last = All.Count - 1;
            All[index] = All[last];
            All.RemoveAt(last);
        }

        private static void ApplyBreeding(AnimalState st)
        {
            Procreation p = st.Breeding;
            if (p == null)
                return;
            bool on = st.Def.Active;

            // Without limits of its own the vanilla crowd count is only raised; with limits
            // configured, AllowBreeding takes over and the vanilla count is lifted out of reach.
            bool anyLimit = (st.Def.MaxServer == null || st.Def.MaxServer.Value == 0)
                         && (st.Def.MaxRange == null || st.Def.MaxRange.Value == 0);
            // When crowding is off and no limits are set, the crowd count is raised to at least
            // 50. A vanilla count of 4 becomes 50; a vanilla count of 80 stays 80.
            int huge = Math.Max(st.VanillaMaxCreatures, 50);
            p.m_maxCreatures = on && st.Def.NoCrowd.Value
                ? (anyLimit ? huge : 1000000) : st.VanillaMaxCreatures;
            p.m_pregnancyDuration = on && st.Def.SkipPregnancy.Value ? 0f : st.VanillaPregnancy;
        }

        // The configured food items of a creature: up to three distinct ones.
        internal static List<ItemDrop> ParseFoods(AnimalDef d)
        {
            List<ItemDrop> r = new List<ItemDrop>(3);
            if (d == null || d.Foods == null || ObjectDB.instance == null)
                return r;
            List<string> names = Cfg.ExtraNames(d.Foods.Value);
            for (int i = 0; i < names.Count && r.Count < 3; i++)
            {
                GameObject it = ObjectDB.instance.GetItemPrefab(names[i]);
                ItemDrop id = it != null ? it.GetComponent<ItemDrop>() : null;
                if (id != null && !r.Contains(id))
                    r.Add(id);
            }
            return r;
        }

        // Apply the extra-creature settings to one creature's prefab and every copy that is
        // already in the world: MonsterAI food, Tameable and Procreation. Copies spawned
        // later are made from the prefab, so they come out right as well.
        internal static void ApplyPrefab(AnimalDef d)
        {
            if (d == null || !d.Extra)
                return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ObjectDB.instance == null)
            {
                // Until the scene and the item database exist nothing can be prepared. Sweep
                // notices the pending flag and runs SyncExtra again once both are loaded.
                _applyPending = true;
                return;
            }
            GameObject prefab = scene.GetPrefab(d.Prefab);
            if (prefab == null)
                return;
            try
            {
                MonsterAI ai = prefab.GetComponent<MonsterAI>();
                if (ai == null && !d.NoAI)
                    return;

                // The vanilla consume settings are captured only the first time. Later applies
                // then restore what the game had, not values the mod already wrote.
                if (ai != null && !d.Captured)
                {
                    // the vanilla values, kept so they can be put back
                    d.OrigConsume = ai.m_consumeItems != null ? new List<ItemDrop>(ai.m_consumeItems) : null;
                    d.OrigConsumeRange = ai.m_consumeRange;
                    d.OrigSearchRange = ai.m_consumeSearchRange;
                    d.OrigSearchInterval = ai.m_consumeSearchInterval;
                    d.Captured = true;
                }
                List<ItemDrop> foods = ParseFoods(d);
                // A native creature is fed whenever it is active. An extra creature is fed only
                // when taming is allowed and at least one configured food exists.
                bool feed = d.Active && (d.Native || (d.AllowTame != null && d.AllowTame.Value && foods.Count > 0));

                Tameable tm = prefab.GetComponent<Tameable>();
                if (tm == null && feed && !d.Native)
                {
                    tm = prefab.AddComponent<Tameable>();
                    tm.m_fedDuration = 600f;
                    tm.m_tamingTime = 1800f;
                    d.AddedTameable = true;
                }
                // creatures spawned before the prefab got its Tameable need one of their own
                if (tm != null && feed && !d.Native)
                    foreach (Character ch in Character.GetAllCharacters())
                        if (ch != null && ch.GetComponent<Tameable>() == null
                            && Utils.GetPrefabName(ch.gameObject) == d.Prefab)
                        {
                            ZNetView zn = ch.GetComponent<ZNetView>();
                            if (zn != null && zn.IsValid())
                            {
                                Tameable nt = ch.gameObject.AddComponent<Tameable>();
                                nt.m_fedDuration = tm.m_fedDuration;
                                nt.m_tamingTime = tm.m_tamingTime;
                            }
                        }

                if (ai != null && useFoodsLoaded(feed, foods))
                    foreach (Character ch in Character.GetAllCharacters())
                        if (ch != null && Utils.GetPrefabName(ch.gameObject) == d.Prefab)
                        {
                            MonsterAI live = ch.GetComponent<MonsterAI>();
                            if (live != null)
                                live.m_consumeItems = new List<ItemDrop>(foods);
                        }

                bool foodOn = feed && foods.Count > 0;
                if (ai == null)
                {
                    // a NoAI creature gets its food through ChestTames
                }
                else if (foodOn)
                {
                    // A range, search range or interval of zero or less is replaced with a working
                    // default, so the creature can actually find its food.
                    ai.m_consumeItems = new List<ItemDrop>(foods);
                    if (ai.m_consumeRange <= 0f)
                        ai.m_consumeRange = 2f;
                    if (ai.m_consumeSearchRange <= 0f)
                        ai.m_consumeSearchRange = 5f;
                    if (ai.m_consumeSearchInterval <= 0f)
                        ai.m_consumeSearchInterval = 10f;
                }
                else if (d.AddedTameable)
                {
                    // the mod's Tameable is no longer fed: empty the consume list so the
                    // creature picks up no food
                    ai.m_consumeItems = new List<ItemDrop>();
                }
                else
                {
                    ai.m_consumeItems = d.OrigConsume != null ? new List<ItemDrop>(d.OrigConsume) : new List<ItemDrop>();
                    ai.m_consumeRange = d.OrigConsumeRange;
                    ai.m_consumeSearchRange = d.OrigSearchRange;
                    ai.m_consumeSearchInterval = d.OrigSearchInterval;
                }

                if (feed && !d.Native && d.AllowBreed != null && d.AllowBreed.Value && prefab.GetComponent<Procreation>() == null)
                {
                    Procreation p = prefab.AddComponent<Procreation>();
                    p.m_offspring = prefab;
                    p.m_pregnancyDuration = 300f;
                    d.AddedProcreation = true;
                    // A new Procreation means more creatures can breed, so the counts start over.
                    AnimalCounts.Reset();
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Creature " + d.Prefab + " could not be prepared: " + e.Message);
            }
        }

        private static void OnCfgChanged()
        {
            if (Cfg.SyncExtra())
            {
                // the extra creatures changed: recount and pick up newly tameable ones
                AnimalCounts.Reset();
                try
                {
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c != null)
                            Register(c.GetComponent<Tameable>());
                    }
                }
                catch (Exception e)
                {
                    Plugin.Warn("Animal list refresh failed: " + e.Message);
                }
            }
            ReapplyAll();
        }

        // Re-apply food, breeding, taming and growth settings to everything known,
        // dropping entries whose object is gone.
        private static void ReapplyAll()
        {
            for (int i = All.Count - 1; i >= 0; i--)
            {
                AnimalState st = All[i];
                if (st.Tame == null)
                {
                    Remove(i);
                    continue;
                }
                if (st.AI == null)
                    FillFood(st);
                ApplyBreeding(st);
                ApplyTameSpeeds(st);
            }
            for (int i = Growing.Count - 1; i >= 0; i--)
            {
                GrowState gs = Growing[i];
                if (gs.C == null)
                {
                    int last = Growing.Count - 1;
                    Growing[i] = Growing[last];
                    Growing.RemoveAt(last);
                    continue;
                }
                ApplyGrowth(gs);
            }
        }

        // Called regularly; feeds a few animals per pass.
        internal static void Sweep()
        {
            float now = Time.time;

            // prefabs that could not be prepared before the scene was loaded
            if (_applyPending && ObjectDB.instance != null && ZNetScene.instance != null)
            {
                _applyPending = false;
                Cfg.SyncExtra();
            }

            AnimalCounts.Step(now);
            if (now < _nextPass)
                return;
            _nextPass = now + PassEvery;

            // drop growth entries whose object is gone
            for (int i = Growing.Count - 1; i >= 0; i--)
            {
                if (Growing[i].C != null)
                    continue;
                int last = Growing.Count - 1;
                Growing[i] = Growing[last];
                Growing.RemoveAt(last);
            }
            if (All.Count == 0)
                return;

            bool anyFeed = false;
            for (int i = 0; !anyFeed && i < Cfg.Animals.Count; i++)
                if (Cfg.Animals[i].Active && Cfg.Animals[i].Feed.Value)
                    anyFeed = true;

            int n = All.Count;
            int done = 0;
            // Container events are held back while food is taken. The finally block turns them on
            // again even when a feeding throws.
            ContainerEvents.Suppress = true;
            try
            {
                // The loop runs at most once per animal counted at the start, and feeds at most
                // MaxPerPass animals. After Remove the last entry is moved into the cursor's slot,
                // so the cursor does not advance and that entry is looked at next.
                for (int k = 0; k < n && done < MaxPerPass; k++)
                {
                    if (All.Count == 0)
                        break;
                    if (_cursor >= All.Count)
                        _cursor = 0;
                    AnimalState st = All[_cursor];
                    if (st.Tame == null)
                    {
                        Remove(_cursor);
                        continue;
                    }
                    _cursor++;
                    // Animals that are inactive, have feeding off, or are not yet due are still
                    // passed over by the cursor, but they do not count toward MaxPerPass.
                    if (!anyFeed || !st.Def.Active || !st.Def.Feed.Value || st.Next > now)
                        continue;
                    done++;
                    float next = CheckEvery;
                    try
                    {
                        next = Feed(st, now);
                    }
                    catch (Exception e)
                    {
                        Plugin.Warn("Animal feeding skipped: " + e.Message);
                    }
                    // Up to 10 random seconds are added so that animals checked in the same pass
                    // drift apart instead of staying in step.
                    st.Next = now + next + UnityEngine.Random.value * 10f;
                }
            }
            finally
            {
                ContainerEvents.Suppress = false;
                Buffer.Clear();
            }
        }

        private static float Feed(AnimalState st, float now)
        {
            ZNetView nv = st.NView;
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
                return CheckEvery;
            if (ResetFeeding == null || st.Food.Count == 0)
                return CheckEvery;

            // The owner's client feeds the animal. A wild one is only fed when it is
            // tamed from containers.
            bool wild = !st.Tame.IsTamed();
            if (wild && !ChestTames(st))
                return CheckEvery;
            ZDO zdo = nv.GetZDO();
            if (zdo == null || ZNet.instance == null)
                return CheckEvery;

            // time since the last feeding, in the game's own clock
            long last = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            // The ZDO holds the last feeding as DateTime ticks. If the animal was never fed the
            // value is 0, which gives a very large elapsed time, so it counts as hungry at once.
            double elapsed = (ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds;
            float duration = st.Tame.m_fedDuration;

            if (wild)
            {
                // a wild creature is fed only once it is hungry again
                if (elapsed < duration)
                    return Mathf.Clamp((float)(duration - elapsed) + 2f, 5f, CheckEvery);
            }
            else if (elapsed < duration - Mathf.Min(FeedBefore, duration * 0.5f))
                return CheckEvery;

            ContainerRegistry.Query(st.Tame.transform.position, st.Def.FeedRange.Value, true, 0L, Buffer);
            // The flag is cleared right after each query, before any food is taken.
            ContainerRegistry.ClaimPending = false;
            string prefab;
            bool upgrade;
            ItemDrop drop;
            if (Buffer.Count == 0)
            {
                _noFood++;
                return CheckEvery;
            }
            // Exactly one item must be taken. Any other count counts as no food, and the next
            // check uses the registry's retry delay.
            if (ContainerTransfer.TakeAccepted(Buffer, st.Food, null, 1, out prefab, out upgrade) != 1)
            {
                _noFood++;
                return ContainerRegistry.RetryDelay(CheckEvery);
            }
            st.FoodDrop.TryGetValue(prefab, out drop);
            // Buffer still holds the containers found by the query, so ReturnOrDrop can put the
            // food back into them. This is why Buffer is only cleared in Sweep's finally block.
            bool fed = drop != null && Eat(st);
            if (!fed)
            {
                // the food was taken but the feeding timer did not change: put the food back
                if (drop != null)
                    ReturnOrDrop(st.Tame.transform.position, ContainerTransfer.Template(drop, upgrade), 1);
                return CheckEvery;
            }
            _fed++;
            // After a wild animal has eaten, the next check waits a full fed time plus 2 seconds,
            // capped at CheckEvery. A tamed animal simply waits CheckEvery.
            return wild ? Mathf.Clamp(duration + 2f, 5f, CheckEvery) : CheckEvery;
        }

        // whether live copies of a creature should get the configured food list
        private static bool useFoodsLoaded(bool tameOk, List<ItemDrop> foods)
        {
            return tameOk && foods != null && foods.Count > 0;
        }

        private static bool Eat(AnimalState st)
        {
            ZDO zdo = st.NView != null && st.NView.IsValid() ? st.NView.GetZDO() : null;
            if (zdo == null || ResetFeeding == null)
                return false;
            long before = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            try
            {
                ResetFeeding.Invoke(st.Tame, null);
                Transform t = st.Tame.transform;
                if (st.Tame.m_sootheEffect != null)
                    st.Tame.m_sootheEffect.Create(t.position, t.rotation, null, 1f, -1, ZDOID.None);
            }
            catch (Exception e)
            {
                Plugin.Warn("Animal could not eat: " + e.Message);
            }
            // Success only if the feeding timer actually changed; otherwise the food
            // would be spent without the animal having eaten.
            return zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) != before;
        }

        private static bool IsHungry(AnimalState st)
        {
            try
            {
                return st.Tame.IsHungry();
            }
            catch
            {
                return false;
            }
        }

        // The prefab for an item, or null if it is not one of the creature's food.
        internal static string FoodPrefab(AnimalState st, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return null;
            string p;
            return st.Food.TryGetValue(item.m_shared.m_name, out p) ? p : null;
        }

        // --- creatures without a MonsterAI, tamed from containers ---

        // Replaces Tameable's taming update for such creatures: a hungry one eats from the
        // ground, otherwise its taming time counts down until it is tamed. Runs on the
        // owner's client.
        internal static bool TamingStep(Tameable t)
        {
            AnimalState st = Get(t);
            if (st == null || !ChestTames(st))
                return true;
            try
            {
                ZNetView nv = st.NView;
                // A client that does not own the creature, or a creature that is already tamed,
                // gets no update at all.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || t.IsTamed())
                    return false;
                if (IsHungry(st))
                {
                    EatFromGround(st);
                    return false;
                }
                if (DecreaseTime != null)
                    DecreaseTime.Invoke(t, new object[] { 3f });
                // If the method cannot be found, the remaining time is taken as 1, so taming never
                // finishes here.
                float left = RemainingTime != null ? (float)RemainingTime.Invoke(t, null) : 1f;
                if (left <= 0f)
                    MakeTame(st);
                else if (t.m_sootheEffect != null)
                    t.m_sootheEffect.Create(t.transform.position, t.transform.rotation, null, 1f, -1, ZDOID.None);
            }
            catch (Exception e)
            {
                Plugin.Warn("Taming step failed: " + e.Message);
            }
            return false;
        }

        // Take one loose food item lying within reach, if there is one.
        private static void EatFromGround(AnimalState st)
        {
            if (_itemMask < 0)
                _itemMask = LayerMask.GetMask("item");

            // Items are searched for within 3 metres, and at most 32 of them are looked at.
            int n = Physics.OverlapSphereNonAlloc(st.Tame.transform.position, 3f, ItemHits, _itemMask);
            for (int i = 0; i < n; i++)
            {
                Collider col = ItemHits[i];
                ItemDrop it = col != null && col.attachedRigidbody != null ? col.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (it == null || FoodPrefab(st, it.m_itemData) == null)
                    continue;
                // If the item cannot give up one unit, the next item is tried.
                if (!it.RemoveOne())
                    continue;
                // Only one item is eaten per step, even if more food lies nearby.
                Eat(st);
                break;
            }
            // The shared array is cleared so that it holds no colliders between calls.
            for (int i = 0; i < n; i++)
                ItemHits[i] = null;
        }

        // Replaces a tame request for creatures tamed from containers: tames them at once.
        internal static bool TameCall(Tameable t)
        {
            AnimalState st = Get(t);
            if (st == null || !ChestTames(st))
                return true;
            try
            {
                if (!t.IsTamed())
                    MakeTame(st);
            }
            catch (Exception e)
            {
                Plugin.Warn("Taming failed: " + e.Message);
            }
            return false;
        }

        // Feeding by hand for creatures tamed from containers: the local player gives one
        // of the creature's food items from the inventory while it is hungry.
        internal static bool HandFeed(Tameable t, Humanoid user, ItemDrop.ItemData item)
        {
            AnimalState st = Get(t);
            // Only the local player's own use is handled. Returning false leaves every other use
            // to the game.
            if (st == null || !ChestTames(st) || user == null || user != Player.m_localPlayer)
                return false;
            string fp = FoodPrefab(st, item);
            if (fp == null)
                return false;
            string who = GameAccess.Localize(t.GetComponent<Character>() != null
                ? t.GetComponent<Character>().m_name : t.name);
            if (!IsHungry(st))
            {
                // when it is full the food is left alone
                user.Message(MessageHud.MessageType.Center, Translation.T("an_not_hungry", who));
                // true is returned even though nothing is eaten, so the game does not handle this
                // food use as well.
                return true;
            }
            // The item leaves the inventory before the animal eats. If another client owns the
            // animal, the food prefab is sent there by RPC.
            if (!user.GetInventory().RemoveOneItem(item))
                return true;
            if (st.NView.IsOwner())
                Eat(st);
            else
                st.NView.InvokeRPC(RpcFeed, fp);
            user.Message(MessageHud.MessageType.Center, Translation.T("an_fed", who));
            return true;
        }

        // Feeding sent to the creature's own client.
        private static void OnHandFeed(AnimalState st, string prefab)
        {
            if (st == null || st.Tame == null || st.NView == null || !st.NView.IsOwner())
                return;
            // Only a prefab that is one of the creature's foods is eaten. A null prefab is looked
            // up as "".
            if (!st.FoodDrop.ContainsKey(prefab ?? ""))
                return;
            Eat(st);
        }

        // Only extra creatures without a MonsterAI, and only while taming them is allowed.
        private static bool ChestTames(AnimalState st)
        {
            // If taming is switched off, container feeding, taming steps and hand feeding all stop
            // for these creatures.
            return st.AI == null && st.Def.Extra && st.Def.NoAI && st.Def.AllowTame != null && st.Def.AllowTame.Value;
        }

        private static void MakeTame(AnimalState st)
        {
            Tameable t = st.Tame;
            Character c = t.GetComponent<Character>();
            if (c == null)
                return;

            // The creature is marked tamed before the effect and message are shown, so a failure
            // in those does not undo the taming.
            c.SetTamed(true);
            try
            {
                if (t.m_tamedEffect != null)
                    t.m_tamedEffect.Create(t.transform.position, t.transform.rotation, null, 1f, -1, ZDOID.None);
                // tell the closest player, if any is near
                Player p = Player.GetClosestPlayer(t.transform.position, 30f);
                if (p != null)
                    p.Message(MessageHud.MessageType.Center, c.m_name + " $hud_tamedone");
            }
            catch
            {
            }
        }

        private static void ReturnOrDrop(Vector3 position, ItemDrop.ItemData template, int amount)
        {
            if (amount <= 0)
                return;
            // The food goes back into the containers first. Only what does not fit is dropped just
            // above the given position.
            int stored = ContainerTransfer.Store(Buffer, template, amount, false);
            int left = amount - stored;
            if (left <= 0)
                return;
            try
            {
                ItemDrop.DropItem(template, left, position + Vector3.up, Quaternion.identity);
            }
            catch (Exception e)
            {
                Plugin.Warn("Could not return animal food: " + e.Message);
            }
        }

        // --- breeding limits ---

        // Decides whether the creature may breed now.
        internal static bool AllowBreeding(Procreation p)
        {
            string prefab = Utils.GetPrefabName(p.gameObject);
            AnimalDef d = Cfg.AnimalFor(prefab);
            if (d == null)
            {
                // a creature that is not active: block only a Procreation the mod added
                AnimalDef x = Cfg.AnimalAny(prefab);
                // A creature the mod does not know at all may always breed.
                return x == null || !x.AddedProcreation;
            }
            // a Procreation the mod added breeds only while breeding and taming stay allowed
            if (d.AddedProcreation && ((d.AllowBreed != null && !d.AllowBreed.Value)
                    || (d.AllowTame != null && !d.AllowTame.Value)))
                return false;
            int maxServer = d.MaxServer.Value;
            int maxRange = d.MaxRange.Value;
            if (maxServer <= 0 && maxRange <= 0)
                return true;

            ZNetView nv = p.GetComponent<ZNetView>();
            // Only the owner applies the limits; on any other client breeding is not blocked.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
                // only the owner decides
                return true;
            ZDO zdo = nv.GetZDO();
            if (zdo == null)
                return true;

            if (maxServer > 0)
            {
                int count;
                // Before any count exists for the prefab, the server-wide limit does not block
                // breeding.
                if (AnimalCounts.TryGet(zdo.GetPrefab(), out count) && count >= maxServer)
                    return false;
            }

            if (maxRange > 0)
            {
                string young = p.m_offspring != null ? Utils.GetPrefabName(p.m_offspring) : null;
                // The adult, the configured young and the offspring prefab all count toward the
                // area limit, but only tamed ones.
                if (CountNear(p.transform.position, d.LimitRange.Value, d.Prefab, d.Young, young) >= maxRange)
                    return false;
            }
            return true;
        }

        private static int CountNear(Vector3 center, float range, string adult, string young1, string young2)
        {
            // Squared distances are compared, so no square root is taken.
            float r2 = range * range;
            int count = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || (c.transform.position - center).sqrMagnitude > r2 || !c.IsTamed())
                    continue;
                string p = Utils.GetPrefabName(c.gameObject);
                if (p == adult || (young1 != null && p == young1) || (young2 != null && p == young2))
                    count++;
            }
            return count;
        }

        internal static string ReportLine()
        {
            return "animals: " + All.Count + " known, fed " + _fed + " times, "
                + _noFood + " checks without food; " + AnimalCounts.Describe();
        }
    }
}

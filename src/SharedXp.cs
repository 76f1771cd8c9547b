/*
 * Shares part of the combat experience a player earns with nearby players. On the client, Hit
 * records when the local player last struck an enemy and Raised queues combat skill gains made
 * within a second of that; Tick sends the pooled amount to the server at most every half second.
 * The server's OnShare drops a sender's messages that come too soon after its last, then gives a
 * percentage to each present, non-away player in range, each limited by a per-receiver token
 * budget in Send. OnGain on each receiver raises the skill of its held combat weapon, with
 * _sharing set so that gain is not queued for sharing again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal static class SharedXp
    {
        internal const string RpcShare = "Cynotix.UQ.XpShare";
        internal const string RpcGain = "Cynotix.UQ.XpGain";

        // Client: the combat XP this player is about to earn, coalesced so one swing's hits become
        // one message, sent at most every half second.
        private static float _pending;
        private static float _sendAt;
        private static bool _sharing;   // true while RaiseSkill is applying somebody else's XP

        internal static bool On { get { return Cfg.XpShare != null && Cfg.XpShare.Value; } }

        /// <summary>
        /// Only the combat skills listed here are shared, both when queueing and when receiving.
        /// </summary>
        internal static bool IsCombat(Skills.SkillType s)
        {
            switch (s)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Bows:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Crossbows:
                    return true;
                default:
                    return false;
            }
        }

        // A hit on a player, a tamed creature or a corpse does not count.
        internal static void Hit(Character target, HitData hit)
        {
            Player me = Player.m_localPlayer;
            if (me == null || target == null || hit == null || hit.m_attacker != me.GetZDOID()) return;
            if (target.IsPlayer() || target.IsTamed() || target.IsDead()) return;
            // Raised compares against this time, so only gains within a second of a hit on an
            // enemy count.
            _lastEnemyHit = Time.time;
        }

        // Only combat skill gains within a second of hitting an enemy are shared; each gain is capped
        // at 5 and the pending total at 10.
        internal static void Raised(Skills skills, Skills.SkillType type, float factor)
        {
            // _sharing skips gains that OnGain is applying, so received experience is never sent
            // on again.
            if (_sharing || !On || factor <= 0f || !IsCombat(type) || Time.time - _lastEnemyHit > 1f) return;
            Player me = Player.m_localPlayer;
            // Only the local player's own Skills, and nothing while the code window is open.
            if (me == null || !ReferenceEquals(skills, me.GetSkills()) || AntiAfk.Challenge) return;
            float rule = SkillRules.On ? SkillRules.GainFactor(type) : 1f;
            // Divided by the rule's factor when it is positive: a factor of 2 under a rule of 2
            // queues 1.
            if (rule > 0f) factor /= rule;
            // Pending 8 plus a gain of 7: the gain is capped at 5, and 13 is capped at 10.
            _pending = Mathf.Min(_pending + Mathf.Min(factor, 5f), 10f);
        }

        internal static void Tick()
        {
            if (_pending <= 0f) return;
            float now = Time.time;
            // At most one message every 0.5 s; gains in between pile into _pending.
            if (now < _sendAt) return;
            _sendAt = now + 0.5f;
            float amount = _pending;
            // Pending is cleared before the On check, so gains queued while the feature is off are
            // dropped, not sent later.
            _pending = 0f;
            if (!On) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(amount);
            ServerAuth.ToServer(RpcShare, pkg, OnShare);
        }

        // Server: hands a share of the gain to every present, non-away player within range of the sender.
        internal static void OnShare(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || !On || pkg == null) return;
                // NaN and non-positive amounts are ignored, and the rest capped at 10, whatever
                // the client sent.
                float amount = pkg.ReadSingle();
                if (float.IsNaN(amount) || amount <= 0f) return;
                amount = Mathf.Min(amount, 10f);
                float now = Time.unscaledTime;
                float last;
                // A sender heard from less than 0.4 s ago is ignored.
                if (LastFrom.TryGetValue(sender, out last) && now - last < 0.4f) return;
                // The table is emptied past 256 senders so it stays bounded.
                if (LastFrom.Count > 256) LastFrom.Clear();
                LastFrom[sender] = now;
                Vector3 source;
                long uid;
                if (!ServerAuth.Sender(sender, out source, out uid)) return;

                // Percent is clamped to 1–100 (default 25) and range to 5–100 m (default 30).
                float pct = Mathf.Clamp(Cfg.XpSharePercent != null ? Cfg.XpSharePercent.Value : 25, 1, 100) / 100f;
                float range = Mathf.Clamp(Cfg.XpShareRange != null ? Cfg.XpShareRange.Value : 30, 5, 100);
                float rangeSq = range * range;
                // An amount of 4 at 25 % gives each receiver up to 1.
                float give = amount * pct;
                List<ZNetPeer> peers = net.GetPeers();
                for (int i = 0; i < peers.Count; i++)
                {
                    ZNetPeer peer = peers[i];
                    // The sender and peers with uid 0 never receive.
                    if (peer == null || peer.m_uid == sender || peer.m_uid == 0L) continue;
                    // Peers are judged by their reference position; a missing or flagged character
                    // ZDO excludes them.
                    if ((peer.m_refPos - source).sqrMagnitude > rangeSq || AwayOrGone(peer.m_characterID)) continue;
                    Send(peer.m_uid, give, pct, now);
                }
                Player host = Player.m_localPlayer;
                long hostUid = ZNet.GetUID();
                // The host's own player is checked on its own, against its transform position.
                if (host != null && hostUid != sender)
                {
                    if ((host.transform.position - source).sqrMagnitude <= rangeSq && !AwayOrGone(host.GetZDOID()))
                        Send(hostUid, give, pct, now);
                }
            }
            catch (Exception e) { Plugin.Warn("Shared experience: " + e.Message); }
        }

        private static bool AwayOrGone(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // A missing ZDO counts as gone.
            return zdo == null || AntiAfk.IsAway(zdo);
        }

        private static void Send(long to, float give, float pct, float now)
        {
            Budget budget;
            // Token bucket per receiver: refills at twice the percentage per second and holds at
            // most twice that. At 25 %: 0.5 per second, capped at 1.
            float rate = pct * 2f;
            // A receiver not seen before starts with a full bucket.
            if (!Budgets.TryGetValue(to, out budget)) budget = new Budget { Tokens = rate * 2f, At = now };
            budget.Tokens = Mathf.Min(rate * 2f, budget.Tokens + (now - budget.At) * rate);
            budget.At = now;
            // Giving 1 with a full bucket of 1 sends 1; half a second later the bucket holds 0.25,
            // so only 0.25 goes.
            float sent = Mathf.Min(give, budget.Tokens);
            // Budget is a struct, so the changed copy must be stored back. The table is emptied
            // past 256 receivers before storing.
            budget.Tokens -= sent; if (Budgets.Count > 256) Budgets.Clear(); Budgets[to] = budget;
            // Amounts below 0.001 are not sent.
            if (sent < 0.001f) return;
            ZPackage pkg = new ZPackage(); pkg.Write(sent);
            ServerAuth.Reply(to, RpcGain, pkg, OnGain);
        }

        // Client: the shared gain goes to the skill of the weapon in hand, if it is a combat skill.
        internal static void OnGain(long sender, ZPackage pkg)
        {
            try
            {
                // Only messages the server sent are accepted.
                if (!ServerAuth.FromServer(sender) || !On || pkg == null) return;
                float amount = pkg.ReadSingle();
                if (float.IsNaN(amount) || amount <= 0f) return;
                amount = Mathf.Min(amount, 10f);
                Player me = Player.m_localPlayer;
                // Dead players and players with the code window open gain nothing.
                if (me == null || me.IsDead() || AntiAfk.Challenge) return;
                ItemDrop.ItemData weapon = me.GetCurrentWeapon();
                if (weapon == null || weapon.m_shared == null || !IsCombat(weapon.m_shared.m_skillType)) return;
                // Reset in finally, so an exception in RaiseSkill cannot leave sharing blocked.
                _sharing = true;
                try { me.RaiseSkill(weapon.m_shared.m_skillType, amount); }
                finally { _sharing = false; }
            }
            catch (Exception e) { Plugin.Warn("Shared experience: " + e.Message); }
        }

        private static float _lastEnemyHit = -99f;     // Time.time of the last enemy hit this client dealt
        /// <summary>
        /// Server: last message time per sender, for the 0.4 s limit.
        /// </summary>
        private static readonly Dictionary<long, float> LastFrom = new Dictionary<long, float>();
        /// <summary>
        /// Server: the token budget per receiving uid.
        /// </summary>
        private static readonly Dictionary<long, Budget> Budgets = new Dictionary<long, Budget>();

        private struct Budget
        {
            /// <summary>
            /// Tokens available to send; At is the unscaled time of the last refill.
            /// </summary>
            internal float Tokens;
            internal float At;
        }
    }
}

/*
 * Replaces the game's check that everyone is in bed with a timed vote. Once enough players lie
 * down, the server opens a round and counts sleepers as yes. Awake players approve or refuse, and
 * the bed check reports true when the approval share is reached. The server runs ServerCheck
 * through a prefix on Game.EverybodyIsTryingToSleep, sends state to all peers over StateRpc and
 * takes answers on AnswerRpc. Clients mirror the latest state, read Y or N in ClientTick and draw
 * the panel in Draw; on a listen host the mirror and answers are written directly.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class SleepVote
    {
        internal const string AnswerRpc = "Cynotix.UQ.RestAnswer";
        internal const string StateRpc = "Cynotix.UQ.RestState";
        /// <summary>
        /// Members are connected players with a character, and Sleeping holds the members whose
        /// character is in bed. Both are rebuilt on every evaluation.
        /// </summary>
        private static readonly HashSet<long>
            Members = new HashSet<long>(), Sleeping = new HashSet<long>();
        /// <summary>
        /// Explicit answers from awake members for the current round, keyed by UID.
        /// </summary>
        private static readonly Dictionary<long, bool>
            Answers = new Dictionary<long, bool>();
        private static readonly List<long>
            StaleAnswers = new List<long>(16);
        private static bool _running;
        private static int _round, _population, _yes, _no, _sleepers;
        private static float _started, _nextVote, _nextCheck, _nextBroadcast;
        /// <summary>
        /// Client-side mirror of the last state received, plus whether this client has already
        /// answered this round.
        /// </summary>
        private static bool _clientOpen, _answered;
        private static int _clientRound, _clientPlayers, _clientYes, _clientNo;
        private static int _clientSleepers, _clientSeconds;
        private static float _clientUpdated;
        private static float _voteScale = -1f;
        private static readonly GUIContent Measure = new GUIContent();
        private static GUIStyle _title, _detail;

        /// <summary>
        /// Integer ceiling of total times percent over 100, at least 1. Five players at 60% give
        /// (300 + 99) / 100 = 3, and three players at 50% give 2.
        /// </summary>
        private static int Required(int total, int percent)
        {
            return Mathf.Max(1, (total * Mathf.Clamp(percent, 1, 100) + 99) / 100);
        }

        internal static bool ServerCheck(ref bool result)
        {
            // When the vote is off or this is not the server, any round is closed and true lets
            // the game's own check run.
            if (!(Cfg.RestVote != null && Cfg.RestVote.Value &&
                  ZNet.instance != null) || !ZNet.instance.IsServer())
            {
                Close(false);
                return true;
            }
            // From here the original check is skipped and the result defaults to false, so no one
            // sleeps unless a vote passes.
            result = false;
            float now = Time.realtimeSinceStartup;
            // Evaluation is throttled to every 0.5 s of real time. OnAnswer resets _nextCheck so a
            // new answer is counted at once.
            if (now < _nextCheck)
                return false;
            _nextCheck = now + 0.5f;
            RefreshPopulation();
            if (Members.Count == 0 || Sleeping.Count == 0)
            {
                Close(true);
                return false;
            }
            if (!_running)
            {
                // A round opens only after the 15 s cooldown set by Close, and only when enough
                // members are in bed to meet the start percentage.
                if (now < _nextVote || Sleeping.Count <
                    Required(Members.Count, Cfg.RestStartPercent.Value))
                    return false;
                _running = true;
                _started = now;
                // The round number wraps to 1 instead of overflowing, so clients, which reject
                // round 0 or below, keep accepting it.
                _round = _round == int.MaxValue ? 1 : _round + 1;
                Answers.Clear();
            }
            else if (Sleeping.Count < Required(Members.Count,
                     Cfg.RestStartPercent.Value))
            {
                // A running round ends as soon as sleepers fall below the start threshold.
                Close(true);
                return false;
            }
            // Answers from players who left or have since gone to bed are dropped, because
            // sleepers are already counted as yes below.
            StaleAnswers.Clear();
            foreach (long uid in Answers.Keys)
                if (!Members.Contains(uid) || Sleeping.Contains(uid))
                    StaleAnswers.Add(uid);
            for (int i = 0; i < StaleAnswers.Count; i++)
                Answers.Remove(StaleAnswers[i]);
            _population = Members.Count;
            _sleepers = Sleeping.Count;
            // Each sleeper is an implicit yes. For example, 5 members, 2 in bed and 1 approval
            // give yes = 3, which meets a 60% requirement of 3.
            _yes = Sleeping.Count;
            _no = 0;
            foreach (KeyValuePair<long, bool> answer in Answers)
            {
                if (answer.Value) _yes++; else _no++;
            }
            int needed = Required(_population, Cfg.RestApprovePercent.Value);
            if (_yes >= needed)
            {
                Broadcast(false);
                Close(false);
                result = true;
                return false;
            }
            // The round fails once refusals make the target unreachable, or when the time runs
            // out. With 5 members and 3 needed, a third no closes it.
            if (_no > _population - needed ||
                now >= _started + Cfg.RestVoteSeconds.Value)
            {
                Close(true);
                return false;
            }
            // While open, state goes out once a second, well inside the 4 s limit after which Draw
            // hides the panel.
            if (now >= _nextBroadcast)
            {
                _nextBroadcast = now + 1f;
                Broadcast(true);
            }
            return false;
        }

        private static void RefreshPopulation()
        {
            Members.Clear();
            Sleeping.Clear();
            ZNet net = ZNet.instance;
            if (net == null)
                return;
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer != null && peer.m_uid != 0L &&
                    peer.m_characterID != ZDOID.None)
                    Members.Add(peer.m_uid);
            // On a non-dedicated host with a player, the host's own UID joins the members.
            if (Player.m_localPlayer != null && !net.IsDedicated())
                Members.Add(ZNet.GetUID());
            // Characters are matched to members by the user ID in the character ZDO's id, and
            // count as sleeping when their in-bed flag is set.
            List<ZDO> characters = net.GetAllCharacterZDOS();
            if (characters != null)
                foreach (ZDO zdo in characters)
                    if (zdo != null && Members.Contains(zdo.m_uid.UserID) &&
                        zdo.GetBool(ZDOVars.s_inBed))
                        Sleeping.Add(zdo.m_uid.UserID);
        }

        private static void Close(bool announce)
        {
            // Only a round that was running announces its closing and starts the 15 s cooldown
            // before another can open.
            if (_running)
                Broadcast(false);
            if (_running)
                _nextVote = Time.realtimeSinceStartup + 15f;
            _running = false;
            Answers.Clear();
            // On a listen host the local panel is closed here too, since OnState ignores state
            // arriving on the server.
            if (ZNet.instance != null && ZNet.instance.IsServer() &&
                Player.m_localPlayer != null)
                _clientOpen = false;
        }

        private static void Broadcast(bool open)
        {
            if (ZRoutedRpc.instance == null)
                return;
            // Field order must match the reads in OnState: open flag, round, players, sleepers,
            // yes, no, seconds left.
            ZPackage pkg = new ZPackage();
            pkg.Write(open);
            pkg.Write(_round);
            pkg.Write(_population);
            pkg.Write(_sleepers);
            pkg.Write(_yes);
            pkg.Write(_no);
            // Seconds left are rounded up and never go below zero; a closed state sends 0.
            pkg.Write(open
                ? Mathf.CeilToInt(Mathf.Max(0f,
                    _started + Cfg.RestVoteSeconds.Value -
                    Time.realtimeSinceStartup))
                : 0);
            // Target 0 routes the package to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, StateRpc, pkg);
            // The host's own mirror gets the same values directly.
            if (Player.m_localPlayer != null && ZNet.instance.IsServer())
                ApplyClientState(open, _round, _population, _sleepers, _yes,
                    _no, open ? Mathf.CeilToInt(Mathf.Max(0f,
                    _started + Cfg.RestVoteSeconds.Value -
                    Time.realtimeSinceStartup)) : 0);
        }

        internal static void OnAnswer(long sender, ZPackage pkg)
        {
            // Answers are accepted only by the server, only during a round and only from current
            // members.
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                !_running || pkg == null || !Members.Contains(sender))
                return;
            try
            {
                int round = pkg.ReadInt();
                bool approve = pkg.ReadBool();
                // Answers for a stale round, from sleepers or repeated by the same sender are
                // ignored, so each awake member's first answer is final.
                if (round != _round || Sleeping.Contains(sender) ||
                    Answers.ContainsKey(sender))
                    return;
                Answers[sender] = approve;
                // Zeroing the throttle makes the next ServerCheck recount immediately.
                _nextCheck = 0f;
            }
            catch
            {
            }
        }

        internal static void OnState(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || pkg == null || ZNet.instance.IsServer())
                return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // State is taken only from the server peer's UID, so other peers cannot drive the
            // panel.
            if (server == null || server.m_uid != sender)
                return;
            try
            {
                bool open = pkg.ReadBool();
                int round = pkg.ReadInt(), players = pkg.ReadInt();
                int sleeping = pkg.ReadInt(), yes = pkg.ReadInt();
                int no = pkg.ReadInt(), seconds = pkg.ReadInt();
                // Values outside these ranges are discarded. A package that throws while reading
                // is also dropped by the empty catch.
                if (round <= 0 || players < 0 || players > 256 ||
                    seconds < 0 || seconds > 120)
                    return;
                ApplyClientState(open, round, players, sleeping, yes, no,
                    seconds);
            }
            catch
            {
            }
        }

        private static void ApplyClientState(bool active, int round,
            int players, int sleeping, int yes, int no, int seconds)
        {
            // A new round clears the answered flag so the player can vote again.
            if (_clientRound != round)
            {
                _answered = false;
                _clientRound = round;
            }
            _clientOpen = active;
            _clientPlayers = players;
            _clientSleepers = sleeping;
            _clientYes = yes;
            _clientNo = no;
            _clientSeconds = seconds;
            // The receipt time lets Draw hide a panel whose updates have stopped for over 4 s.
            _clientUpdated = Time.unscaledTime;
        }

        internal static bool IsVoting
        {
            get { return _clientOpen && !_answered; }
        }

        internal static void ClientTick()
        {
            // Keys are read only while a vote is open and unanswered, the player is awake and
            // GameAccess.KeyboardBusy() is false.
            if (!(_clientOpen && !_answered && Cfg.RestVote != null &&
                  Cfg.RestVote.Value && Player.m_localPlayer != null &&
                  !Player.m_localPlayer.InBed()) ||
                GameAccess.KeyboardBusy())
                return;
            if (GameAccess.KeyDown(KeyCode.Y))
                Send(true);
            else if (GameAccess.KeyDown(KeyCode.N))
                Send(false);
        }

        private static void Send(bool approve)
        {
            if (!(_clientOpen && !_answered) || ZNet.instance == null)
                return;
            // The flag is set before sending, so a failed send still counts as answered on this
            // client.
            _answered = true;
            if (ZNet.instance.IsServer())
            {
                // On the host the answer goes straight into Answers, but only if a round is
                // running and the host is an awake member.
                if (_running && Members.Contains(ZNet.GetUID()) &&
                    !Sleeping.Contains(ZNet.GetUID()))
                    Answers[ZNet.GetUID()] = approve;
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
                return;
            ZPackage pkg = new ZPackage();
            // The round travels with the answer so the server ignores answers meant for an earlier
            // round.
            pkg.Write(_clientRound);
            pkg.Write(approve);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AnswerRpc,
                pkg);
        }

        internal static void Draw()
        {
            // The panel is hidden for players in bed, while the config panel or menu is open, and
            // when the last state is more than 4 s old.
            if (!(_clientOpen && Player.m_localPlayer != null &&
                  !Player.m_localPlayer.InBed() && !ConfigPanel.IsOpen &&
                  !Menu.IsVisible() && Event.current.type == EventType.Repaint) ||
                Time.unscaledTime - _clientUpdated > 4f)
                return;
            float scale = QolUi.Scale;
            // Styles are rebuilt only when the UI scale moves by more than 0.01.
            if (_title == null || Mathf.Abs(_voteScale - scale) > 0.01f)
            {
                _voteScale = scale;
                _title = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    fontSize = Mathf.RoundToInt(19f * scale),
                    wordWrap = true
                };
                _title.normal.textColor = QolUi.Gold;
                _detail = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(15f * scale),
                    wordWrap = true
                };
                _detail.normal.textColor = QolUi.Text;
            }
            string title = Translation.T("sleep_vote_title");
            string progress = Translation.T("sleep_vote_progress",
                _clientSleepers, _clientPlayers, _clientYes, _clientNo,
                _clientSeconds);
            string answer = Translation.T(_answered ? "sleep_vote_answered" :
                "sleep_vote_hint");
            float pad = 12f * scale;
            // Width is 520 scaled pixels, never wider than the screen minus 32. The height is
            // twice the padding plus the three measured text heights and two gaps.
            float width = Mathf.Min(Screen.width - 32f, 520f * scale);
            float inner = width - 2f * pad;
            Measure.text = title;
            float titleH = _title.CalcHeight(Measure, inner);
            Measure.text = progress;
            float progressH = _detail.CalcHeight(Measure, inner);
            Measure.text = answer;
            float answerH = _detail.CalcHeight(Measure, inner);
            float gap = 6f * scale;
            Rect rect = new Rect((Screen.width - width) / 2f,
                Screen.height * 0.15f,
                width, pad * 2f + titleH + progressH + answerH + gap * 2f);
            QolUi.Window(rect);
            float y = rect.y + pad;
            GUI.Label(new Rect(rect.x + pad, y, inner, titleH), title, _title);
            y += titleH + gap;
            GUI.Label(new Rect(rect.x + pad, y, inner, progressH), progress,
                _detail);
            y += progressH + gap;
            GUI.Label(new Rect(rect.x + pad, y, inner, answerH), answer,
                _detail);
        }
    }

    [HarmonyPatch(typeof(Game), "EverybodyIsTryingToSleep")]
    internal static class SleepVotingGamePatch
    {
        /// <summary>
        /// ServerCheck's return decides whether the game's own check runs; when it is false, the
        /// game uses the __result ServerCheck set.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            return SleepVote.ServerCheck(ref __result);
        }
    }
}

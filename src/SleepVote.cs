/*
 * Replaces the game's everyone-sleeping check with a vote run on the server. The Harmony prefix
 * hands each check to ServerCheck, which recounts members and sleepers and opens a round when
 * enough of them are in bed. Sleepers count as yes, added to the answers gathered by OnAnswer, and
 * the night passes only once approval is reached. Each open round's state is broadcast every
 * second; clients take it in through OnState, ClientTick sends a Y or N answer through Send, and
 * Draw shows the panel. Round numbers tie each answer to its round.
 */
using HarmonyLib; using System.Collections.Generic; using UnityEngine;
namespace UltimateQOL {
internal static class SleepVote {
    internal const string AnswerRpc="Cynotix.UQ.RestAnswer", StateRpc="Cynotix.UQ.RestState";
    private static readonly HashSet<long> Members=new HashSet<long>(), Sleeping=new HashSet<long>();
    private static readonly Dictionary<long,bool> Answers=new Dictionary<long,bool>();
    private static readonly List<long> StaleAnswers=new List<long>(16);
    private static bool _running; private static int _round,_population,_yes,_no,_sleepers;
    private static float _started,_nextVote,_nextCheck,_nextBroadcast;
    private static bool _clientOpen,_answered; private static int _clientRound,_clientPlayers,_clientYes,_clientNo,_clientSleepers,_clientSeconds;
    private static float _clientUpdated;
    /// <summary>
    /// The ceiling of the percent share, at least one, with percent clamped to 1..100. Example: 5
    /// players at 50% gives (250+99)/100 = 3.
    /// </summary>
    private static int Required(int total,int percent){return Mathf.Max(1,(total*Mathf.Clamp(percent,1,100)+99)/100);}
    /// <summary>
    /// Returning true lets the game's own check run, and false skips it so the game uses result.
    /// With the feature off, or on a client, the original check decides.
    /// </summary>
    internal static bool ServerCheck(ref bool result){
        if(Cfg.RestVote==null || !Cfg.RestVote.Value || !ZNet.instance || !ZNet.instance.IsServer()){Close(false);return true;}
        // Checks run at most every half second, and between them result stays false, so sleep
        // cannot pass early.
        result=false;float now=Time.realtimeSinceStartup; if(now<_nextCheck)return false;_nextCheck=now+.5f;
        RefreshPopulation();
        if(Members.Count==0 || Sleeping.Count==0){Close(true);return false;}
        if(!_running){
            // A new round waits out the 15 s cooldown set by Close and needs the start share in
            // bed; the round number wraps back to 1.
            if(now<_nextVote || Sleeping.Count<Required(Members.Count,Cfg.RestStartPercent.Value))return false;
            _running=true;_started=now;_round=_round==int.MaxValue?1:_round+1;Answers.Clear();
        } else if(Sleeping.Count<Required(Members.Count,Cfg.RestStartPercent.Value)){Close(true);return false;}
        // Answers from players who left or went to bed are dropped, since sleepers already count
        // as yes.
        StaleAnswers.Clear(); foreach(long uid in Answers.Keys) if(!Members.Contains(uid) || Sleeping.Contains(uid)) StaleAnswers.Add(uid);
        foreach(long uid in StaleAnswers) Answers.Remove(uid);
        _population=Members.Count;_sleepers=Sleeping.Count;_yes=Sleeping.Count;_no=0;
        foreach(var a in Answers){ if(a.Value) _yes++; else _no++; }
        int need=Required(_population,Cfg.RestApprovePercent.Value);
        // On success the closed state goes out, and result true lets the sleep happen.
        if(_yes>=need){Broadcast(false);Close(false);result=true;return false;}
        // The vote fails when the no answers make the need unreachable, or at timeout. Example:
        // with 5 members and a need of 3, a third no gives 3 > 2 and closes the round.
        if(_no>_population-need || now>=_started+Cfg.RestVoteSeconds.Value){Close(true);return false;}
        if(now>=_nextBroadcast){_nextBroadcast=now+1f;Broadcast(true);}
        return false;
    }
    private static void RefreshPopulation(){
        Members.Clear();Sleeping.Clear();ZNet z=ZNet.instance; if(!z)return;
        // Members are peers with a uid and a character, plus a listen-server host that has a local
        // player. Sleepers are members whose character object carries the in-bed flag.
        foreach(var p in z.GetPeers()) if(p!=null && p.m_uid!=0 && p.m_characterID!=ZDOID.None) Members.Add(p.m_uid);
        if(Player.m_localPlayer && !z.IsDedicated()) Members.Add(ZNet.GetUID());
        var zdos=z.GetAllCharacterZDOS(); if(zdos!=null) foreach(var zdo in zdos) if(zdo!=null && Members.Contains(zdo.m_uid.UserID) && zdo.GetBool(ZDOVars.s_inBed,false)) Sleeping.Add(zdo.m_uid.UserID);
    }
    /// <summary>
    /// Ending a running round sends the closed state and starts the 15 s cooldown before the next
    /// round.
    /// </summary>
    private static void Close(bool announce){if(_running)Broadcast(false);if(_running)_nextVote=Time.realtimeSinceStartup+15f;_running=false;Answers.Clear();if(ZNet.instance && ZNet.instance.IsServer() && Player.m_localPlayer)_clientOpen=false;}
    private static void Broadcast(bool open){
        if(ZRoutedRpc.instance==null)return;
        // Layout: open, round, population, sleepers, yes, no, then the seconds left rounded up (0
        // when closed). OnState reads them in the same order.
        ZPackage pkg=new ZPackage();pkg.Write(open);pkg.Write(_round);pkg.Write(_population);pkg.Write(_sleepers);pkg.Write(_yes);pkg.Write(_no);pkg.Write(open?Mathf.CeilToInt(Mathf.Max(0f,_started+Cfg.RestVoteSeconds.Value-Time.realtimeSinceStartup)):0);
        ZRoutedRpc.instance.InvokeRoutedRPC(0,StateRpc,pkg);
        // On a host with a local player, the same state is applied straight to its own client
        // fields.
        if(Player.m_localPlayer && ZNet.instance.IsServer())ApplyClientState(open,_round,_population,_sleepers,_yes,_no,open?Mathf.CeilToInt(Mathf.Max(0f,_started+Cfg.RestVoteSeconds.Value-Time.realtimeSinceStartup)):0);
    }
    /// <summary>
    /// Only the first answer from each member in the current round counts, and none from sleepers;
    /// clearing _nextCheck makes the next check count it at once.
    /// </summary>
    internal static void OnAnswer(long sender,ZPackage pkg){if(!ZNet.instance||!ZNet.instance.IsServer()||!_running||pkg==null||!Members.Contains(sender))return;try{int r=pkg.ReadInt();bool approval=pkg.ReadBool();if(r!=_round||Sleeping.Contains(sender)||Answers.ContainsKey(sender))return;Answers[sender]=approval;_nextCheck=0f;}catch{}}
    internal static void OnState(long sender,ZPackage pkg){
        if(!ZNet.instance||pkg==null||ZNet.instance.IsServer())return; var server=ZNet.instance.GetServerPeer(); if(server==null||server.m_uid!=sender)return;
        try{bool open=pkg.ReadBool();int round=pkg.ReadInt(),pop=pkg.ReadInt(),sleep=pkg.ReadInt(),yes=pkg.ReadInt(),no=pkg.ReadInt(),sec=pkg.ReadInt();
            // A value outside these ranges drops the whole update.
            if(round<=0||pop<0||pop>256||sec<0||sec>120)return;ApplyClientState(open,round,pop,sleep,yes,no,sec);}catch{}
    }
    private static void ApplyClientState(bool active,int round,int players,int sleeping,int yes,int no,int seconds){
        // A new round number lets the player answer again.
        if(_clientRound!=round){_answered=false;_clientRound=round;}
        _clientOpen=active;_clientPlayers=players;_clientSleepers=sleeping;_clientYes=yes;_clientNo=no;_clientSeconds=seconds;_clientUpdated=Time.unscaledTime;
    }
    internal static bool IsVoting=>_clientOpen&&!_answered;
    internal static void ClientTick(){
        // Players in bed are not asked, since sleepers already count as yes.
        if(!_clientOpen||_answered||Cfg.RestVote==null||!Cfg.RestVote.Value||!Player.m_localPlayer||Player.m_localPlayer.InBed()||GameAccess.KeyboardBusy())return;
        if(GameAccess.KeyDown(KeyCode.Y))Send(true);else if(GameAccess.KeyDown(KeyCode.N))Send(false);
    }
    /// <summary>
    /// _answered is set before sending, so each round takes one answer even if the send does not
    /// happen. On the server the answer goes straight into Answers under the same membership and
    /// sleeper rules as OnAnswer.
    /// </summary>
    private static void Send(bool approve){if(!_clientOpen||_answered||!ZNet.instance)return;_answered=true;if(ZNet.instance.IsServer()){if(_running && Members.Contains(ZNet.GetUID()) && !Sleeping.Contains(ZNet.GetUID()))Answers[ZNet.GetUID()]=approve;return;}var server=ZNet.instance.GetServerPeer();if(server==null||ZRoutedRpc.instance==null)return;ZPackage pkg=new ZPackage();pkg.Write(_clientRound);pkg.Write(approve);ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid,AnswerRpc,pkg);}
    internal static void Draw(){
        // The panel is drawn only on Repaint and hides when no update has come for 4 s.
        if(!_clientOpen||!Player.m_localPlayer||Player.m_localPlayer.InBed()||ConfigPanel.IsOpen||Menu.IsVisible()||Event.current.type!=EventType.Repaint||Time.unscaledTime-_clientUpdated>4f)return;
        float scale=QolUi.Scale;
        // Styles are rebuilt only when the UI scale changes by more than 0.01.
        if(_title==null||Mathf.Abs(_voteScale-scale)>.01f){_voteScale=scale;
            _title=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold,fontSize=Mathf.RoundToInt(19f*scale),wordWrap=true};
            _title.normal.textColor=QolUi.Gold;
            _detail=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontSize=Mathf.RoundToInt(15f*scale),wordWrap=true};
            _detail.normal.textColor=QolUi.Text;}
        // The progress text is rebuilt only when a count, the seconds or the translation version
        // changes.
        string title=Translation.T("sleep_vote_title"); if(_progress==null||_pSleepers!=_clientSleepers||_pPlayers!=_clientPlayers||_pYes!=_clientYes||_pNo!=_clientNo||_pSeconds!=_clientSeconds||_pLang!=Translation.Version){_pSleepers=_clientSleepers;_pPlayers=_clientPlayers;_pYes=_clientYes;_pNo=_clientNo;_pSeconds=_clientSeconds;_pLang=Translation.Version;_progress=Translation.T("sleep_vote_progress",_clientSleepers,_clientPlayers,_clientYes,_clientNo,_clientSeconds);}
        string progress=_progress; string hint=Translation.T(_answered?"sleep_vote_answered":"sleep_vote_hint");
        float pad=12f*scale;
        // The panel is at most 520 scaled units wide and never wider than the screen minus 32, and
        // it sits 15% down the screen. Its height is the measured text plus padding and gaps.
        float width=Mathf.Min(Screen.width-32f,520f*scale),inner=width-pad*2f;
        Measure.text=title;float titleH=_title.CalcHeight(Measure,inner);
        Measure.text=progress;float progressH=_detail.CalcHeight(Measure,inner);
        Measure.text=hint;float hintH=_detail.CalcHeight(Measure,inner);
        float gap=6f*scale;
        Rect box=new Rect((Screen.width-width)/2f,Screen.height*.15f,width,pad*2f+titleH+progressH+hintH+gap*2f);
        QolUi.Window(box);float y=box.y+pad;
        TextFit.Label(new Rect(box.x+pad,y,inner,titleH),title,_title);y+=titleH+gap;
        TextFit.Label(new Rect(box.x+pad,y,inner,progressH),progress,_detail);y+=progressH+gap;
        TextFit.Label(new Rect(box.x+pad,y,inner,hintH),hint,_detail);
    }
    /// <summary>
    /// Cached styles and the last progress inputs, used by Draw to avoid rebuilding each frame.
    /// </summary>
    private static GUIStyle _title,_detail;private static string _progress;private static int _pSleepers,_pPlayers,_pYes,_pNo,_pSeconds;
    private static float _voteScale=-1f;private static readonly GUIContent Measure=new GUIContent();
    private static int _pLang=-1;
}
[HarmonyPatch(typeof(Game),"EverybodyIsTryingToSleep")]
internal static class SleepVotingGamePatch {
    private static bool Prefix(ref bool __result){return SleepVote.ServerCheck(ref __result);}
}
}

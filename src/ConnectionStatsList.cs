using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
  // The server knows every client's latency, so the server keeps one list and sends it out.
  // The list is the same for everyone, so the colours mean the same thing on every screen.
  // For the host the list also holds their own machine, with a rough frame-time figure.
  internal static class ConnectionStats
  {
    internal const string RpcReq = "Cynotix.UQ.CnReq";
    internal const string RpcData = "Cynotix.UQ.CnData";
    internal const int Proto = 2;
    internal const int MaxPlayers = 64;
    internal const float RefreshSeconds = 4f;
    internal const float ForceGap = 1.5f;
    internal const float StaleSeconds = 15f;
    private const float StallOk = 1.2f;
    private const float StallBad = 3f;

    private static readonly Dictionary<long, float> Answered = new Dictionary<long, float>();
    private static float _lastAsk = -100f;
    private static float _firstAsk = -1f;
    private static bool _silentWarned;
    internal static CnSnapshot Latest;

    /// <summary>
    /// Clearing the throttle times along with the data means the next Watch call asks at once. The
    /// silence warning can also fire again in the new session.
    /// </summary>
    internal static void ResetSession()
    {
      Latest = null;
      Answered.Clear();
      _lastAsk = -100f;
      _firstAsk = -1f;
      _silentWarned = false;
    }

    internal static bool IsFresh()
    {
      // A list older than StaleSeconds (15 s) counts as absent even though Latest still holds it.
      return Latest != null && Time.unscaledTime - Latest.ReceivedAt <= StaleSeconds;
    }

    // The list is sent rather than fetched by each client for the simple reason that a client
    // has no |GetPeers| at all: a pull would only ever be answered with the host's own machine,
    // which is exactly the one reading that does not help.
    internal static void Watch(bool force)
    {
      ZNet z = ZNet.instance;
      if (z == null) return;
      float now = Time.unscaledTime;
      // The -100 start value lets the very first call pass. A forced call may repeat after 1.5 s,
      // a normal one only after 4 s.
      if (now - _lastAsk < (force ? ForceGap : RefreshSeconds)) return;
      _lastAsk = now;
      if (z.IsServer())
      {
        try
        {
          CnSnapshot snap = Build();
          snap.ReceivedAt = now;
          Latest = snap;
        }
        catch (System.Exception e)
        {
          Plugin.Warn("Connection: reading the players failed: " + e.Message);
        }
        return;
      }
      // This is set only on the first client ask, so the 15 s silence window counts from then and
      // not from each ask.
      if (_firstAsk < 0f) _firstAsk = now;
      if (!_silentWarned && Latest == null && now - _firstAsk > StaleSeconds)
      {
        // Without it |Latest| stays empty and the window says "no other client reported", which
        // is not false but is misleading: nobody reported because nobody was asked. The usual
        // cause is running this on a client while the server does not have it.
        _silentWarned = true;
        Plugin.Warn("Connection: no player list arrived from the server after 15 s. Check that the server runs this mod and that your id is in its admin list.");
      }
      // The warning above is checked before this early return, so a server without the mod still
      // triggers it.
      if (!ConfigSync.ServerHasMod) return;
      ZNetPeer server = z.GetServerPeer();
      if (server == null || ZRoutedRpc.instance == null) return;
      ConfigSync.EnsureRegistered();
      ZPackage pkg = new ZPackage();
      pkg.Write(Proto);
      ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcReq, pkg);
    }

    internal static void OnData(long sender, ZPackage pkg)
    {
      try
      {
        ZNet z = ZNet.instance;
        if (z == null || z.IsServer()) return;
        ZNetPeer srv = z.GetServerPeer();
        // Only a list sent by the current server peer is taken. Data routed from any other sender
        // is dropped.
        if (srv == null || srv.m_uid != sender) return;
        CnSnapshot snap = CnSnapshot.Read(pkg);
        if (snap == null) return;
        // The received list is graded and sorted again here, so the bands always come from this
        // client's own ScoreOf.
        Finish(snap);
        snap.ReceivedAt = Time.unscaledTime;
        Latest = snap;
      }
      catch (System.Exception e)
      {
        Plugin.Warn("Connection: player list ignored: " + e.Message);
      }
    }

    internal static void OnRequest(long sender, ZPackage pkg)
    {
      try
      {
        ZNet z = ZNet.instance;
        if (z == null || !z.IsServer()) return;
        if (ZRoutedRpc.instance == null) return;
        ZNetPeer peer = z.GetPeer(sender);
        if (peer == null || !ConfigSync.IsPeerAdmin(peer)) return;
        float now = Time.unscaledTime;
        float last;
        // Each sender gets at most one answer per second, however often it asks.
        if (Answered.TryGetValue(sender, out last) && now - last < 1f) return;
        // The whole map is wiped once it holds more than MaxPlayers senders, which keeps it
        // bounded. A wiped sender may get one extra early answer.
        if (Answered.Count > MaxPlayers) Answered.Clear();
        Answered[sender] = now;
        ZPackage outp = new ZPackage();
        Build().Write(outp);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcData, outp);
      }
      catch (System.Exception e)
      {
        Plugin.Warn("Connection: player list request failed: " + e.Message);
      }
    }

    // This is where the host's own machine enters the list, and it has to, because |GetPeers|
    // never contains it and there is no other place to take those two numbers from.
    internal static CnSnapshot Build()
    {
      CnSnapshot snap = new CnSnapshot();
      ZNet z = ZNet.instance;
      if (z == null) return snap;
      if (!z.IsDedicated())
      {
        CnPlayer me = new CnPlayer();
        me.IsHost = true;
        me.Quality = 1f;
        string nm = null;
        try { if (Player.m_localPlayer != null) nm = Player.m_localPlayer.GetPlayerName(); }
        catch { }
        me.Name = string.IsNullOrEmpty(nm) ? Translation.T("cn_host_local") : nm;
        // A negative LocalScore means no frame-time reading yet, and then Perf and Fps keep their
        // defaults.
        if (PlayerPerformance.LocalScore >= 0f)
        {
          me.Perf = PlayerPerformance.LocalScore;
          me.Fps = PlayerPerformance.LocalFps;
        }
        snap.Players.Add(me);
      }
      List<ZNetPeer> peers = z.GetPeers();
      if (peers != null)
      {
        // The cap counts the host entry too, so at most 64 entries in total, not 64 peers.
        for (int i = 0; i < peers.Count && snap.Players.Count < MaxPlayers; i++)
        {
          ZNetPeer p = peers[i];
          if (p == null || !p.IsReady()) continue;
          snap.Players.Add(ReadPeer(z, p));
        }
      }
      Finish(snap);
      return snap;
    }

    private static CnPlayer ReadPeer(ZNet z, ZNetPeer p)
    {
      CnPlayer c = new CnPlayer();
      c.Name = p.m_playerName ?? "";
      ISocket s = p.m_socket;
      if (s != null)
      {
        float localQuality = -1f, remoteQuality = -1f, outRate = 0f, inRate = 0f;
        int ping = 0;
        try { s.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outRate, out inRate); }
        catch { ping = 0; localQuality = -1f; remoteQuality = -1f; outRate = 0f; }
        // On a dedicated server the socket may report nothing; then the game server's own
        // status reading is tried instead.
        if ((ping <= 0 || localQuality < 0f || remoteQuality < 0f) && z.IsDedicated())
        {
          int gsPing; float gsLocal, gsRemote, gsOut;
          if (MonsterOwnership.TryGameServerStatus(s, out gsPing, out gsLocal, out gsRemote, out gsOut))
          {
            ping = gsPing; localQuality = gsLocal; remoteQuality = gsRemote; outRate = gsOut;
          }
        }
        c.PingMs = System.Math.Max(0, ping);
        // The weaker of the local and remote quality is kept, capped at 1. If either is unknown, the
        // value is -1.
        c.Quality = localQuality >= 0f && remoteQuality >= 0f ? System.Math.Min(1f, System.Math.Min(localQuality, remoteQuality)) : -1f;
        // Bytes are turned into whole KB by truncation, for example 3000 becomes 2.
        c.OutKb = (int)(System.Math.Max(0f, outRate) / 1024f);
        try { c.QueueBytes = System.Math.Max(0, s.GetSendQueueSize()); }
        catch { c.QueueBytes = 0; }
        int kb, cap, state;
        if (NetSteam.TryLimits(s, out kb, out cap, out state))
        {
          c.MinKb = kb;
          c.MaxKb = cap;
          c.LimitState = state;
        }
      }
      try { c.Stall = p.m_rpc != null ? p.m_rpc.GetTimeSinceLastPing() : 0f; }
      catch { c.Stall = 0f; }
      float perf;
      int fps;
      if (MonsterOwnership.PerfOf(p.m_uid, out perf, out fps))
      {
        c.Perf = perf;
        c.Fps = fps;
      }
      return c;
    }

    // One grading for everyone, so the flower and the names can never disagree about a player.
    internal static void Finish(CnSnapshot s)
    {
      for (int i = 0; i < s.Players.Count; i++)
      {
        CnPlayer p = s.Players[i];
        p.Score = ScoreOf(p);
        p.Band = BandOf(p.Score);
      }
      s.Players.Sort(Compare);
    }

    private static int Compare(CnPlayer a, CnPlayer b)
    {
      // A higher band sorts first. Within a band the lower ping comes first, and a name tie-break
      // keeps the order stable.
      if (a.Band != b.Band) return b.Band.CompareTo(a.Band);
      if (a.PingMs != b.PingMs) return a.PingMs.CompareTo(b.PingMs);
      return string.CompareOrdinal(a.Name ?? "", b.Name ?? "");
    }

    // Every factor is graded on its own and the worst one is the score, which matches why a
    // connection feels bad: ping 900 on a perfect line still makes the game unplayable.
    internal static float ScoreOf(CnPlayer p)
    {
      if (p.IsHost) return 1f;
      // With no ping, no quality and no real stall there is nothing to grade. -1 gives band -1,
      // which sorts last.
      if (p.PingMs <= 0 && p.Quality < 0f && p.Stall < StallOk) return -1f;
      // 50 ms or less gives 1, 300 ms or more gives 0, and 175 ms gives 0.5.
      float ping = p.PingMs > 0 ? Mathf.Clamp01((300f - p.PingMs) / 250f) : 1f;
      // 0.99 or better gives 1, 0.88 or worse gives 0, and 0.935 gives 0.5.
      float quality = p.Quality >= 0f ? Mathf.Clamp01((p.Quality - 0.88f) / 0.11f) : 1f;
      // Up to 1.2 s without a ping costs nothing and 3 s gives 0. A 2.1 s stall gives 0.5.
      float stall = Mathf.Clamp01(1f - Mathf.Max(0f, p.Stall - StallOk) / 1.8f);
      return Mathf.Min(ping, Mathf.Min(quality, stall));
    }

    // Five levels rather than three, so the top band only exists when things are genuinely fine.
    internal static int BandOf(float score)
    {
      // -1 is kept apart from 0 so "unknown" never shows as "worst".
      if (score < 0f) return -1;
      if (score >= 0.8f) return 4;
      if (score >= 0.6f) return 3;
      if (score >= 0.4f) return 2;
      if (score >= 0.2f) return 1;
      return 0;
    }

    // The scale runs from red through yellow to green, so "good" and merely-tolerable stay
    // apart when somebody is judging somebody else's latency at a glance.
    private static readonly Color Red = new Color(1f, 0.40f, 0.34f, 1f);
    private static readonly Color Yellow = new Color(0.98f, 0.84f, 0.25f, 1f);
    private static readonly Color Green = new Color(0.55f, 0.90f, 0.45f, 1f);

    internal static Color ColorOf(float score)
    {
      // A negative (unknown) score is drawn as full red.
      score = Mathf.Clamp01(score);
      // A score of 0.25 lies halfway between red and yellow, and 0.75 halfway between yellow and
      // green.
      return score < 0.5f ? Color.Lerp(Red, Yellow, score * 2f) : Color.Lerp(Yellow, Green, (score - 0.5f) * 2f);
    }

    internal static string Hex(Color c)
    {
      // The six hex digits come without '#' or alpha, so a channel of 1.0 gives "FF".
      return Mathf.RoundToInt(c.r * 255f).ToString("X2")
           + Mathf.RoundToInt(c.g * 255f).ToString("X2")
           + Mathf.RoundToInt(c.b * 255f).ToString("X2");
    }
  }
}

/*
 * Moves the building of minimap data for a character save onto a thread-pool worker. When
 * SavePlayerProfile runs during an autosave or from an RPC with the setting on, its prefix copies
 * the minimap's explored bits and pins, queues GetMapData on the copy, and skips the game's save.
 * On the main thread, Tick waits for the job's Done flag and then calls SavePlayerProfile again
 * with Replaying set. During that call the SaveMapData prefix gives the prepared bytes to the
 * profile instead of letting the game build them.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using HarmonyLib;
namespace UltimateQOL
{
 internal static class SmoothProfile
 {
  /// <summary>
  /// If any of these reflection lookups is null, Wanted returns false and the game's own save runs
  /// unchanged.
  /// </summary>
  private static readonly MethodInfo M_getMapData=AccessTools.Method(typeof(Minimap),"GetMapData");
  private static readonly FieldInfo F_explored=AccessTools.Field(typeof(Minimap),"m_explored");
  private static readonly FieldInfo F_exploredOthers=AccessTools.Field(typeof(Minimap),"m_exploredOthers");
  private static readonly FieldInfo F_pins=AccessTools.Field(typeof(Minimap),"m_pins");
  /// <summary>
  /// _autosave is true only inside Game.UpdateSaving, between the prefix and the postfix or
  /// finalizer below.
  /// </summary>
  private static bool _autosave,_replay;
  private sealed class Job
  {
   internal Game Game;
   internal PlayerProfile Profile;
   internal bool SetLogout,FromRpc;
   internal byte[] Bytes;
   internal string Error;
   /// <summary>
   /// Volatile, so once Tick reads Done as true on the main thread, it also sees the Bytes or Error
   /// the worker wrote before setting it.
   /// </summary>
   internal volatile bool Done;
  }
  private static Job _job;
  private static byte[] _ready;
  internal static bool InAutosave{set{_autosave=value;}}
  internal static bool Replaying{get{return _replay;}}
  internal static bool Wanted(bool isFromRpc)
  {
   return M_getMapData!=null&&F_explored!=null&&F_exploredOthers!=null&&F_pins!=null&&(_autosave||isFromRpc);
  }
  internal static void Cancel()
  {
   _job=null;
   _ready=null;
  }
  internal static bool Start(Game game,bool setLogoutPoint,bool isFromRpc)
  {
   // A job is already in flight. The save timer is reset and the call is reported as handled, so
   // no second worker is started.
   if(_job!=null){game.m_saveTimer=0f;return true;}
   var map=Minimap.instance;
   if(map==null)return false;
   Minimap copy;
   try{copy=Snapshot(map);}
   catch(Exception e){Plugin.Warn("Character save: map copy failed ("+e.Message+"); the game saves now.");return false;}
   game.m_saveTimer=0f;
   var job=new Job{Game=game,Profile=game.GetPlayerProfile(),SetLogout=setLogoutPoint,FromRpc=isFromRpc};
   _job=job;
   System.Threading.ThreadPool.QueueUserWorkItem(delegate
   {
    try
    {
     job.Bytes=(byte[])M_getMapData.Invoke(copy,null);
    }
    catch(Exception e){job.Error=e.InnerException!=null?e.InnerException.Message:e.Message;}
    finally{job.Done=true;}
   });
   return true;
  }
  private static Minimap Snapshot(Minimap map)
  {
   // The object is created without running the Minimap constructor, and its finalizer is
   // suppressed so it never runs on this partly filled copy.
   var c=(Minimap)FormatterServices.GetUninitializedObject(typeof(Minimap));
   GC.SuppressFinalize(c);
   c.m_textureSize=map.m_textureSize;
   var explored=F_explored.GetValue(map) as System.Collections.BitArray;
   var others=F_exploredOthers.GetValue(map) as System.Collections.BitArray;
   var pins=F_pins.GetValue(map) as System.Collections.IList;
   if(explored==null||others==null||pins==null)throw new InvalidOperationException("map not ready");
   // Cloned so the worker reads a fixed copy while the live map keeps changing.
   F_explored.SetValue(c,(System.Collections.BitArray)explored.Clone());
   F_exploredOthers.SetValue(c,(System.Collections.BitArray)others.Clone());
   // A new list of the same type holding the same pin objects; only the list itself is copied.
   var list=(System.Collections.IList)Activator.CreateInstance(F_pins.FieldType);
   for(int i=0;i<pins.Count;i++)list.Add(pins[i]);
   F_pins.SetValue(c,list);
   return c;
  }
  internal static void Tick()
  {
   var job=_job;
   if(job==null||!job.Done)return;
   _job=null;
   var game=Game.instance;
   // A result from a different Game or profile is dropped without saving.
   if(game==null||game!=job.Game||game.GetPlayerProfile()!=job.Profile)return;
   if(job.Error!=null)Plugin.Warn("Character save: map data on a worker thread failed ("+job.Error+"); the game builds it now.");
   _ready=job.Error==null?job.Bytes:null;
   // While _replay is set, the SavePlayerProfile prefix lets the call through and the SaveMapData
   // prefix takes _ready. The finally clears both even if the save throws.
   _replay=true;
   try
   {
    game.SavePlayerProfile(job.SetLogout,job.FromRpc);
   }
   catch(Exception e){Plugin.Warn("Character save: "+e.Message);}
   finally{_replay=false;_ready=null;}
  }
  internal static byte[] TakeReady()
  {
   var b=_ready;
   // One-shot: a second call returns null.
   _ready=null;
   return b;
  }
 }
 [HarmonyPatch(typeof(Game),"UpdateSaving")]
 internal static class SmoothProfileAutosaveFlag
 {
  private static void Prefix(){SmoothProfile.InAutosave=true;}
  private static void Postfix(){SmoothProfile.InAutosave=false;}
  /// <summary>
  /// Clears the flag when UpdateSaving throws, so later saves are not treated as autosaves.
  /// </summary>
  private static Exception Finalizer(Exception __exception){SmoothProfile.InAutosave=false;return __exception;}
 }
 [HarmonyPatch(typeof(Game),"SavePlayerProfile")]
 internal static class SmoothProfileSave
 {
  private static bool Prefix(Game __instance,bool setLogoutPoint,bool isFromRpc)
  {
   if(SmoothProfile.Replaying)return true;
   // Cancel drops any pending job, so Tick never replays its result.
   if(Cfg.SmoothSave==null||!Cfg.SmoothSave.Value||!SmoothProfile.Wanted(isFromRpc)){SmoothProfile.Cancel();return true;}
   if(Minimap.instance==null||Player.m_localPlayer==null)return true;
   // Start returning true skips the original save; false lets the game save synchronously.
   return!SmoothProfile.Start(__instance,setLogoutPoint,isFromRpc);
  }
 }
 [HarmonyPatch(typeof(Minimap),"SaveMapData")]
 internal static class SmoothProfileMapData
 {
  private static bool Prefix()
  {
   if(!SmoothProfile.Replaying)return true;
   var b=SmoothProfile.TakeReady();
   // No bytes, for example after a worker error: the game's SaveMapData builds the data itself.
   if(b==null||Game.instance==null)return true;
   Game.instance.GetPlayerProfile().SetMapData(b);
   return false;
  }
 }
}

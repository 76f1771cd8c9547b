/*
 * Adds a text filter to the crafting and upgrade panels. OnGui draws a search box next to the tab,
 * or above the panel, and records edits in _query with a 0.15 second delay. Once that delay
 * passes, Tick splits the query into lowercase terms and calls UpdateCraftingPanel by reflection.
 * That rebuild reaches UpdateRecipeList, whose prefix removes each recipe whose cached text lacks
 * any term. Hiding the panel clears the query and releases keyboard focus.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace UltimateQOL
{
 internal static class RecipeSearch
 {
  private static readonly MethodInfo UpdatePanel=AccessTools.Method(typeof(InventoryGui),"UpdateCraftingPanel");
  private const string Control="rs_query";
  /// <summary>
  /// _query holds the typed text; _applied is the last query turned into terms.
  /// </summary>
  private static string _query="",_applied="";
  private static string[] _terms=new string[0];
  /// <summary>
  /// A value of -1 means no refresh is pending.
  /// </summary>
  private static float _refreshAt=-1f;
  private static GUIStyle _hint;
  private static float _hintScale=-1f;
  internal static bool On{get{return Cfg.RecipeSearch!=null&&Cfg.RecipeSearch.Value;}}
  internal static bool Typing;
  private static bool PanelShown(out InventoryGui gui)
  {
   gui=InventoryGui.instance;
   if(!On||gui==null||!InventoryGui.IsVisible()||gui.m_crafting==null||!gui.m_crafting.gameObject.activeInHierarchy)return false;
   // If the tab checks throw, the panel counts as not shown.
   try{return gui.InCraftTab()||gui.InUpradeTab();}catch{return false;}
  }
  internal static void OnGui()
  {
   InventoryGui gui;
   // Panel hidden: drop focus and clear all query state, so an old filter does not remain when the
   // panel opens again.
   if(!PanelShown(out gui)){if(Typing)GUIUtility.keyboardControl=0;Typing=false;if(_query.Length>0||_applied.Length>0){_query="";SetTerms("");_applied="";}return;}
   Rect panel;
   if(!QolUi.ScreenRect(gui.m_crafting,out panel)||panel.width<50f){if(Typing)GUIUtility.keyboardControl=0;Typing=false;return;}
   QolUi.Ensure();
   float s=QolUi.Scale;
   float h=30f*s;
   // Default position: above the panel, 60% of its width, capped at 340 scaled pixels.
   Rect box=new Rect(panel.x+8f*s,panel.y-h-6f*s,Mathf.Min(panel.width*0.6f,340f*s),h);
   Rect tab;
   // The box goes to the right of a visible tab only when at least 60 scaled pixels remain. Its
   // height is 82% of the tab's height, clamped to 22 to 36 scaled pixels; a 40-pixel tab at scale
   // 1 gives 32.8.
   if(TabRect(gui,out tab)&&tab.xMax+60f*s<panel.xMax)
   {
    float th=Mathf.Clamp(tab.height*0.82f,22f*s,36f*s);
    float left=tab.xMax+12f*s;
    box=new Rect(left,tab.y+3f*s,panel.xMax-left-14f*s,th);
    h=th;
   }
   else if(box.y<0f)box.y=panel.y+6f*s;
   Event e=Event.current;
   bool focused=QolUi.HasFocus(Control);
   if(focused&&e.type==EventType.MouseDown&&!box.Contains(e.mousePosition)){GUIUtility.keyboardControl=0;focused=false;}
   // Escape and Enter are consumed so later IMGUI handlers skip them, and focus leaves the field.
   if(focused&&e.type==EventType.KeyDown&&(e.keyCode==KeyCode.Escape||e.keyCode==KeyCode.Return||e.keyCode==KeyCode.KeypadEnter)){e.Use();GUIUtility.keyboardControl=0;}
   string next=QolUi.TextField(new Rect(box.x,box.y,box.width-h-4f*s,h),Control,_query,40);
   // The hint is drawn only on Repaint, while the field is empty and unfocused. Its style is
   // rebuilt when the scale changes by more than 0.01.
   if(string.IsNullOrEmpty(_query)&&!focused&&e.type==EventType.Repaint)
   {
    if(_hint==null||Mathf.Abs(_hintScale-s)>0.01f){_hintScale=s;_hint=new GUIStyle(QolUi.Meta);_hint.alignment=TextAnchor.MiddleLeft;_hint.fontStyle=FontStyle.Italic;}
    GUI.Label(new Rect(box.x+10f*s,box.y,box.width-h-14f*s,h),Translation.T("rs_hint"),_hint);
   }
   if(QolUi.Button(new Rect(box.xMax-h,box.y,h,h),"x",QolUi.Command,_query.Length>0)){next="";GUIUtility.keyboardControl=0;}
   // Each edit pushes the deadline 0.15 s ahead. Keys typed at 0.00 and 0.10 s give a single
   // refresh at 0.25 s.
   if(!string.Equals(next,_query,StringComparison.Ordinal)){_query=next??"";_refreshAt=Time.unscaledTime+0.15f;}
   Typing=QolUi.HasFocus(Control);
  }
  private static readonly FieldInfo UpgradeTab=AccessTools.Field(typeof(InventoryGui),"m_tabUpgrade");
  private static readonly FieldInfo CraftTab=AccessTools.Field(typeof(InventoryGui),"m_tabCraft");
  private static bool TabRect(InventoryGui gui,out Rect r)
  {
   r=new Rect();
   if(TabOf(gui,UpgradeTab,out r))return true;
   return TabOf(gui,CraftTab,out r);
  }
  private static bool TabOf(InventoryGui gui,FieldInfo field,out Rect r)
  {
   r=new Rect();
   Component c=null;
   try{c=field!=null?field.GetValue(gui) as Component:null;}catch{}
   return c!=null&&c.gameObject.activeInHierarchy&&QolUi.ScreenRect(c.transform,out r)&&r.width>10f;
  }
  internal static void Tick()
  {
   if(_refreshAt<0f||Time.unscaledTime<_refreshAt)return;
   _refreshAt=-1f;
   // The delay ended on an unchanged query, so no rebuild is needed.
   if(string.Equals(_query,_applied,StringComparison.Ordinal))return;
   _applied=_query;
   SetTerms(_query);
   var gui=InventoryGui.instance;
   if(gui==null||UpdatePanel==null||!InventoryGui.IsVisible())return;
   try{UpdatePanel.Invoke(gui,new object[]{true});}
   catch(Exception e){Plugin.Warn("Recipe search refresh: "+e.Message);}
  }
  private static void SetTerms(string q)
  {
   // "Iron  Sword" becomes ["iron","sword"]; the empty entry from the double space is dropped.
   _terms=string.IsNullOrEmpty(q)?new string[0]:q.ToLowerInvariant().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
  }
  internal static bool Active{get{return On&&_terms.Length>0;}}
  private static readonly Dictionary<Recipe,string> TextCache=new Dictionary<Recipe,string>();
  private static int _cacheLang=-1;
  internal static bool Matches(Recipe r)
  {
   if(r==null)return false;
   // The cache is emptied when the translation version changes or when it grows past 4000 entries.
   if(_cacheLang!=Translation.Version||TextCache.Count>4000){TextCache.Clear();_cacheLang=Translation.Version;}
   string text;
   if(!TextCache.TryGetValue(r,out text))
   {
    text=Describe(r);
    TextCache[r]=text;
   }
   // Every term must appear as an ordinal substring. "iron sword" matches text containing both
   // words, in any order or position.
   for(int i=0;i<_terms.Length;i++)if(text.IndexOf(_terms[i],StringComparison.Ordinal)<0)return false;
   return true;
  }
  /// <summary>
  /// The text joins the item's prefab name, localized name and description, plus each requirement's
  /// localized and prefab names, all lowercased.
  /// </summary>
  private static string Describe(Recipe r)
  {
   var words=new List<string>(8);
   var drop=r.m_item;
   if(drop!=null)
   {
    words.Add(drop.gameObject.name);
    if(drop.m_itemData!=null&&drop.m_itemData.m_shared!=null){words.Add(GameAccess.Localize(drop.m_itemData.m_shared.m_name));words.Add(GameAccess.Localize(drop.m_itemData.m_shared.m_description));}
   }
   if(r.m_resources!=null)foreach(var req in r.m_resources)
   {
    if(req==null||req.m_resItem==null||req.m_resItem.m_itemData==null||req.m_resItem.m_itemData.m_shared==null)continue;
    words.Add(GameAccess.Localize(req.m_resItem.m_itemData.m_shared.m_name));
    words.Add(req.m_resItem.gameObject.name);
   }
   return string.Join(" ",words.ToArray()).ToLowerInvariant();
  }
 }
 [HarmonyPatch(typeof(InventoryGui),"UpdateRecipeList")]
 internal static class RecipeSearchFilter
 {
  private static void Prefix(List<Recipe> recipes)
  {
   if(recipes==null||!RecipeSearch.Active)return;
   // Filters in place the list passed to UpdateRecipeList, before the game builds entries from it.
   try{recipes.RemoveAll(delegate(Recipe r){return!RecipeSearch.Matches(r);});}
   catch(Exception e){Plugin.Warn("Recipe search: "+e.Message);}
  }
 }
}

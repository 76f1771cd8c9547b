using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL
{
    /// <summary>One card on a panel page: a setting, a heading or a custom entry.</summary>
    internal sealed class PanelCard
    {
        internal Setting Setting;
        internal CardKind Kind;
        internal string NameKey, HelpKey;
        /// <summary>
        /// Read every frame, so it must stay cheap and must not allocate heavily.
        /// </summary>
        internal System.Func<string> Example;       // state read live every frame (example and badge)
        internal System.Func<string> Title;         // section headings only; null for settings cards
        internal System.Func<Sprite> Icon;          // item portrait drawn at the card's left edge; null = none
        internal System.Func<bool> NoEffect;        // true for no-op values
        internal System.Func<string> DimNote;
        internal bool PlainExample;                 // example rendered as-is, for text that carries no label
        internal string ZeroKey;
        internal string FieldName;
        // everything below is geometry, recomputed only when the wrap width or the language changes (see LayoutVersion)
        internal float Height;
        internal float NameH, DescY, DescH, MetaY, MetaH, ExampleY, ExampleH, NoteY, NoteH;
        /// <summary>
        /// -1 never equals a real wrap width, so the first layout always measures.
        /// </summary>
        internal float LayoutWidth = -1f;
        /// <summary>
        /// -1 never equals a language version either, so geometry is always measured on first use.
        /// </summary>
        internal int LayoutVersion = -1;            // the language this geometry was measured in
        internal string ExampleCache, NoteCache;    // strings the rects above were measured from
        // per-frame scratch, valid only in the current frame
        internal bool Dim, Changed;
        /// <summary>
        /// Caches start as empty strings rather than null, so comparisons against freshly built
        /// text need no null check.
        /// </summary>
        internal string NameCache = "", KeyCache = "", DescCache = "", MetaCache = "", NoteDraw;
        internal string Unit = "", NumText;
        internal float UnitW;
        /// <summary>
        /// NaN is unequal to every number, itself included, so the first value shown always counts
        /// as changed.
        /// </summary>
        internal float NumShown = float.NaN;
    }

    // ---------------------------------------------------------------------
    // The page model
    // ---------------------------------------------------------------------

    /// <summary>A page of the settings panel, listed in the sidebar.</summary>
    internal sealed class PanelPage
    {
        internal string Id, TitleKey, IntroKey, IconPrefab;
        internal bool IconIsItem;
        internal StationDef Station;
        internal DeviceDef Device;
        internal AnimalDef Animal;
        internal int Custom;
        internal string SectionKey, GameName;
        internal bool Public;
        internal bool Staff;
        internal string GameTitle;
        /// <summary>
        /// -1 forces GameTitle to be fetched on first use and again after a language change.
        /// </summary>
        internal int GameTitleVersion = -1;              // language GameTitle was fetched in
        internal Sprite Icon;
        internal readonly List<PanelCard> Cards = new List<PanelCard>();
        internal string BoxText;
        internal float HeaderH, IntroH, BoxH;            // measured at the wrap width below
        /// <summary>
        /// Any new width or language version below triggers a remeasure of HeaderH, IntroH and
        /// BoxH.
        /// </summary>
        internal float HeaderWidth = -1f;                // < 0: never measured
        internal int HeaderVersion = -1;                 // language the wrap was measured in
        internal string TitleCache = "", IntroCache = ""; // what the rects above were measured from
        internal string SideTitle, SideSection;
        internal bool SideWraps;
        internal float SideH;
        internal int SideVersion = -1;
        internal float SideTextW = -1f;
    }
}

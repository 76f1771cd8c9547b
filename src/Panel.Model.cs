/*
 * Data holders for the settings panel. PanelCard describes one setting card: its setting, text
 * keys, delegates that supply live text, icon and state, and cached layout sizes. PanelPage groups
 * cards under a page together with cached header and sidebar measures. Each cache is tied to a
 * width and version pair that starts at -1, so the first pass always measures. Layout writes the
 * pass-state fields and drawing reads them in the same pass.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // One pre-laid-out setting card.
    internal sealed class PanelCard
    {
        internal Setting Setting;
        internal CardKind Kind;
        internal string NameKey, HelpKey, NameCache = "", KeyCache = "", DescCache = "", MetaCache = "";
        internal Func<string> Example;
        internal Func<string> Title, DimNote;
        internal Func<Sprite> Icon;
        internal Func<bool> NoEffect, LockWhenDim;
        internal bool PlainExample;
        internal string ZeroKey, FieldName;
        internal IntSetting[] Rgb;
        internal int Pick;
        internal string[] ActionKeys;
        internal Action<int> OnAction;
        internal Func<string> ButtonText;
        internal Func<string, string> FromStored, ToStored;
        internal float Height, NameH, DescY, DescH, MetaY, MetaH,
            ExampleY, ExampleH, NoteY, NoteH;
        internal string ExampleCache, NoteCache;
        /// <summary>
        /// -1 matches no real width or version, so the first layout pass always runs.
        /// </summary>
        internal float LayoutWidth = -1f;
        internal int LayoutVersion = -1;
        // Pass state written by layout and consumed by drawing.
        internal bool Dim, Changed;
        internal string NoteDraw;
        internal float UnitW;
        internal string Unit = "", NumText;
        /// <summary>
        /// NaN is unequal to every float, itself included, so any equality test against it fails
        /// until a number is stored.
        /// </summary>
        internal float NumShown = float.NaN;
    }

    // One game-like page and its cached player-facing explanation.
    internal sealed class PanelPage
    {
        internal string Id, TitleKey, IntroKey, IconPrefab, SectionKey, GameName;
        internal StationDef Station;
        internal DeviceDef Device;
        internal AnimalDef Animal;
        internal int Custom;
        internal bool Public, Staff, IconIsItem;
        internal string GameTitle, TitleCache = "", IntroCache = "";
        internal Sprite Icon;
        /// <summary>
        /// Starts at -1 so the game title is looked up on first use.
        /// </summary>
        internal int GameTitleVersion = -1;

        /// <summary>
        /// Readonly only fixes the list reference; cards can still be added or removed.
        /// </summary>
        internal readonly List<PanelCard> Cards = new List<PanelCard>();
        // Pass state that cannot ride along a shared card list.
        internal string BoxText;
        internal float HeaderH, IntroH, BoxH, HeaderWidth = -1f;
        internal int HeaderVersion = -1;
        internal string SideTitle, SideSection;
        internal bool SideWraps;
        internal float SideH;
        internal int SideVersion = -1;
        internal float SideTextW = -1f;
    }
}

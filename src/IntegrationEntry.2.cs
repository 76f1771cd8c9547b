/*
 * Holds one menu entry's details and loads its icon lazily, once. The Fit fields cache a computed
 * label layout, with FitWidth and FitVersion starting at -1 rather than a measured value.
 */
using System;
using BepInEx;
using UnityEngine;

namespace UltimateQOL
{
    // 使用scm整合后的菜单
    internal sealed class IntegrationEntry
    {
        internal string Guid;
        internal string Name = "";
        internal string Description = "";
        internal string Version = "";
        internal string IconPath;
        internal string Command;
        internal bool AdminOnly;
        internal bool ScmSelf;
        internal string Url;
        internal string FallbackPrefab; // vanilla button art
        internal bool FallbackIsPiece;
        internal object ScmRegistration;
        private Texture2D _icon;
        private bool _iconLoaded;
        internal Texture2D Icon
        {
            get
            {
                // _iconLoaded is set before loading, so a null result is kept and not retried. The
                // ScmIcon result takes precedence over the file at IconPath.
                if (_iconLoaded) return _icon;
                _iconLoaded = true;
                _icon = IntegrationHub.ScmIcon(ScmRegistration) ?? IntegrationHub.LoadIcon(IconPath, false);
                return _icon;
            }
        }

        // cached label layout
        internal string FitName;
        internal string FitDesc;
        internal string FitVersionText;
        internal float FitWidth = -1f;
        internal float FitDescH;
        internal int FitVersion = -1;
    }
}

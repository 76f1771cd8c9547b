using System;
using UnityEngine;

namespace UltimateQOL
{
    // One entry in the integrations list.
    internal sealed class IntegrationEntry
    {
        internal string Guid;
        internal string IconPath;
        internal string Command;
        internal bool AdminOnly;
        internal bool ScmSelf;
        internal string Url;
        internal string FallbackPrefab;
        internal bool FallbackIsPiece;

        // Registration object used for the icon; may be null.
        internal object ScmRegistration;

        private Texture2D _icon;
        private bool _iconLoaded;

        internal Texture2D Icon
        {
            get
            {
                // Loads once. A null result is kept as well, so a missing icon is not retried.
                if (_iconLoaded) return _icon;
                _iconLoaded = true;
                // The registration's icon takes precedence; the file at IconPath is the fallback.
                _icon = IntegrationHub.ScmIcon(ScmRegistration) ?? IntegrationHub.LoadIcon(IconPath, false);
                return _icon;
            }
        }

        internal string Name = "";
        internal string Description = "";
        internal string Version = "";

        // Cached text layout for a given width and version.
        internal float FitWidth = -1f;
        internal int FitVersion = -1;
        internal string FitName;
        internal string FitDesc;
        internal string FitVersionText;
        internal float FitDescH;
    }
}

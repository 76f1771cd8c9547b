using UnityEngine;

namespace UltimateQOL
{
    // The Ultimate Stone's art: the meshes, materials, sprites and colours that the prefab, the
    // live stone, its sparks, the map pins and the area show draw with. The stone's own art is
    // not part of the project, so each piece here is a blank placeholder: empty meshes, plain
    // materials on the sprite shader, blank sprites and plain colour values. HalfW and HalfT are
    // not art: they follow the stone's collider, since the bolt placement aims with them.
    internal static class UStoneArt
    {
        private static bool _tried;
        private static bool _built;

        internal static Mesh StepMesh, StoneMesh, StepGlowMesh, StoneGlowMesh, LettersMesh;
        internal static Mesh OuterMesh, InnerMesh, CircleMesh, ShardMesh;

        internal static Material RuneGlowMat, LettersMat, RunesMat, GlowMat, SparkMat;

        internal static Sprite Icon, PinOn, PinOff;

        internal static readonly Color Gold = new Color(1f, 0.84f, 0f, 1f);
        internal static readonly Color LettersOff = new Color(0.25f, 0.25f, 0.25f, 1f);
        internal static readonly Color FlashBlue = new Color(0.5f, 0.85f, 1f, 1f);
        internal static readonly Color RuneBlue = new Color(0.3f, 0.6f, 1f, 1f);
        internal static readonly Color Blue = new Color(0f, 0.4f, 1f, 1f);

        // The monolith's collider is 0.92 wide and 0.49 thick over its whole height, so the half
        // extents are the same at every height fraction s.
        internal static float HalfW(float s) { return 0.46f; }
        internal static float HalfT(float s) { return 0.245f; }

        /// <summary>
        /// Builds the art once. Later calls return the first result, so a failed build is not
        /// retried every frame.
        /// </summary>
        internal static bool Build()
        {
            if (_tried) return _built;
            _tried = true;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Warn("Ultimate Stone: no shader for the stone's art; the stone is shown without it.");
                return false;
            }

            StepMesh = Blank("UQ_StoneStep");
            StoneMesh = Blank("UQ_StoneMonolith");
            StepGlowMesh = Blank("UQ_StoneStepGlow");
            StoneGlowMesh = Blank("UQ_StoneGlow");
            LettersMesh = Blank("UQ_StoneLetters");
            OuterMesh = Blank("UQ_StoneOuterRing");
            InnerMesh = Blank("UQ_StoneInnerRing");
            CircleMesh = Blank("UQ_StoneCircle");
            ShardMesh = Blank("UQ_StoneShard");

            RuneGlowMat = Plain(shader, "UQ_StoneRuneGlow", RuneBlue);
            LettersMat = Plain(shader, "UQ_StoneLetters", LettersOff);
            RunesMat = Plain(shader, "UQ_StoneRunes", Color.white);
            GlowMat = Plain(shader, "UQ_StoneGlow", Color.white);
            SparkMat = Plain(shader, "UQ_StoneSpark", Color.white);

            Icon = BlankSprite("UQ_StoneIcon");
            PinOn = BlankSprite("UQ_StonePinOn");
            PinOff = BlankSprite("UQ_StonePinOff");
            _built = true;
            return true;
        }

        /// <summary>
        /// The masonry of the steps and the monolith: a copy of the source material, or a plain
        /// grey one when there is none.
        /// </summary>
        internal static Material StoneMaterial(Material source)
        {
            if (source != null)
                return new Material(source) { name = "UQ_StoneMasonry", hideFlags = HideFlags.HideAndDontSave };
            Shader shader = Shader.Find("Sprites/Default");
            return shader == null
                ? null
                : Plain(shader, "UQ_StoneMasonry", Color.grey);
        }

        private static Mesh Blank(string name)
        {
            return new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
        }

        private static Material Plain(Shader shader, string name, Color color)
        {
            return new Material(shader) { name = name, color = color, hideFlags = HideFlags.HideAndDontSave };
        }

        private static Sprite BlankSprite(string name)
        {
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
            Sprite s = Sprite.Create(t, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }
}

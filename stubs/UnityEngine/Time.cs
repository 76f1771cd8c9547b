// Stand-in for UnityEngine.Time: frame time, advanced by EngineLoop.Step in fixed steps.
namespace UnityEngine
{
    public static class Time
    {
        // Stand-in only: the length of one EngineLoop.Step in seconds (unscaled).
        public static float frameStep = 0.02f;

        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        /// <summary>
        /// Not smoothed here.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Advances only with EngineLoop steps here, not with wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance()
        {
            unscaledDeltaTime = frameStep;
            deltaTime = frameStep * timeScale;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            time = 0f;
            unscaledTime = 0f;
            timeScale = 1f;
            deltaTime = frameStep;
            unscaledDeltaTime = frameStep;
            frameCount = 0;
        }
    }
}

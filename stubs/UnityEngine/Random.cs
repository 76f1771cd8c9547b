// Stand-in for UnityEngine.Random: one shared seeded generator.
namespace UnityEngine
{
    public static class Random
    {
        // Stand-in only: the shared generator, reseeded by EngineLoop.Reset so tests repeat.
        internal static System.Random Rng = new System.Random(0);

        public static float value => (float)Rng.NextDouble();

        // Float range is inclusive of both ends, int range excludes max, as in Unity.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : Rng.Next(minInclusive, maxExclusive);

        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do { v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); } while (v.sqrMagnitude > 1f || v.sqrMagnitude < 1E-4f);
                return v.normalized;
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * 2f * Mathf.PI;
                float r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }
}

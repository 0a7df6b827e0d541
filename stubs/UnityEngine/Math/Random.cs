// Stand-in for the Unity engine: UnityEngine.Random (seedable, deterministic pseudo-random numbers).

namespace UnityEngine
{
    /// <summary>
    /// Draws from one System.Random seeded with 0, so unseeded runs repeat, unlike Unity, which
    /// seeds randomly at startup.
    /// </summary>
    public static class Random
    {
        static System.Random rng = new System.Random(0);

        /// <summary>Seeds the generator (the host's --seed and Engine.Reset use it).</summary>
        public static void InitState(int seed) => rng = new System.Random(seed);

        public static float value => (float)rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), t = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(t), r * Mathf.Sin(t), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
    }
}

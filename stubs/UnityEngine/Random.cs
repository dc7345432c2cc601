// Stand-in for UnityEngine.Random (Unity engine, not available here): a seedable global random source.
namespace UnityEngine
{
    public static class Random
    {
        static int s_Seed = System.Environment.TickCount;
        static System.Random s_Rng = new System.Random(s_Seed);

        public static int seed
        {
            get { return s_Seed; }
            set
            {
                s_Seed = value;
                s_Rng = new System.Random(value);
            }
        }

        /// <summary>
        /// Never reaches 1 here, unlike Unity, whose value includes 1.0.
        /// </summary>
        public static float value { get { return (float)s_Rng.NextDouble(); } }

        public static float Range(float min, float max) { return min + (float)s_Rng.NextDouble() * (max - min); }

        public static int Range(int min, int max) { return max > min ? s_Rng.Next(min, max) : min; }
    }
}

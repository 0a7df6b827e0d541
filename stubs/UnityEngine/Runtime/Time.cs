// Stand-in for the Unity engine: UnityEngine.Time (simulated, deterministic frame time; advanced by EngineLoop).
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time, s_FixedTime, s_Unscaled, s_Realtime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        static float s_FixedDeltaTime = 0.02f;
        static float s_TimeScale = 1f;

        internal static void Reset()
        {
            s_Time = s_FixedTime = s_Unscaled = s_Realtime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
            s_FixedDeltaTime = 0.02f;
            s_TimeScale = 1f;
            maximumDeltaTime = 1f / 3f;
        }

        /// <summary>The game time as seen by the caller (fixed time inside FixedUpdate), in double precision.</summary>
        internal static double CurrentTime => s_InFixedStep ? s_FixedTime : s_Time;

        public static float time => (float)CurrentTime;
        public static float deltaTime => s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        /// <summary>
        /// Returns the stored s_Realtime counter, whereas Unity's realtimeSinceStartup reads the
        /// real clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static int frameCount => s_FrameCount;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float fixedDeltaTime
        {
            get => s_FixedDeltaTime;
            set => s_FixedDeltaTime = value < 0.0001f ? 0.0001f : value;
        }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }
    }
}

/*
 * Constants that size and pace the silk stream and wrap effects, plus read-only properties that
 * forward SilkVisualPool's live counters.
 */
namespace MothraLarva1961
{
    /// <summary>
    /// Limits of the silk stream and wrap visuals.
    /// </summary>
    public static class SilkVisualBudget
    {
        /// <summary>
        /// Caps the stream length and every fiber's front.
        /// </summary>
        public const float MaxDistance = 200f;
        /// <summary>
        /// Units per second; at this speed a fiber crosses the full 200 in about 1.43 s.
        /// </summary>
        public const float DefaultSpeed = 140f;
        /// <summary>
        /// Per burst; fibers stop being fed once this much emitting time has passed.
        /// </summary>
        public const float EmitWindowSeconds = 6f;
        public const int MaxStreams = 8;
        public const int MaxWraps = 24;
        /// <summary>
        /// ReachedEnd needs at least this many fibers visible.
        /// </summary>
        public const int CoreFibersPerStream = 44;
        public const int MaxFibersPerStream = 64;
        /// <summary>
        /// Coverage 1 maps to this many wrap strands.
        /// </summary>
        public const int MaxFibersPerWrap = 128;
        public const int MaxCachedCollidersPerWrap = 96;
        public const int MaxQueuedImpacts = 12;
        public const int MaxSurfaceRaycastsPerFrame = 512;
        public const int MaxMeshes = 32;
        public const int MaxPooledGameObjects = 33;
        public const int MaxMaterials = 1;
        public const int MaxActiveFibers = 3584;
        public const int MaxMeshVertices = 195072;

        public static int ActiveStreams { get { return SilkVisualPool.CurrentStreams; } }
        public static int ActiveWraps { get { return SilkVisualPool.CurrentWraps; } }
        public static int ActiveFibers { get { return SilkVisualPool.CurrentFibers; } }
        public static int PeakActiveFibers { get { return SilkVisualPool.PeakFibers; } }
        public static int CreatedMeshes { get { return SilkVisualPool.MeshCount; } }
        public static int PoolExhaustions { get { return SilkVisualPool.Misses; } }
        public static int SurfaceRaycastsThisFrame { get { return SilkVisualPool.SurfaceRaycasts; } }
        public static bool ShaderUnavailable { get { return SilkVisualPool.NoShader; } }
    }
}

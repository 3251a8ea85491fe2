// Stand-in for the physics server's per-detector software image suppression (image protection) settings that
// a swept-bucket request carries: how many traces the image-protected result combines, which trace kinds, and
// whether the count restarts. The stand-in hardware has no images to suppress; it only keeps the settings.
using Keysight.Physics;

namespace Keysight.SAPhysics.SweptBuckets
{
    public class SoftwareImageSuppressionInfo
    {
        public uint ImageProtectedTraceCount { get; set; }

        public ImageProtectedTraceMode ImageProtectedTraceType { get; set; }

        public bool ResetTraceCount { get; set; }
    }
}

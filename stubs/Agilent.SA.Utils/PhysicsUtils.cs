// Stand-in for the platform's helpers that read settings back from the physics server: amplitude corrections,
// attenuation mapping and the external mixer. The stand-in hardware has no corrections switched on, a flat front
// end and no external mixer, so the helpers hand on plain settings objects.
using Agilent.Physics;
using Agilent.SAPhysics.ExternalMixing;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SA.Utils
{
    public static class AmpcorPhysicsUtil
    {
        /// <summary>Number of user amplitude-correction tables (as many as the MPAdapter handler gets).</summary>
        public static int AmpcorDefaultNumber
        {
            get { return 16; }
        }

        /// <summary>IDs of the amplitude corrections physics has switched on: none.</summary>
        public static string[] GetONAmpcorFromPhysics()
        {
            return new string[0];
        }
    }

    public static class AttenuationMappingUtils
    {
        /// <summary>The front-end setup for a mechanical attenuation; the flat stand-in front end needs no settings.</summary>
        public static AttenuationFrontEndSetup CalcFrontEndSetup(double mechAttenuation)
        {
            return new AttenuationFrontEndSetup();
        }
    }

    public static class ExtMixUtil
    {
        private static readonly object _lock = new object();
        private static MixerSetup _latest = new MixerSetup();

        /// <summary>The mixer setup physics handed out last.</summary>
        public static MixerSetup GetLatestMixerSetup()
        {
            lock (_lock)
            {
                return _latest;
            }
        }

        /// <summary>The mixer setup physics uses for the IF type: the current settings (there is no external mixer).</summary>
        public static MixerSetup GetNewMixerSetupFromPhysics(MixerSetup current, IFTypes ifType)
        {
            MixerSetup setup = new MixerSetup(current);
            lock (_lock)
            {
                _latest = setup;
            }
            return setup;
        }
    }
}

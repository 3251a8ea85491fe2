// Stand-in for the physics server's external-mixer setup. The engine only creates, copies and hands it on;
// the stand-in hardware has no external mixer, so it holds no settings.
namespace Agilent.SAPhysics.ExternalMixing
{
    public class MixerSetup
    {
        public MixerSetup()
        {
        }

        public MixerSetup(MixerSetup source)
        {
            DeepCopy(source);
        }

        /// <summary>Takes over the settings of source.</summary>
        public void DeepCopy(MixerSetup source)
        {
        }
    }
}

// Stand-in for the physics server's front-end (attenuation / gain) setup that a request carries. The stand-in
// hardware has a flat front end, so the setup holds no settings.
namespace Agilent.SAPhysics.PowerRanging
{
    public interface IFrontEndSetup
    {
    }

    public class AttenuationFrontEndSetup : IFrontEndSetup
    {
    }
}

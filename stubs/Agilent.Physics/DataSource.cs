// Stand-in for the physics server's data-source description: where a request's data comes from (the hardware,
// a simulation, a recording, a remote instrument) and, when simulated, which simulation.
namespace Agilent.Physics
{
    public class DataSource
    {
        public enum LocationType
        {
            Local,
            Acquisition,
            Direct,
            Dsp,
            File,
            Hads,
            HardwareDirect,
            Internal,
            LOCAL_PCIE,
            LocalCapturedData,
            LocalFile,
            LocalModel,
            LocalRecordedData,
            Native,
            Network,
            None,
            Physical,
            Remote,
            REMOTE_VILAN,
            RemoteVisaIpAddress,
            Simulated,
            SIMULATION = Simulated,
            VisaWithClientRecordedData,
        }

        public enum SimulationType
        {
            Default,
            Black,
            HadsPlayback,
            Ideal,
            Realtime,
            SAID,
        }
    }
}

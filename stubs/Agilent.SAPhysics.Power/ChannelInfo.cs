// Stand-in for the physics server's channel description of a multi-channel power measurement: the channel's
// centre and bandwidth as the client sets them, and the integrated power the server measured in it.
using System;

namespace Agilent.SAPhysics.Power
{
    [Serializable]
    public class ChannelInfo
    {
        public ChannelInfo()
        {
        }

        public ChannelInfo(double centerFrequency, double bandwidth)
        {
            CenterFrequency = centerFrequency;
            Bandwidth = bandwidth;
        }

        /// <summary>Centre of the channel, in Hz (absolute).</summary>
        public double CenterFrequency { get; set; }

        /// <summary>Integration bandwidth of the channel, in Hz.</summary>
        public double Bandwidth { get; set; }

        /// <summary>Measured power in the channel, in dBm.</summary>
        public double Power { get; set; }
    }
}

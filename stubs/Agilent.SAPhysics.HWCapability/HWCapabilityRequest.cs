// Stand-in for the physics server's hardware capability query. Here it reports the stand-in hardware's RBW filters:
// for each RBW shape ("Normal" = Gaussian, "Flattop") and each RBW setting (1 Hz to 8 MHz: E24 steps and 8 MHz), the
// noise bandwidth relative to the RBW.
using System;
using System.Collections;
using System.Threading;
using Agilent.Physics;

namespace Agilent.SAPhysics.HWCapability
{
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>Shape name -> (Hashtable: RBW in Hz (double) -> noise bandwidth factor (double)).</summary>
        public Hashtable RBWNoiseBW { get; set; }
    }

    public class HWCapabilityRequest : PhysicsRequest
    {
        private static readonly decimal[] E24 =
        {
            1.0m, 1.1m, 1.2m, 1.3m, 1.5m, 1.6m, 1.8m, 2.0m, 2.2m, 2.4m, 2.7m, 3.0m,
            3.3m, 3.6m, 3.9m, 4.3m, 4.7m, 5.1m, 5.6m, 6.2m, 6.8m, 7.5m, 8.2m, 9.1m,
        };

        private const double MaxRbw = 8e6;

        public event BaseCompleteEventHandler Complete;

        /// <summary>Answers the query at once.</summary>
        public CompleteEventArgs PreviewSettings()
        {
            return Capabilities(RequestID);
        }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            Complete?.Invoke(this, Capabilities(requestId));
        }

        private static CompleteEventArgs Capabilities(Guid requestId)
        {
            Hashtable table = new Hashtable();
            table["Normal"] = NoiseBandwidths(SimulatedInput.NoiseBandwidthFactor(RBWType.Gaussian));
            table["Flattop"] = NoiseBandwidths(SimulatedInput.NoiseBandwidthFactor(RBWType.Flattop));
            return new CompleteEventArgs { RequestID = requestId, RBWNoiseBW = table };
        }

        private static Hashtable NoiseBandwidths(double factor)
        {
            Hashtable rbws = new Hashtable();
            for (decimal decade = 1; decade <= (decimal)MaxRbw; decade *= 10)
            {
                foreach (decimal step in E24)
                {
                    double rbw = (double)(step * decade);
                    if (rbw <= MaxRbw)
                    {
                        rbws[rbw] = factor;
                    }
                }
            }
            rbws[MaxRbw] = factor;
            return rbws;
        }
    }
}

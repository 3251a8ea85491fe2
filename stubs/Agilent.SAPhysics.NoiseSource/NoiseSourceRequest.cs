// Stand-in for the physics server's noise source control: each Process() applies the power state and type to the
// noise source of the stand-in hardware and reads its EEPROM. The result carries the EEPROM table of a connected
// smart noise source (SimulatedInput.NoiseSourceEeprom: "FreqPointsNumber", "Frequency", "ENR"); with no smart
// source connected the table is empty.
using System;
using System.Collections;
using System.Threading;
using Agilent.Physics;

namespace Agilent.SAPhysics.NoiseSource
{
    public delegate void CompleteEventHandler(object sender, object args);

    public static class NoiseSourceShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>The EEPROM's fields by name (a missing field reads null).</summary>
        public Hashtable EepromData { get; set; } = new Hashtable();

        public EepromFormatType EepromFormatType { get; set; }

        public NoiseSourceType NoiseSourceType { get; set; }
    }

    public class NoiseSourceRequest : PhysicsRequest
    {
        public bool PowerOn { get; set; }

        public EepromFormatType EepromFormatType { get; set; }

        public NoiseSourceType NoiseSourceType { get; set; }

        public event CompleteEventHandler Complete;

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            Input.NoiseSourceOn = PowerOn;
            CompleteEventArgs args = new CompleteEventArgs
            {
                RequestID = requestId,
                EepromFormatType = EepromFormatType,
                NoiseSourceType = NoiseSourceType,
            };
            if (Input.SmartNoiseSourceConnected)
            {
                args.EepromData = (Hashtable)Input.NoiseSourceEeprom.Clone();
            }
            Complete?.Invoke(this, args);
        }
    }
}

// Stand-in for the physics server's streaming-mark part of the real-time results: every real-time result says
// whether the streaming marks fired while it was acquired, and the Streaming event reports the scale of the
// streamed data. The real-time request (Agilent.SAPhysics.RealTimeSA) fills these.
using System;
using Agilent.Physics;

namespace Keysight.SAPhysics.RealTimeSA
{
    public delegate void StreamingEventHandler(object sender, object args);

    public interface IMarkBitEventArgs
    {
        bool StreamingMarkBit1Fired { get; }

        bool StreamingMarkBit2Fired { get; }
    }

    /// <summary>What every real-time result carries besides its data.</summary>
    [Serializable]
    public class MarkBitEventArgs : PhysicsResultEventArgs, IMarkBitEventArgs
    {
        public bool ADCOverRange { get; set; }

        /// <summary>True when the result comes from the auxiliary digital IF.</summary>
        public bool IsAuxiliaryData { get; set; }

        public bool StreamingMarkBit1Fired { get; set; }

        public bool StreamingMarkBit2Fired { get; set; }
    }
}

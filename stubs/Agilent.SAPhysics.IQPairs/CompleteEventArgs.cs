// Stand-in for the physics server's I/Q-pairs result: the captured samples (DataFloat: I, Q interleaved, volts
// into 50 ohm, AcquisitionPoints pairs), the sample interval and IF bandwidth achieved, and the ADC over-range
// flag. PreviewSettings returns the same arguments without samples. Also the result delegate and the shims
// that wrap a client's handler for it.
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.IQPairs
{
    public delegate void CompleteEventHandler(object sender, object args);

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public int AcquisitionPoints { get; set; }

        /// <summary>IF bandwidth achieved, in Hz.</summary>
        public double ActualIFBW { get; set; }

        public bool ADCOverRange { get; set; }

        /// <summary>Time between samples, in s.</summary>
        public double SampleInterval { get; set; }

        /// <summary>The samples as raw 32-bit words (the stand-in delivers floats only).</summary>
        public int[] Data { get; private set; }

        /// <summary>The samples: I, Q interleaved.</summary>
        public float[] DataFloat { get; private set; }

        public void setData(int[] data)
        {
            Data = data;
        }

        public void setDataFloat(float[] data)
        {
            DataFloat = data;
        }
    }

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        /// <summary>A handler named as a method group; it becomes the result delegate it is assigned to.</summary>
        public static ResultHandler Create(Action<object, object> handler)
        {
            return new ResultHandler(handler);
        }

        /// <summary>A result handler that converts to the result delegates of the I/Q-pairs and APD requests.</summary>
        public sealed class ResultHandler
        {
            private readonly Action<object, object> _handler;

            internal ResultHandler(Action<object, object> handler)
            {
                _handler = handler;
            }

            public static implicit operator CompleteEventHandler(ResultHandler handler)
            {
                return new CompleteEventHandler(handler._handler);
            }

            public static implicit operator Agilent.SAPhysics.Apd.NewPersistenceDataEventHandler(ResultHandler handler)
            {
                return new Agilent.SAPhysics.Apd.NewPersistenceDataEventHandler(handler._handler);
            }
        }
    }

    /// <summary>Wraps a client's result handler for one remote instrument's buffer; in process it is the handler itself.</summary>
    public static class EventShim1
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler, int bufferIndex)
        {
            return handler;
        }
    }
}

// Stand-in for the physics server's baseband I/Q request. Its settings are per receiver (A = index 0, B = 1);
// the stand-in hardware has receiver A only. On Process it captures BlockSize[0] * BlocksPerCapture[0] complex
// samples at SampleRate when receiver A is enabled, and raises Complete on the worker thread. The baseband input
// is the simulated input seen at 0 Hz (its tones below SampleRate / 2 are baseband tones, plus its noise). The
// samples go to ReceiverDataChAFloat and to the client-side buffer the client gave.
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.IQPairs;

namespace Agilent.SAPhysics.BBIQ
{
    public delegate void CompleteEventHandler(object sender, object args);

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>Samples per receiver.</summary>
        public int[] AcquisitionPoints { get; set; } = new int[2];

        public bool[] ADCOverRange { get; set; } = new bool[2];

        /// <summary>Receiver A's samples: I, Q interleaved, volts.</summary>
        public float[] ReceiverDataChAFloat { get; set; }

        /// <summary>Time between samples, in s.</summary>
        public double SampleInterval { get; set; }
    }

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }

    public class BBIQRequest : PhysicsRequest
    {
        public event CompleteEventHandler Complete;

        /// <summary>Samples per block, per receiver.</summary>
        public int[] BlockSize { get; } = { 1024, 1024 };

        /// <summary>Blocks per capture, per receiver.</summary>
        public int[] BlocksPerCapture { get; } = { 1, 1 };

        public InputModeEnum[] InputMode { get; } = { InputModeEnum.IQ, InputModeEnum.Disable };

        public DataFormat DataFormat { get; set; }

        /// <summary>Physics does the whole measurement itself; the client copies no samples.</summary>
        public bool DeepCapture { get; set; }

        /// <summary>Samples per second.</summary>
        public double SampleRate { get; set; } = 10e6;

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            RaiseWaitForTrigger(requestId, true);
            CompleteEventArgs args = new CompleteEventArgs { RequestID = requestId, SampleInterval = 1 / SampleRate };
            int points = InputMode[0] != InputModeEnum.Disable ? BlockSize[0] * BlocksPerCapture[0] : 0;
            args.AcquisitionPoints[0] = points;
            if (points > 0)
            {
                float[] iq = IQCapture.Capture(Input, 0, args.SampleInterval, points);
                args.ReceiverDataChAFloat = iq;
                args.ADCOverRange[0] = IQCapture.IsOverRange(iq, points, 0, 0);
                IQCapture.FillClientBuffers(PhysicsParameters.DataMarshallingObject, 0, iq, iq.Length);
            }

            if (!cancel.IsCancellationRequested)
            {
                Complete?.Invoke(this, args);
            }
        }
    }
}

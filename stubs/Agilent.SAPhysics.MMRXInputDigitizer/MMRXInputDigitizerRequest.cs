// Stand-in for the physics server's MMRX input digitizer (the audio input ADC). On Process it digitizes NumPoints
// real samples (volts) of the simulated input at SampleRate, behind an anti-alias filter (the tones below
// SampleRate / 2 plus the noise of that band), writes them into the client-side buffer the client gave the request
// (the only place the engine reads them) and raises WaitForTrigger and Complete on the worker thread.
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.IQPairs;

namespace Agilent.SAPhysics.MMRXInputDigitizer
{
    public delegate void CompleteEventHandler(object sender, object args);

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
    }

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim1
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }

    public class MMRXInputDigitizerRequest : PhysicsRequest
    {
        public event CompleteEventHandler Complete;

        /// <summary>Samples per acquisition.</summary>
        public int NumPoints { get; set; }

        /// <summary>Samples per second.</summary>
        public double SampleRate { get; set; } = 48000;

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            RaiseWaitForTrigger(requestId, true);
            float[] samples = new float[NumPoints];
            Input.FillReal(samples, 0, 1 / SampleRate, NumPoints);
            IQCapture.FillClientBuffers(PhysicsParameters.DataMarshallingObject, 0, samples, NumPoints);
            if (!cancel.IsCancellationRequested)
            {
                Complete?.Invoke(this, new CompleteEventArgs { RequestID = requestId });
            }
        }
    }
}

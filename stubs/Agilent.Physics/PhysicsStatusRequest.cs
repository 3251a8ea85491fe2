// Stand-in for the physics server's status request: once processed, it reports whether a smart noise source is
// connected to the stand-in hardware (SimulatedInput.SmartNoiseSourceConnected), and reports again each time a
// source is plugged in or out, until the request is disposed.
using System;
using System.Threading;
using Agilent.SAPhysics.PhysicsStatus;

namespace Agilent.Physics
{
    public class PhysicsStatusRequest : PhysicsRequest
    {
        private SimulatedInput _watched;

        public event CompleteEventHandler Complete;

        public override void Process()
        {
            if (_watched == null)
            {
                _watched = Input;
                _watched.SmartNoiseSourceChanged += OnSmartNoiseSourceChanged;
            }
            base.Process();
        }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            Complete?.Invoke(this, new CompleteEventArgs(Input.SmartNoiseSourceConnected) { RequestID = requestId });
        }

        private void OnSmartNoiseSourceChanged(object sender, EventArgs e)
        {
            base.Process();
        }

        public override void Dispose()
        {
            if (_watched != null)
            {
                _watched.SmartNoiseSourceChanged -= OnSmartNoiseSourceChanged;
                _watched = null;
            }
            base.Dispose();
        }
    }
}

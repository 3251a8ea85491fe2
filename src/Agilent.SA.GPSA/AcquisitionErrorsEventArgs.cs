/*
 * Carries the physics errors reported by an acquisition to event handlers, using an empty array
 * when none are supplied.
 */
namespace Agilent.SA.GPSA
{
    using Agilent.Physics;
    using System;

    public class AcquisitionErrorsEventArgs : EventArgs
    {
        public PhysicsInformation[] Errors;

        public AcquisitionErrorsEventArgs()
        {
            this.Errors = new PhysicsInformation[0];
        }

        public AcquisitionErrorsEventArgs(PhysicsInformation[] errors)
        {
            this.Errors = errors;
        }
    }
}

// Stand-in for the instrument's physics status service: reports failures of the physics server that no request
// result carries (UnhandledException) and the USB preamp overload flag. Without an instrument there is no server
// to fail and no preamp, so the stand-in never raises and reports no overload.
using System;

namespace Agilent.SA.InstInterfaces
{
    public interface IPhysicsStatusProvider
    {
        event UnhandledExceptionEventHandler UnhandledException;

        bool UsbPreampOverloadStatus();
    }

    public class PhysicsStatusProvider : IPhysicsStatusProvider
    {
        public event UnhandledExceptionEventHandler UnhandledException;

        public bool UsbPreampOverloadStatus()
        {
            return false;
        }
    }
}

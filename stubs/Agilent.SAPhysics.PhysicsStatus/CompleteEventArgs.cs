// Stand-in for the physics server's status report: whether a smart noise source (SNS) is connected. The client may
// overrule the report (SetSNSConnected) when it found the source unreadable.
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.PhysicsStatus
{
    public delegate void CompleteEventHandler(object sender, object args);

    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public CompleteEventArgs(bool snsConnected)
        {
            SNSConnected = snsConnected;
        }

        public bool SNSConnected { get; private set; }

        public void SetSNSConnected(bool connected)
        {
            SNSConnected = connected;
        }
    }
}

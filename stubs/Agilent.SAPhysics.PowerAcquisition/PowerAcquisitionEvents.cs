// Stand-in for the results of the physics server's power-vs-time (zero-span) acquisition: the partial results
// (NewData: the points measured since the last part, per detector) and the end of the acquisition (Complete: the
// last part).
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.PowerAcquisition
{
    public delegate void CompleteEventHandler(object sender, object args);

    public delegate void NewDataEventHandler(object sender, object args);

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        public static T Create<T>(T handler) where T : Delegate
        {
            return handler;
        }
    }

    /// <summary>One part of an acquisition: the next points in time.</summary>
    [Serializable]
    public class NewDataEventArgs : BucketDataEventArgs
    {
    }

    /// <summary>The last part of an acquisition.</summary>
    [Serializable]
    public class CompleteEventArgs : NewDataEventArgs
    {
    }
}

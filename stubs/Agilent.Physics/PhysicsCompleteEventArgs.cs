// Stand-in for the physics server's playback completion message: when a recorded measurement is played back, the
// instrument event notifier announces the recorded completion of a request (its id), the recorded result
// arguments by property name, and how many points the first data trace held. It only carries these values.
using System;
using System.Collections.Generic;

namespace Agilent.Physics
{
    [Serializable]
    public class PhysicsCompleteEventArgs : EventArgs
    {
        /// <summary>The request id the playback was started with.</summary>
        public Guid ID { get; set; }

        /// <summary>Number of valid points recorded in the first data trace.</summary>
        public long NumValidPointsData1 { get; set; }

        /// <summary>The recorded result arguments: property name to value.</summary>
        public Dictionary<string, object> ResultArgsTable { get; set; } = new Dictionary<string, object>();
    }
}

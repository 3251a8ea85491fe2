// Stand-in for the result record the instrument's event recorder replays during playback
// (IInstrumentEventNotifier.SendPhysicsComplete): which playback request it answers, how many points the first
// data array holds, and the recorded result args as name/value pairs. Declared here for the notifier; only the
// members the acquisition buffers read.
using System;
using System.Collections.Generic;

namespace Agilent.Physics
{
    [Serializable]
    public class PhysicsCompleteEventArgs : EventArgs
    {
        /// <summary>The playback request id passed to PhysicsProcessRequest.</summary>
        public Guid ID { get; set; }

        public int NumValidPointsData1 { get; set; }

        public Dictionary<string, object> ResultArgsTable { get; set; } = new Dictionary<string, object>();
    }
}

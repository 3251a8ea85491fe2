// Stand-in for the instrument's event recorder ("X-ray" record and playback of measurements): while recording,
// the acquisition buffers and the sweep engine send it their physics settings, results and data; during playback
// it replays recorded physics results through SendPhysicsComplete instead of the physics server.
// Without an instrument nothing is recorded and nothing played back: IsRecording and IsPlayback are false, the
// Send methods keep nothing, and the playback-only members (the engine calls them only while IsPlayback is true)
// refuse, since there is no recording to replay.
using System;
using System.Collections.Generic;
using Agilent.Common.MemoryManager;
using Agilent.Physics;

namespace Agilent.SA.InstInterfaces
{
    public interface IInstrumentEventNotifier
    {
        bool IsRecording { get; }

        bool IsPlayback { get; }

        /// <summary>Raised during playback with a recorded result, for the request started by PhysicsProcessRequest.</summary>
        event EventHandler<PhysicsCompleteEventArgs> SendPhysicsComplete;

        /// <summary>Records a physics step: the result's properties as text, the serialized result args and the data.</summary>
        void SendPhysicsInformation(string source, Dictionary<string, object> attributes, PhysicsState state,
            byte[] serializedArgs, ArraySegmentEx<float> data, int numPoints = 0);

        /// <summary>Records the settings a client started an operation with.</summary>
        void SendUserInformation(string source, Dictionary<string, object> parameters);

        /// <summary>During playback: replays the next recorded result under requestId.</summary>
        void PhysicsProcessRequest(Guid requestId);

        /// <summary>During playback: rebuilds a recorded result args object.</summary>
        T CreatePhysicsCompleteArgs<T>(Dictionary<string, object> resultArgs);

        object CreatePhysicsCompleteArgs(Type argsType, Dictionary<string, object> resultArgs);

        /// <summary>During playback: copies the recorded raw data into data and tells its format.</summary>
        RawDataType FillRawData(ArraySegmentEx<float> data);
    }

    public class InstrumentEventNotifier : IInstrumentEventNotifier
    {
        public bool IsRecording
        {
            get { return false; }
        }

        public bool IsPlayback
        {
            get { return false; }
        }

        public event EventHandler<PhysicsCompleteEventArgs> SendPhysicsComplete;

        public void SendPhysicsInformation(string source, Dictionary<string, object> attributes, PhysicsState state,
            byte[] serializedArgs, ArraySegmentEx<float> data, int numPoints = 0)
        {
        }

        public void SendUserInformation(string source, Dictionary<string, object> parameters)
        {
        }

        public void PhysicsProcessRequest(Guid requestId)
        {
            throw NotPlayingBack();
        }

        public T CreatePhysicsCompleteArgs<T>(Dictionary<string, object> resultArgs)
        {
            throw NotPlayingBack();
        }

        public object CreatePhysicsCompleteArgs(Type argsType, Dictionary<string, object> resultArgs)
        {
            throw NotPlayingBack();
        }

        public RawDataType FillRawData(ArraySegmentEx<float> data)
        {
            throw NotPlayingBack();
        }

        private static InvalidOperationException NotPlayingBack()
        {
            return new InvalidOperationException("Nothing was recorded, so there is nothing to play back.");
        }
    }
}

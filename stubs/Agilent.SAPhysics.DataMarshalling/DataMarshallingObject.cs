// Stand-in for the physics server's data marshalling: the client-side buffers a client hands to a request, which
// the server may fill directly instead of copying its results into the result arguments.
using System;
using System.Collections.Generic;

namespace Agilent.SAPhysics.DataMarshalling
{
    public class DataMarshallingObject
    {
        private readonly List<ClientSideBuffer> _buffers = new List<ClientSideBuffer>();

        public IList<ClientSideBuffer> Buffers { get { return _buffers; } }

        public void AddBuffer(ClientSideBuffer buffer)
        {
            _buffers.Add(buffer);
        }

        public void ClearBuffers()
        {
            _buffers.Clear();
        }
    }

    public class ClientSideBuffer
    {
        /// <summary>Which trace of an image-protected sweep a buffer receives.</summary>
        public enum DetectorTraceEnum
        {
            Clear,
            Average,
            Max,
            Min,
        }

        public ClientSideBuffer(object clientBuffer, int dataLength)
            : this(clientBuffer, dataLength, 0, 0, 0, 0, Guid.Empty)
        {
        }

        public ClientSideBuffer(object clientBuffer, int dataLength, int flags, long timestamp, long triggerOffset, int detector)
            : this(clientBuffer, dataLength, flags, timestamp, triggerOffset, detector, Guid.Empty)
        {
        }

        public ClientSideBuffer(object clientBuffer, int dataLength, int flags, long timestamp, long triggerOffset, int detector, Guid captureId)
        {
            ClientBuffer = clientBuffer;
            DataLength = dataLength;
            Flags = flags;
            Timestamp = timestamp;
            TriggerOffset = triggerOffset;
            Detector = detector;
            CaptureID = captureId;
        }

        /// <summary>The client's memory: an array segment, or a playback buffer.</summary>
        public object ClientBuffer { get; set; }

        public int ClientBufferOffset { get; set; }

        /// <summary>Values (or, for a playback, scans) the buffer takes.</summary>
        public long DataLength { get; set; }

        /// <summary>Where the data starts in the server's record (for a playback: the first scan number).</summary>
        public long DataOffset { get; set; }

        public int Flags { get; set; }

        public long Timestamp { get; set; }

        public long TriggerOffset { get; set; }

        /// <summary>Detector number (1-based) whose data goes to this buffer.</summary>
        public int Detector { get; set; }

        public DetectorTraceEnum DetectorTrace { get; set; }

        public int Channel { get; set; }

        public Guid CaptureID { get; set; }
    }
}

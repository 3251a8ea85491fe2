// Stand-in for the physics server's capture playback request: it reads back what a real-time request stored in
// the capture memory (RealTimeSA.ScanHistory, per capture ID: channel 0 spectrogram lines, channel 1 power-vs-time
// slices, numbered from the start of the acquisition). On Process, on the worker thread:
// - GetRanges: CapturesFound[0] gives, per channel, the number of scans stored under CaptureID (the newest scan is
//   that number - 1); successful when the capture holds any channel.
// - GetHistory: for each playback buffer the client gave (client-side buffer with a SpectrogramPlaybackBuffer: its
//   CaptureID, Channel, DataOffset = first scan number, DataLength), copies up to Length scans from scan
//   DataOffset + Offset on into it (data and scan times) and sets Length to the number copied (scans older than
//   the memory holds are gone); successful when the capture channel exists.
// Then it raises Complete.
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.RealTimeSA;

namespace Agilent.SAPhysics.CapturePlayback
{
    public delegate void CompleteEventHandler(object sender, object args);

    /// <summary>What the capture memory holds under one capture ID.</summary>
    [Serializable]
    public class CaptureInfo
    {
        public Guid CaptureID { get; set; }

        /// <summary>Scans stored per channel (0: spectrogram, 1: power vs time).</summary>
        public long[] AcquisitionPoints { get; set; }
    }

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public CaptureInfo[] CapturesFound { get; set; } = new CaptureInfo[0];

        public bool SuccessfulOperation { get; set; }
    }

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }

    public class CapturePlaybackRequest : PhysicsRequest
    {
        /// <summary>Capture memory channels: spectrogram, power vs time.</summary>
        private const int Channels = 2;

        public event CompleteEventHandler Complete;

        public Guid CaptureID { get; set; }

        public int Channel { get; set; }

        public DataFormatEnum DataFormat { get; set; }

        /// <summary>The client's playback buffers.</summary>
        public DataMarshallingObject DataMarshallingObject
        {
            get { return PhysicsParameters.DataMarshallingObject; }
            set { PhysicsParameters.DataMarshallingObject = value; }
        }

        /// <summary>Scans to read; after a GetHistory, the scans read.</summary>
        public long Length { get; set; }

        /// <summary>Scans to skip after each buffer's first scan.</summary>
        public long Offset { get; set; }

        public OperationEnum Operation { get; set; }

        public Guid ResourceHandle { get; set; }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            CompleteEventArgs args = new CompleteEventArgs { RequestID = requestId };
            if (Operation == OperationEnum.GetRanges)
            {
                CaptureInfo capture = new CaptureInfo { CaptureID = CaptureID, AcquisitionPoints = new long[Channels] };
                for (int channel = 0; channel < Channels; channel++)
                {
                    ScanHistory history = ScanHistory.Find(CaptureID, channel);
                    if (history != null)
                    {
                        capture.AcquisitionPoints[channel] = history.NextScan;
                        args.SuccessfulOperation = true;
                    }
                }
                args.CapturesFound = new[] { capture };
            }
            else
            {
                long copied = 0;
                foreach (ClientSideBuffer buffer in DataMarshallingObject.Buffers)
                {
                    SpectrogramPlaybackBuffer playback = buffer.ClientBuffer as SpectrogramPlaybackBuffer;
                    Guid captureId = buffer.CaptureID != Guid.Empty ? buffer.CaptureID : CaptureID;
                    ScanHistory history = playback == null ? null : ScanHistory.Find(captureId, buffer.Channel);
                    if (history != null)
                    {
                        int count = (int)Math.Min(Length, buffer.DataLength);
                        copied += history.Copy(buffer.DataOffset + Offset, count, playback);
                        args.SuccessfulOperation = true;
                    }
                }
                Length = copied;
            }

            if (!cancel.IsCancellationRequested)
            {
                Complete?.Invoke(this, args);
            }
        }
    }
}

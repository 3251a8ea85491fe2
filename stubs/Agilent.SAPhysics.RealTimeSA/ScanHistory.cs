// Stand-in for the capture memory of the real-time hardware: the scans a real-time request stores (channel 0:
// spectrogram lines, channel 1: power-vs-time slices), numbered from the start of the acquisition, kept per
// capture ID in a ring of Depth scans. The request writes them; the spectrogram/PvT events and a playback of
// the capture (CaptureID, Channel, scan offset and count) read them.
using System;
using System.Collections.Generic;

namespace Agilent.SAPhysics.RealTimeSA
{
    public class ScanHistory
    {
        /// <summary>Scans the capture memory holds per channel.</summary>
        public const int Depth = 1000;

        private static readonly Dictionary<Tuple<Guid, int>, ScanHistory> _captures = new Dictionary<Tuple<Guid, int>, ScanHistory>();

        private readonly object _lock = new object();
        private double[] _data = new double[0];
        private long[] _times = new long[0];

        /// <summary>Values per scan.</summary>
        public int Width { get; private set; }

        /// <summary>Number of the oldest scan held.</summary>
        public long FirstScan { get; private set; }

        /// <summary>Number the next stored scan gets; NextScan - 1 is the newest one.</summary>
        public long NextScan { get; private set; }

        /// <summary>The scans stored under a capture ID and channel, or null.</summary>
        public static ScanHistory Find(Guid captureId, int channel)
        {
            lock (_captures)
            {
                ScanHistory history;
                _captures.TryGetValue(Tuple.Create(captureId, channel), out history);
                return history;
            }
        }

        /// <summary>
        /// Prepares a capture for an acquisition whose first scan gets number firstScan: the scans before it are
        /// kept (an acquisition resumed after a pause), the later ones dropped; a new width or a start at scan 0
        /// (or past the newest scan) drops them all.
        /// </summary>
        internal static ScanHistory Open(Guid captureId, int channel, int width, long firstScan)
        {
            ScanHistory history;
            lock (_captures)
            {
                Tuple<Guid, int> key = Tuple.Create(captureId, channel);
                if (!_captures.TryGetValue(key, out history))
                {
                    history = new ScanHistory();
                    _captures.Add(key, history);
                }
            }
            history.Restart(width, firstScan);
            return history;
        }

        private void Restart(int width, long firstScan)
        {
            lock (_lock)
            {
                if (width != Width || firstScan == 0 || firstScan > NextScan)
                {
                    Width = width;
                    _data = new double[Depth * width];
                    _times = new long[Depth];
                    FirstScan = firstScan;
                }
                NextScan = firstScan;
                FirstScan = Math.Min(FirstScan, NextScan);
            }
        }

        internal void Add(double[] scan, long time)
        {
            lock (_lock)
            {
                int slot = (int)(NextScan % Depth);
                Array.Copy(scan, 0, _data, slot * Width, Width);
                _times[slot] = time;
                NextScan++;
                FirstScan = Math.Max(FirstScan, NextScan - Depth);
            }
        }

        /// <summary>Copies count scans from scan number first on into a playback buffer; returns the count copied.</summary>
        public int Copy(long first, int count, SpectrogramPlaybackBuffer buffer)
        {
            long[] times = new long[count];
            int copied = Copy(first, count, buffer.SliceData, 0, times);
            for (int i = 0; i < copied; i++)
            {
                buffer.SliceTimes[i] = (ulong)times[i];
            }
            return copied;
        }

        /// <summary>Copies count scans from scan number first on (those still held) into data and times.</summary>
        internal int Copy(long first, int count, double[] data, int dataOffset, long[] times)
        {
            lock (_lock)
            {
                int copied = 0;
                for (long scan = Math.Max(first, FirstScan); copied < count && scan < NextScan; scan++)
                {
                    int slot = (int)(scan % Depth);
                    Array.Copy(_data, slot * Width, data, dataOffset + copied * Width, Width);
                    times[copied] = _times[slot];
                    copied++;
                }
                return copied;
            }
        }
    }
}

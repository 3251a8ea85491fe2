using System;
using System.Threading;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;
using Data = Agilent.SA.GPSA.GpsaEngine.Data;

namespace GpsaEngine.Tests
{
    /// <summary>Signal tracking, the DRI trace and the trace history over several sweeps of the physics stand-in.</summary>
    public class TrackStorageTests
    {
        /// <summary>
        /// Marker 1 is put on a -40 dBm tone; once tracking has taken it as reference, the marker follows the tone
        /// a little (within 2.5 % of the span) and far, and stays where it is when the tone is gone.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]      // LegacyEmuMode: the legacy tracker
        public void SignalTrackKeepsMarkerOneOnAMovingTone(bool legacy)
        {
            var platform = Agilent.SA.GPSA.GpsaEngine.BuildFakePlatformDatabase();
            if (legacy)
            {
                platform["LegacyEmuMode"] = new Agilent.Common.Data.EnumParameter();
            }
            using (var b = new Bench(platform, 1.0e9, -40))
            {
                var e = b.Engine;
                Marker m = e.Markers[0];
                m.Mode = MarkerMode.Normal;
                b.Sweep();
                Assert.True(e.PeakSearch(1, PeakSearchType.MAX));
                e.SignalTrack.Active = true;
                b.Again();

                b.Tones(1.002e9, -40);
                b.Again();
                Assert.True(e.SignalTrack.Valid);
                Assert.Equal(1.002e9, m.X);
                b.Tones(1.03e9, -40);
                b.Again();
                Assert.True(e.SignalTrack.Valid);
                Assert.Equal(1.03e9, m.X);
                Assert.Equal(-40, m.Y, 0.1);

                b.Tones();
                b.Again();
                Assert.False(e.SignalTrack.Valid);
                Assert.Equal(1.03e9, m.X);
            }
        }

        [Fact]
        public void DriTraceIsTheLatestRawSweep()
        {
            using (var b = new Bench(1.01e9, -10))
            {
                var e = b.Engine;
                e.UserTraceHandler.ModeChange(0, TraceTypes.Maxhold);
                b.Sweep();
                b.Tones(1.01e9, -20);
                b.Again();

                int driResults = 0;
                e.ResultsChanged += (sender, args) =>
                {
                    if (((Agilent.SA.GPSA.GpsaEngine.DataChangeEventArgs)args).ChangedData == Data.DRITrace)
                    {
                        driResults++;
                    }
                };
                e.DRITraceHandler.DRIState = true;
                e.DataChanged(Data.DRITrace);
                Assert.Equal(1, driResults);
                ISpectrum dri = e.DRITraceHandler.DRITrace;
                Assert.Same(e.Sweep.Data[0], dri);
                Assert.Equal(-20, dri.Y[dri.FindIFromVal(1.01e9)], 0.1);
                Assert.Equal(-10, b.TraceAt(0, 1.01e9), 0.1);         // trace 1 holds the max
            }
        }

        /// <summary>
        /// With storage on, trace 1 keeps every sweep as a slot (1 the newest); markers and the all-slot searches
        /// read the slots; pausing keeps them, resuming stores the next sweep. The engine's own simulation, in the
        /// FFT technique, makes three sweeps of known shape: steps up to -15 dBm from 1.03 GHz on, a fall-off from
        /// -10 dBm at 950 MHz, and noise below -80 dBm.
        /// </summary>
        [Fact]
        public void StoredSweepsStayReadableThroughPauseAndResume()
        {
            using (var b = new Bench())
            {
                var e = b.Engine;
                ((UserTraceHandler)e.UserTraceHandler).SetStorageOn(true, 0);
                foreach (var shape in new[] { SweepSpec.SimulationType.Stepped, SweepSpec.SimulationType.Falloff, SweepSpec.SimulationType.Noise })
                {
                    b.Sweep(p =>
                    {
                        p.DataSourceType = SweepSpec.DataSourceType.InternalSimulated;
                        p.AcquisitionTech = AcquisitionTech.IF_FFT;
                        p.SimulationType = shape;
                    });
                }

                ITimePlots slots = e.UserTraces[0].Output;
                Assert.Equal(4, slots.NumValidSlots);                 // slot 0, the trace, and 3 stored sweeps
                Assert.True(slots.StartTimeForSlot(3) < slots.StartTimeForSlot(2));
                Assert.True(slots.StartTimeForSlot(2) < slots.StartTimeForSlot(1));
                Marker m = e.Markers[0];
                m.Mode = MarkerMode.Normal;
                Assert.True(e.PeakSearch(1, PeakSearchType.MaxAll));
                Assert.Equal(0.95e9, m.X);
                Assert.Equal(-10, m.Y, 0.01);
                Assert.Equal(2, m.ZIndex);
                m.ZIndex = 0;
                Assert.True(e.PeakSearch(1, PeakSearchType.MaxPeakAll));
                Assert.Equal(0.95e9, m.X);
                Assert.Equal(2, m.ZIndex);
                m.Mode = MarkerMode.Delta;                            // its reference, marker 2, is off: fixed on slot 2
                e.DataChanged(Data.BaseMarkers);
                Assert.Equal(-10, e.Markers[1].Y, 0.01);
                Assert.Equal(0, m.DeltaY, 0.01);
                m.Mode = MarkerMode.Normal;

                var paused = new ManualResetEvent(false);
                e.Paused += (sender, args) => paused.Set();
                Assert.True(e.Pause(true));
                Assert.True(paused.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.True(e.EnginePaused);
                m.ZIndex = 3;
                m.X = 1.04e9;
                e.DataChanged(Data.BaseMarkers);
                Assert.Equal(-15, m.Y, 0.01);

                var completed = new ManualResetEvent(false);
                e.Completed += (sender, args) => completed.Set();
                Assert.True(e.Pause(false));
                Assert.True(completed.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.False(e.EnginePaused);
                Assert.Equal(5, slots.NumValidSlots);
                Assert.Equal(-15, slots.FindYArrayFromZIndex(4)[900], 0.01);
                Assert.True(slots.FindYArrayFromZIndex(1)[900] < -79);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Agilent.Physics;
using Agilent.SA.InstInterfaces;
using Agilent.SA.MAC;
using Agilent.SAPhysics.Apd;
using Agilent.SAPhysics.BBIQ;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.MMRXInputDigitizer;
using GpsaHost;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>The capture buffers a caller drives itself, on requests of the stand-in physics.</summary>
    public class IQBufferTests
    {
        /// <summary>
        /// Registers the host services, then builds a request factory whose simulated input holds a
        /// single tone at toneHz and -20 dBm.
        /// </summary>
        private static PhysicsRequestFactory Physics(double toneHz)
        {
            Program.RegisterServices();
            PhysicsRequestFactory physics = new PhysicsRequestFactory("localhost");
            physics.Input.AddTone(toneHz, -20.0);
            return physics;
        }

        /// <summary>Enables, sets up and starts the buffer; the first Complete (or NewData) it raises.</summary>
        private static T Acquire<T>(AcqBufferBase buffer, bool newData = false) where T : AcqBufferBase.AcqBufferEventArgs
        {
            T result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // Only the first event's arguments are kept, because `??` leaves result alone once it
            // is set; every later event just sets the already signalled event again.
            AcqBufferBase.AcqBufferCompleteEventHandler handler = (s, e) => { result = result ?? (T)e; done.Set(); };
            if (newData)
            {
                // NewData is subscribed through a lambda that forwards to the same handler, so
                // both events share one capture-and-signal path.
                buffer.NewData += (s, e) => handler(s, e);
            }
            else
            {
                buffer.Complete += handler;
            }
            // The buffer must be enabled before Setup, and set up before Process starts the
            // capture.
            buffer.Enabled = true;
            buffer.Setup();
            buffer.Process();
            // If no event arrives within 5 s, the test fails here instead of returning a null
            // result.
            Assert.True(done.WaitOne(5000));
            return result;
        }

        /// <summary>The frequency (Hz, relative to the capture's centre) of the one strong tone in n I/Q pairs.</summary>
        private static double ToneOffset(float[] iq, int n, double sampleInterval)
        {
            double re = 0, im = 0;
            // Sums z[k+1]·conj(z[k]) over the n−1 neighbouring pairs, where z = I + jQ sits at
            // floats 2k and 2k+1; re and im are its real and imaginary parts.
            for (int k = 0; k + 1 < n; k++)
            {
                re += iq[2 * k + 2] * iq[2 * k] + iq[2 * k + 3] * iq[2 * k + 1];
                im += iq[2 * k + 3] * iq[2 * k] - iq[2 * k + 2] * iq[2 * k + 1];
            }
            // The angle of that sum is the mean phase step per sample, 2π·f·Δt. For example, with
            // Δt = 1 µs a step of 0.628 rad gives 100 kHz. Offsets beyond ±1/(2Δt) wrap around.
            return Math.Atan2(im, re) / (2 * Math.PI * sampleInterval);
        }

        /// <summary>Mean power (dBm) of n I/Q pairs.</summary>
        private static double PowerDbm(float[] iq, int n)
        {
            double sum = 0;
            // Walks all 2n floats, so sum is the total |z|² over the n pairs.
            for (int k = 0; k < 2 * n; k++)
            {
                sum += iq[k] * iq[k];
            }
            // sqrt(sum / n) is the RMS magnitude of the pairs, which is converted to dBm.
            return SimulatedInput.IQPowerDbm(Math.Sqrt(sum / n), 0);
        }

        // A -20 dBm tone 70 dB above the noise of the captured band: its offset and power come back to within
        // a few Hz and 0.05 dB.
        [Fact]
        public void RfIQCaptureHoldsTheToneAtItsOffset()
        {
            // The tone sits 100 kHz above the 1 GHz centre set below, well inside the 1 MHz IF
            // bandwidth.
            IQPairsRequest request = (IQPairsRequest)Physics(1.0001e9).ConstructRequest("IQPairs");
            request.CenterFrequency = 1e9;
            request.IFBW = 1e6;
            request.AcquisitionPoints = 4096;
            using (RfIQAcqBuffer buffer = new RfIQAcqBuffer(request))
            {
                var data = Acquire<RfIQAcqBuffer.RfIQAcqBufferEventArgs>(buffer);
                Assert.Equal(4096, data.Attributes.AcquisitionPoints);
                // A precision of 0 compares after rounding to whole hertz; the power assert below
                // rounds to a tenth of a dB.
                Assert.Equal(100e3, ToneOffset(data.DataFloat.ToArray(), 4096, data.Attributes.SampleInterval), 0);
                Assert.Equal(-20.0, PowerDbm(data.DataFloat.ToArray(), 4096), 1);
            }
        }

        [Fact]
        public void BasebandCaptureHoldsTheBasebandTone()
        {
            BBIQRequest request = (BBIQRequest)Physics(1e6).ConstructRequest("BBIQ");
            using (BbIQAcqBuffer buffer = new BbIQAcqBuffer(request))
            {
                var data = Acquire<BbIQAcqBuffer.BbIQAcqBufferEventArgs>(buffer);
                // The point count is read from the first entry of the attributes' array, and the
                // test expects 1024.
                int n = data.Attributes.AcquisitionPoints[0];
                Assert.Equal(1024, n);
                Assert.Equal(1e6, ToneOffset(data.DataFloat.ToArray(), n, data.Attributes.SampleInterval), 0);
                Assert.Equal(-20.0, PowerDbm(data.DataFloat.ToArray(), n), 1);
            }
        }

        [Fact]
        public void AudioCaptureHoldsTheAudioTone()
        {
            // 1 kHz at -20 dBm: 31.6 mV peak, 200 zero crossings in 0.1 s.
            MMRXInputDigitizerRequest request = (MMRXInputDigitizerRequest)Physics(1e3).ConstructRequest("MMRXInputDigitizer");
            request.NumPoints = 4800;
            using (AudioAcqBuffer buffer = new AudioAcqBuffer(request))
            {
                // Only the first 4800 samples are used, the count the request asked for.
                float[] samples = Acquire<AudioAcqBuffer.AudioAcqBufferEventArgs>(buffer).DataFloat.ToArray().Take(4800).ToArray();
                Assert.Equal(SimulatedInput.IQAmplitude(-20.0), samples.Max(), 3);
                // Counts sign changes between neighbouring samples; the range 199..201 allows for
                // where the capture starts and ends against the waveform.
                int crossings = Enumerable.Range(1, samples.Length - 1).Count(k => Math.Sign(samples[k]) != Math.Sign(samples[k - 1]));
                Assert.InRange(crossings, 199, 201);
            }
        }

        [Fact]
        public void ApdStreamsTheDistributionUntilAborted()
        {
            // A tone at the centre far above the noise: its instantaneous power stays at -20 dBm, so every level
            // below it is exceeded always and every level above it never.
            ApdRequest request = (ApdRequest)Physics(1e9).ConstructRequest("Apd");
            request.CenterFrequency = 1e9;
            request.AcquisitionPoints = 101;
            using (ApdAcqBuffer buffer = new ApdAcqBuffer(request))
            {
                int updates = 0;
                // This counter is subscribed before Acquire, so it also counts the NewData event
                // that Acquire waits for.
                buffer.NewData += (s, e) => updates++;
                float[] apd = Acquire<ApdAcqBuffer.ApdAcqBufferEventArgs>(buffer, true).DataFloat.ToArray();
                // The result is 101 (level, probability) pairs, interleaved as 202 floats.
                Assert.Equal(202, apd.Length);
                for (int k = 0; k < 101; k++)
                {
                    double level = apd[2 * k], probability = apd[2 * k + 1];
                    // Outside a ±0.5 dB band around -20 dBm the probability must be exactly 1
                    // below the tone and 0 above it; levels inside the band are not checked.
                    Assert.True(level < -20.5 ? probability == 1 : level > -19.5 ? probability == 0 : true, "level " + level);
                }

                // Once aborted, the count must not move over the next 200 ms, which shows the
                // stream of NewData events has stopped.
                buffer.Abort();
                int stopped = updates;
                Thread.Sleep(200);
                Assert.Equal(stopped, updates);
            }
        }

        [Fact]
        public void RemoteCaptureFillsTheMasterAndTheRemoteBuffer()
        {
            // The master (no address) and a remote (an address of this machine), each on its own request.
            const string remoteAddress = "localhost:5025";
            // The remote buffers look up the platform database through this service; the finally
            // block registers null again to clear it.
            SystemDataService system = new SystemDataService();
            system.DataDictionary["PlatformDatabase"] = Agilent.SA.GPSA.GpsaEngine.BuildFakePlatformDatabase();
            InstrumentServiceProvider.Register<ISystemDataService>(system);
            PhysicsRequestFactory physics = Physics(1.0001e9);
            var remotes = (RemoteConnectionInfoManager)InstrumentServiceProvider.SafeGetService<IRemoteConnectionInfoManager>();
            // Adds a registry entry for host localhost, port 5025, matching remoteAddress; without
            // it the remote buffer stays unbound, like the unknown one below.
            remotes.Connections.Add(new RemoteConnectionInfo("localhost", "5025", true, 1));
            IQPairsRequest masterRequest = (IQPairsRequest)physics.ConstructRequest("IQPairs");
            IQPairsRequest remoteRequest = (IQPairsRequest)physics.ConstructRequest("IQPairs");
            foreach (IQPairsRequest request in new[] { masterRequest, remoteRequest })
            {
                request.IFBW = 1e6;
                request.AcquisitionPoints = 2048;
            }
            masterRequest.CenterFrequency = 1e9;
            // The tone at 1.0001 GHz lies +100 kHz from the master's centre and −100 kHz from the
            // remote's centre.
            remoteRequest.CenterFrequency = 1.0002e9;
            RemoteRfIQAcqBuffer master = new RemoteRfIQAcqBuffer(masterRequest, "");
            RemoteRfIQAcqBuffer remote = new RemoteRfIQAcqBuffer(remoteRequest, remoteAddress);
            try
            {
                // The master writes its local and master settings into this dictionary and
                // registers the remote's data buffer under its address; the remote then reads its
                // settings from the same dictionary.
                Dictionary<string, object> shared = new Dictionary<string, object>();
                master.ConfigLocalSpecificParameters(shared);
                master.ConfigMaster2SpecificParameters(shared);
                master.AddRemoveDataBuffer(remoteAddress);
                remote.ConfigRemoteSpecificParameters(shared);
                // The remote is started before the master, so its capture is already running when
                // Acquire starts the master.
                remote.Enabled = true;
                remote.Setup();
                remote.Process();

                var data = Acquire<RfIQAcqBuffer.RfIQAcqBufferEventArgs>(master);
                Assert.Equal(100e3, ToneOffset(data.DataFloat.ToArray(), 2048, data.Attributes.SampleInterval), 0);
                // The remote's data is read from the static dictionary keyed by address, and the
                // test waits for it separately because it does not arrive through the master's
                // event.
                var remoteData = AcqBufferBase.AcqBufferEventArgs.AcqDataDictionary[remoteAddress];
                Harness.WaitFor(() => remoteData.AcqDataFloatIsReady);
                Assert.Equal(-100e3, ToneOffset(remoteData.AcqDataFloat.ToArray(), 2048, remoteData.Attributes.SampleInterval), 0);

                // An address the registry does not hold: no connection, the buffer stays unbound.
                using (RemoteRfIQAcqBuffer unknown = new RemoteRfIQAcqBuffer((IQPairsRequest)physics.ConstructRequest("IQPairs"), "otherhost:5025"))
                {
                    // An address missing from the connection list leaves RemoteIPAddress empty.
                    Assert.Equal(string.Empty, unknown.RemoteIPAddress);
                }
            }
            finally
            {
                // Removes the remote's entry from the master before both buffers are disposed.
                master.AddRemoveDataBuffer(remoteAddress, false);
                master.Dispose();
                remote.Dispose();
                InstrumentServiceProvider.Register<ISystemDataService>(null);
            }
        }
    }
}

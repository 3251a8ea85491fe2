/*
 * Exercises the smart noise source through an engine built by the host program. The host's
 * services are registered first. A PhysicsServer is then registered as both the physics server and
 * the request factory provider, and the engine is created on a factory bound to that server.
 * Plugging, EEPROM reads and switching are driven by setting the server's inputs. The test awaits
 * their results through engine events or by polling. The finally block sets both registrations to
 * null again.
 */
using System;
using System.Collections;
using System.Threading;
using Agilent.Physics;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Types;
using GpsaHost;
using Xunit;
using NoiseSourceArgs = Agilent.SAPhysics.NoiseSource.CompleteEventArgs;
using StatusArgs = Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs;

namespace GpsaEngine.Tests
{
    /// <summary>The noise source through the engine, on a host that registers its physics server.</summary>
    public class NoiseSourceTests
    {
        [Fact]
        public void SmartNoiseSourceIsSeenSwitchedAndRead()
        {
            Program.RegisterServices();
            PhysicsServer server = new PhysicsServer("localhost");
            InstrumentServiceProvider.Register<IPhysicsServer>(server);
            InstrumentServiceProvider.Register<IPhysicsRequestFactories>(server);
            try
            {
                using (var engine = Program.NewEngine(new PhysicsRequestFactory(server)))
                {
                    var plugged = new ManualResetEvent(false);
                    var unplugged = new ManualResetEvent(false);
                    var read = new AutoResetEvent(false);
                    var failed = new AutoResetEvent(false);
                    NoiseSourceArgs eeprom = null;
                    // One handler serves both directions: the connected flag in the status args
                    // picks which event is set.
                    engine.SNSConnected += (s, e) => (((StatusArgs)e).SNSConnected ? plugged : unplugged).Set();
                    engine.EEPROMReadComplete += (s, e) => { eeprom = (NoiseSourceArgs)e; read.Set(); };
                    engine.EEPROMReadFailure += (s, e) => failed.Set();
                    // The handlers are attached before PrepareResources, so the first status
                    // report is not missed.
                    engine.PrepareResources();

                    // The status request reports the state it starts with, then each change, in that order.
                    server.Input.SmartNoiseSourceConnected = true;
                    Assert.True(plugged.WaitOne(5000));
                    // Cleared in case an earlier report of the unplugged state set it, so the
                    // later wait passes only on a new unplug.
                    unplugged.Reset();
                    Assert.True(engine.SNSConnectedState);

                    engine.ReadENRFromSNS();
                    Assert.True(read.WaitOne(5000));
                    Hashtable table = server.Input.NoiseSourceEeprom;
                    Assert.Equal(table["FreqPointsNumber"], eeprom.EepromData["FreqPointsNumber"]);
                    // The EEPROM data from the event must match the table the server holds, both
                    // the point count and every ENR value.
                    Assert.Equal((double[])table["ENR"], (double[])eeprom.EepromData["ENR"]);

                    engine.NoiseSourceStateUpdate(OnOffValue.On);
                    // Switching is checked on the server's input by polling rather than through an
                    // engine event.
                    Harness.WaitFor(() => server.Input.NoiseSourceOn);
                    engine.NoiseSourceStateUpdate(OnOffValue.Off);
                    Harness.WaitFor(() => !server.Input.NoiseSourceOn);

                    // Unplugged: the engine tells so, and a read of the (absent) EEPROM fails.
                    server.Input.SmartNoiseSourceConnected = false;
                    Assert.True(unplugged.WaitOne(5000));
                    Assert.False(engine.SNSConnectedState);
                    engine.ReadENRFromSNS();
                    Assert.True(failed.WaitOne(5000));
                    engine.ReleaseResources();
                }
            }
            finally
            {
                // Registering null undoes the registrations above, even when an assert has failed.
                InstrumentServiceProvider.Register<IPhysicsServer>(null);
                InstrumentServiceProvider.Register<IPhysicsRequestFactories>(null);
            }
        }
    }
}

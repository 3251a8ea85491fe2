using Agilent.Physics;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>Amplitude corrections added to the swept trace: tables, groups, multiport adapter.</summary>
    public class AmpcorTests
    {
        public enum Table { Ampcor, AmpcorLogFreq, AmpcorOtherPort, AmpcorOffset, Group, MPAdapter }

        private static XYList Line(double x0, double y0, double x1, double y1)
        {
            XYList list = new XYList(0);
            list.Add(new XYPair(x0, y0));
            list.Add(new XYPair(x1, y1));
            return list;
        }

        // A -20 dBm tone at 1.0123 GHz (on a bucket). The tables: 0 dB at 0.9 GHz to 20 dB at 1.1 GHz gives
        // 11.23 dB at the tone; 0 dB at 100 MHz to 20 dB at 10 GHz on a log frequency axis 10 log10(10.123) dB;
        // flat -10 dB (group) and +5 dB (multiport adapter). The multiport adapter's table applies only while the
        // adapter is in use, the other tables only while it is not; a table for another RF port not at all. A table's
        // amplitude offset (3 dB) adds to its values.
        [Theory]
        [InlineData(Table.Ampcor, false, 11.23)]
        [InlineData(Table.AmpcorLogFreq, false, 10.053)]
        [InlineData(Table.AmpcorOffset, false, 14.23)]
        [InlineData(Table.Group, false, -10.0)]
        [InlineData(Table.MPAdapter, true, 5.0)]
        [InlineData(Table.Ampcor, true, 0.0)]
        [InlineData(Table.MPAdapter, false, 0.0)]
        [InlineData(Table.AmpcorOtherPort, false, 0.0)]
        public void CorrectionShiftsTheTraceByItsValue(Table table, bool useMPAdapter, double shiftDb)
        {
            // SystemSettings is static and shared by every engine, so the finally block puts back
            // the setting in place before the test, even when an assertion fails.
            SAInputOutputSpec system = SAInputOutputPropertiesBase.SystemSettings;
            try
            {
                SAInputOutputSpec withAdapter = system;
                withAdapter.UseMPAdapter = useMPAdapter;
                SAInputOutputPropertiesBase.SystemSettings = withAdapter;
                using (var engine = Harness.NewEngine(1.0123e9, -20.0))
                {
                    SweepParms parms = engine.SweepParms;
                    switch (table)
                    {
                        case Table.Group:
                            // Both the handler's ApplyCorrections and the table's own On are
                            // switched on; the test sets both for every kind of table.
                            parms.AmpcorGroupHandler[0].ApplyCorrections = true;
                            parms.AmpcorGroupHandler[0][8].On = true;
                            parms.AmpcorGroupHandler[0][8].XY = Line(0.9e9, -10, 1.1e9, -10);
                            break;
                        case Table.MPAdapter:
                            parms.MPAdapterAmpcorHandler.ApplyCorrections = true;
                            parms.MPAdapterAmpcorHandler[0].On = true;
                            parms.MPAdapterAmpcorHandler[0].XY = Line(0.9e9, 5, 1.1e9, 5);
                            break;
                        default:
                            Ampcor ampcor = parms.AmpcorHandler[0];
                            parms.AmpcorHandler.ApplyCorrections = true;
                            ampcor.On = true;
                            // On a log frequency axis the 0 to 20 dB line spans two decades, and
                            // the tone is log10(10.123) = 1.0053 decades in, so the shift is 20 *
                            // 1.0053 / 2 = 10.053 dB.
                            ampcor.LogFreq = table == Table.AmpcorLogFreq;
                            ampcor.XY = table == Table.AmpcorLogFreq ? Line(100e6, 0, 10e9, 20) : Line(0.9e9, 0, 1.1e9, 20);
                            if (table == Table.AmpcorOtherPort)
                            {
                                // The table is bound to another RF port than the one in use, so
                                // the expected shift is 0 dB.
                                ampcor.RfPort = RfCorrectionPort.RFIO1;
                            }
                            if (table == Table.AmpcorOffset)
                            {
                                // The offset adds to the interpolated value: 11.23 + 3 = 14.23 dB.
                                ampcor.YOffset = 3.0;
                            }
                            break;
                    }
                    Harness.Sweep(engine, p =>
                    {
                        p.AcquisitionTech = AcquisitionTech.Swept;
                        p.CenterFrequency = 1e9;
                        p.Span = 100e6;
                        p.ResolutionBW = 1e6;
                    });
                    engine.Markers[0].Mode = MarkerMode.Normal;
                    Assert.True(engine.PeakSearch(1, PeakSearchType.MAX));

                    // With an int precision, xUnit rounds both values to that many decimals: X to
                    // the whole hertz, Y to 0.1 dB.
                    Assert.Equal(1.0123e9, engine.Markers[0].X, 0);
                    Assert.Equal(-20.0 + shiftDb, engine.Markers[0].Y, 1);
                }
            }
            finally
            {
                SAInputOutputPropertiesBase.SystemSettings = system;
            }
        }
    }
}

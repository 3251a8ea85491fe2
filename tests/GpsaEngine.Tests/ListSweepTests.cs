/*
 * Checks the list sweep engine from start to finish. A physics request factory is given two tones,
 * and a three-element parameter list is filled in. The engine then runs once outside batch mode
 * and once in batch mode. The test waits on the ListCompleted event before it reads Result.
 * Element 0 asks for two detectors, so Result holds four values: two for element 0, then one each
 * for elements 1 and 2.
 */
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SA.GPSA;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>The list sweep as a caller builds it: one zero-span point per list element, in list order.</summary>
    public class ListSweepTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EachElementMeasuresThePowerAtItsFrequency(bool batch)
        {
            // Runs before the list engine is built, so whatever Harness.NewEngine sets up is in
            // place; that engine itself is not kept.
            Harness.NewEngine().Dispose();   // the services
            PhysicsRequestFactory physics = new PhysicsRequestFactory("localhost");
            physics.Input.AddTone(1e9, -20.0);
            physics.Input.AddTone(2e9, -40.0);
            ListSweepEngine list = new ListSweepEngine(physics, Agilent.SA.GPSA.GpsaEngine.BuildFakePlatformDatabase(), new ArrayManagerObserver());
            try
            {
                list.ListLength = 3;
                double[] frequencies = { 1e9, 2e9, 1.5e9 };
                for (int i = 0; i < 3; i++)
                {
                    list.ParamList[i].Freq = frequencies[i];
                    list.ParamList[i].Rbw = 1e6;
                    list.ParamList[i].Vbw = 1e6;
                    list.ParamList[i].SweepTime = 1e-3;
                    list.ParamList[i].MechAtten = 10;
                }
                list.ParamList[0].NumOfDetectors = 2;   // a second detector adds a second result
                list.ParamList[0].Detector2 = Detector.Peak;
                list.IsBatchMode = batch;
                ManualResetEvent completed = new ManualResetEvent(false);
                // The handler is attached before Setup and Execute, so even a list that ends
                // quickly is seen; Execute may return before the list completes, hence the bounded
                // wait below.
                list.ListCompleted += (s, e) => completed.Set();

                list.Setup();
                list.Execute();

                Assert.True(completed.WaitOne(TimeSpan.FromSeconds(30)), "the list did not complete");
                double[] result = list.Result;
                // Three elements plus the second detector on element 0 give 4 values, in element
                // order.
                Assert.Equal(4, result.Length);
                Assert.InRange(result[0], -20.1, -19.9);
                Assert.InRange(result[1], -20.1, -19.9);
                Assert.InRange(result[2], -40.1, -39.9);
                // no tone at 1.5 GHz: the averaged noise in the 1 MHz RBW
                Assert.InRange(result[3], SweptTests.NoiseDbm(1e6) - 0.5, SweptTests.NoiseDbm(1e6) + 0.5);
            }
            finally
            {
                // Disposal sits in finally, so a failed assert still releases the engine.
                list.Dispose();
            }
        }
    }
}

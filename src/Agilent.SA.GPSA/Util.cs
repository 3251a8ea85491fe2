/*
 * Holds static helpers for building synthetic trace data. Gauss evaluates a bell curve,
 * ImposeGauss adds it with an offset over a point range of a spectrum, and ModifyTrace picks that
 * curve's height, offset and width from a trace index and the spectrum's X span. The AddPeak
 * overloads write a symmetric peak into a raw array or array segment. GetSystemPlatformDatabase
 * reads the platform variable table from the system data service.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Agilent.SA.FPGA;
using Agilent.Physics;
using Agilent.SA.Common;
using Agilent.SA.Types;
using SAVisa = Agilent.SA.Visa; // For visa constants 
using Agilent.SAPhysics;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Utils;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.GPSA
{
    public class Util
    {
        public Util()
        {
        }

        /// <summary>
        /// The curve is at amp when x equals center and falls to amp/e when x is hw/2 away from
        /// center, so hw is the width between those two points.
        /// </summary>
        public static double Gauss(double amp, double x, double center, double hw)
        {
            return (amp * Math.Exp(-4 * (x - center) * (x - center) / (hw * hw)));
        }

        public static void ImposeGauss(ISpectrum traceData, double amp, double center, double hw, double y0, int start, int end)
        {
            double[] trace = traceData.Y;
            double[] X = traceData.X;

            // The end index is exclusive, so values at end and beyond are left as they were.
            for (int ii = start; ii < end; ii++)
            {
                trace[ii] += y0 + Gauss(amp, X[ii], center, hw);
            }
        }

        public static void ModifyTrace(ISpectrum traceData, int traceIndex, int start, int end)
        {
            // Returning here keeps the span and midpoint lookups below from working on a trace
            // with fewer than two points.
            if (traceData.NumPoints <= 1)
                return;

            int numTraces = 6;	//m_app.Trace.NumOfUserTraces;
            double[] X = traceData.X;

            double amp;
            double center;
            double hw;
            double y0;

            // For traceIndex 1 this gives amp = (6 - 1 + 1) * 10 = 60 and y0 = (6 - 1 - 4) * 5 =
            // 5, so each higher index gets a lower, smaller peak.
            amp = ((numTraces - traceIndex) + 1) * 10;
            center = X[(traceData.NumPoints / 2)];
            hw = (X[traceData.NumPoints - 1] - X[0]) / 20;
            y0 = ((numTraces - traceIndex) - 4) * 5;

            ImposeGauss(traceData, amp, center, hw, y0, start, end);
        }

        public static void AddPeak(double[] trace, int startOffset, int length, double maxAmpl, int centerBucket, double spanRbwRatio)
        {
            // With spanRbwRatio 200, rateOfFall is 3 / sqrt(100) = 0.3. With maxAmpl 0, the value
            // at ii = 15 is -67.5 and is still written; at ii = 16 it is -76.8, which stops the
            // loop and leaves farther points unchanged.
            double rateOfFall = 3.0 / Math.Sqrt(spanRbwRatio / 2);

            for (int ii = 0; ii < length; ii++)
            {
                double pastCenterIndex = ((double)centerBucket) - ii;
                double beforeCenterIndex = ((double)centerBucket) + ii;

                double value = maxAmpl - rateOfFall * ii * ii;
                if (value < -70)
                    break;

                // The dB-style value becomes linear power before it is stored.
                value = Math.Pow(10, value / 10.0);

                // Both checks use length, not the array size, so writes stay inside the
                // startOffset..startOffset+length window.
                if (((int)pastCenterIndex >= 0) && ((int)pastCenterIndex < length))
                    trace[startOffset + (int)pastCenterIndex] = value;

                if (((int)beforeCenterIndex >= 0) && ((int)beforeCenterIndex < length))
                    trace[startOffset + (int)beforeCenterIndex] = value;
            }
        }   //AddPeak

        public static void AddPeak(double[] trace, double maxAmpl, int centerBucket, double spanRbwRatio)
        {
            AddPeak(trace, 0, trace.Length, maxAmpl, centerBucket, spanRbwRatio);
        }

        public static void AddPeak(ArraySegmentEx<double> trace, double maxAmpl, int centerBucket, double spanRbwRatio)
        {
            // Passing the segment's lower bound as the offset makes centerBucket relative to the
            // segment's start, not the start of the inner array.
            AddPeak(trace.InnerArray(), trace.InnerLowerBound, trace.Length, maxAmpl, centerBucket, spanRbwRatio);
        }

        /// <summary>
        /// Get any/all system level platform DB variables
        /// This routine uses the global, current "Instrument Service Discover" action 
        /// and isn't appropriate for use by anything not running under the current service broker.
        /// </summary>
        /// <returns>Current/snapshot of all system level variables in the platform database</returns>
        public static Hashtable GetSystemPlatformDatabase()
        {
            ISystemDataService dataService = InstrumentServiceProvider.GetService<ISystemDataService>();
            // An ApplicationException is thrown when the system data service is not available yet.
            if (dataService == null)
                throw new ApplicationException("Get PDB called before ISD service ready");

            Hashtable platformDB = dataService.DataDictionary.SafeGet<Hashtable>("PlatformDatabase");
            return platformDB;
        }   //GetSystemPlatformDatabase

    }   //class Util
}   //namespace Agilent.SA.GPSA

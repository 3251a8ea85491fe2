/*
 * Supplies, for each named display combination, the set of ActiveResults flags it needs by ORing
 * fixed flags together. Only GetActiveResultsRealtimeSpectrum looks at an input, the trigger
 * source. Callers pick the method that matches the current view and use the returned mask. No
 * state is shared, so the methods can be called in any order.
 */
using Agilent.Physics;
using Agilent.SAPhysics.FreqRsp;
using Agilent.SAPhysics.RealTimeSA;
using Agilent.SA.Instrument.Shared;

namespace Agilent.SA.GPSA.Rules
{
    public class RtsaRules
    {
        /// <summary>
        /// Returns TimeSeries alone, the same single flag that GetActiveResultsOnlyPvt returns.
        /// </summary>
        public static ActiveResults GetActiveResultsRtPvt()
        {
            ActiveResults retVal = ActiveResults.TimeSeries;
            return retVal;
        }

        /// <summary>
        /// Returns four flags, the same combination GetActiveResultsRtSpectrogramPowergram returns;
        /// GetActiveResultsSpectrogramPowergram is this set without TimeSeries.
        /// </summary>
        public static ActiveResults GetActiveResultsPowergram()
        {
            ActiveResults retVal = ActiveResults.Spectrum | ActiveResults.Spectrogram | ActiveResults.HistogramPvt | ActiveResults.TimeSeries;
            return retVal;
        }
        public static ActiveResults GetActiveResultsSpectrogramPowergram()
        {
            ActiveResults retVal = ActiveResults.Spectrum | ActiveResults.Spectrogram | ActiveResults.HistogramPvt;
            return retVal;
        }
        public static ActiveResults GetActiveResultsRtSpectrogramPowergram()
        {
            ActiveResults retVal = ActiveResults.Spectrum | ActiveResults.Spectrogram | ActiveResults.HistogramPvt | ActiveResults.TimeSeries;
            return retVal;
        }
      
        public static ActiveResults GetActiveResultsRtPvTSpectrum()
        {
            ActiveResults retVal = ActiveResults.TimeSeries | ActiveResults.Spectrum;
            return retVal;
        }
        
        public static ActiveResults GetActiveResultsOnlyPvt() // even "PSD" not active.
        {
            ActiveResults retVal = ActiveResults.TimeSeries;
            return retVal;
        }
        /// <summary>
        /// Returns HistogramPvt plus TimeSeries, with neither Spectrum nor Spectrogram.
        /// </summary>
        public static ActiveResults GetActiveResultsPowergramPvtOnly()
        {
            ActiveResults retVal = ActiveResults.HistogramPvt | ActiveResults.TimeSeries;
            return retVal;
        }

        public static ActiveResults GetActiveResultsSpectrogram()
        {
            ActiveResults retVal = ActiveResults.Spectrum | ActiveResults.Spectrogram;
            return retVal;
        }

        // enable spectrum and histogram
        public static ActiveResults GetActiveResultsHistogram()
        {
            ActiveResults retVal = ActiveResults.Histogram | ActiveResults.Spectrum;
            return retVal;
        }
        /// <summary>
        /// Extends the GetActiveResultsHistogram set by adding Spectrogram.
        /// </summary>
        public static ActiveResults GetActiveResultsHistogramSpectrogram()
        {
            ActiveResults retVal = ActiveResults.Histogram | ActiveResults.Spectrum | ActiveResults.Spectrogram;
            return retVal;
        }

        /// <summary>
        /// A FreeRun trigger yields Spectrum alone; any other TriggerSource value also enables
        /// Spectrogram, giving Spectrum | Spectrogram.
        /// </summary>
        public static ActiveResults GetActiveResultsRealtimeSpectrum(TriggerSource trigSource)
        {
            ActiveResults retVal = ActiveResults.Spectrum;
            if (trigSource != TriggerSource.FreeRun)
            {
                retVal = ActiveResults.Spectrum | ActiveResults.Spectrogram;
            }
            return retVal;
        }

        /// <summary>
        /// The widest set in this class, with all five flags used here;
        /// GetActiveResultsHistogramPvt is the same set minus Spectrogram.
        /// </summary>
        public static ActiveResults GetActiveResultsHistogramSpectrogramPvt()
        {
            ActiveResults retVal = ActiveResults.Histogram | ActiveResults.Spectrogram | ActiveResults.TimeSeries
                                                                  | ActiveResults.Spectrum | ActiveResults.HistogramPvt;
            return retVal;
        }
        public static ActiveResults GetActiveResultsHistogramPvt()
        {
            ActiveResults retVal = ActiveResults.Histogram | ActiveResults.TimeSeries
                                                                  | ActiveResults.Spectrum | ActiveResults.HistogramPvt;
            return retVal;
        }

    }
}

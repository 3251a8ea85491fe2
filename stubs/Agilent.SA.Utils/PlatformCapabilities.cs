// Stand-in for the platform's capability queries. The stand-in instrument is a basic swept analyzer with no
// options: a query that takes the platform database reads the key of the same name from it (see
// GpsaEngine.BuildFakePlatformDatabase); the others answer for that basic analyzer (options absent, the
// diagnostic overrides off, maxima from the engine's own limits).
using System.Collections;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.SA.Utils
{
    public static class IoUtils
    {
        /// <summary>Most I/Q points one acquisition can hold (the FFT input limit of the driver, FftDirective.MaxInpLengthNormal).</summary>
        public static int MaxIQPoints
        {
            get { return 1000000; }
        }

        public static bool IsArbitrarySampleRateSupported
        {
            get { return false; }
        }

        public static bool IsIfDitheringAvailable
        {
            get { return false; }
        }

        public static bool IsImageProtectionAvailable
        {
            get { return false; }
        }

        public static bool RFInput2mmWaveAvailable
        {
            get { return false; }
        }

        public static bool RFInputPowerRangingAvailable
        {
            get { return false; }
        }

        public static bool SingleLimitedAttenIsAvailable
        {
            get { return false; }
        }

        public static bool SyncPXIeSupported
        {
            get { return false; }
        }

        /// <summary>Diagnostic override: remote trace storage switched off.</summary>
        public static bool IsRemoteTraceStorageDisabled
        {
            get { return false; }
        }

        /// <summary>Diagnostic override: stepped buckets used even where the rules would not pick them.</summary>
        public static bool IsSteppedBucketsForceEnabled
        {
            get { return false; }
        }

        /// <summary>Diagnostic override: no stepped-buckets preview for the sweep-time estimate.</summary>
        public static bool IsSteppedBucketsPreviewDisabled
        {
            get { return false; }
        }

        public static bool AutoFeGainAvailable()
        {
            return false;
        }

        /// <summary>The receiver's centre frequency and power range can be set on the hardware directly.</summary>
        public static bool HwRxCFreqAndPwrRangeSettable()
        {
            return false;
        }

        /// <summary>Zero span is available on the swept path.</summary>
        public static bool ZeroSpanAvailable()
        {
            return true;
        }

        public static bool HalfDuplexRFIOAvailable(IDictionary platformDatabase)
        {
            return PlatformUtils.Read(platformDatabase, "HalfDuplexRFIOAvailable", false);
        }

        /// <summary>The IF gain (dB) for the high-gain setting: all the gain the platform has.</summary>
        public static double DetermineIfGain(double maxIfGainInDb)
        {
            return maxIfGainInDb;
        }
    }

    public static class PlatformUtils
    {
        /// <summary>The LO sweeps (a swept analyzer); without a platform database the basic analyzer's answer, true.</summary>
        public static bool LOCanSweep(IDictionary platformDatabase)
        {
            return Read(platformDatabase, "LOCanSweep", true);
        }

        /// <summary>Widest IF bandwidth of the wideband digital IF without extended flatness (0 when there is none).</summary>
        public static double GetWBDIF_MaxIFBw(IDictionary platformDatabase)
        {
            return Read(platformDatabase, "WBDIFMaxIFBw", 0.0);
        }

        /// <summary>Extended IF flatness is needed (and available) for a bandwidth wider than the normal wideband IF.</summary>
        public static bool GetWBExtendIfFlatness(double bandwidth, IDictionary platformDatabase)
        {
            return Read(platformDatabase, "WBDIF_ExtendedAvailable", false) && bandwidth > GetWBDIF_MaxIFBw(platformDatabase);
        }

        internal static T Read<T>(IDictionary platformDatabase, string key, T missing)
        {
            object value = platformDatabase == null ? null : platformDatabase[key];
            return value is T ? (T)value : missing;
        }
    }

    public static class LicenseUtil
    {
        public static ProductFamilyEnum InstrumentProductFamily
        {
            get { return ProductFamilyEnum.Basic; }
        }
    }
}

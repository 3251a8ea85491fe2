/*
 * Chooses which FFT bucket provider to build from the acquisition technique, handing each the same
 * physics factory, platform configuration, observer, FFT configuration, lock object and
 * manual-sweep-time flag.
 */
using System;
using System.Collections;
using Agilent.Physics;
using Agilent.SA.MAC;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
    internal class FftBucketProviderFactory
    {
        /// <summary>
        /// Callers that omit allowFftManualSweepTime pass false to the chosen provider.
        /// </summary>
        public static FftBucketProvider Construct(PhysicsRequestFactory physics, Hashtable platformConfig, ArrayManagerObserver parentArrManObserver, FftConfigType config, object syncRoot, AcquisitionTech acqTech, bool allowFftManualSweepTime = false)
        {
            switch (acqTech)
            {
                case AcquisitionTech.ACQ_TECH_FFT:
                    return new FftBucketProvider(physics, platformConfig, parentArrManObserver, config, syncRoot, allowFftManualSweepTime);
                // The EMC spectrum and EMC time variants are returned as FftBucketProvider, so
                // callers get the base type whichever branch is taken.
                case AcquisitionTech.ACQ_EmcSpec:
                    return new FftBucketProviderEmcSpec(physics, platformConfig, parentArrManObserver, config, syncRoot, allowFftManualSweepTime);
                case AcquisitionTech.ACQ_EmcTime:
                    return new FftBucketProviderEmcTime(physics, platformConfig, parentArrManObserver, config, syncRoot, allowFftManualSweepTime);
                default:
                    // Any technique other than these three throws rather than returning null.
                    throw new ArgumentException("Invalid FFT specialization type", nameof(acqTech));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using SATypes = Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Raises buckets beside a chunk boundary by the window response of a signal lying close to the
    /// FFT's edge.
    /// </summary>
    [Serializable]
    public class FftBleedthru
    {
        // Threshold for how close the peak has to be to the window's edge before we'll
        // do an edge correction
        const double EdgeThreshold = 7.32;

        FftSweepSpec m_spec;
        double m_maxLossBinIndex;

        public FftBleedthru()
        {
        }

        public void Configure(FftSweepSpec spec)
        {
            m_spec = spec;

            // Find the bin at which the fft response has beheaved to area below
            // the lobe (factoring in overlap-add)
            int i = 0;
            // Stops at the first bin below -60 dB, a power ratio of 1e-6, then steps back to the
            // last bin at or above it. Bin 0 must be above -60 dB, or i becomes -1. If no bin
            // falls below, i ends at fftLength/2 and bin fftLength/2+1 is read.
            for (; i < m_spec.fftLength/2; i++)
            {
                double dB = 10.0*Math.Log10(m_spec.freqDomainWindow[i]);
                if (dB < -60.0)
                {
                    --i;
                    break;
                }
            }

            // Interpolate
            double frac;
            // With window[i] = 4e-6 and window[i+1] = 0.5e-6, frac = 1 - 3/3.5 ≈ 0.143. With i =
            // 10 and binsPerWinBin = 2, the result is 20.29.
            frac = 1.0 - ((m_spec.freqDomainWindow[i]-1.0e-6)/(m_spec.freqDomainWindow[i] - m_spec.freqDomainWindow[i+1]));
            m_maxLossBinIndex = ((double)i + frac)*m_spec.binsPerWinBin;
        }

        public void RightEdge(List<Tuple<float,float>> prevSiglocks, double[] buckets, int bucketsLen, SATypes.Detector det, int chunkNum)
        {
            if (prevSiglocks.Count == 0)
                return;
            
            Tuple<float,float> sig = prevSiglocks[prevSiglocks.Count-1];

            // If the intermediate frequency is far from window edge,
            // peak, peak hold, and min hold needs no adjustment
            // When zero span, iupper is also zero. Thus, do not use
            // RBW ultra compensation.
            double edge = m_spec.iupper;
            double peakFreq = sig.Item1;
            double distFromEdge = edge - peakFreq;
            // Only a signal at or within 7.32 below iupper is adjusted; one beyond the edge is
            // skipped.
            if (distFromEdge > EdgeThreshold || peakFreq > edge)
                return;

            // check if there's enough shoulder extension for adjustment to be useful
            double shoulderEnd = peakFreq + m_maxLossBinIndex;
            // Skips when the shoulder, out to the -60 dB point, ends before the edge.
            if (shoulderEnd < edge)
            {
                return;
            }

            // need no adjustment for min peak detector
            if (det == SATypes.Detector.NegPeak)
                return;

            // get the bucket where intermediate frequency is located
            int iLbuckf = (int)((double)m_spec.nbuckets * ((double)chunkNum-1.0) / m_spec.fftPerSpan);
            if (iLbuckf >= bucketsLen)
                return;

            bool endLoop = false;
            double shift = 0.0;

            // get peak shift bucket numbers
            if (det == SATypes.Detector.PosPeak || (int)det == 0)
            {
                shift = -0.5;
            }
            else if (det == SATypes.Detector.Average)
            {
                shift = 0.5;
            }

            // for performance reasons, precalc some parameters
            double nbuckets = (double)m_spec.nbuckets;
            double fftPerSpan = (double)m_spec.fftPerSpan;
            double _chunkNum = (double)chunkNum;

            double ifbw = (double)m_spec.span/(((double)m_spec.binWidth)*((double)nbuckets-1.0));
            // essential bug fix so as to adjust only right-hand side of each subzero bucket
            double vt = ( (double)_chunkNum - 1.0 ) * (double)nbuckets / (double)fftPerSpan;
            double xrev_buck = sig.Item2;
            double xrev = m_spec.iupper-peakFreq;

            int i = iLbuckf;
            // Walks upward, lifting each bucket to signal level plus window loss. Only a bucket
            // past the first that is already at or above that level ends the walk; otherwise it
            // stops at bucketsLen.
            do
            {
                 // calculate corresponds to bucket number
                 // When not zero span, vr is calculated from spec.iupper and peakFreq.
                 // When zero span, vr = vt.
                 double vr = 0.5 + (double)i + shift;

                 // calculate average IF bandwidth at the position of the interes
                 // this is used to correct start the source of peak hold with an error
                 // though its start point is supposed to be put at center of a bucket

                 double xnew = xrev + ifbw*(vr - vt);
                 xnew = xnew/(double)m_spec.binsPerWinBin;

                 double loss = m_spec.WindowGainAtOffset(xnew);

                 // add loss to peaks with bucket position over the red signal spectrum
                 double Xnew = xrev_buck + loss;
                 if (Xnew > buckets[i])
                 {
                     buckets[i] = Xnew;
                 }
                 else if(i != iLbuckf)
                    endLoop = true;

                 ++i;

            } while (!endLoop && i < bucketsLen);
        }

        public void LeftEdge(List<Tuple<float,float>> siglocks, double[] buckets, int bucketsLen, SATypes.Detector det, int chunkNum)
        {
            if (siglocks.Count == 0)
                return;
            
            Tuple<float,float> sig = siglocks[0];
            
            // If the intermediate frequency is far from window edge,
            // peak, peak hold, and min hold needs no adjustment
            // When zero span, ilower is also zero. Thus, do not use
            // RBW ultra compensation.
            double edge = m_spec.ilower;
            double peakFreq = sig.Item1;
            double distFromEdge = peakFreq - edge;
            // Mirror of RightEdge: only a signal at or within 7.32 above ilower is adjusted.
            if (distFromEdge > EdgeThreshold || peakFreq < edge)
               return;
            
            // check if there's enough shoulder extension for adjustment to be useful
            double shoulderEnd = sig.Item1 - m_maxLossBinIndex;
            if (shoulderEnd > edge)
            {
               return;
            }

            // need no adjustment for min peak detector
            if (det == SATypes.Detector.NegPeak)
               return;

            // get the bucket where intermediate frequency is located
            int iLbuckf = (int)((double)m_spec.nbuckets * ((double)chunkNum-1.0) / m_spec.fftPerSpan);
            // At bucket 0 or below there is nothing to the left, so the first chunk is never
            // adjusted here.
            if (iLbuckf <= 0)
               return;

            bool endLoop = false;
            double shift = 0.0;

            // get peak shift bucket numbers
            if (det == SATypes.Detector.PosPeak || (int)det == 0)
            {
                // The signs are reversed from RightEdge because this walk runs downward.
                shift = 0.5;
            }
            else if (det == SATypes.Detector.Average)
            {
                shift = -0.5;
            }

            // for performance reasons, precalc some parameters
            double nbuckets = (double)m_spec.nbuckets;
            double fftPerSpan = (double)m_spec.fftPerSpan;
            double _chunkNum = (double)chunkNum;

            // .now basic point
            // this value is a measure for how wide each frequency bucket correspond to.
            // When not zero span, this value is calculated by x_span/(nbuckets-1) for each fft.
            // When zero span, nbuckets = num of full bucket/fftPerSpan and fftPerSpan = 1.
            double ifbw = (double)m_spec.span/(((double)m_spec.binWidth)*((double)nbuckets-1.0));

            // essential bug fix so as to adjust only left-hand side of each subzero bucket
            double vt = ((double)_chunkNum - 1.0 ) * (double)nbuckets / (double)fftPerSpan;
            double xrev_buck = sig.Item2;
            double xrev = peakFreq - m_spec.ilower;

            int i = iLbuckf;
            // Walks down toward bucket 0 with the same stopping rule as RightEdge.
            do
            {
                // calculate corresponds to bucket number
                // When not zero span, vr is calculated from spec.ilower and peakFreq.
                // When zero span, vr = vt.
                double vr = 0.5 + (double)i + shift;

                // calculate average IF bandwidth at the position of the interes
                // this is used to correct start the source of peak hold with an error
                // though its start point is supposed to be put at center of a bucket

                double xnew = xrev + ifbw*(vt - vr);
                xnew = xnew/(double)m_spec.binsPerWinBin;

                double loss = m_spec.WindowGainAtOffset(xnew);
                
                 // add loss to peaks with bucket position over the red signal spectrum
                 double Xnew = xrev_buck + loss;
                 if (Xnew > buckets[i])
                 {
                     buckets[i] = Xnew;
                 }
                 else if (i != iLbuckf)
                    endLoop = true;
                
                 --i;
            } while (!endLoop && i >= 0);
        }

        private static TraceSwitch m_debug = new SA.Utils.DiagTraceSwitch("FftBleedthru", "FFTBleedthru");
    }
}

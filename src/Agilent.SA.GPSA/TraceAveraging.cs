using System;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Selects Y or AlternateY as the destination and hands the work to AverageCore.
    /// </summary>
    public class TraceAveraging
    {
        /// <summary>
        /// average two traces in the log power domain
        /// update description for Result Averaging (dB)
        /// </summary>
        /// <param name="src">src trace data</param>
        /// <param name="startIndex">trace index to start at</param>
        /// <param name="endIndex">trace index to end at</param>
        /// <param name="dest">destination trace data</param>
        /// <param name="K">number of iterations to average</param>
        /// <param name="yAdjust">amount to adjust the Y value, 0 for apply trace detector</param>
        /// <param name="toAlternateY">True to apply to alternate register</param>
        public static void LogPwrAvg(ISpectrum src, int startIndex, int endIndex, ISpectrum dest, int K, double yAdjust, bool toAlternateY = false)
        {
            // K of 1 is the first pass, so the source is copied with yAdjust rather than averaged.
            if (K == 1)
            {
                src.Copy(dest, startIndex, endIndex, yAdjust, toAlternateY);
                return;
            }
            double[] destData = toAlternateY ? dest.AlternateY : dest.Y;
            // The destination offset equals startIndex, so source and destination use the same
            // indices.
            AverageCore.LogPwrAvg(src.Y, startIndex, endIndex, destData, startIndex, K, yAdjust);
        }

        /// <summary>
        /// average two traces in the power domain
        /// update description for Result Averaging (normal)
        /// </summary>
        /// <param name="src">src trace data</param>
        /// <param name="startIndex">trace index to start at</param>
        /// <param name="endIndex">trace index to end at</param>
        /// <param name="dest">destination trace data</param>
        /// <param name="K">number of iterations to average</param>
        /// <param name="yAdjust">amount to adjust the Y value, 0 for apply trace detector</param>
        /// <param name="toAlternateY">True to apply to alternate register</param>
        public static void PwrAvg(ISpectrum src, int startIndex, int endIndex, ISpectrum dest, int K, double yAdjust, bool toAlternateY = false)
        {
            if (K == 1)
            {
                src.Copy(dest, startIndex, endIndex, yAdjust, toAlternateY);
                return;
            }
            double[] destData = toAlternateY ? dest.AlternateY : dest.Y;
            AverageCore.PwrAvg(src.Y, startIndex, endIndex, destData, startIndex, K, yAdjust);
        }

        /// <summary>
        /// average two traces in the voltage domain
        /// update description for Result Averaging (V)
        /// </summary>
        /// <param name="src">src trace data</param>
        /// <param name="startIndex">trace index to start at</param>
        /// <param name="endIndex">trace index to end at</param>
        /// <param name="dest">destination trace data</param>
        /// <param name="K">number of iterations to average</param>
        /// <param name="yAdjust">amount to adjust the Y value, 0 for apply trace detector</param>
        /// <param name="toAlternateY">True to apply to alternate register</param>
        public static void VoltageAvg(ISpectrum src, int startIndex, int endIndex, ISpectrum dest, int K, double yAdjust, bool toAlternateY = false)
        {
            if (K == 1)
            {
                src.Copy(dest, startIndex, endIndex, yAdjust, toAlternateY);
                return;
            }
            double[] destData = toAlternateY ? dest.AlternateY : dest.Y;
            AverageCore.VoltageAvg(src.Y, startIndex, endIndex, destData, startIndex, K, yAdjust);
        }
    }

    public class AverageCore
    {
        /// <summary>
        /// endIndex must be below both lengths and K at least 1, otherwise ArgumentException.
        /// </summary>
        private static void ValidateParms(double[] src, int endIndex, double[] dest, int K)
        {
            if (endIndex >= src.Length)
            {
                throw new ArgumentException("endIndex >= src.Length (" + endIndex + " " + src.Length + ")");
            }
            if (endIndex >= dest.Length)
            {
                throw new ArgumentException("endIndex >= dest.Length (" + endIndex + " " + dest.Length + ")");
            }
            if (K < 1)
            {
                throw new ArgumentException("K must be >= 1");
            }
        }

        private static void Copy(double[] src, double[] dest, int startIndex, int endIndex, int destOffset, double yAdjust)
        {
            // endIndex is inclusive.
            for (int i = startIndex, j = destOffset; i <= endIndex; i++, j++)
            {
                dest[j] = src[i] + yAdjust;
            }
        }

        public static void LogPwrAvg(double[] src, int startIndex, int endIndex, double[] dest, int destOffset, int K, double yAdjust)
        {
            // update description for Result Averaging (dB)
            ValidateParms(src, endIndex, dest, K);
            if (K == 1)
            {
                Copy(src, dest, startIndex, endIndex, destOffset, yAdjust);
                return;
            }
            // This is a running mean in dB: (3·(-80) + (-76))/4 = -79 for K = 4.
            double kdec = K - 1, kdoub = K;
            // Chunks are half-open, so endIndex + 1 covers endIndex. j is rebased from each chunk
            // start to keep dest aligned. Elements are independent, so chunk order does not
            // matter.
            Utils.ParallelBatch.For(startIndex, endIndex + 1, (start, end) =>
            {
                for (int i = start, j = destOffset + (start - startIndex); i < end; i++, j++)
                {
                    dest[j] = (kdec * dest[j] + src[i] + yAdjust) / kdoub;
                }
            });
        }

        public static void PwrAvg(double[] src, int startIndex, int endIndex, double[] dest, int destOffset, int K, double yAdjust)
        {
            // update description for Result Averaging (normal)
            ValidateParms(src, endIndex, dest, K);
            if (K == 1)
            {
                Copy(src, dest, startIndex, endIndex, destOffset, yAdjust);
                return;
            }
            double kdec = K - 1, kdoub = K;
            Utils.ParallelBatch.For(startIndex, endIndex + 1, (start, end) =>
            {
                for (int i = start, j = destOffset + (start - startIndex); i < end; i++, j++)
                {
                    // Values are converted to power, averaged and converted back. For K = 2, -80
                    // and -70 dB give 5.5e-8, or about -72.6 dB.
                    dest[j] = 10.0 * Math.Log10((kdec * Math.Pow(10.0, dest[j] / 10.0) + Math.Pow(10.0, (src[i] + yAdjust) / 10.0)) / kdoub);
                }
            });
        }

        public static void VoltageAvg(double[] src, int startIndex, int endIndex, double[] dest, int destOffset, int K, double yAdjust)
        {
            // update description for Result Averaging (V)
            ValidateParms(src, endIndex, dest, K);
            if (K == 1)
            {
                Copy(src, dest, startIndex, endIndex, destOffset, yAdjust);
                return;
            }
            double kdec = K - 1, kdoub = K;
            Utils.ParallelBatch.For(startIndex, endIndex + 1, (start, end) =>
            {
                for (int i = start, j = destOffset + (start - startIndex); i < end; i++, j++)
                {
                    // Voltage averaging uses /20. For K = 2, -80 and -70 dB give 2.08e-4, or about
                    // -73.6 dB.
                    dest[j] = 20.0 * Math.Log10((kdec * Math.Pow(10.0, dest[j] / 20.0) + Math.Pow(10.0, (src[i] + yAdjust) / 20.0)) / kdoub);
                }
            });
        }
    }
}

/*
 * Holds a per-point maximum across calls. The first Transform after InitializeTransform copies src
 * plus yAdjust into dest, and later calls raise a dest point only where the adjusted source is
 * higher.
 */
using Agilent.SA.Types;
using Agilent.SA.Utils;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Description of MaxTransformer.
	/// </summary>
	public class MaxTransformer : Agilent.SA.GPSA.ITraceTransformer
	{
        private bool initializeDestination = true; // used for Max & Min hold

        #region ITraceTransformer Members

        public void Transform(ISpectrum src, int startIndex, int endIndex, ISpectrum dest, int K, double yAdjust, bool toAlternateY = false)
        {
            if (initializeDestination)
            {
                // Min/Max hold called for the first time after reset.
                initializeDestination = false;
                src.Copy(dest, startIndex, endIndex, yAdjust, toAlternateY);
            }
            else
            {
                double[] srcY = src.Y;
                double[] destY = (toAlternateY) ? dest.AlternateY : dest.Y;
                // The delegate loops over a half-open range, so passing endIndex + 1 keeps
                // endIndex included.
                ParallelBatch.For(startIndex, endIndex+1,
                    delegate (int start, int end)
                    {
                        for (int a = start; a < end; a++)
                        {
                            if (((srcY[a] + yAdjust) > destY[a]))
                                destY[a] = srcY[a] + yAdjust;
                        }
                    }
                    );
            }
        }

        public bool DependsUponK
        {
            get { return true; }
        }

        public bool RunBeforeNfe
        {
            get { return false; }            
        }

        public void InitializeTransform()
        {
            initializeDestination = true;
        }

        #endregion
    }
}

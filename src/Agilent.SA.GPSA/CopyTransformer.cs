/*
 * Copies src into dest.Y, or into dest.AlternateY, over an inclusive range with yAdjust applied.
 * It keeps no state, so InitializeTransform has nothing to reset, and it reports that it ignores K
 * and runs before Nfe.
 */
using Agilent.SA.Types;
using Agilent.SA.Utils;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Description of CopyTransformer.
	/// </summary>
	public class CopyTransformer : Agilent.SA.GPSA.ITraceTransformer
	{
        #region ITraceTransformer Members

        public void Transform(ISpectrum src, int startIndex, int endIndex, ISpectrum dest, int K, double yAdjust, bool toAlternateY = false)
        {
            src.Copy(dest, startIndex, endIndex, yAdjust, toAlternateY);
        }

        public bool DependsUponK
        {
            get { return false; }
        }

        public bool RunBeforeNfe
        {
            get { return true; }            
        }

        public void InitializeTransform()
        {

        }

        #endregion
    }
}

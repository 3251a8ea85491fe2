/*
 * Defines Spectrum, a serializable SpectrumCollection whose constructors pass a slot count of 1 to
 * the base unless the caller supplies one. SpectrumFunctions adds Smooth, an in-place rolling
 * average over an ISpectrum's Y values.
 */
using System;

namespace Agilent.SA.GPSA
{
	#region Spectrum
	[Serializable]
	public class Spectrum: SpectrumCollection
	{
		public Spectrum(int numPoints, double sweepTime, double cf, double span) : base(1, numPoints, sweepTime, cf, span)
		{
		}

		public Spectrum(ISpectrum traceSource) : base(1, traceSource)
		{
		}

		public Spectrum(int numSlots, ISpectrum traceSource) : base(numSlots, traceSource)
		{
		}

		public Spectrum(int numSlots, ISpectrum traceSource, Utils.TraceStorage storage, int storageIndex) : base(numSlots, traceSource, storage, storageIndex)
		{
		}

		public Spectrum(int numPoints) : base(1, numPoints)
		{
		}

		public Spectrum(int numPoints, Utils.TraceStorage storage, int storageIndex) : base(1, numPoints, storage, storageIndex)
		{
		}
	}
	#endregion

	#region SpectrumFunctions
	public class SpectrumFunctions
	{
		#region Rolling Average
		/// <summary>
		/// Each output point becomes the mean of the original samples within points/2 on either
		/// side, so the window holds 2*(points/2)+1 samples: points=4 and points=5 both average 5
		/// samples, and points of 0 or 1 leave Y unchanged.
		/// </summary>
		public static void Smooth(ISpectrum source, int points)
		{
			int length = source.NumPoints;
			// Averages are taken from this snapshot so that points already smoothed earlier in the
			// loop do not feed later ones.
			double[] original = new double[length];
			for (int k = 0; k < length; k++)
			{
				original[k] = source.Y[k];
			}

			for (int j = 0; j < length; j++)
			{
				int lowerOffset = points / 2;
				int upperOffset = -lowerOffset;
				double runningTotal = 0;

				// Near the edges the window is cut to the samples that exist and the divisor
				// shrinks with it. Example: points=5, j=0 gives offsets 0..2, so Y[0] becomes the
				// mean of three samples.
				if (j + upperOffset < 0)
				{
					upperOffset = -j;
				}
				else if (j + lowerOffset > (length - 1))
				{
					lowerOffset = length - 1 - j;
				}

				for (int i = upperOffset; i <= lowerOffset; i++)
				{
					runningTotal += original[j + i];
				}
				source.Y[j] = runningTotal / (lowerOffset - upperOffset + 1);
			}
		}
		#endregion
	}

	#endregion
}

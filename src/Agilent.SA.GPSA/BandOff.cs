namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Band function that produces no valid result.
	/// </summary>
	public class BandOff : BandPower
	{
		/// <summary>
		/// Always reports an invalid result.
		/// </summary>
		public BandOff(HwDataProvider hwData)
            : base(hwData) { }

		private void CalcBandDensity(ISpectrum sweptTrace)
		{
			m_valid = false;
		}

		/// <summary>
		/// Execute the BandOff calculation.
		/// </summary>
		public override void Execute()
		{
			// The base Execute is not called, so the bucket positions are not recalculated here.
			m_valid = false;
		}
	}
}

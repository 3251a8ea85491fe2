/*
 * Declares a trace as X and Y arrays with a point count, plus conversions between x values,
 * indices and bucket positions.
 */
namespace Agilent.SA.GPSA
{
	public interface IXYData
	{
		double[] X { get; set; }
		double[] Y { get; set; }
		int NumPoints { get; set; }
		/// <summary>
		/// The count of valid points is set apart from the total point count.
		/// </summary>
		int NumValidPoints { get; set; }
		int FindIFromVal(double val);
		double FindBucket(double xPos);
		double FindX(double bucket);
		double MinY();
		double MaxY();
		double BucketSize { get; }
		double XRange { get; }
		double XStart { get; }
		double XStop { get; }
	}
}

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Defines a contract for a double function.
    /// </summary>
    public interface IDoubleFunction
    {
        /// <summary>
        /// Represents double function (such as x + 1)
        /// </summary>
        /// <param name="x">X coordinate</param>
        /// <returns>Function value</returns>
        double f(double x);
    }
}

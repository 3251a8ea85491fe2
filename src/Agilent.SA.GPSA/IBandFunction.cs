using Agilent.SA.MAC;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Defines a contract for integration channel powers over a range
    /// of buckets, fitting the provided filter to the Gaussian RBW filter.
    /// </summary>
    public interface IBandFunction
    {
        /// <summary>
        /// Gets or sets the width of a band.
        /// </summary>
        double Width { get; set; }
        /// <summary>
        /// Gets or sets the X position of a band center.
        /// </summary>
        double XPosition { get; set; }
        /// <summary>
        /// Gets a reference to traces param.
        /// </summary>
        ITimePlots TraceData { get; set; }
        /// <summary>
        /// Executes the power integration.
        /// </summary>
        void Execute();
        /// <summary>
        /// Gets/sets hw data provider.
        /// </summary>
        HwDataProvider HwData{ get; set; }
        /// <summary>
        /// The lower limit of the fractional bucket/frequnecy range part of X position of a band start.
        /// </summary>
        double StartX { get; }
        /// <summary>
        /// The higher limit of the fractional bucket/frequnecy range part of X position of a band start. 
        /// </summary>
        double StopX { get; }
        /// <summary>
        /// The lower limit of the bucket number.
        /// </summary>
        double StartBkt { get; }
        /// <summary>
        /// Gets the higher limit of the bucket number..
        /// </summary>
        double StopBkt { get; }
        /// <summary>
        /// Gets or sets the result of fitting/summation.
        /// </summary>
        double Result { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the result is valid or not.
        /// </summary>
        bool Valid { get; set; }
        /// <summary>
        /// The amplitude value of the gaussian curve over its peak.
        /// </summary>
        double Y { get; }
        /// <summary>
        /// Gets or sets Z-order index of instances.
        /// </summary>
        int ZIndex { get; set; }
    }
}

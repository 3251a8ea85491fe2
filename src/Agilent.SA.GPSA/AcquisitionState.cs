namespace Agilent.SA.GPSA
{
    /// <summary>
    /// State of an acquisition.
    /// </summary>
    public enum AcquisitionState : int
    {
        /// <summary>
        /// No acquisition is running.
        /// </summary>
        Idle = 0,
        /// <summary>
        /// An acquisition is running.
        /// </summary>
        Working = 1,
    }
}

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Handles acquisition errors raised by a bucket provider.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="args">Acquisition error arguments.</param>
    public delegate void AcquisitionErrorHandler(object sender, AcquisitionErrorsEventArgs args);
}

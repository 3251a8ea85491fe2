using System;
using System.Diagnostics;

using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.Physics;
using Agilent.Common.NativeMemory.MacUtils;
using Agilent.SA.InstDiag;


namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Employs vertical error (amplitude) correction for instruments where the frequency response is very flat 
    /// (handling both amplitude noise factor effects and instrument specific relative amplitudes deviations) --
    /// that is, only error corrections are applied (not gain correction), and we don't check Limits in the IAmpcorGroupHandler.
    /// (for power meas this may change in the future)
    /// </summary>
    /// <remarks>
    /// Vertical Error Correction with flat respinse. The instrument specific Error function 
    /// f(ak) is calculated in two parts:
    ///     f(ak) = FrqResp(ak)+NoiseFactor(ak)
    /// where FrqResp(ak) is the frequency response function of frequency at point ak.
    /// </remarks>
    public interface IAmpcorGroupHandler
    {
        /// <summary>
        /// Length of ampcor's handler.
        /// </summary>
        int Length { get; }

        /// <summary>
        /// Gets or sets whether amplitude noise correction will be applied to the traces or not.
        /// </summary>
        bool ApplyCorrections { get; set; }

        /// <summary>
        /// Gets an Ampcor object at index.
        /// </summary>
        /// <param name="i">The index of Ampcor object in IAmpcorGroupHandler.</param>
        /// <returns>An Ampcor object at index.</returns>
        Ampcor this[int i] { get; }

        /// <summary>
        /// Gets front ampcor object if there is external attenuator, back-panel ampcor object otherwise.
        /// </summary>
        IAmpcorInfoForPowerRange[] AmpcorForInputRange { get; }

        /// <summary>
        /// Applies ampcor correction to the list of input traces from index "from" to "to".
        /// </summary>
        /// <param name="trace">Trace object.</param>
        /// <param name="from">The starting index of the trace to apply ampcor correction.</param>
        /// <param name="to">The end index of the trace to apply ampcor correction</param>
        /// 
        void Execute(ISpectrum trace, int from, int to);

        /// <summary>
        /// Assigns a destination ampcor handler from this source ampcor handler object. 
        /// </summary>
        /// <param name="ampcorHandlerDest">Destination ampcor handler object.</param>
        void SetTo(IAmpcorGroupHandler ampcorHandlerDest);

        /// <summary>
        /// Sets the center frequency to all ampcor objects.
        /// </summary>
        /// <param name="centerFreq">Center frequency.</param>
        void SetCenterFreqAll(double centerFreq);

        /// <summary>
        /// Sets a span to all ampcor objects.
        /// </summary>
        /// <param name="span">Span value.</param>
        void SetSpanAll(double span);

        /// <summary>
        /// Sets the number of points to all ampcor objects.
        /// </summary>
        /// <param name="numPoints">Number of points.</param>
        void SetNumPointsAll(int numPoints);

        /// <summary>
        /// Gets/sets whether to re-allocate ampcors buffers on resize or not.
        /// </summary>
        bool AlwaysReallocOnResize { get; set; }

        /// <summary>
        /// Get a specific correction value for a specified frequency.
        /// </summary>
        /// <param name="frequency">Frequency to get the correction value.</param>
        /// <returns>A specific correction value for a specified frequency.</returns>
        double GetCorrectionValue(double frequency);
    }

}

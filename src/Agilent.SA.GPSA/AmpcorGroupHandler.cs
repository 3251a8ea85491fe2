/*
 * Keeps a fixed set of Ampcor correction tables, indexed from 0 to numCorrections-1, and applies
 * them to traces or sums their values at a frequency. The constructor allocates every table and
 * gives each one the shared AlwaysReallocOnResize policy, and that property's setter pushes later
 * changes into each table. Execute applies only the last table to a trace range, and only when
 * ApplyCorrections is set. GetCorrectionValue adds up a point value from every table that is on,
 * applied to the port and holding a spectrum. SetTo copies the master flag and each table's
 * settings into another handler with matching indexes, and the SetAll methods write one value into
 * every table.
 */
using System;
using System.Linq;
using Agilent.SA.MAC;
using Agilent.SA.Utils;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Handles a set of Ampcors 
    /// </summary>
    public class AmpcorGroupHandler : IAmpcorGroupHandler
    {
        #region Private members

        /// <summary>
        /// Fixed at construction; every loop uses it as its bound, and Execute uses it to find the
        /// last table.
        /// </summary>
        private readonly int _numCorrections;
        /// <summary>
        /// Defaults to false, so Execute leaves traces untouched until ApplyCorrections is set.
        /// </summary>
        private bool _applyCorrections;

        private Ampcor[] _ampcor;

        #endregion

        /// <summary>
        /// Gets the ampcors of all input ranges
        /// </summary>
        /// <value>The ampcor for input range.</value>
        public IAmpcorInfoForPowerRange[] AmpcorForInputRange
        {
            get
            {
                // Returns the live array through a covariant reference rather than a copy, so
                // callers see the same Ampcor objects; storing a non-Ampcor element through it
                // would throw ArrayTypeMismatchException.
                IAmpcorInfoForPowerRange[] ai = _ampcor;
                return ai;
            }
        }

        #region Ctor

        /// <summary>
        /// The field initializer runs before the constructor body, so every table built below
        /// starts with true.
        /// </summary>
        private bool _forceCorrectLength = true;
        public AmpcorGroupHandler(int numCorrections)
        {
            _numCorrections = numCorrections;
            _ampcor = new Ampcor[numCorrections];

            for (int i = 0; i < numCorrections; i++)
            {
                // Each table receives its own index as its constructor argument.
                _ampcor[i] = new Ampcor(i);
                _ampcor[i].AlwaysReallocOnResize = _forceCorrectLength;
            }
        }

        #endregion

        public int Length
        {
            get { return _numCorrections; }
        }

        public Ampcor this[int i]
        {
            get
            {
                return _ampcor[i];
            }
        }

        public void Execute(ISpectrum trace, int from, int to)
        {
            // This is the master switch: when it is false, no table is applied, whatever each
            // table's own On state is.
            if(!_applyCorrections)
            {
                return;
            }

            // only use the last one
            // so the range specific ampcor is applied before the
            // input attenuation and external mixing
            if (_ampcor[_numCorrections-1].On)
            {
                _ampcor[_numCorrections-1].ApplyCorrection(trace, from, to);
            }
        }

        /// <summary>
        /// Returns the sum of one Y value per qualifying table, or 0 when no table is on, applied
        /// to the port and populated.
        /// </summary>
        public double GetCorrectionValue(double frequency)
        {
            double ampcorTotal = 0;

            for(int i=0; i<_numCorrections; i++)
            {
                if (this[i].On && this[i].AppliedToPort && this[i].Spectrum != null)
                {
                    // Only checks that frequency lies within center ± span/2; for example, center
                    // 1 GHz and span 200 MHz accept 900 MHz to 1.1 GHz.
                    AssertUtil.DebugAssert(GetType().Name + ".GetCorrectionValue",
                            ((frequency >= this[i].CenterFreq - this[i].Span / 2.0) && (frequency <= this[i].CenterFreq + this[i].Span / 2.0)),
                            "frequency out of range", "frequency=" + frequency + ", this[" + i + "].CenterFreq=" + this[i].CenterFreq + ", this[" + i + "].Span=" + this[i].Span, null);

                    int amptableix = 0;
                    // A zero-span table has no frequency axis to search, so its first point is
                    // used.
                    if (this[i].Span != 0)
                    {
                        amptableix = (int)this[i].Spectrum.FindBucket(frequency);
                        // The bucket is truncated to an int and clamped into the table; with 101
                        // points, 105.7 becomes 105 and then 100, and -2 becomes 0.
                        amptableix = Math.Min(Math.Max(0, amptableix), this[i].NumPoints - 1);
                    }
                    ampcorTotal += this[i].Spectrum.Y[amptableix];
                }
            }

            return ampcorTotal;
        }

        /// <summary>
        /// Writes into the destination by the same indexes, so the destination needs at least this
        /// many tables.
        /// </summary>
        public void SetTo(IAmpcorGroupHandler ampcorHandlerDest)
        {
            ampcorHandlerDest.ApplyCorrections = this.ApplyCorrections;

            for (int i = 0; i < _numCorrections; i++)
            {
                ampcorHandlerDest[i].CenterFreq = this[i].CenterFreq;
                ampcorHandlerDest[i].Span = this[i].Span;
                ampcorHandlerDest[i].NumPoints = this[i].NumPoints;
                ampcorHandlerDest[i].LogFreq = this[i].LogFreq;
                ampcorHandlerDest[i].On = this[i].On;
                ampcorHandlerDest[i].XY = this[i].XY;
                ampcorHandlerDest[i].MaxFreqLower = this[i].MaxFreqLower;
                ampcorHandlerDest[i].MinFreqUpper = this[i].MinFreqUpper;
                ampcorHandlerDest[i].AppliedToPort = this[i].AppliedToPort;
            }
        }

        /// <summary>
        /// Writes the same value into every table with no validation, and the following SetAll
        /// methods do the same.
        /// </summary>
        public void SetCenterFreqAll(double centerFreq)
        {
            for (int i = 0; i < _numCorrections; i++)
            {
                _ampcor[i].CenterFreq = centerFreq;
            }
        }
        public void SetSpanAll(double span)
        {
            for (int i = 0; i < _numCorrections; i++)
            {
                _ampcor[i].Span = span;
            }
        }
        public void SetNumPointsAll(int numPoints)
        {
            for (int i = 0; i < _numCorrections; i++)
            {
                _ampcor[i].NumPoints = numPoints;
            }
        }

        #region IAmpcorGroupHandler interface implementation

        public bool ApplyCorrections
        {
            get
            {
                return _applyCorrections;
            }
            set
            {
                _applyCorrections = value;
            }
        }

        /// <summary>
        /// The setter stores the policy and then pushes it into each existing table, so later
        /// resizes follow the new value.
        /// </summary>
        public bool AlwaysReallocOnResize
        {
            get
            {
                return _forceCorrectLength;
            }
            set
            {
                _forceCorrectLength = value;
                foreach (var a in _ampcor)
                {
                    a.AlwaysReallocOnResize = _forceCorrectLength;
                }
            }
        }

        #endregion
    }
}

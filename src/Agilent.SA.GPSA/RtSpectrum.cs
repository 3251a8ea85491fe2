/*
 * A result holder whose only state is a settable 64-bit result counter, which reads zero until it
 * is assigned.
 */
using System;

namespace Agilent.SA.GPSA
{
    public class RtSpectrum
    {
        private Int64 _resultCounter;

        public RtSpectrum() { }

        public Int64 ResultCounter
        {
            get
            {
                return _resultCounter;
            }
            set
            {
                _resultCounter = value;
            }
        }
    }
}

/*
 * An exception whose Message always returns a fixed noise source read failure text.
 */
namespace Agilent.SA.GPSA
{
    using System;

    internal class SNSReadFailureException : Exception
    {
        public SNSReadFailureException()
        {
        }

        public override string Message
        {
            get { return "Noise Source Read Failure"; }
        }
    }
}

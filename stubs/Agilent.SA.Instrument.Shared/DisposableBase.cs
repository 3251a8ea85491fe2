// Stand-in for the instrument framework's disposable base class: the Dispose pattern in one place. Dispose()
// calls the virtual Dispose(true), which derived classes override to free what they hold and then call the base.
using System;

namespace Agilent.SA.Instrument.Shared
{
    [Serializable]
    public abstract class DisposableBase : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>Frees the object's resources; disposing is false when not called from Dispose().</summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

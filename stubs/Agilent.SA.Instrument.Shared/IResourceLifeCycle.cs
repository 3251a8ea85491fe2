// Stand-in for the instrument framework's resource life-cycle contract: an object that holds resources only
// while it is in use. Enabled switches it on (Prepare: allocate) and off (Release: give back); AcqBufferBase
// implements it.
namespace Agilent.SA.Instrument.Shared
{
    public interface IResourceLifeCycle
    {
        bool Enabled { get; set; }

        /// <summary>Gets the resources ready for use.</summary>
        void Prepare();

        /// <summary>Gives the resources back.</summary>
        void Release();
    }
}

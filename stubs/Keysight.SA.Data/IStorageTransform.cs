// Stand-in for the data library's storage transform (a stage of trace storage). The engine only names it as a type
// argument (the Traces alias in UserTraceHandler.cs); nothing is called on it.
namespace Keysight.SA.Data
{
    public interface IStorageTransform
    {
    }
}

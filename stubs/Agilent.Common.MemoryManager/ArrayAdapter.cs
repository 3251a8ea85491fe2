// Stand-in for the platform memory manager's array adapter (indexed access to trace data whatever holds it) and
// its named-component contract (components that own memory report a name for diagnostics).
namespace Agilent.Common.MemoryManager
{
    public interface IArrayAdapter
    {
        int Length { get; }
        double this[int index] { get; set; }
    }

    /// <summary>An adapter over a managed double array: reads and writes go straight to the array.</summary>
    public class DoubleArrayAdapter : IArrayAdapter
    {
        private readonly double[] _array;

        public DoubleArrayAdapter(double[] array)
        {
            _array = array;
        }

        public int Length
        {
            get { return _array.Length; }
        }

        public double this[int index]
        {
            get { return _array[index]; }
            set { _array[index] = value; }
        }
    }

    public interface INamedComponent
    {
        string Name { get; }
    }
}

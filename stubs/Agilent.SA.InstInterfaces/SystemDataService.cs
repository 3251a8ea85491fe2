// Stand-in for the instrument's system data services: the instrument-wide data dictionary (the engine reads the
// platform database from it under "PlatformDatabase", and a few settings shadows) and, for the application, the
// model and product family. The host fills the dictionary.
using System.Collections;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.SA.InstInterfaces
{
    public interface ISystemDataService
    {
        Hashtable DataDictionary { get; }
    }

    public interface ISystemApplication
    {
        Hashtable DataDictionary { get; }

        string Model { get; }

        ProductFamilyEnum ProductFamily { get; }
    }

    public class SystemDataService : ISystemDataService
    {
        public Hashtable DataDictionary { get; } = new Hashtable();
    }
}

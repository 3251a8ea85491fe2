// Stand-in for the platform's utility extensions on .NET types. SafeGet lives in namespace Agilent.SA so that
// every engine namespace (Agilent.SA.GPSA, .Rules, Agilent.SA.MAC) sees it without a using directive.
using System;
using System.Collections;
using System.Diagnostics;

namespace Agilent.SA.Utils
{
    public static class ArrayExtensions
    {
        /// <summary>Fills every element with a new value from factory and returns the array.</summary>
        public static T[] Initialize<T>(this T[] array, Func<T> factory)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = factory();
            }
            return array;
        }
    }
}

namespace Agilent.SA
{
    public static class HashtableExtensions
    {
        /// <summary>
        /// The value stored under key when it is a T, else defaultValue. A key that is missing (or holds another type)
        /// is reported to Trace unless the caller says it is optional.
        /// </summary>
        public static T SafeGet<T>(this Hashtable table, string key, T defaultValue = default(T), bool optional = false)
        {
            object value = table == null ? null : table[key];
            if (value is T)
            {
                return (T)value;
            }
            if (!optional)
            {
                Trace.WriteLine(string.Format("SafeGet: no {0} under key \"{1}\"", typeof(T).Name, key), "Hashtable");
            }
            return defaultValue;
        }
    }
}

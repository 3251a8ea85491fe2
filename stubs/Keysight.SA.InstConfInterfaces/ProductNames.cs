// Stand-in for the product catalogue: which market attributes (hardware options such as half-duplex RF ports) a
// product family has. The host fills FamilyAttributes for the family it simulates; a family it did not list has none.
using System;
using System.Collections.Generic;

namespace Keysight.SA.InstConfInterfaces
{
    public static class ProductNames
    {
        public static readonly IDictionary<ProductFamilyEnum, XFamilyMarket[]> FamilyAttributes =
            new Dictionary<ProductFamilyEnum, XFamilyMarket[]>();

        public static bool ProductFamilyHasAttribute(ProductFamilyEnum family, XFamilyMarket attribute)
        {
            XFamilyMarket[] attributes;
            return FamilyAttributes.TryGetValue(family, out attributes) && Array.IndexOf(attributes, attribute) >= 0;
        }
    }
}

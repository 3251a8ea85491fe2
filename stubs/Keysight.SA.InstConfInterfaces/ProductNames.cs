// Stand-in for the product catalogue: which market attributes (hardware options such as half-duplex RF ports) a
// product family has. The stand-in instrument is a basic analyzer: its family has none of them.
namespace Keysight.SA.InstConfInterfaces
{
    public static class ProductNames
    {
        public static bool ProductFamilyHasAttribute(ProductFamilyEnum family, XFamilyMarket attribute)
        {
            return false;
        }
    }
}

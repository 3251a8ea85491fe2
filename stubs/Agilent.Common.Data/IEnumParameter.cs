// Stand-in for the configuration framework's enumerated parameter. The engine only tests whether the platform
// configuration holds one under "LegacyEmuMode" (legacy emulation on); a host that wants that mode puts an object
// implementing this interface there.
namespace Agilent.Common.Data
{
    public interface IEnumParameter
    {
    }
}

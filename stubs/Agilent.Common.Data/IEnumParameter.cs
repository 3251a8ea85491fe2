// Stand-in for the configuration framework's enumerated parameter. The engine only tests whether the platform
// configuration holds one under "LegacyEmuMode" (legacy emulation on); a host that wants that mode puts an
// EnumParameter there.
namespace Agilent.Common.Data
{
    public interface IEnumParameter
    {
    }

    /// <summary>An enumerated setting of the platform configuration; nothing reads its value.</summary>
    public class EnumParameter : IEnumParameter
    {
    }
}

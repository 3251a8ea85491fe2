// Stand-in for the instrument's message service. The engine only keeps a reference to it, so the interface has
// no members.
namespace Agilent.SA.InstInterfaces
{
    public interface IMessageService
    {
    }
}

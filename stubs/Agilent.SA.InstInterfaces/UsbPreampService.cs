// Stand-in for the instrument's USB preamplifier service. Without an instrument no preamp is connected.
namespace Agilent.SA.InstInterfaces
{
    public interface IUsbPreampService
    {
        bool UsbPreampConnected { get; }

        int GetUsbPreampCount();
    }

    public class UsbPreampService : IUsbPreampService
    {
        public bool UsbPreampConnected
        {
            get { return GetUsbPreampCount() > 0; }
        }

        public int GetUsbPreampCount()
        {
            return 0;
        }
    }
}

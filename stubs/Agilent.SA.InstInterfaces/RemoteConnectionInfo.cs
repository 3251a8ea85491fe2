// Stand-in for the instrument's remote-connection registry (other analyzers acquiring in sync with this one over
// the network or a PXIe chassis): the interfaces the remote IQ buffer reads and a plain registry holding the
// connections a host adds. An address it does not hold finds no connection; no PXIe modules are active.
using System.Collections.Generic;

namespace Agilent.SA.InstInterfaces
{
    public interface IRemoteConnectionInfo
    {
        /// <summary>Whether this connection is selected for use.</summary>
        bool Selected { get; }

        /// <summary>The index of the remote instrument's acquisition buffer.</summary>
        int ChannelIndex { get; }
    }

    public interface IRemoteConnectionInfoManager
    {
        int ActiveMasterPXIeModuleID { get; }

        List<int> ActiveSlavePXIeModuleIDList { get; }

        /// <summary>The connection to the instrument at ipAddress and instrumentPort, or null.</summary>
        IRemoteConnectionInfo FindConnectionInfoByIpAndInstrumentPort(string ipAddress, string instrumentPort);
    }

    /// <summary>One remote instrument: its address, instrument port, whether it is selected and its buffer index.</summary>
    public class RemoteConnectionInfo : IRemoteConnectionInfo
    {
        public RemoteConnectionInfo(string ipAddress, string instrumentPort, bool selected, int channelIndex)
        {
            IPAddress = ipAddress;
            InstrumentPort = instrumentPort;
            Selected = selected;
            ChannelIndex = channelIndex;
        }

        public string IPAddress { get; private set; }

        public string InstrumentPort { get; private set; }

        public bool Selected { get; private set; }

        public int ChannelIndex { get; private set; }
    }

    public class RemoteConnectionInfoManager : IRemoteConnectionInfoManager
    {
        private readonly List<RemoteConnectionInfo> _connections = new List<RemoteConnectionInfo>();

        /// <summary>The connections the host added.</summary>
        public List<RemoteConnectionInfo> Connections
        {
            get { return _connections; }
        }

        public int ActiveMasterPXIeModuleID
        {
            get { return 0; }
        }

        public List<int> ActiveSlavePXIeModuleIDList
        {
            get { return new List<int>(); }
        }

        public IRemoteConnectionInfo FindConnectionInfoByIpAndInstrumentPort(string ipAddress, string instrumentPort)
        {
            return _connections.Find(c => c.IPAddress == ipAddress && c.InstrumentPort == instrumentPort);
        }
    }
}

// Stand-in for the instrument's remote-connection registry (other analyzers acquiring in sync with this one over
// the network or a PXIe chassis). Only the interfaces the remote IQ buffer reads; a host without remote
// instruments registers nothing.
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
}

using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace GardeNo.Win32
{
    /// <summary>Lists the network profiles (here: the network interfaces) of this machine.</summary>
    public static class NetworkAdapterHelper
    {
        public class NetworkProfile
        {
            public string Name { get; set; }
            public NetworkProfile Parent { get; set; }
            public bool Connected { get; set; }
            public bool Selected { get; set; }
            /// <summary>Set by callers that select profiles below this one; the profiles listed here have no children.</summary>
            public bool ChildSelected { get; set; }
        }

        /// <param name="allNetworksName">Name of a profile standing for all networks, parent of every other; null for none.</param>
        /// <param name="onlyActive">Lists only interfaces that are up.</param>
        /// <param name="includeAllNetworks">Lists the all-networks profile itself too.</param>
        public static NetworkProfile[] ListNetworkProfiles(string allNetworksName, bool onlyActive, bool includeAllNetworks)
        {
            var all = allNetworksName == null ? null : new NetworkProfile { Name = allNetworksName, Connected = true };
            var result = new List<NetworkProfile>();
            if (all != null && includeAllNetworks)
                result.Add(all);
            result.AddRange(NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && (!onlyActive || n.OperationalStatus == OperationalStatus.Up))
                .Select(n => new NetworkProfile { Name = n.Name, Parent = all, Connected = n.OperationalStatus == OperationalStatus.Up }));
            return result.ToArray();
        }
    }
}

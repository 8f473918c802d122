// Stand-in for the agent's domain model (not served by any registry): the types the plug-in uses.
using System;

namespace Torritix.SupportAssist.Client.DomainModel
{
    public class Proxy
    {
        public string Address { get; set; }
        public int Port { get; set; }
    }

    public class PluginPolicy
    {
        public string Policy { get; set; }
        public string Version { get; set; }
    }

    public class DeviceRegistrationCompletedEventArgs : EventArgs
    {
        public bool RegisterWithIotHub { get; set; }
    }
}

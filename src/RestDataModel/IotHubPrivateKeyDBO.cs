using Newtonsoft.Json;
using SQLite;

namespace Torritix.Remediation.Agent.Plugin.IoTHubManager.RestDataModel
{
    /// <summary>
    /// IotHub private key persistence object model
    /// </summary>
    public class IotHubPrivateKeyDBO
    {
        /// <summary>
        /// One row per plugin, because the plugin identifier is the key.
        /// </summary>
        [PrimaryKey]
        public string PluginIdentifier { get; set; }
        public byte[] PrivateKeyBytes { get; set; } 
    }
}

using Newtonsoft.Json;
using SQLite;

namespace Torritix.Remediation.Agent.Plugin.IoTHubManager.RestDataModel
{
    /// <summary>
    /// IotHub Registration persistence Object Model
    /// </summary>
    public class IotHubRegistrationDBO
    {
        /// <summary>
        /// Keyed by plugin identifier, so each plugin has at most one registration row.
        /// </summary>
        [PrimaryKey]
        public string PluginIdentifier { get; set; }
        /// <summary>
        /// The registration flag is stored as a string, not a bool.
        /// </summary>
        public string IsRegisteredString { get; set; }
    }
}

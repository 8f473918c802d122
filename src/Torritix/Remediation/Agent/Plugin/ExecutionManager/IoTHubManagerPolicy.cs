/*
 * Policy settings for the IoT Hub manager, holding a single Enabled flag that defaults to true.
 */
using Torritix.Client.Framework.Common.Annotations;
using Newtonsoft.Json;
using System.ComponentModel;

namespace Torritix.Remediation.Agent.Plugin.ExecutionManager
{
    [Policy("14F10A1A-BE12-4878-9077-B6C532B6303E", Filter = ViewFilter.None)]
    public class IoTHubManagerPolicy
    {
        [PolicyProperty("69007F0A-831A-4B74-9C3F-1FA6EC0209CF", Filter = ViewFilter.None)]
        [DefaultValue(true)]
        [JsonProperty("enabled", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool Enabled { get; set; }
    }
}

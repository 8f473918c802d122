// The start: does the agent host's part with the stand-ins from stubs/, and no more.
// Usage: dotnet run --project example -- [policy JSON] [agent data directory]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Agent.Plugin.IoTHubManager;
using Torritix.SupportAssist.Client.DomainModel;

var policyJson = args.Length > 0 ? args[0] : "{\"enabled\": true}";
var dataDirectory = args.Length > 1 ? args[1] : Directory.CreateTempSubdirectory("iothub-example-").FullName;

// 1. The stand-in services, the agent and the sibling plug-ins.
var hub = new IoTHub("example-hub.azure-devices.net");
new ProvisioningService("provisioning.example", "0ne00000001", hub);
var agent = new StubAgent("Torritix", dataDirectory);
agent.Plugins.Add(new DeviceInformationPlugin(agent, "device-1", hub.HostName, "provisioning.example", "0ne00000001"));
agent.Plugins.Add(new ExecutionManagerPlugin(agent));
agent.Plugins.Add(new SurveyManagerPlugin(agent));
Console.WriteLine($"Agent data directory: {dataDirectory}");

// 2. The plug-in.
var plugin = new IoTHubManagerPlugin(agent);
agent.Plugins.Add(plugin);
var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"Plug-in: {info.PluginName} {info.PluginVersion} {info.PluginGuid:B}");
Console.WriteLine($"         {info.PluginDescription}");
plugin.Start();

// 3. The device-registration notification.
plugin.OnDeviceRegistrationComplete(agent, new DeviceRegistrationCompletedEventArgs { RegisterWithIotHub = true });

// 4. The policy.
var policy = new PluginPolicy { Policy = policyJson, Version = "1.0" };
try
{
    plugin.ValidatePolicySchema(policy);
    plugin.ApplyNewPolicy(policy, false, CancellationToken.None).GetAwaiter().GetResult();
}
catch (Exception ex)
{
    Console.WriteLine($"Policy rejected: {policyJson} ({ex.Message})");
}

// 5. The outcome.
WorkUnitProcessor.WaitUntilIdle(TimeSpan.FromSeconds(60));
Console.WriteLine($"State: {agent.LogLines.LastOrDefault(line => line.Contains("Plugin state:")) ?? "no state change"}");
Console.WriteLine($"State-change notices: {agent.StateChangeNotices}");
Console.WriteLine($"Hub sees device-1 connected: {hub.IsConnected("device-1")}");
plugin.Stop();

/*
 * Checks the plug-in end to end against the in-process provisioning service and hub that TestHost
 * sets up: registration, reuse of a cached registration, routing of cloud messages by Type to
 * sibling plug-ins, disconnects driven by policy and Stop, and use of the agent's proxy.
 * Connection and delivery run on other threads, so results are awaited with TestHost.WaitFor
 * rather than asserted at once.
 */
using System;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
using Torritix.Remediation.Agent.Plugin.IoTHubManager;
using Torritix.SupportAssist.Client.DomainModel;
using Xunit;

namespace IoTHubManager.Tests
{
    /// <summary>
    /// Registration with the provisioning stand-in, the hub connection and cloud-to-device messages.
    /// </summary>
    public class IoTHubTests
    {
        [Fact]
        public void RegistrationCachesTheDeviceAndConnectsItToTheAssignedHub()
        {
            using var host = new TestHost();
            var plugin = host.StartPlugin();

            Assert.True(host.Register(plugin));
            // (1, 1) is one IotHubPrivateKeyDBO row and one IotHubRegistrationDBO row, already
            // written when Register returns; the hub connection follows asynchronously, hence the
            // poll below.
            Assert.Equal((1, 1), host.CachedRows());
            TestHost.WaitFor(() => host.Hub.IsConnected(TestHost.DeviceId));
            plugin.Stop();
        }

        [Fact]
        public void CachedRegistrationConnectsWithoutRegisteringAgain()
        {
            using var host = new TestHost();
            var first = host.StartConnectedPlugin();
            first.Stop();

            // The second plug-in reuses the cache the first one left in the same data directory,
            // and the absence of any CreatePkcs12 log line shows no new certificate was made.
            var second = host.StartPlugin();
            TestHost.Apply(second, "{\"enabled\": true}");
            TestHost.WaitFor(() => host.Hub.IsConnected(TestHost.DeviceId));
            Assert.True(host.Logged("Device registered with Iothub already"));
            Assert.False(host.Logged("CreatePkcs12"));
            second.Stop();
        }

        [Fact]
        public void CloudMessagesReachTheSiblingPluginsAndAreCompleted()
        {
            using var host = new TestHost();
            var plugin = host.StartConnectedPlugin();

            Send(host, "{\"Type\": \"Remediation\"}");
            TestHost.WaitFor(() => host.ExecutionManager.Calls == 1);
            Assert.Equal(0, host.ExecutionManager.LastDelayInSeconds);
            // Pending reaching 0 shows the message was completed with its lock token after it went
            // to the execution manager with a delay of 0.
            TestHost.WaitFor(() => host.Hub.PendingCount(TestHost.DeviceId) == 0);

            Send(host, "{\"Type\": \"PendingSurvey\"}");
            TestHost.WaitFor(() => host.SurveyManager.Calls == 1);

            // An unknown Type and a body that is no JSON must still be completed; delivery runs on
            // thread-pool tasks in any order, so the wait needs both the log line and an empty
            // pending list.
            Send(host, "{\"Type\": 99}");
            Send(host, "not json");
            TestHost.WaitFor(() => host.Logged("Received message from IoT Hub: not json") && host.Hub.PendingCount(TestHost.DeviceId) == 0);

            // Without the execution manager in the agent's list, the message must only log a
            // failure; the counts of 1 show that no sibling got it.
            host.Agent.Plugins.Remove(host.ExecutionManager);
            Send(host, "{\"Type\": \"Remediation\"}");
            TestHost.WaitFor(() => host.Logged("failed to push message type to Execution Manager plugin"));
            Assert.Equal(1, host.ExecutionManager.Calls);
            Assert.Equal(1, host.SurveyManager.Calls);
            plugin.Stop();
        }

        [Fact]
        public void DisableTearsTheConnectionDownAndEnableConnectsAgain()
        {
            using var host = new TestHost();
            var plugin = host.StartConnectedPlugin();

            TestHost.Apply(plugin, "{\"enabled\": false}");
            // Checked with no wait, so disabling must disconnect before ApplyNewPolicy returns.
            Assert.False(host.Hub.IsConnected(TestHost.DeviceId));
            Assert.True(host.Logged("Plugin state: Disabled"));

            TestHost.Apply(plugin, "{\"enabled\": true}");
            TestHost.WaitFor(() => host.Hub.IsConnected(TestHost.DeviceId));
            TestHost.Apply(plugin, "{\"enabled\": false}");
            plugin.Stop();
            Assert.True(host.Logged("Stopped."));
        }

        private static void Send(TestHost host, string json)
        {
            // A connected plug-in receives this on a thread-pool task; otherwise it waits as
            // pending until the device connects.
            host.Hub.SendToDevice(TestHost.DeviceId, Encoding.ASCII.GetBytes(json));
        }

        [Fact]
        public async Task RegistrationGoesThroughTheProxyTheAgentAnnounces()
        {
            using var host = new TestHost();
            var log = host.Agent.CreateLogger("TEST", GetType());
            var deviceRegister = new DeviceRegisterIotSdk(host.Agent, log);

            host.Agent.RaiseEvent("{44585B6E-A04A-4F2B-A120-D062CD22BA0A}", new Proxy { Address = "proxy.test", Port = 3128 });
            var result = await deviceRegister.RegisterDeviceWithIotHubAsync(TestHost.Pkcs12(), host.Endpoint, TestHost.ScopeId, CancellationToken.None);

            Assert.Equal(host.Hub.HostName, result.AssignedHub);
            Assert.Equal(new Uri("http://proxy.test:3128/"), ((WebProxy)host.Provisioning.LastProxy).Address);
            // Three bytes are no PKCS#12, and the register must return null for them rather than
            // throw.
            Assert.Null(await deviceRegister.RegisterDeviceWithIotHubAsync(new byte[] { 1, 2, 3 }, host.Endpoint, TestHost.ScopeId, CancellationToken.None));
        }

        [Fact]
        public void WorkUnitsGiveUpWhenTheServicesCannotBeReached()
        {
            using var host = new TestHost();
            var plugin = host.StartPlugin();
            var details = host.DeviceInformation.RetrieveRegistrationInformation();
            var log = host.Agent.CreateLogger("TEST", GetType());

            // No ProvisioningService answers at this endpoint, so Find throws a WebException,
            // which the work unit must turn into false with nothing cached.
            details.IotHubEndpoint = "unreachable.provisioning.test";
            var registration = new IoTHubRegistrationWorkUnit(log, new DeviceRegisterIotSdk(host.Agent, log), details,
                CancellationToken.None, plugin.ProcessIoTHubRegistrationResult, TestHost.Pkcs12());
            Assert.False(registration.PerformProcessing());
            Assert.Equal((0, 0), host.CachedRows());

            // No IoTHub answers at this host name, and the communication work unit must end with
            // AbortWorkUnitException.
            details.IotHubHostName = "unreachable.azure-devices.net";
            var certificate = X509CertificateLoader.LoadPkcs12(TestHost.Pkcs12(), null);
            var communication = new IoTHubCommunicationWorkUnit(log, details, plugin.ProcessIoTHubCommunicationResult,
                new IoTHubDeviceClientFactory(), new DeviceAuthenticationWithX509Certificate(TestHost.DeviceId, certificate));
            Assert.Throws<AbortWorkUnitException>(() => communication.PerformProcessing());
            plugin.Stop();
        }
    }
}

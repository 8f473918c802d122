using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SQLite;
using Stubs;
using Xunit;
using Torritix.Remediation.Agent.Plugin.IoTHubManager;
using Torritix.Remediation.Agent.Plugin.IoTHubManager.RestDataModel;
using Torritix.SupportAssist.Client.DomainModel;

namespace IoTHubManager.Tests
{
    /// <summary>
    /// Does the agent host's part for a test: stand-in services under names of their own, the
    /// stand-in agent with the sibling plug-ins on a temporary data directory, and the plug-in.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public const string DeviceId = "device-1";
        public const string ScopeId = "scope-1";

        public TestHost()
        {
            DataDirectory = Directory.CreateTempSubdirectory("iothub-tests-").FullName;
            Hub = new IoTHub(Guid.NewGuid() + ".azure-devices.net");
            Endpoint = Guid.NewGuid() + ".provisioning.test";
            // Every device this service registers is assigned to Hub, and only ScopeId is
            // accepted.
            Provisioning = new ProvisioningService(Endpoint, ScopeId, Hub);
            Agent = new StubAgent("Torritix", DataDirectory);
            DeviceInformation = new DeviceInformationPlugin(Agent, DeviceId, Hub.HostName, Endpoint, ScopeId);
            ExecutionManager = new ExecutionManagerPlugin(Agent);
            SurveyManager = new SurveyManagerPlugin(Agent);
            // Sibling plug-ins are reached through Agent.Plugins, so removing one from this list
            // makes messages meant for it fail.
            Agent.Plugins.AddRange(new object[] { DeviceInformation, ExecutionManager, SurveyManager });
        }

        public string DataDirectory { get; }
        public IoTHub Hub { get; }
        public string Endpoint { get; }
        public ProvisioningService Provisioning { get; }
        public StubAgent Agent { get; }
        public DeviceInformationPlugin DeviceInformation { get; }
        public ExecutionManagerPlugin ExecutionManager { get; }
        public SurveyManagerPlugin SurveyManager { get; }

        public string CachePath => Path.Combine(DataDirectory, "IotHubManager", "iothub_cache.sqlite");

        public IoTHubManagerPlugin NewPlugin()
        {
            var plugin = new IoTHubManagerPlugin(Agent);
            // Each call adds another entry, so a host that makes two plug-ins lists both.
            Agent.Plugins.Add(plugin);
            return plugin;
        }

        public IoTHubManagerPlugin StartPlugin()
        {
            var plugin = NewPlugin();
            plugin.Start();
            return plugin;
        }

        public static PluginPolicy Policy(string json) => new PluginPolicy { Policy = json, Version = "1.0" };

        public static void Apply(IoTHubManagerPlugin plugin, string json)
        {
            // Blocks until the policy is applied, so its effects are in place when Apply returns.
            plugin.ApplyNewPolicy(Policy(json), false, CancellationToken.None).GetAwaiter().GetResult();
        }

        public bool Logged(string text) => Agent.LogLines.Any(line => line.Contains(text));

        public static void WaitFor(Func<bool> condition)
        {
            // Polls for up to 30 seconds and fails the test with "timed out" after that.
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(30)), "timed out");
        }

        /// <summary>
        /// A PKCS#12 with the device's certificate and private key, as CreatePkcs12 makes on Windows.
        /// </summary>
        public static byte[] Pkcs12()
        {
            // Each call makes a new 2048-bit key, so every PKCS#12 has its own thumbprint; the
            // certificate is valid from a day back to a year ahead.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={DeviceId}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return certificate.Export(X509ContentType.Pfx);
        }

        /// <summary>
        /// Runs the registration work unit that EstablishIoTHubCommunication queues after CreatePkcs12.
        /// </summary>
        public bool Register(IoTHubManagerPlugin plugin)
        {
            // A new PKCS#12 is made on each call; the result reaches the plug-in through
            // ProcessIoTHubRegistrationResult, after which the tests expect cached rows and a
            // connection.
            var workUnit = new IoTHubRegistrationWorkUnit(
                Agent.CreateLogger("TEST", GetType()),
                new DeviceRegisterIotSdk(Agent, Agent.CreateLogger("TEST", GetType())),
                DeviceInformation.RetrieveRegistrationInformation(),
                CancellationToken.None,
                plugin.ProcessIoTHubRegistrationResult,
                Pkcs12());
            return workUnit.PerformProcessing();
        }

        public IoTHubManagerPlugin StartConnectedPlugin()
        {
            var plugin = StartPlugin();
            Assert.True(Register(plugin));
            WaitFor(() => Hub.IsConnected(DeviceId));
            return plugin;
        }

        public SQLiteConnection OpenCache() => new SQLiteConnection(CachePath);

        public (int Keys, int Flags) CachedRows()
        {
            using var cache = OpenCache();
            // Keys counts IotHubPrivateKeyDBO rows and Flags counts IotHubRegistrationDBO rows; a
            // missing table makes the query throw.
            return (cache.Table<IotHubPrivateKeyDBO>().Count(), cache.Table<IotHubRegistrationDBO>().Count());
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(DataDirectory, true);
            }
            catch (IOException)
            {
                // A plug-in left running may still hold its cache open.
            }
        }
    }
}

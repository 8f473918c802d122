/*
 * Drives the plug-in through start, info, policy, registration notices, cache upkeep and stop
 * inside a TestHost. Several tests seed or read the SQLite cache through their own connection on
 * the plug-in's file, so those rows are exactly what the plug-in sees next. The cache tests also
 * fix the recovery order: a corrupt cache comes back from its backup if there is one, and
 * otherwise starts empty.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Torritix.Remediation.Agent.Plugin.IoTHubManager.RestDataModel;
using Torritix.SupportAssist.Client.DomainModel;
using Xunit;

namespace IoTHubManager.Tests
{
    /// <summary>
    /// The plug-in's life in the host: start, info, policies, notifications, its cache and stop.
    /// </summary>
    public class PluginTests
    {
        [Fact]
        public void StartBuildsTheCacheWithBothTables()
        {
            using var host = new TestHost();
            var plugin = host.StartPlugin();

            using (var cache = host.OpenCache())
            {
                // GetTableInfo gives no columns for a missing table, so NotEmpty shows that each
                // table was created.
                Assert.NotEmpty(cache.GetTableInfo(nameof(IotHubPrivateKeyDBO)));
                Assert.NotEmpty(cache.GetTableInfo(nameof(IotHubRegistrationDBO)));
            }
            plugin.Stop();
        }

        [Fact]
        public void PluginInfoNamesThePlugin()
        {
            using var host = new TestHost();
            var info = host.NewPlugin().GetAgentPluginInfo();

            Assert.Equal(new Guid("{41C55BEF-9451-4342-B2FB-1ECC36DE709E}"), info.PluginGuid);
            Assert.Equal("IoT Hub Manager Plugin", info.PluginName);
            Assert.Equal("1.0", info.PluginVersion);
            Assert.False(string.IsNullOrWhiteSpace(info.PluginDescription));
        }

        [Fact]
        public void PolicySchemaAcceptsABooleanAndRejectsTheRest()
        {
            using var host = new TestHost();
            var plugin = host.NewPlugin();

            Assert.True(plugin.ValidatePolicySchema(TestHost.Policy("{\"enabled\": false}")));
            Assert.Throws<Exception>(() => plugin.ValidatePolicySchema(TestHost.Policy("{\"enabled\": \"yes\"}")));
            // A bare body without the PluginPolicy wrapper must fail just like a wrong type;
            // Assert.Throws wants exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => plugin.ValidatePolicySchema("{\"enabled\": true}"));
        }

        [Fact]
        public async Task PolicySetsTheStateAndNotifiesTheAgentOfEachChange()
        {
            using var host = new TestHost();
            var plugin = host.StartPlugin();

            TestHost.Apply(plugin, "{\"enabled\": true}");
            // Notices count up as follows: enable gives 1, {} keeps Active and stays at 1, disable
            // gives 2, enable 3 and the empty string 4, so an empty string counts as a change
            // while {} does not.
            TestHost.Apply(plugin, "{}");
            Assert.True(host.Logged("Plugin state: Active"));
            Assert.Equal(1, host.Agent.StateChangeNotices);

            TestHost.Apply(plugin, "{\"enabled\": false}");
            Assert.True(host.Logged("Plugin state: Disabled"));
            Assert.Equal(2, host.Agent.StateChangeNotices);

            TestHost.Apply(plugin, "{\"enabled\": true}");
            TestHost.Apply(plugin, "");
            Assert.Equal(4, host.Agent.StateChangeNotices);

            // A null policy is logged as invalid and changes nothing.
            await plugin.ApplyNewPolicy(null, false, default);
            Assert.True(host.Logged("Received invalid policy"));
            Assert.Equal(4, host.Agent.StateChangeNotices);
            plugin.Stop();
        }

        [Fact]
        public void RegistrationNoticeBuildsTheCacheAndItsFlagForcesRegistration()
        {
            using var host = new TestHost();
            var plugin = host.NewPlugin();

            // The plug-in has not been started, so this notice alone must build the cache; the
            // Insert below throws if the table is missing.
            plugin.OnDeviceRegistrationComplete(host.Agent, new DeviceRegistrationCompletedEventArgs { RegisterWithIotHub = false });
            using (var cache = host.OpenCache())
            {
                cache.Insert(new IotHubRegistrationDBO { PluginIdentifier = "registered", IsRegisteredString = "True" });
            }
            // The seeded flag makes enabling take the cached path without CreatePkcs12.
            TestHost.Apply(plugin, "{\"enabled\": true}");
            Assert.True(host.Logged("Device registered with Iothub already"));
            Assert.False(host.Logged("CreatePkcs12"));

            // RegisterWithIotHub true must override that flag, so the next enable makes a new
            // PKCS#12.
            plugin.OnDeviceRegistrationComplete(host.Agent, new DeviceRegistrationCompletedEventArgs { RegisterWithIotHub = true });
            TestHost.Apply(plugin, "{\"enabled\": true}");
            Assert.True(host.Logged("CreatePkcs12"));
        }

        [Fact]
        public void ReinitializeDatabaseEmptiesBothTablesOnceStarted()
        {
            using var host = new TestHost();
            var plugin = host.NewPlugin();
            // Before Start there is no cache, and the call must report false.
            Assert.False(plugin.ReinitializeDatabase());

            plugin.Start();
            using (var cache = host.OpenCache())
            {
                cache.Insert(new IotHubRegistrationDBO { PluginIdentifier = "registered", IsRegisteredString = "True" });
                cache.Insert(new IotHubPrivateKeyDBO { PluginIdentifier = "key", PrivateKeyBytes = new byte[] { 1 } });
            }

            Assert.True(plugin.ReinitializeDatabase());
            // (0, 0) shows both tables emptied but still present, since CachedRows throws on a
            // missing table.
            Assert.Equal((0, 0), host.CachedRows());
            plugin.Stop();
        }

        [Fact]
        public void CorruptCacheIsRecoveredFromItsBackupElseMadeAnew()
        {
            using var host = new TestHost();
            Directory.CreateDirectory(Path.GetDirectoryName(host.CachePath));
            using (var cache = host.OpenCache())
            {
                cache.CreateTable<IotHubRegistrationDBO>();
                cache.Insert(new IotHubRegistrationDBO { PluginIdentifier = "registered", IsRegisteredString = "True" });
            }
            // The first start and stop must leave iothub_cache.backup.sqlite holding the seeded
            // flag row, which the next recovery restores.
            host.StartPlugin().Stop();

            // Text in place of the database makes IntegrityCheck return false; (0, 1) shows the
            // flag row restored from the backup.
            File.WriteAllText(host.CachePath, "not a database");
            host.StartPlugin().Stop();
            Assert.Equal((0, 1), host.CachedRows());

            File.WriteAllText(host.CachePath, "not a database");
            // Without a backup, the start must make a new cache with both tables and no rows.
            File.Delete(Path.Combine(Path.GetDirectoryName(host.CachePath), "iothub_cache.backup.sqlite"));
            host.StartPlugin().Stop();
            Assert.Equal((0, 0), host.CachedRows());
        }

        [Fact]
        public void StopClosesTheHubConnection()
        {
            using var host = new TestHost();
            var plugin = host.StartConnectedPlugin();

            plugin.Stop();
            // Checked with no wait, so Stop must disconnect before it returns.
            Assert.False(host.Hub.IsConnected(TestHost.DeviceId));
            Assert.True(host.Logged("Stopped."));
        }
    }
}

/*
 * Connects the agent's device to Azure IoT Hub and keeps the registration and device key in a
 * local SQLite cache. OnPluginStarting opens or recovers the cache and starts its backup, so
 * database reads find data instead of returning empty. A policy that is enabled calls
 * EstablishIoTHubCommunication. It gets registration details from the device-information plugin
 * and checks the cached registered flag. It then either queues a registration work unit, which
 * builds a PKCS#12 from the identity certificate and the device key, or goes straight to queuing a
 * communication work unit. The registration callback caches the flag and the PKCS#12 and then
 * queues communication. The communication callback keeps the DeviceClient and starts receiving
 * messages, and a disabling policy or a plugin stop tears this down.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using NJsonSchema;

using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.Client.Framework.Common.Annotations;

using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Azure.Devices.Provisioning.Client;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Agent.Common.MicrosoftWrappers;

using Torritix.Remediation.Agent.Plugin.ExecutionManager;
using Torritix.Remediation.Agent.Plugin.IoTHubManager.Interfaces;
using Torritix.Remediation.Agent.Plugin.IoTHubManager.RestDataModel;

using Torritix.Remediation.SQLiteWrapper.Interfaces;
using Torritix.Remediation.SQLiteWrapper.Implementations;

namespace Torritix.Remediation.Agent.Plugin.IoTHubManager
{
    /// <summary>
    /// Dcf Plugin Base class
    /// </summary>
    [Plugin(PluginGuid, PluginName, Version = PluginVersion)]
    public sealed class IoTHubManagerPlugin : BaseAgentPlugin, IAwaitDeviceRegistration, INotifyInstallKeyChange, IReceivesPolicy
    {
        // The Guid provided by registration needs to match the Guid in the manifest.json
        // {41C55BEF-9451-4342-B2FB-1ECC36DE709E}
        static readonly AgentPluginInfo AgentPluginInfo = new AgentPluginInfo
        {
            PluginGuid = new Guid(PluginGuid),
            PluginName = PluginName,
            PluginDescription = Resources.IoTHubManagerPluginDescription,
            PluginVersion = PluginVersion
        };

        private const string PluginGuid = "{41C55BEF-9451-4342-B2FB-1ECC36DE709E}";
        private const string PluginName = "IoT Hub Manager Plugin";
        private const string PluginVersion = "1.0";
        /// <summary>
        /// Public so other code can tag logs the same way; the constructor passes it to the base
        /// class and to the agent's logger factory.
        /// </summary>
        public const string PluginLogId = "IOTHUB";
        /// <summary>
        /// Folder name under the agent data directory for the cache database; with
        /// AgentDataDirectory "D" the database lives in D/IotHubManager.
        /// </summary>
        private const string PluginDataStoreName = "IotHubManager";

        /// <summary>
        /// Owned by this plugin once a communication result arrives; it is disposed when a newer
        /// result replaces it, when policy disables communication, and in OnPluginStopping.
        /// </summary>
        private DeviceClient _deviceClient;
        private DeviceAuthenticationWithX509Certificate _deviceAuth;
        private IProvideDeviceInformation _provideDeviceInformation;

        private readonly IDcfStore _dcfStore;
        private readonly IAgent _agent;
        private readonly ILog _log;
        /// <summary>
        /// One source for the plugin's lifetime. Its token goes to registration work units, to the
        /// message receiver and to the linked source in ApplyNewPolicy, and it is cancelled and
        /// then disposed in OnPluginStopping.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;
        /// <summary>
        /// Name used to look up the device identity certificate in the DCF store; CreatePkcs12
        /// gives up when no certificate of this name is found.
        /// </summary>
        private readonly string _identityCertName;

        private readonly IDeviceRegisterIotSdk _deviceRegisterIotSdk;
        private IBackupAndRecovery _backupAndRecovery;
        private PluginPolicy _pluginPolicy;
        private IoTHubManagerPolicy _iotHubManagerPolicy;

        /// <summary>
        /// Changed only through SetPluginState; within this class, only ApplyNewPolicy moves it, to
        /// Active or Disabled.
        /// </summary>
        private IoTHubManagerPluginState _pluginState = IoTHubManagerPluginState.Stopped;

        private readonly IJSONSchemaValidator _policySchemaValidator;
        /// <summary>
        /// Not readonly because ApplyNewPolicy disposes both processors and replaces them when a
        /// policy disables communication.
        /// </summary>
        private IWorkUnitProcessor IoTHubRegistrationProcessor;
        private IWorkUnitProcessor IoTHubCommunicationProcessor;
        private IIoTHubCommunication _ioTHubCommunication;
        private ISQLiteDbMgrFactory _dbMgrFactory;
        private ISQLiteDbMgr _iotHubCacheDbMgr;

        private readonly IDirectoryWrapper DirectoryWrapper;

        /// <summary>
        /// Shared by BuildSqliteDb and BackupAndRecovery, so recovery restores the same file that
        /// the plugin opens.
        /// </summary>
        private readonly string IotHubCacheDbFolder;

        /// <summary>
        /// Set by the communication callback and cleared by a disabling policy; ApplyNewPolicy
        /// checks it so that reapplying an enabled policy does not open a second connection.
        /// </summary>
        private bool _iotHubCommunicationEstablished = false;
        /// <summary>
        /// Taken only by ReinitializeDatabase.
        /// </summary>
        private readonly object _syncObj = new object();
        /// <summary>
        /// Copied from the device registration notification; when true,
        /// EstablishIoTHubCommunication registers again even if the cache says the device is
        /// registered.
        /// </summary>
        private bool _forceRegisterWithIotHub;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="agent">Instance of IAgent</param>
        public IoTHubManagerPlugin(IAgent agent)
            : base(agent, PluginLogId)
        {
            _agent = agent;
            _log = _agent.CreateLogger(PluginLogId, _agent.GetType());
            // With ProductName "Agent" this gives "Agent Remediation Identity Cert", the name
            // CreatePkcs12 searches the store for.
            _identityCertName = agent.ProductName + " Remediation Identity Cert";
            _dcfStore = new DcfStore();
            _deviceRegisterIotSdk = new DeviceRegisterIotSdk(_agent, _log);
            _tokenSource = new CancellationTokenSource();
            // Registration and communication each get their own processor, so their work units
            // queue apart from each other.
            IoTHubRegistrationProcessor = new WorkUnitProcessor(_log, "IoT Hub Device Registration", 1u);
            IoTHubCommunicationProcessor = new WorkUnitProcessor(_log, "IoT Hub Communication", 1u);
            _ioTHubCommunication = new IoTHubCommunication(_log);
            DirectoryWrapper = new DirectoryWrapper();
            _dbMgrFactory = new SQLiteDbMgrFactory();
            IotHubCacheDbFolder = Path.Combine(agent.AgentDataDirectory, PluginDataStoreName);
            // Uses the same folder and the same "iothub_cache" base name as BuildSqliteDb, so
            // RecoverDatabase acts on the file the plugin opens.
            _backupAndRecovery = new BackupAndRecovery(IotHubCacheDbFolder, "iothub_cache", "IoTHubManagerPlugin", _log, _dbMgrFactory, new SystemThreadingTimerFactory());
            this._policySchemaValidator = new JSONSchemaValidator();
        }


        /// <summary>
        /// Gets the static information for the plugin
        /// </summary>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            // Returns the static instance, so every caller sees the same GUID, name and version
            // taken from the constants.
            return AgentPluginInfo;
        }

        /// <summary>
        /// Constructor called when plugin is being started
        /// </summary>
        protected override void OnPluginStarting()
        {
            _log.Info("Starting...");

            // The database is opened, checked and recovered if needed before the backup starts, so
            // the backup works from a usable file.
            BuildSqliteDb();
            _backupAndRecovery.InitBackup();

            _log.Info("Started.");
        }


        /// <summary>
        /// Dispose of work unit and work unit processor objects
        /// </summary>
        protected override void OnPluginStopping()
        {
            _log.Info("Stopping...");
            // Cancels first so that running work units and the message receiver see cancellation
            // before their processors are disposed.
            _tokenSource.Cancel();
            IoTHubRegistrationProcessor.Dispose();
            IoTHubCommunicationProcessor.Dispose();

            if (_deviceClient != null)
            {
                // Waits for the close to finish before Dispose, because OnPluginStopping is
                // synchronous.
                _deviceClient.CloseAsync().GetAwaiter().GetResult();
                _deviceClient.Dispose();  // IoT Hub client
            }

            if (_deviceAuth != null) 
            {
                _deviceAuth.Dispose();
            } 
            if (_iotHubCacheDbMgr != null) {
                _iotHubCacheDbMgr.CloseDb();    
            }
            // Disposed last because the cancellation and the work torn down above still rely on
            // it.
            _tokenSource.Dispose();
            _log.Info("Stopped.");
        }


        /// <summary>
        /// Creates Sqlite database
        /// </summary>
        private void BuildSqliteDb()
        {
            // Creates the folder on first run so that the factory can create the database file
            // inside it.
            if (!DirectoryWrapper.Exists(IotHubCacheDbFolder))
            {
                _log.Trace("BuildSqliteDb - Creating iot hub database folder.");
                DirectoryWrapper.CreateDirectory(IotHubCacheDbFolder);
            }

            _log.Trace("BuildSqliteDb - Creating iot hub database.");
            // Opens the existing iothub_cache database, or creates an empty one.
            _iotHubCacheDbMgr = _dbMgrFactory.CreateInstance(IotHubCacheDbFolder, "iothub_cache");

            // A failed check closes the handle first so that recovery or deletion can work on the
            // file. Both branches then reopen the database at the line that follows them.
            if (!_iotHubCacheDbMgr.IntegrityCheck())
            {
                _iotHubCacheDbMgr.CloseDb();
                _log.Info("BuildSqliteDb - Database file is corrupted starting recovery.");
                if (_backupAndRecovery.RecoverDatabase())
                {
                    _log.Trace("BuildSqliteDb - Database file successfully recovered.");
                }
                else
                {
                    _log.Trace("BuildSqliteDb - Database recovery failed, deleting existing file and will create new database.");
                    // Deleting the file makes the reopen below start with an empty database, so
                    // the device is treated as unregistered and registers again.
                    File.Delete(Path.Combine(IotHubCacheDbFolder, "iothub_cache.sqlite"));
                }

                _iotHubCacheDbMgr = _dbMgrFactory.CreateInstance(IotHubCacheDbFolder, "iothub_cache");
            }

            _log.Trace("BuildSqliteDb - Creating iot hub database tables.");
            // Runs on every start, and the column listing that follows is written only to the
            // trace log.
            _iotHubCacheDbMgr.CreateTable<IotHubPrivateKeyDBO>();

            // Log the columns of created iot hub table
            var iotHubPrivateKeyTableInfo = _iotHubCacheDbMgr.GetTableInfo(nameof(IotHubPrivateKeyDBO));
            foreach (var columnInfo in iotHubPrivateKeyTableInfo)
            {
                _log.Trace("BuildSqliteDb - Found existing table for Iot, Column Name: " + columnInfo.Name);
            }

            // The registration table holds the flag that LoadIotHubRegistration reads and
            // ProcessIoTHubRegistrationResult writes.
            _iotHubCacheDbMgr.CreateTable<IotHubRegistrationDBO>();

            // Log the columns of created iot hub registration table
            var iotHubRegistrationTableInfo = _iotHubCacheDbMgr.GetTableInfo(nameof(IotHubRegistrationDBO));
            foreach (var columnInfo in iotHubRegistrationTableInfo)
            {
                _log.Trace("BuildSqliteDb - Found existing table for Iot Registration, Column Name: " + columnInfo.Name);
            }
        }

        /// <summary>
        /// Called after result is obtained from the IoT Hub Registration Work unit
        /// </summary>
        /// <param name="registrationDetails">registration details</param>
        /// <param name="pkcs12PrivateKeyBytes">pkcs12 containing device private key and device certificate</param>
        /// <param name="devRegResult">DeviceRegistrationResult</param>
        public void ProcessIoTHubRegistrationResult(
            RegistrationDetails registrationDetails,
            byte[] pkcs12PrivateKeyBytes,
            DeviceRegistrationResult devRegResult)
        {
            // Called by the registration work unit with the PKCS#12 that
            // EstablishIoTHubCommunication built. The devRegResult argument is not read here.
            _log.Info($"{nameof(ProcessIoTHubRegistrationResult)} - IoT hub registration completed");

            if (_tokenSource.Token.IsCancellationRequested)
            {
                _log.Warning($"{nameof(ProcessIoTHubRegistrationResult)} - Cancellation of processing has been requested. Aborting work unit processing.");
            }

            // The string "True" is what LoadIotHubRegistration later returns;
            // EstablishIoTHubCommunication treats any value other than empty or "false" in any
            // case as registered.
            var iotDeviceRegistered = new IotHubRegistrationDBO()
            {
                PluginIdentifier = Resources.IotDeviceRegisteredIdentifier,
                IsRegisteredString = "True"
            };

            // A failed save is only logged; the method goes on, so the device may register again
            // on the next start.
            var success = _iotHubCacheDbMgr.UpdateOrInsert<IotHubRegistrationDBO>(iotDeviceRegistered);

            if (success)
            {
                _log.Trace($"{nameof(ProcessIoTHubRegistrationResult)} - IoT registration was saved in the database.");
            }
            else
            {
                _log.Warning($"{nameof(ProcessIoTHubRegistrationResult)} - Unable to update or insert IoT registration details in the database.");
            }

            // The PKCS#12 must be stored before AcquireDeviceAuthentication below, because that
            // method reads the key back from the cache and not from the pkcs12PrivateKeyBytes
            // argument.
            IotHubPrivateKeyDBO pkcs12PrivateKeyDBO = new IotHubPrivateKeyDBO()
            {
                PluginIdentifier = Resources.Pkcs12DcfIdentifierSuffix,
                PrivateKeyBytes = pkcs12PrivateKeyBytes
            };

            success = _iotHubCacheDbMgr.UpdateOrInsert<IotHubPrivateKeyDBO>(pkcs12PrivateKeyDBO);

            if (success)
            {
                _log.Trace($"{nameof(ProcessIoTHubRegistrationResult)} - IoT private key was saved in the database.");
            }
            else
            {
                _log.Warning($"{nameof(ProcessIoTHubRegistrationResult)} - Unable to update or insert IoT private key in the database.");
            }

            // If registration succeeded we create the new deviceclient and deviceAuth so we can create the IoT communication work unit
            var deviceAuth = AcquireDeviceAuthentication(registrationDetails);
            // The communication work unit reports back through ProcessIoTHubCommunicationResult,
            // which is where the DeviceClient comes into this class.
            var iotHubCommunicationWorkUnit = new IoTHubCommunicationWorkUnit(
                _log,
                registrationDetails,
                ProcessIoTHubCommunicationResult,
                new IoTHubDeviceClientFactory(),
                deviceAuth);
            IoTHubCommunicationProcessor.AddWorkUnitToQueue(iotHubCommunicationWorkUnit);
        }

        /// <summary>
        /// Called after result is obtained from the IoT Hub Communication Work unit
        /// </summary>
        /// <param name="deviceClient">IoT Hub device client</param>
        /// <param name="deviceAuth">device authentication</param>
        public void ProcessIoTHubCommunicationResult(
            DeviceClient deviceClient,
            DeviceAuthenticationWithX509Certificate deviceAuth)
        {
            _log.Info($"{nameof(ProcessIoTHubRegistrationResult)} - IoT hub communication established.");
            // Set first, so that a policy applied while the receiver is starting does not queue
            // another connection.
            _iotHubCommunicationEstablished = true;

            if (_tokenSource.Token.IsCancellationRequested)
            {
                _log.Warning($"{nameof(ProcessIoTHubCommunicationResult)} - Cancellation of processing has been requested. Aborting work unit processing.");
            }

            // Disposes the client and authentication of any earlier connection before the fields
            // are replaced, so only one of each is held.
            if (_deviceClient != null)
            {
                _deviceClient.Dispose();
            }
            if (_deviceAuth != null)
            {
                _deviceAuth.Dispose();
            }

            _deviceClient = deviceClient;
            _deviceAuth = deviceAuth;

            // Blocks until receiving has started. The plugin's token source is passed so that
            // OnPluginStopping's Cancel also reaches the receiver.
            _ioTHubCommunication.StartReceivingMessagesFromIotHubAsync(
                _deviceClient,
                _tokenSource,
                _agent).GetAwaiter().GetResult();
        }


        /// <summary>
        /// Handles the device registration completed notification.
        /// </summary>
        /// <param name="sender">DeviceRegistration Event Sender</param>
        /// <param name="args">DeviceRegistration Completion Eventargs</param>
        public void OnDeviceRegistrationComplete(object sender, DeviceRegistrationCompletedEventArgs args)
        {
            _log.Info("OnDeviceRegistrationComplete - Received device registration notification.");

            try
            {
                // Builds the cache if this notification arrives before OnPluginStarting has run.
                if (_iotHubCacheDbMgr == null)
                {
                    BuildSqliteDb();
                }

                // Only stores the flag; it takes effect the next time EstablishIoTHubCommunication
                // runs.
                _forceRegisterWithIotHub = args.RegisterWithIotHub;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the notifying code never sees a
                // failure from this handler.
                _log.Error($"{nameof(OnDeviceRegistrationComplete)} - {ex.Message}");
                _log.Trace(ex.ToString());
            }

            _log.Info("OnDeviceRegistrationComplete - Completed processing device registration notification.");
        }

        /// <summary>
        /// acquire a security provider to indicate which device cert to be used
        /// </summary>
        /// <param name="registrationDetails">registration details</param>
        private DeviceAuthenticationWithX509Certificate AcquireDeviceAuthentication(RegistrationDetails registrationDetails)
        {
            // Reads the PKCS#12 from the cache. If GetPkcs12Bytes returns null, the
            // X509Certificate2 constructor throws and the exception is not caught here.
            var dcfPkcs12X509 = new X509Certificate2(GetPkcs12Bytes());
            Log.Info($"{nameof(AcquireDeviceAuthentication)} - Pkcs12 has private key: {dcfPkcs12X509.HasPrivateKey} and thumbprint is: {dcfPkcs12X509.Thumbprint}.");

            // Wraps the certificate for the provisioning SDK; the authentication certificate it
            // returns, together with the DeviceId from the registration details, makes up the IoT
            // Hub credentials.
            var securityProvider = new SecurityProviderX509Certificate(dcfPkcs12X509);
            Log.Info(
                $"AcquireDeviceAuthentication - Security provider registration ID is: {securityProvider.GetRegistrationID()}.");

            return new DeviceAuthenticationWithX509Certificate(
                registrationDetails.DeviceId,
                securityProvider.GetAuthenticationCertificate());
        }

        /// <summary>
        /// Load IoT Hub registration details
        /// </summary>
        private String LoadIotHubRegistration()
        {
            // Returns an empty string when the database was never built or the table has no rows,
            // which EstablishIoTHubCommunication treats as not registered.
            var isRegistered = "";
            if (_iotHubCacheDbMgr == null)
            {
                return isRegistered;
            }

            var iotHubRegistrationTable = _iotHubCacheDbMgr.Table<IotHubRegistrationDBO>();

            if (iotHubRegistrationTable != null)
            {
                // When there are several rows, the last one in ToList order wins; rows "False"
                // then "True" give "True".
                foreach (var iotHubRegistrationDBO in iotHubRegistrationTable.ToList())
                {
                    isRegistered = iotHubRegistrationDBO.IsRegisteredString;
                }
            }

            return isRegistered;
        }

        /// <summary>
        /// Setup this plugin to be able to retrieve the Torritix service tag, TorritixClientID
        /// </summary>
        private void SetupToRetrieveDeviceInformation()
        {
            try
            {
                // Looked up once and cached. If the lookup throws, the field stays null and
                // GetRegistrationDetails logs that the plugin is not active.
                if (_provideDeviceInformation == null)
                {
                    _provideDeviceInformation = (IProvideDeviceInformation)_agent.FindPluginByType(typeof(IProvideDeviceInformation));
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{nameof(SetupToRetrieveDeviceInformation)} - {ex.Message}");
                _log.Trace(ex.ToString());
            }
        }

        /// <summary>
        /// This method will create a pkcs12 containing the device certificate associated with the device
        /// private key
        /// </summary>
        /// <param name="devRegDetails"></param>
        private byte[] CreatePkcs12(RegistrationDetails devRegDetails)
        {
            try
            {
                // The certificate is retrieved by _identityCertName and disposed by the using
                // block. A missing certificate returns null, which the caller treats as failure.
                using (var niCert = _dcfStore.RetrieveCertificate(_agent, _log, _identityCertName))
                {
                    if (niCert == null)
                    {
                        Log.Error($"{nameof(CreatePkcs12)} - device identity cert is unavailable and cannot proceed further");
                        return null;
                    }

                    // Re-exporting as Cert keeps only the public certificate, to which the
                    // device's own private key is attached below.
                    using (var niCertPublicKey = new X509Certificate2(
                               niCert.Export(X509ContentType.Cert)))
                    {
                        // The key must be a CSP blob, because it goes to ImportCspBlob below.
                        byte[] pk = devRegDetails.PrivateKey;
                        if (pk == null)
                        {
                            Log.Error($"{nameof(CreatePkcs12)} - private key is unavailable and cannot proceed further");
                            return null;
                        }
                        
                        // Each call uses a new key container in the machine key store, named by an
                        // upper-case GUID.
                        var cspParameters = new CspParameters
                        {
                            ProviderType = 1,
                            Flags = CspProviderFlags.UseMachineKeyStore,
                            KeyContainerName = Guid.NewGuid().ToString().ToUpperInvariant()
                        };
                        using (var rsaCryptoServiceProvider = new RSACryptoServiceProvider(cspParameters))
                        {
                            rsaCryptoServiceProvider.ImportCspBlob(pk);
                            // Keeps the imported key in that container after the provider is
                            // disposed, so the key stays available to the certificate copy.
                            rsaCryptoServiceProvider.PersistKeyInCsp = true;

                            // CopyWithPrivateKey throws when the key does not match the
                            // certificate's public key; the catch below then turns that into a
                            // null result.
                            var dcfPkcs12 = niCertPublicKey.CopyWithPrivateKey(rsaCryptoServiceProvider);

                            // Exported as PFX with no password; this byte array is what the
                            // registration work unit receives and what the registration callback
                            // stores.
                            return dcfPkcs12.Export(X509ContentType.Pfx);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure returns null, and EstablishIoTHubCommunication checks for null or
                // empty before it queues registration.
                Log.Error($"{nameof(CreatePkcs12)} - {ex.Message}");
                Log.Trace(ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// Load Pkcs12 
        /// </summary>
        private byte[] GetPkcs12Bytes()
        {
            // Returns null when the database was never built; as in LoadIotHubRegistration, the
            // last row read wins when there are several.
            byte[]  registrationPrivateKeyPkcs12 = null;
            if (_iotHubCacheDbMgr == null)
            {
                return registrationPrivateKeyPkcs12;
            }

            var iotHubPrivateKeyTable = _iotHubCacheDbMgr.Table<IotHubPrivateKeyDBO>();

            if (iotHubPrivateKeyTable != null)
            {
                foreach (var iotHubPrivateKey in iotHubPrivateKeyTable.ToList())
                {
                    registrationPrivateKeyPkcs12 = iotHubPrivateKey.PrivateKeyBytes;
                }
            }

            // Missing or empty bytes are logged, but the value is still returned, so
            // AcquireDeviceAuthentication decides what happens next.
            if (registrationPrivateKeyPkcs12 == null || registrationPrivateKeyPkcs12.Length == 0)
            {
                _log.Error($"{nameof(GetPkcs12Bytes)} - unable to retrieve pkcs12 from device registration plugin");
            }

            return registrationPrivateKeyPkcs12;
        }


        /// <summary>
        /// This method will get the privatekey associated with the device.
        /// </summary>
        private RegistrationDetails GetRegistrationDetails()
        {
            RegistrationDetails registrationDetails = null;
            try
            {
                // Returns null when the device-information plugin was not found or the call
                // throws. It can also return details with a null PrivateKey, which the caller
                // checks.
                if (_provideDeviceInformation != null)
                {
                    registrationDetails = _provideDeviceInformation.RetrieveRegistrationInformation();
                    if (registrationDetails?.PrivateKey == null)
                    {
                        _log.Info($"{nameof(GetRegistrationDetails)} - device registration details are unavailable and cannot proceed further");
                    }
                }
                else
                {
                    _log.Error($"{nameof(GetRegistrationDetails)} - unable to retrieve registration details from device registration plugin. Plugin not active");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{nameof(GetRegistrationDetails)} - {ex.Message}");
                _log.Trace(ex.ToString());
            }

            return registrationDetails;
        }


        /// <summary>
        /// Reinitialize the database
        /// </summary>
        /// <returns>bool</returns>
        public bool ReinitializeDatabase()
        {
            // Returns false when the cache was never built, so there was nothing to clear.
            if (_iotHubCacheDbMgr == null)
            {
                return false;
            }

            // After both tables are cleared, LoadIotHubRegistration returns an empty string and
            // GetPkcs12Bytes returns null, so the next EstablishIoTHubCommunication registers the
            // device again.
            lock (_syncObj)
            {
                // Delete the existing entries
                var ret = _iotHubCacheDbMgr.DeleteAll<IotHubPrivateKeyDBO>();
                _log.Trace($"{nameof(ReinitializeDatabase)} Removed {ret} items from the IoT Db");

                // Delete the existing iot hub registration
                var iotRegistration = _iotHubCacheDbMgr.DeleteAll<IotHubRegistrationDBO>();
                _log.Trace($"{nameof(ReinitializeDatabase)} Removed {iotRegistration} items from the IoT Registeration Db");
            }

            return true;
        }

        /// <summary>
        /// Called after receipt of completed registration from IoT Hub, sets up IoT Hub communication
        /// </summary>
        public void EstablishIoTHubCommunication()
        {
            try
            {
                // Ensures the device-information plugin is looked up before registration details
                // are requested from it.
                SetupToRetrieveDeviceInformation();
                var registrationDetails = GetRegistrationDetails();
                // Nothing is queued without a private key, because both CreatePkcs12 and the later
                // certificate work need it.
                if (registrationDetails?.PrivateKey != null)
                {
                    // check for the database file and check if it contains the credentials
                    var isRegisteredWithIotHub = LoadIotHubRegistration();

                    // Cached "False" becomes "false" and leads to registration, an empty value
                    // leads to registration, "True" leads to connecting, and a true force flag
                    // leads to registration whatever the cache holds.
                    if (_forceRegisterWithIotHub || string.IsNullOrWhiteSpace(isRegisteredWithIotHub) || isRegisteredWithIotHub.ToLower().Equals("false"))
                    {
                        // create a pkcs12 from device private key and device certificates
                        var pkcs12Bytes = CreatePkcs12(registrationDetails);
                        // A null or empty PKCS#12 means CreatePkcs12 has already logged its
                        // failure.
                        if (pkcs12Bytes != null && pkcs12Bytes.Length != 0)
                        {
                            // The work unit receives the plugin token and reports back through
                            // ProcessIoTHubRegistrationResult, which then queues communication.
                            var iotHubRegistrationWorkUnit = new IoTHubRegistrationWorkUnit(
                                _log,
                                _deviceRegisterIotSdk,
                                registrationDetails,
                                _tokenSource.Token,
                                ProcessIoTHubRegistrationResult,
                                pkcs12Bytes);
                            IoTHubRegistrationProcessor.AddWorkUnitToQueue(iotHubRegistrationWorkUnit);
                            _log.Trace($"{nameof(EstablishIoTHubCommunication)} - IoTHubCommunicationWorkUnit is added to the queue.");
                        }
                        else
                        {
                            _log.Error($"{nameof(EstablishIoTHubCommunication)} - Problem in creating pkcs12 cert and cannot register device with IoT Hub.");
                        }
                    }
                    else
                    {
                        _log.Info($"{nameof(EstablishIoTHubCommunication)} - Device registered with Iothub already, establishing communication.");
                        // Uses the PKCS#12 cached by an earlier registration, since this path
                        // builds none.
                        var deviceAuth = AcquireDeviceAuthentication(registrationDetails);
                        var iotHubCommunicationWorkUnit = new IoTHubCommunicationWorkUnit(
                            _log,
                            registrationDetails,
                            ProcessIoTHubCommunicationResult,
                            new IoTHubDeviceClientFactory(),
                            deviceAuth);
                        IoTHubCommunicationProcessor.AddWorkUnitToQueue(iotHubCommunicationWorkUnit);
                        _log.Trace($"{nameof(EstablishIoTHubCommunication)} - IoTHubCommunicationWorkUnit is added to the queue.");
                    }

                }
                else
                {
                    _log.Error($"{nameof(EstablishIoTHubCommunication)} - Device registration details or pkcs12 are unavailable so cannot proceed further.");
                }
            }
            catch (OperationCanceledException oex) when (oex.CancellationToken == _tokenSource.Token)
            {
                _log.Info($"{nameof(EstablishIoTHubCommunication)} - Cancelled creating the problem at server.");
                throw;
            }
            catch (Exception ex)
            {
                _log.Error($"{nameof(EstablishIoTHubCommunication)} - {ex.Message}.");
                _log.Trace(ex.ToString());
            }
        }

        /// <summary>
        /// Handles policies that are received
        /// </summary>
        /// <param name="newPolicy">New policy that has been received</param>
        /// <param name="forceApply">Indicates if policies are to be applied even if unchanged</param>
        /// <param name="cancellationToken">Cancellation token to allow workflow to be cancelled</param>
        /// <returns>No value is returned</returns>
        public Task ApplyNewPolicy(object newPolicy, bool forceApply, CancellationToken cancellationToken)
        {
            // A null policy leaves the plugin state and any connection as they are.
            if (newPolicy == null)
            { 
                _log.Warning($"{nameof(ApplyNewPolicy)} - Received invalid policy.");
                return Task.CompletedTask; // No policy was successfully retrieved
            }

            // The linked token is cancelled when either the plugin stops or the caller cancels.
            using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(_tokenSource.Token, cancellationToken))
            {
                _log.Trace($"{nameof(ApplyNewPolicy)} - Obtained new policy.");

                try
                {
                    // The work is done synchronously, and the outcome is reported as a completed,
                    // cancelled or faulted task rather than as a thrown exception.
                    tokenSource.Token.ThrowIfCancellationRequested();
                    // Store PluginPolicy for Agent Status later
                    _pluginPolicy = (PluginPolicy)newPolicy;
                    // Apply structured IoT Hub Manager policy

                    _iotHubManagerPolicy = JsonConvert.DeserializeObject<IoTHubManagerPolicy>(_pluginPolicy.Policy);

                    // A Policy string that deserializes to null, such as the JSON "null", takes
                    // the disabled branch.
                    if (_iotHubManagerPolicy != null && _iotHubManagerPolicy.Enabled)
                    {
                        SetPluginState(IoTHubManagerPluginState.Active);
                        // Communication is started only when no connection has been reported yet.
                        if (!_iotHubCommunicationEstablished)
                        {
                          EstablishIoTHubCommunication();
                        } else
                        {
                          _log.Trace($"{nameof(ApplyNewPolicy)} - IoT Hub Communication already established.");
                        }
                    } else
                    {
                        // If Iot Hub Manager is disabled or there is no policy, mark the plugin as Disabled.
                        SetPluginState(IoTHubManagerPluginState.Disabled);

                        // Teardown runs only when a connection was reported, so disabling a plugin
                        // that never connected only changes its state.
                        if (_iotHubCommunicationEstablished == true)
                        {
                            _log.Info($"{nameof(ApplyNewPolicy)} - Stopping IoT Hub Communication because plugin was disabled by policy.");
                            _iotHubCommunicationEstablished = false;

                            // The processors are disposed to drop queued work and made anew, so
                            // a later enabling policy has processors to queue onto.
                            IoTHubRegistrationProcessor.Dispose();
                            IoTHubCommunicationProcessor.Dispose();
                            IoTHubRegistrationProcessor = new WorkUnitProcessor(_log, "IoT Hub Device Registration", 1u);
                            IoTHubCommunicationProcessor = new WorkUnitProcessor(_log, "IoT Hub Communication", 1u);

                            // The fields are cleared after disposal, so OnPluginStopping and the
                            // next communication result do not dispose these objects again.
                            _deviceClient?.CloseAsync().GetAwaiter().GetResult();
                            _deviceClient?.Dispose();  // IoT Hub client
                            _deviceAuth?.Dispose();
                            _deviceClient = null;
                            _deviceAuth = null;

                        } else
                        {
                           _log.Trace($"{nameof(ApplyNewPolicy)} - IoT Hub Communication is not currently establish.");
                        }
                    }

                }
                catch (OperationCanceledException ocex) when (ocex.CancellationToken == tokenSource.Token)
                {
                    // Only cancellation of the linked token maps to a cancelled task. Other
                    // OperationCanceledExceptions fall through to the faulted task below.
                    _log.Info($"{nameof(ApplyNewPolicy)} - Canceled operation to apply policy.");
                    return Task.FromCanceled(tokenSource.Token);
                }
                catch (Exception ex)
                {
                    _log.Error($"{nameof(ApplyNewPolicy)} - An exception occurred while attempting to apply new policies: {ex.Message}");
                    _log.Trace(ex.ToString());
                    return Task.FromException(ex);
                }

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Handles the validation of the server response before applying the received policy to the plugin
        /// </summary>
        /// <param name="newPolicy">Received server response</param>
        /// <returns>Schema validation status</returns>
        public bool ValidatePolicySchema(object newPolicy)
        {
            // The method either returns true or throws, since a false result always ends in the
            // exception below.
            bool isSchemaValidated = false;
            try
            {
                // Input that is not a PluginPolicy skips validation, leaves the result false and
                // so ends in the exception below.
                if (newPolicy is PluginPolicy)
                {
                    JsonSchema schema;
                    var pluginPolicy = (PluginPolicy)newPolicy;

                    //Converts the schema from the input file path to the json schema format
                    _policySchemaValidator.ReadJsonSchema(typeof(IoTHubManagerPolicy).Name, pluginPolicy.Version, out schema);

                    // The JSON schema is used to validate the payload 
                    isSchemaValidated = _policySchemaValidator.ValidateSchema(pluginPolicy.Policy, schema, _log);
                }
            }
            catch (Exception ex)
            {
                // Logged and then rethrown, so the caller still sees the original exception.
                _log.Error($"{nameof(ValidatePolicySchema)} - Exception occurred " + ex.Message);
                _log.Trace(ex.ToString());
                throw;
            }
            
            if (false == isSchemaValidated)
            {
                _log.Error($"{nameof(ValidatePolicySchema)} - Schema validation failed");
                throw new Exception("Schema validation failed");
            }
            return isSchemaValidated;
        }

        /// <summary>
        /// Values reported through SetPluginState; this class itself sets only Active and Disabled.
        /// </summary>
        public enum IoTHubManagerPluginState
        {
            /// <summary>
            /// Plugin is Stopped
            /// </summary>
            Stopped,

            /// <summary>
            /// The plugin is ready to receive policy
            /// </summary>
            Starting,

            /// <summary>
            /// Policy was received and not yet processed
            /// </summary>
            NoPolicy,

            /// <summary>
            /// Policy was received and is active
            /// </summary>
            Active,

            /// <summary>
            /// Plugin is explicitly disabled via policy
            /// </summary>
            Disabled
        }

        /// <summary>
        /// Callers pass the target state, and the agent is notified only when the state really
        /// changes.
        /// </summary>
        private void SetPluginState(IoTHubManagerPluginState state)
        {

            // Check if this state change actually represents a change to the plugin
            if (_pluginState == state)
            {
                // Returning early for an unchanged state keeps policy reapplication from notifying
                // the agent each time.
                return;
            }
            
            // Basic logging of plugin states
            switch (state)
            {
                case IoTHubManagerPluginState.Disabled:
                    _log.Info(Resources.LogPluginStateDisabled);
                    break;
                case IoTHubManagerPluginState.Starting:
                    _log.Info(Resources.LogPluginStateStarting);
                    break;
                case IoTHubManagerPluginState.NoPolicy:
                    _log.Info(Resources.LogPluginStateNoPolicy);
                    break;
                case IoTHubManagerPluginState.Active:
                    _log.Info(Resources.LogPluginStateActive);
                    break;
                case IoTHubManagerPluginState.Stopped:
                    _log.Info(Resources.LogPluginStateStopped);
                    break;
                default:
                    _log.Info($"Plugin state {state} is an unrecognized state and has not been defined.");
                    break;
            }

            // The field is updated before NotifyPluginStateChanged, so anything the notification
            // triggers sees the new state.
            _pluginState = state;
            _agent.NotifyPluginStateChanged();
        }
    }
}

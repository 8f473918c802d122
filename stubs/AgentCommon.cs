// Stand-in for the agent's common library (not served by any registry): the interfaces, data
// models and utilities that the plug-in calls, with only the members it calls. Each does its work
// for real: work units run on worker threads, backups are copied files, schemas are checked with
// NJsonSchema and certificates are read from a folder store under the agent's data directory.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using NJsonSchema;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.Agent.Common.DataModels
{
    public class RegistrationDetails
    {
        public string DeviceId { get; set; }
        public string IotHubHostName { get; set; }
        public string IotHubEndpoint { get; set; }
        public string IotHubScopeId { get; set; }
        /// <summary>
        /// The device's private key as a CSP blob.
        /// </summary>
        public byte[] PrivateKey { get; set; }
    }

    public enum MessageType
    {
        Remediation = 1,
        PendingSurvey = 2
    }

    public class IoTMessage
    {
        public MessageType Type { get; set; }
    }
}

namespace Torritix.Remediation.Agent.Common.Exceptions
{
    public class AbortWorkUnitException : Exception
    {
        public AbortWorkUnitException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Torritix.Remediation.Agent.Common.Interfaces
{
    public interface IWorkUnit
    {
        bool PerformProcessing();
    }

    public interface IWorkUnitProcessor : IDisposable
    {
        void AddWorkUnitToQueue(IWorkUnit workUnit);
    }

    public interface IAwaitDeviceRegistration
    {
        void OnDeviceRegistrationComplete(object sender, DeviceRegistrationCompletedEventArgs args);
    }

    public interface INotifyInstallKeyChange
    {
        bool ReinitializeDatabase();
    }

    public interface IReceivesPolicy
    {
        Task ApplyNewPolicy(object newPolicy, bool forceApply, CancellationToken cancellationToken);
        bool ValidatePolicySchema(object newPolicy);
    }

    public interface IProvideDeviceInformation
    {
        RegistrationDetails RetrieveRegistrationInformation();
    }

    public interface IExecutionManager
    {
        void ScheduleRemediationTreeDownload(int delayInSeconds);
    }

    public interface IDownloadPendingSurveys
    {
        void DownloadPendingSurveys();
    }

    public interface IProxyUtility
    {
        WebProxy UpdateProxySettings(Proxy proxy);
    }

    public interface IDcfStore
    {
        X509Certificate2 RetrieveCertificate(IAgent agent, ILog log, string certificateName);
    }

    public interface IBackupAndRecovery
    {
        void InitBackup();
        bool RecoverDatabase();
    }

    public interface IJSONSchemaValidator
    {
        void ReadJsonSchema(string schemaName, string version, out JsonSchema schema);
        bool ValidateSchema(string json, JsonSchema schema, ILog log);
    }
}

namespace Torritix.Remediation.Agent.Common
{
    /// <summary>
    /// Certificate store kept as one .cer file per certificate name in a folder under the agent's
    /// data directory.
    /// </summary>
    public class DcfStore : IDcfStore
    {
        public static string CertificatePath(IAgent agent, string certificateName)
        {
            return Path.Combine(agent.AgentDataDirectory, "DcfStore", certificateName + ".cer");
        }

        public X509Certificate2 RetrieveCertificate(IAgent agent, ILog log, string certificateName)
        {
            var path = CertificatePath(agent, certificateName);
            if (!File.Exists(path))
            {
                log.Warning($"{nameof(DcfStore)} - no certificate named '{certificateName}' in the store.");
                return null;
            }
            return X509CertificateLoader.LoadCertificateFromFile(path);
        }
    }
}

namespace Torritix.Remediation.Agent.Common.Utilities
{
    public abstract class BaseWorkUnit
    {
        protected BaseWorkUnit(string instanceName, ILog log)
        {
            InstanceName = instanceName;
            Log = log;
        }

        public string InstanceName { get; }

        protected ILog Log { get; }
    }

    /// <summary>
    /// Runs queued work units on a fixed number of worker threads; a unit's exception is logged.
    /// </summary>
    public sealed class WorkUnitProcessor : IWorkUnitProcessor
    {
        private static int _unitsNotDone;
        private readonly BlockingCollection<IWorkUnit> _queue = new BlockingCollection<IWorkUnit>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly ILog _log;
        private readonly string _name;
        private volatile bool _disposed;

        public WorkUnitProcessor(ILog log, string name, uint maxWorkers)
        {
            _log = log;
            _name = name;
            for (var i = 0; i < maxWorkers; i++)
            {
                new Thread(Work) { IsBackground = true, Name = name }.Start();
            }
        }

        /// <summary>
        /// Lets the host wait until every work unit queued in any processor has run or been dropped.
        /// </summary>
        public static bool WaitUntilIdle(TimeSpan timeout)
        {
            return SpinWait.SpinUntil(() => Volatile.Read(ref _unitsNotDone) == 0, timeout);
        }

        public void AddWorkUnitToQueue(IWorkUnit workUnit)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Interlocked.Increment(ref _unitsNotDone);
            _queue.Add(workUnit);
        }

        private void Work()
        {
            try
            {
                foreach (var workUnit in _queue.GetConsumingEnumerable(_stop.Token))
                {
                    try
                    {
                        _log.Debug($"[{_name}] {workUnit.GetType().Name} returned {workUnit.PerformProcessing()}.");
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"[{_name}] {workUnit.GetType().Name} failed: {ex.Message}");
                        _log.Trace(ex.ToString());
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _unitsNotDone);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _log.Trace($"[{_name}] worker stopped.");
            }
        }

        /// <summary>
        /// Stops the workers after the unit each is running; queued units are dropped.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _stop.Cancel();
            while (_queue.TryTake(out _))
            {
                Interlocked.Decrement(ref _unitsNotDone);
            }
        }
    }

    public class ProxyUtility : IProxyUtility
    {
        private readonly ILog _log;

        public ProxyUtility(IAgent agent, ILog log)
        {
            _log = log;
        }

        public WebProxy UpdateProxySettings(Proxy proxy)
        {
            if (proxy == null)
            {
                _log.Info($"{nameof(ProxyUtility)} - no proxy is configured.");
                return null;
            }
            _log.Info($"{nameof(ProxyUtility)} - proxy is {proxy.Address}:{proxy.Port}.");
            return new WebProxy(proxy.Address, proxy.Port);
        }
    }

    /// <summary>
    /// Keeps a copy of a SQLite database beside it, made at InitBackup and then on a timer, and
    /// restores it when it passes the integrity check.
    /// </summary>
    public class BackupAndRecovery : IBackupAndRecovery
    {
        private static readonly TimeSpan BackupPeriod = TimeSpan.FromHours(1);
        private readonly string _folder;
        private readonly string _dbName;
        private readonly string _ownerName;
        private readonly ILog _log;
        private readonly ISQLiteDbMgrFactory _dbMgrFactory;
        private readonly ITimerFactory _timerFactory;
        private IDisposable _timer;

        public BackupAndRecovery(string folder, string dbName, string ownerName, ILog log, ISQLiteDbMgrFactory dbMgrFactory, ITimerFactory timerFactory)
        {
            _folder = folder;
            _dbName = dbName;
            _ownerName = ownerName;
            _log = log;
            _dbMgrFactory = dbMgrFactory;
            _timerFactory = timerFactory;
        }

        private string DbPath => Path.Combine(_folder, _dbName + ".sqlite");

        private string BackupName => _dbName + ".backup";

        private string BackupPath => Path.Combine(_folder, BackupName + ".sqlite");

        public void InitBackup()
        {
            Backup(null);
            _timer?.Dispose();
            _timer = _timerFactory.Create(Backup, BackupPeriod);
        }

        private void Backup(object state)
        {
            try
            {
                File.Copy(DbPath, BackupPath, true);
                _log.Trace($"[{_ownerName}] {nameof(BackupAndRecovery)} - database backed up.");
            }
            catch (Exception ex)
            {
                _log.Warning($"[{_ownerName}] {nameof(BackupAndRecovery)} - backup failed: {ex.Message}");
            }
        }

        public bool RecoverDatabase()
        {
            if (!File.Exists(BackupPath))
            {
                _log.Warning($"[{_ownerName}] {nameof(BackupAndRecovery)} - no backup to recover from.");
                return false;
            }

            var backup = _dbMgrFactory.CreateInstance(_folder, BackupName);
            var intact = backup.IntegrityCheck();
            backup.CloseDb();
            if (!intact)
            {
                _log.Warning($"[{_ownerName}] {nameof(BackupAndRecovery)} - the backup fails the integrity check.");
                return false;
            }

            File.Copy(BackupPath, DbPath, true);
            _log.Info($"[{_ownerName}] {nameof(BackupAndRecovery)} - database restored from its backup.");
            return true;
        }
    }

    /// <summary>
    /// Reads a schema named [name]_[version].json from the Schemas folder beside the program and
    /// validates JSON against it with NJsonSchema.
    /// </summary>
    public class JSONSchemaValidator : IJSONSchemaValidator
    {
        public void ReadJsonSchema(string schemaName, string version, out JsonSchema schema)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Schemas", $"{schemaName}_{version}.json");
            schema = JsonSchema.FromFileAsync(path).GetAwaiter().GetResult();
        }

        public bool ValidateSchema(string json, JsonSchema schema, ILog log)
        {
            var errors = schema.Validate(json);
            foreach (var error in errors)
            {
                log.Error($"{nameof(JSONSchemaValidator)} - {error}");
            }
            return errors.Count == 0;
        }
    }
}

namespace Torritix.Remediation.Agent.Common.MicrosoftWrappers
{
    using Microsoft.Azure.Devices.Client;

    public interface IDirectoryWrapper
    {
        bool Exists(string path);
        void CreateDirectory(string path);
    }

    public class DirectoryWrapper : IDirectoryWrapper
    {
        public bool Exists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    }

    public interface ITimerFactory
    {
        IDisposable Create(TimerCallback callback, TimeSpan period);
    }

    public class SystemThreadingTimerFactory : ITimerFactory
    {
        public IDisposable Create(TimerCallback callback, TimeSpan period) => new Timer(callback, null, period, period);
    }

    public interface IAzureDeviceClient : IDisposable
    {
        DeviceClient InternalDeviceClient { get; }
    }

    public interface IIoTHubDeviceClientFactory
    {
        IAzureDeviceClient Create(string hostName, DeviceAuthenticationWithX509Certificate deviceAuth, TransportType transportType);
    }

    public class IoTHubDeviceClientFactory : IIoTHubDeviceClientFactory
    {
        public IAzureDeviceClient Create(string hostName, DeviceAuthenticationWithX509Certificate deviceAuth, TransportType transportType)
        {
            return new AzureDeviceClient(DeviceClient.Create(hostName, deviceAuth, transportType));
        }

        private sealed class AzureDeviceClient : IAzureDeviceClient
        {
            public AzureDeviceClient(DeviceClient deviceClient) => InternalDeviceClient = deviceClient;

            public DeviceClient InternalDeviceClient { get; }

            public void Dispose() => InternalDeviceClient.Dispose();
        }
    }
}

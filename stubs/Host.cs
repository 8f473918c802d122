// Stand-ins for the agent host and the sibling plug-ins it loads beside the IoT Hub Manager: the
// agent (plug-in lookup, events, a console logger, state-change notices), device information,
// execution manager and survey manager.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Stubs
{
    public sealed class StubAgent : IAgent
    {
        private readonly ConcurrentDictionary<string, EventHandler<EventManagerArgs>> _eventHandlers = new ConcurrentDictionary<string, EventHandler<EventManagerArgs>>();
        private int _stateChanges;

        public StubAgent(string productName, string agentDataDirectory)
        {
            ProductName = productName;
            AgentDataDirectory = agentDataDirectory;
        }

        public string ProductName { get; }

        public string AgentDataDirectory { get; }

        /// <summary>
        /// The plug-ins the host has loaded.
        /// </summary>
        public List<object> Plugins { get; } = new List<object>();

        /// <summary>
        /// Every line that any logger of this agent wrote.
        /// </summary>
        public ConcurrentQueue<string> LogLines { get; } = new ConcurrentQueue<string>();

        public int StateChangeNotices => Volatile.Read(ref _stateChanges);

        public ILog CreateLogger(string logId, Type type) => new ConsoleLog(logId, LogLines);

        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            _eventHandlers.AddOrUpdate(eventId, handler, (_, handlers) => handlers + handler);
        }

        public void RaiseEvent(string eventId, object tag)
        {
            if (_eventHandlers.TryGetValue(eventId, out var handlers))
            {
                handlers(this, new EventManagerArgs { Tag = tag });
            }
        }

        public object FindPluginByType(Type type) => Plugins.Find(type.IsInstanceOfType);

        public void NotifyPluginStateChanged() => Interlocked.Increment(ref _stateChanges);

        private sealed class ConsoleLog : ILog
        {
            private readonly string _logId;
            private readonly ConcurrentQueue<string> _lines;

            public ConsoleLog(string logId, ConcurrentQueue<string> lines)
            {
                _logId = logId;
                _lines = lines;
            }

            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);
            public void Trace(string message) => Write("TRACE", message);

            private void Write(string level, string message)
            {
                var line = $"[{_logId}] {level} {message}";
                _lines.Enqueue(line);
                Console.WriteLine(line);
            }
        }
    }

    /// <summary>
    /// Device information plug-in stand-in: makes the device's RSA key and a self-signed identity
    /// certificate (CN = device ID), puts the certificate alone into the DcfStore folder and serves
    /// the registration details with the key as a CSP blob.
    /// </summary>
    public sealed class DeviceInformationPlugin : IProvideDeviceInformation
    {
        private readonly RegistrationDetails _registrationDetails;

        public DeviceInformationPlugin(IAgent agent, string deviceId, string iotHubHostName, string iotHubEndpoint, string iotHubScopeId)
        {
            using var key = new RSACryptoServiceProvider(2048);
            var request = new CertificateRequest($"CN={deviceId}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            var path = DcfStore.CertificatePath(agent, agent.ProductName + " Remediation Identity Cert");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, certificate.Export(X509ContentType.Cert));
            _registrationDetails = new RegistrationDetails
            {
                DeviceId = deviceId,
                IotHubHostName = iotHubHostName,
                IotHubEndpoint = iotHubEndpoint,
                IotHubScopeId = iotHubScopeId,
                PrivateKey = key.ExportCspBlob(true)
            };
        }

        public RegistrationDetails RetrieveRegistrationInformation() => _registrationDetails;
    }

    /// <summary>
    /// Execution manager plug-in stand-in: logs and counts remediation tree downloads it is asked for.
    /// </summary>
    public sealed class ExecutionManagerPlugin : IExecutionManager
    {
        private readonly ILog _log;
        private int _calls;

        public ExecutionManagerPlugin(IAgent agent)
        {
            _log = agent.CreateLogger("EXECMGR", GetType());
        }

        public int Calls => Volatile.Read(ref _calls);

        public int LastDelayInSeconds { get; private set; } = -1;

        public void ScheduleRemediationTreeDownload(int delayInSeconds)
        {
            _log.Info($"Remediation tree download scheduled in {delayInSeconds} s.");
            LastDelayInSeconds = delayInSeconds;
            Interlocked.Increment(ref _calls);
        }
    }

    /// <summary>
    /// Survey manager plug-in stand-in: logs and counts pending-survey downloads it is asked for.
    /// </summary>
    public sealed class SurveyManagerPlugin : IDownloadPendingSurveys
    {
        private readonly ILog _log;
        private int _calls;

        public SurveyManagerPlugin(IAgent agent)
        {
            _log = agent.CreateLogger("SURVEY", GetType());
        }

        public int Calls => Volatile.Read(ref _calls);

        public void DownloadPendingSurveys()
        {
            _log.Info("Pending surveys download requested.");
            Interlocked.Increment(ref _calls);
        }
    }
}

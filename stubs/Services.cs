// Stand-ins for the cloud services (a device provisioning service and an IoT Hub), kept in process
// and found by name, so that the SDK stand-ins have something real to register with and connect to.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;

namespace Stubs
{
    /// <summary>
    /// Provisioning service stand-in: registers a device by its certificate and assigns it to its hub.
    /// </summary>
    public sealed class ProvisioningService
    {
        private static readonly ConcurrentDictionary<string, ProvisioningService> Services = new ConcurrentDictionary<string, ProvisioningService>();
        private readonly string _idScope;
        private readonly IoTHub _assignedHub;

        public ProvisioningService(string globalDeviceEndpoint, string idScope, IoTHub assignedHub)
        {
            _idScope = idScope;
            _assignedHub = assignedHub;
            Services[globalDeviceEndpoint] = this;
        }

        /// <summary>
        /// The proxy that the transport was given for the last registration.
        /// </summary>
        public IWebProxy LastProxy { get; private set; }

        internal static ProvisioningService Find(string globalDeviceEndpoint)
        {
            return Services.TryGetValue(globalDeviceEndpoint, out var service)
                ? service
                : throw new WebException($"No provisioning service answers at '{globalDeviceEndpoint}'.");
        }

        /// <summary>
        /// Any certificate that carries its private key is accepted under the right ID scope, with
        /// its common name as device ID, and its thumbprint goes to the assigned hub; a real
        /// provisioning service registers a device only when an enrollment matches its certificate.
        /// </summary>
        internal DeviceRegistrationResult Register(string idScope, X509Certificate2 certificate, IWebProxy proxy)
        {
            LastProxy = proxy;
            if (idScope != _idScope)
            {
                throw new UnauthorizedAccessException($"Unknown ID scope '{idScope}'.");
            }
            if (!certificate.HasPrivateKey)
            {
                throw new UnauthorizedAccessException("The certificate comes without its private key.");
            }

            var deviceId = certificate.GetNameInfo(X509NameType.SimpleName, false);
            _assignedHub.AddDevice(deviceId, certificate.Thumbprint);
            return new DeviceRegistrationResult
            {
                RegistrationId = deviceId,
                DeviceId = deviceId,
                AssignedHub = _assignedHub.HostName,
                Status = ProvisioningRegistrationStatusType.Assigned
            };
        }
    }

    /// <summary>
    /// IoT Hub stand-in: knows devices by certificate thumbprint, tracks their connections and
    /// keeps each cloud-to-device message pending until the device completes it.
    /// </summary>
    public sealed class IoTHub
    {
        private static readonly ConcurrentDictionary<string, IoTHub> Hubs = new ConcurrentDictionary<string, IoTHub>();
        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _thumbprints = new Dictionary<string, string>();
        private readonly Dictionary<string, (DeviceClient Client, Func<Message, Task> Handler)> _connections = new Dictionary<string, (DeviceClient, Func<Message, Task>)>();
        private readonly Dictionary<string, List<(string LockToken, byte[] Payload)>> _pending = new Dictionary<string, List<(string, byte[])>>();

        public IoTHub(string hostName)
        {
            HostName = hostName;
            Hubs[hostName] = this;
        }

        public string HostName { get; }

        internal static IoTHub Find(string hostName)
        {
            return Hubs.TryGetValue(hostName, out var hub)
                ? hub
                : throw new WebException($"No IoT Hub answers at '{hostName}'.");
        }

        internal void AddDevice(string deviceId, string thumbprint)
        {
            lock (_sync)
            {
                _thumbprints[deviceId] = thumbprint;
            }
        }

        internal void Authenticate(string deviceId, X509Certificate2 certificate)
        {
            lock (_sync)
            {
                if (!_thumbprints.TryGetValue(deviceId, out var thumbprint) || thumbprint != certificate.Thumbprint)
                {
                    throw new UnauthorizedAccessException($"The hub does not know device '{deviceId}' with this certificate.");
                }
            }
        }

        internal void Connect(string deviceId, DeviceClient client, Func<Message, Task> handler)
        {
            List<(string, byte[])> pending;
            lock (_sync)
            {
                _connections[deviceId] = (client, handler);
                pending = PendingOf(deviceId).ToList();
            }
            pending.ForEach(message => Deliver(handler, message));
        }

        internal void Disconnect(string deviceId, DeviceClient client)
        {
            lock (_sync)
            {
                if (_connections.TryGetValue(deviceId, out var connection) && connection.Client == client)
                {
                    _connections.Remove(deviceId);
                }
            }
        }

        internal void Complete(string deviceId, string lockToken)
        {
            lock (_sync)
            {
                PendingOf(deviceId).RemoveAll(message => message.LockToken == lockToken);
            }
        }

        public bool IsConnected(string deviceId)
        {
            lock (_sync)
            {
                return _connections.ContainsKey(deviceId);
            }
        }

        public int PendingCount(string deviceId)
        {
            lock (_sync)
            {
                return PendingOf(deviceId).Count;
            }
        }

        /// <summary>
        /// The cloud side sends a message to a device; a connected device receives it at once.
        /// </summary>
        public void SendToDevice(string deviceId, byte[] payload)
        {
            // Each message stays pending with no expiry and no delivery limit until Complete
            // removes it by lock token, and every Connect hands all pending ones out again; a real
            // IoT Hub drops or dead-letters a cloud-to-device message once its time to live or
            // maximum delivery count runs out.
            var message = (Guid.NewGuid().ToString(), payload);
            Func<Message, Task> handler = null;
            lock (_sync)
            {
                PendingOf(deviceId).Add(message);
                if (_connections.TryGetValue(deviceId, out var connection))
                {
                    handler = connection.Handler;
                }
            }
            if (handler != null)
            {
                Deliver(handler, message);
            }
        }

        private List<(string LockToken, byte[] Payload)> PendingOf(string deviceId)
        {
            if (!_pending.TryGetValue(deviceId, out var pending))
            {
                _pending[deviceId] = pending = new List<(string, byte[])>();
            }
            return pending;
        }

        private static void Deliver(Func<Message, Task> handler, (string LockToken, byte[] Payload) message)
        {
            Task.Run(() => handler(new Message(message.Payload) { LockToken = message.LockToken }));
        }
    }
}

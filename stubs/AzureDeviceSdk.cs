// Stand-in for the Azure IoT device and provisioning SDK (not served by any registry): the types
// the plug-in calls, with only the members it calls. They talk to the in-process provisioning
// service and IoT Hub stand-ins in Services.cs instead of the network.
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Stubs;

namespace Microsoft.Azure.Devices.Shared
{
    public enum TransportFallbackType
    {
        WebSocketOnly
    }

    public class SecurityProviderX509Certificate : IDisposable
    {
        private readonly X509Certificate2 _certificate;

        public SecurityProviderX509Certificate(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public string GetRegistrationID() => _certificate.GetNameInfo(X509NameType.SimpleName, false);

        public X509Certificate2 GetAuthenticationCertificate() => _certificate;

        public void Dispose()
        {
            // The certificate belongs to the caller.
        }
    }
}

namespace Microsoft.Azure.Devices.Provisioning.Client.Transport
{
    public class ProvisioningTransportHandlerMqtt : IDisposable
    {
        /// <summary>
        /// The fallback type is ignored in this stub, while the SDK's handler uses it to choose
        /// between TCP and WebSocket transport.
        /// </summary>
        public ProvisioningTransportHandlerMqtt(TransportFallbackType fallbackType)
        {
        }

        public IWebProxy Proxy { get; set; }

        public void Dispose()
        {
            // Nothing is held open between registrations.
        }
    }
}

namespace Microsoft.Azure.Devices.Provisioning.Client
{
    public enum ProvisioningRegistrationStatusType
    {
        Assigned
    }

    public class DeviceRegistrationResult
    {
        public string RegistrationId { get; set; }
        public string DeviceId { get; set; }
        public string AssignedHub { get; set; }
        public ProvisioningRegistrationStatusType Status { get; set; }
    }

    public class ProvisioningDeviceClient
    {
        private readonly string _globalDeviceEndpoint;
        private readonly string _idScope;
        private readonly SecurityProviderX509Certificate _security;
        private readonly ProvisioningTransportHandlerMqtt _transport;

        private ProvisioningDeviceClient(string globalDeviceEndpoint, string idScope, SecurityProviderX509Certificate security, ProvisioningTransportHandlerMqtt transport)
        {
            _globalDeviceEndpoint = globalDeviceEndpoint;
            _idScope = idScope;
            _security = security;
            _transport = transport;
        }

        public static ProvisioningDeviceClient Create(string globalDeviceEndpoint, string idScope, SecurityProviderX509Certificate security, ProvisioningTransportHandlerMqtt transport)
        {
            return new ProvisioningDeviceClient(globalDeviceEndpoint, idScope, security, transport);
        }

        /// <summary>
        /// The token here only stops registration that has not started yet, while the SDK's
        /// RegisterAsync honours it through the whole exchange.
        /// </summary>
        public Task<DeviceRegistrationResult> RegisterAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() => ProvisioningService.Find(_globalDeviceEndpoint)
                .Register(_idScope, _security.GetAuthenticationCertificate(), _transport.Proxy), cancellationToken);
        }
    }
}

namespace Microsoft.Azure.Devices.Client
{
    public enum TransportType
    {
        Mqtt_WebSocket_Only
    }

    public sealed class DeviceAuthenticationWithX509Certificate : IDisposable
    {
        public DeviceAuthenticationWithX509Certificate(string deviceId, X509Certificate2 certificate)
        {
            DeviceId = deviceId;
            Certificate = certificate;
        }

        public string DeviceId { get; }

        public X509Certificate2 Certificate { get; }

        public void Dispose() => Certificate.Dispose();
    }

    public sealed class Message : IDisposable
    {
        private readonly byte[] _bytes;

        public Message(byte[] bytes)
        {
            _bytes = bytes;
        }

        /// <summary>
        /// Names the delivery, so that the hub knows which message a completion is for.
        /// </summary>
        public string LockToken { get; set; }

        public byte[] GetBytes() => _bytes;

        public void Dispose()
        {
            // The payload is a managed array; nothing to release.
        }
    }

    /// <summary>
    /// A device's connection to an IoT Hub stand-in. Create checks the host and the device's
    /// certificate; the connection opens with the first receive handler, as the SDK opens lazily.
    /// </summary>
    public sealed class DeviceClient : IDisposable
    {
        private readonly IoTHub _hub;
        private readonly string _deviceId;
        private bool _disposed;

        private DeviceClient(IoTHub hub, string deviceId)
        {
            _hub = hub;
            _deviceId = deviceId;
        }

        /// <summary>
        /// The SDK's Create opens no connection, while this stub checks the host and certificate at
        /// once, so a wrong host or certificate throws here.
        /// </summary>
        public static DeviceClient Create(string hostname, DeviceAuthenticationWithX509Certificate authenticationMethod, TransportType transportType)
        {
            var hub = IoTHub.Find(hostname);
            hub.Authenticate(authenticationMethod.DeviceId, authenticationMethod.Certificate);
            return new DeviceClient(hub, authenticationMethod.DeviceId);
        }

        /// <summary>
        /// The SDK treats a null handler as turning receiving off, while this stub still connects
        /// the device with it.
        /// </summary>
        public Task SetReceiveMessageHandlerAsync(Func<Message, object, Task> messageHandler, object userContext, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            cancellationToken.ThrowIfCancellationRequested();
            _hub.Connect(_deviceId, this, message => messageHandler(message, userContext));
            return Task.CompletedTask;
        }

        public Task CompleteAsync(Message message, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            cancellationToken.ThrowIfCancellationRequested();
            _hub.Complete(_deviceId, message.LockToken);
            return Task.CompletedTask;
        }

        public Task CloseAsync()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _hub.Disconnect(_deviceId, this);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _hub.Disconnect(_deviceId, this);
            _disposed = true;
        }
    }
}

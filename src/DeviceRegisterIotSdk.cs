/*
 * Registers a device with the Azure Device Provisioning Service using an X.509 certificate loaded
 * from PKCS#12 bytes, over MQTT carried on WebSockets. The constructor subscribes to an agent
 * event whose handler rebuilds the web proxy through the proxy utility, and each later
 * registration applies whichever proxy is stored at that moment. Registration failures are logged
 * and turned into a null result rather than an exception, so callers must check for null.
 */
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Agent.Plugin.IoTHubManager.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Remediation.Agent.Plugin.IoTHubManager
{
    public class DeviceRegisterIotSdk : IDeviceRegisterIotSdk
    {
        protected readonly ILog Log;
        private Torritix.Client.Framework.Interfaces.IAgent _agent;
        private readonly Common.Interfaces.IProxyUtility proxyUtility;
        private WebProxy webProxy;

        public DeviceRegisterIotSdk(Client.Framework.Interfaces.IAgent agent, ILog log)
        {
            ValidationUtils.ThrowIfArgumentNull(log, "log");
            _agent = agent;
            Log = log;
            proxyUtility = new ProxyUtility(_agent, log);
            // Proxy settings arrive only through this event, so until it fires webProxy stays null
            // and registrations leave the transport's proxy unset.
            _agent.RegisterForEvent("{44585B6E-A04A-4F2B-A120-D062CD22BA0A}", OnProxyConfigured);
        }

        // Proxy configuration event handler
        private void OnProxyConfigured(object sender, Client.Framework.Common.EventManagerArgs e)
        {
            // Only registrations started after this point pick up the new proxy, because the proxy
            // is copied onto each transport when that transport is created.
            webProxy = proxyUtility.UpdateProxySettings(e.Tag as Proxy);
        }

        public async Task<DeviceRegistrationResult> RegisterDeviceWithIotHubAsync(byte[] pkcs12Bytes, string globalDeviceEndpoint, string idScope, CancellationToken cancellationToken)
        {
            try
            {
                // Malformed or password-protected bytes make this constructor throw, which lands
                // in the catch below and yields null.
                X509Certificate2 cert = new X509Certificate2(pkcs12Bytes);
                using (Microsoft.Azure.Devices.Shared.SecurityProviderX509Certificate security = new Microsoft.Azure.Devices.Shared.SecurityProviderX509Certificate(cert))
                {
                    // WebSocketOnly means MQTT runs only over WebSockets, with no fallback to
                    // plain TCP MQTT.
                    using (ProvisioningTransportHandlerMqtt transport = new ProvisioningTransportHandlerMqtt(Microsoft.Azure.Devices.Shared.TransportFallbackType.WebSocketOnly))
                    {
                        if (webProxy != null)
                        {
                            transport.Proxy = webProxy;
                        }
                        ProvisioningDeviceClient client = ProvisioningDeviceClient.Create(globalDeviceEndpoint, idScope, security, transport);
                        // The await stays inside both using blocks, so the security provider and
                        // transport are disposed only after registration finishes. A cancellation
                        // surfaces as an exception and also returns null.
                        return await client.RegisterAsync(cancellationToken);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"[{nameof(DeviceRegisterIotSdk)}] {nameof(RegisterDeviceWithIotHubAsync)} - {e.Message}");
                Log.Trace(e.ToString());
                return null;
            }
        }
    }
}

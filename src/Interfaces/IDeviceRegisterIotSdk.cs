using Microsoft.Azure.Devices.Provisioning.Client;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Remediation.Agent.Plugin.IoTHubManager.Interfaces
{
    /// <summary>
    /// Abstraction over the provisioning SDK, so the registration work unit can use a substitute
    /// implementation.
    /// </summary>
    public interface IDeviceRegisterIotSdk
    {
        /// <summary>
        /// Does registration workflow
        /// </summary>
        /// <param name="pkcs12Bytes">pkPCS12 bytes</param>
        /// <param name="globalDeviceEndpoint">DPS Endpoint</param>
        /// <param name="idScope">IdScope</param>
        /// <param name="cancellationToken">Cancell Token</param>
        /// <returns></returns>
        Task<DeviceRegistrationResult> RegisterDeviceWithIotHubAsync(byte[] pkcs12Bytes, string globalDeviceEndpoint, string idScope, CancellationToken cancellationToken);
    }
}

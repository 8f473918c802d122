using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.DataModels;
using Microsoft.Azure.Devices.Client;

namespace Torritix.Remediation.Agent.Plugin.IoTHubManager.Interfaces
{
    /// <summary>
    /// Contract for receiving cloud-to-device messages on an already created DeviceClient and
    /// handing their contents on for processing.
    /// </summary>
    public interface IIoTHubCommunication
    {
        /// <summary>
        /// Starts Wait For Message
        /// </summary>
        /// <param name="deviceClient"></param>
        /// <param name="tokenSource"></param>
        /// <param name="agent"></param>
        /// <returns></returns>
        Task StartReceivingMessagesFromIotHubAsync(DeviceClient deviceClient, CancellationTokenSource tokenSource, IAgent agent);

        /// <summary>
        /// Process Received Messages Async
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        Task ProcessMessageAsync(string message);

        /// <summary>
        /// Message Callback Function
        /// </summary>
        /// <param name="receivedMessage"></param>
        /// <param name="userContext"></param>
        /// <returns></returns>
        Task OnMessageReceived(Message receivedMessage, object userContext);
    }
}

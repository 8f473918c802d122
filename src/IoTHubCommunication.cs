/*
 * Receives cloud-to-device messages from IoT Hub and routes them to other agent plugins by message
 * type. StartReceivingMessagesFromIotHubAsync must run first, because it stores the client, token
 * source and agent that the handler and ProcessMessageAsync read. Each received message is
 * decoded, completed on the hub, disposed, and then parsed as JSON. A Remediation type makes the
 * execution manager plugin schedule a remediation tree download, and a PendingSurvey type makes
 * the survey plugin download pending surveys. A null parse result or any other type is ignored.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading.Tasks;

namespace Torritix.Remediation.Agent.Plugin.IoTHubManager
{
    [ExcludeFromCodeCoverage]
    public class IoTHubCommunication : Interfaces.IIoTHubCommunication
    {
        private Microsoft.Azure.Devices.Client.DeviceClient _deviceClient;
        private System.Threading.CancellationTokenSource _tokenSource;
        private IAgent _agent;

        protected readonly ILog Log;

        public IoTHubCommunication(ILog log)
        {
            ValidationUtils.ThrowIfArgumentNull(log, "log");
            Log = log;
        }

        public async Task OnMessageReceived(Microsoft.Azure.Devices.Client.Message receivedMessage, object userContext)
        {
            // The payload is decoded as UTF-8, so non-ASCII text in the message survives decoding.
            string messageData = System.Text.Encoding.UTF8.GetString(receivedMessage.GetBytes());
            Log.Trace("Received message from IoT Hub: " + messageData);
            // Completion happens before processing, so the hub does not redeliver the message even
            // if processing later fails. The bytes are already copied into messageData, so
            // disposing the message next does not affect processing.
            await _deviceClient.CompleteAsync(receivedMessage, _tokenSource.Token);
            receivedMessage.Dispose();
            await ProcessMessageAsync(messageData);
        }

        /// <summary>
        /// Stores the client, token source and agent that OnMessageReceived relies on, then sets
        /// OnMessageReceived as the client's receive handler.
        /// </summary>
        public async Task StartReceivingMessagesFromIotHubAsync(Microsoft.Azure.Devices.Client.DeviceClient deviceClient, System.Threading.CancellationTokenSource tokenSource, IAgent agent)
        {
            _deviceClient = deviceClient;
            _tokenSource = tokenSource;
            _agent = agent;
            // No user context is passed, and OnMessageReceived does not read it.
            await _deviceClient.SetReceiveMessageHandlerAsync(OnMessageReceived, null, _tokenSource.Token);
        }

        public async Task ProcessMessageAsync(string message)
        {
            // Text that is not valid JSON makes this call throw, and that exception is not caught
            // in this method.
            IoTMessage iotMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<IoTMessage>(message);
            // The null-conditional makes a null result, such as for the JSON text null, match no
            // case, so nothing happens.
            switch (iotMessage?.Type)
            {
                case MessageType.Remediation:
                    // Notify Execution Manager to co download and processRemediations               
                    try
                    {
                        // If the lookup gives null, the next call throws a NullReferenceException,
                        // which is logged by this catch like any other failure.
                        var RemediationPlugin = _agent.FindPluginByType(typeof(IExecutionManager)) as IExecutionManager;
                        RemediationPlugin.ScheduleRemediationTreeDownload(0);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("failed to push message type to Execution Manager plugin ");
                        Log.Trace(ex.ToString());
                    }
                    break;
                case MessageType.PendingSurvey:
                    // Notify Survey manager to trigger processPendingSurveys
                    try
                    {
                        // The same null handling applies here: a missing survey plugin ends up in
                        // the catch below.
                        var surveyPlugin = _agent.FindPluginByType(typeof(IDownloadPendingSurveys)) as IDownloadPendingSurveys;
                        surveyPlugin.DownloadPendingSurveys();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("failed to push message type to Survey plugin ");
                        Log.Trace(ex.ToString());
                    }
                    break;
            }

        }
    }
}

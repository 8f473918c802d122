/*
 * A work unit that opens an IoT Hub device client for a registered device and hands it to a
 * callback. PerformProcessing creates the client through the factory from the hub host name in the
 * registration details, the X.509 authentication and MQTT over WebSockets only. A failure while
 * creating the client is logged and rethrown as AbortWorkUnitException. On success, the inner
 * DeviceClient and the authentication pass to the post-processing delegate when one was given;
 * otherwise both are disposed at once. The method returns true when a client was made and false
 * when the factory returned null.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
using Torritix.Remediation.Agent.Common.Utilities;
using Microsoft.Azure.Devices.Client;
using System;

namespace Torritix.Remediation.Agent.Plugin.IoTHubManager
{
    public sealed class IoTHubCommunicationWorkUnit : BaseWorkUnit, IWorkUnit
    {
        private readonly IIoTHubDeviceClientFactory DeviceClientFactory;
        private readonly RegistrationDetails DevRegDetails;
        private readonly DeviceAuthenticationWithX509Certificate DeviceAuth;
        private readonly PostProcessCommunicationDelegate PerformCommunicationPostProcessing;
        /// <summary>
        /// The delegate is the only argument not null-checked here, because a null delegate is
        /// allowed: PerformProcessing then disposes the client and authentication right away.
        /// </summary>
        public IoTHubCommunicationWorkUnit(ILog log,
                                          RegistrationDetails devRegDetails,
                                          PostProcessCommunicationDelegate processingDelegate,
                                          IIoTHubDeviceClientFactory deviceClientFactory,
                                          DeviceAuthenticationWithX509Certificate deviceAuth)
            : base(nameof(IoTHubCommunicationWorkUnit), log)
        {
            ValidationUtils.ThrowIfArgumentNull(devRegDetails, nameof(devRegDetails));
            ValidationUtils.ThrowIfArgumentNull(deviceClientFactory, nameof(deviceClientFactory));
            ValidationUtils.ThrowIfArgumentNull(deviceAuth, nameof(deviceAuth));
            DevRegDetails = devRegDetails;
            PerformCommunicationPostProcessing = processingDelegate;
            DeviceClientFactory = deviceClientFactory;
            DeviceAuth = deviceAuth;
        }

        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");

            IAzureDeviceClient deviceClient = null;


            try
            {
                Log.Info($"[{InstanceName}] {nameof(PerformProcessing)} - initializing IoT Hub communication");

                /* This functions uses Mqtt transport protocol to send and receive messages bi-directionally */
                deviceClient = DeviceClientFactory.Create(DevRegDetails.IotHubHostName, DeviceAuth, TransportType.Mqtt_WebSocket_Only);

            }
            catch (Exception e)
            {
                Log.Warning($"[{InstanceName}] {nameof(PerformProcessing)} - IoT Hub communication exception. Retry will not be performed.");
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - {e.Message}");
                Log.Trace(e.ToString());

                // Abort work unit since unable to create new device client.
                throw new AbortWorkUnitException("Unexpected exception", e);
            }

            // The factory may return null without throwing, and that case takes the false path
            // below.
            if (deviceClient != null)
            {
                Log.Info($"[{InstanceName}] {nameof(PerformProcessing)} - Successfully created device client for IoT Hub");

                if (PerformCommunicationPostProcessing != null)
                {
                    Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Calling into post-processing...");
                    // From here the delegate owns the client and the authentication, and nothing
                    // here disposes them. Exceptions thrown by the delegate propagate out of
                    // PerformProcessing uncaught.
                    PerformCommunicationPostProcessing(deviceClient.InternalDeviceClient, DeviceAuth);
                    Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Post-processing succeeded...");
                }
                else
                {
                    Log.Warning($"[{InstanceName}] {nameof(PerformProcessing)} - No post-processing callback provided," +
                                " disposing of device client & authentication.");
                    // With no callback to take them, both the wrapper client and the shared
                    // authentication object are released here.
                    deviceClient.Dispose();
                    DeviceAuth.Dispose();
                }
                Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");
                return true;
            }

            Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - unable to create device client for IoT Hub");
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");
            return false;
        }

        /// <summary>
        /// The callback gets the SDK's own DeviceClient, taken from the wrapper's
        /// InternalDeviceClient, rather than the IAzureDeviceClient wrapper.
        /// </summary>
        public delegate void PostProcessCommunicationDelegate(DeviceClient deviceClient, DeviceAuthenticationWithX509Certificate deviceAuth);
    }
}

/*
 * Runs one device registration with the provisioning service as a work unit, then passes the
 * result to an optional callback. The constructor captures the SDK wrapper, the registration
 * details, the PKCS#12 bytes and a cancellation token. PerformProcessing then uses them
 * synchronously. A result without an assigned hub yields false. Cancellation on the captured token
 * is rethrown, and any other failure is wrapped in AbortWorkUnitException. The post-processing
 * delegate runs only after a usable result and receives the same details and key bytes.
 */
using System;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Agent.Plugin.IoTHubManager.Interfaces;
using Microsoft.Azure.Devices.Provisioning.Client;
using System.Threading;
namespace Torritix.Remediation.Agent.Plugin.IoTHubManager
{
    public sealed class IoTHubRegistrationWorkUnit : BaseWorkUnit, IWorkUnit
    {
        // This delegate is used to process the post registration steps.
        public delegate void PostProcessRegistrationDelegate(Common.DataModels.RegistrationDetails registrationDetails, byte[] pkcs12PrivateKeyBytes, DeviceRegistrationResult devRegResult);

        private readonly IDeviceRegisterIotSdk DeviceRegisterIotSdk;

        private readonly RegistrationDetails DevRegDetails;

        private readonly CancellationToken CancelProcessingToken;

        private readonly byte[] Pkcs12Bytes;

        /// <summary>
        /// May be null, in which case the post-processing step is skipped.
        /// </summary>
        private readonly PostProcessRegistrationDelegate PerformRegistrationPostProcessing;

        /// <summary>
        /// The delegate is not validated here, so null is accepted for it, unlike the SDK, details
        /// and key bytes.
        /// </summary>
        public IoTHubRegistrationWorkUnit(ILog log, IDeviceRegisterIotSdk devRegIotSdk, RegistrationDetails devRegDetails, CancellationToken cancelProcessingToken, PostProcessRegistrationDelegate processingDelegate, byte[] pkcs12Bytes) : base(nameof(IoTHubRegistrationWorkUnit), log)
        {
            ValidationUtils.ThrowIfArgumentNull(devRegIotSdk, nameof(devRegIotSdk));
            ValidationUtils.ThrowIfArgumentNull(devRegDetails, nameof(devRegDetails));
            ValidationUtils.ThrowIfArgumentNull(pkcs12Bytes, nameof(pkcs12Bytes));
            DeviceRegisterIotSdk = devRegIotSdk;
            DevRegDetails = devRegDetails;
            CancelProcessingToken = cancelProcessingToken;
            PerformRegistrationPostProcessing = processingDelegate;
            Pkcs12Bytes = pkcs12Bytes;
        }

        /// <summary>
        /// Performs task execution.
        /// </summary>
        /// <returns>Execution output</returns>
        /// <exception cref="AbortWorkUnitException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");
            DeviceRegistrationResult devRegResult;
            try
            {
                // GetAwaiter().GetResult() blocks the calling thread and surfaces the task's own
                // exception rather than an AggregateException. Endpoint and scope come from
                // DevRegDetails.
                devRegResult = DeviceRegisterIotSdk.RegisterDeviceWithIotHubAsync(Pkcs12Bytes,DevRegDetails.IotHubEndpoint,DevRegDetails.IotHubScopeId,CancelProcessingToken).GetAwaiter().GetResult();
                // A null result and a null or blank AssignedHub are both treated as failure and
                // return false without post-processing.
                if (String.IsNullOrWhiteSpace(devRegResult?.AssignedHub))
                {
                    Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - IoT Hub registration response is unavailable and cannot proceed further");
                    return false;
                }
            }
            catch (OperationCanceledException opc) when (opc.CancellationToken == CancelProcessingToken)
            {
                // Because of the filter, only cancellation from this unit's own token is rethrown
                // unchanged. An OperationCanceledException tied to another token falls to the
                // general catch below.
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)}: Cancelling...");
                throw;
            }
            catch (Exception ex)
            {
                Log.Warning($"[{InstanceName}] {nameof(PerformProcessing)} - IoT Hub registration exception. Retry will not be performed.");
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - {ex.Message}");
                Log.Trace(ex.ToString());
                // The original exception is kept as the inner exception for callers.
                throw new AbortWorkUnitException("Unexpected exception", ex);
            }

            // Call into post-processing with the IotHub registration response
            if (PerformRegistrationPostProcessing != null)
            {
                Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Calling into post-processing...");
                // Exceptions from the delegate are not caught here, so they leave
                // PerformProcessing before the End log and the true return.
                PerformRegistrationPostProcessing.Invoke(DevRegDetails, Pkcs12Bytes, devRegResult);
                Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Post-processing succeeded...");
            }

            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");
            return true;
        }
    }
}
